using Zalmevan.ProductCore.Essentials.Configurations.Attributes;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues
{
    public interface ICustomAttributeValue
    {
        /// <summary>
        /// Returns true when the attribute uses custom values, with those values in result.
        /// </summary>
        bool isCustomValueAttribute(Attributes identifier, out dynamic result, int? reportId = null, string persitentModel = "");
        /// <summary>
        /// Paged lookup of distinct column values; a cached result can be passed in to reuse
        /// earlier work.
        /// </summary>
        dynamic getUniqueValuesInColumn(int pageNumber, int pageSize,string searchString, Attributes attribute, int reportId, dynamic cachedResult = null);

    }
}
