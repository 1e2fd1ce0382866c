/*
 * Describes how a source attribute maps to a target attribute, with callback, trigger, key, delete
 * and default-value settings. It also holds two static lookup tables keyed by persistent model
 * name. GetMappedAttribute translates an attribute name through GraphPersistentMapping.
 * GetDeleteConfig returns the default values kept for deletes of a model.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler
{
    public class CMAttributeMapper
    {
        public virtual string sourceName { get; set; }

        public virtual string targetName { get; set; }

        public virtual Type callBackClassType { get; set; }

        public virtual string callBackMethodName { get; set; }

        public virtual bool isLiveTrigger { get; set; }

        public virtual bool isPrimaryKey { get; set; }

        public virtual bool forDelete { get; set; }

        public virtual object defaultValue { get; set; }

        public static Dictionary<string, Dictionary<string, string>> GraphPersistentMapping = new Dictionary<string, Dictionary<string, string>>();

        // <persistent name, <attribute name, Value>>
        public static Dictionary<string, Dictionary<string, object>> defaultValueDeleteCache = new Dictionary<string, Dictionary<string, object>>();

        public static string GetMappedAttribute(string persistent, string attributeName)
        {
            // When the model has no mapping, or its mapping lacks this attribute, the name passes
            // through unchanged; for example, an unmapped "displayName" comes back as
            // "displayName".
            if (GraphPersistentMapping.NotContainsKey(persistent))
            {
                return attributeName;
            }
            if (GraphPersistentMapping[persistent].ContainsKey(attributeName))
                return GraphPersistentMapping[persistent][attributeName];
            return attributeName;
        }

        public static Dictionary<string, object> GetDeleteConfig(string persistentModel)
        {
            if (defaultValueDeleteCache.ContainsKey(persistentModel))
                return defaultValueDeleteCache[persistentModel];

            // An unknown model gets a new empty dictionary, so anything a caller adds to it never
            // reaches defaultValueDeleteCache.
            return new Dictionary<string, object>();
        }
    }
}
