using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.AutomatedDataCollection.DataCollection
{
    /// <summary>
    /// Checks a value given for the attribute that carries a global identifier in a persistent model.
    /// An empty SyncErrorDetail means valid (it clears an earlier error of that property).
    /// </summary>
    public static class GenericValidator
    {
        public static SyncErrorDetail isValidValue(string globalRef, object value, string persistentModel, bool logError = false)
        {
            var attribute = AttributesCache.GetMatchingAttributeForEntityUsingGlobalIdentifier(new List<string> { globalRef }, persistentModel);
            if (attribute != null && attribute.checkAttributeIsMandatory() && string.IsNullOrWhiteSpace(value?.ToString()))
            {
                var error = new SyncErrorDetail(StatusCode.error, attribute.attributeName + " is mandatory.");
                if (logError) Log.Info("Validation of " + globalRef + " in " + persistentModel + ": " + error.message);
                return error;
            }
            return new SyncErrorDetail();
        }
    }
}
