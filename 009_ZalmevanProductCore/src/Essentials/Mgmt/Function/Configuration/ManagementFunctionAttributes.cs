/*
 * Caches display attributes per function and per property and merges them into a
 * ManagementFunctionInfo. SetManagementFunctionAttributeDetails walks the function's
 * requiredParams. For each property that has a cache entry, it copies the value getters and
 * display name. It then folds the help text, placeholder, default value, generator flag and
 * visibility flags into a nested attributeSettings dictionary, stored per property on the
 * function. The cache must be filled before the call, and any exception is logged and stops the
 * merge for the remaining properties.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration
{
    public class ManagementFunctionAttributes
    {
        /// <summary>
        /// Maps function id to property name to attributes; properties are matched against
        /// requiredParams entries exactly, with no case change.
        /// </summary>
        public static Dictionary<int, Dictionary<string, ManagementFunctionAttributes>> MgmtFunctionAttributesCache = new();

        public virtual int functionId { get; set; }

        public virtual string functionName { get; set; }

        public virtual string globalIdentifier { get; set; }

        public virtual string displayName { get; set; }

        public virtual List<string> clientValueGetter { get; set; }

        public virtual bool? hidden { get; set; }

        public virtual bool? mandatory { get; set; }

        public virtual bool? readOnly { get; set; }

        public virtual bool? isRunTimeGenerator { get; set; }

        public virtual string helpText { get; set; }

        public virtual string placeholder { get; set; }

        public virtual string defaultValue { get; set; }

        public virtual Dictionary<string, object> attributeSettings { get; set; }

        public virtual Dictionary<string, object> visibility { get; set; }

        /// <summary>
        /// Sets attribute details based on the cached management function attributes.
        /// </summary>
        /// <param name="managementFunctionInfo">The management function information where attribute details will be set.</param>
        public static void SetManagementFunctionAttributeDetails(ManagementFunctionInfo managementFunctionInfo)
        {
            try
            {
                // A function with no cache entry is left unchanged. A function with an entry needs
                // non-null requiredParams and already created clientValueGetter and
                // customAttributeName dictionaries, or the exception ends the loop.
                if (MgmtFunctionAttributesCache.ContainsKey(managementFunctionInfo.functionId))
                {
                    foreach (var property in managementFunctionInfo.requiredParams)
                    {
                        if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId].ContainsKey(property))
                        {
                            // A getter list is copied only if it has more than one entry or a
                            // single non-empty one, so [""] and [] leave the function's entry
                            // untouched.
                            if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].clientValueGetter != null && (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].clientValueGetter.Count > 1 || ( MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].clientValueGetter.Count == 1 && !MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].clientValueGetter[0].IsNullOrEmpty() )))
                            {
                                managementFunctionInfo.clientValueGetter[property] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].clientValueGetter;
                            }
                            if (!  MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].displayName.IsNullOrEmpty())
                            {
                                managementFunctionInfo.customAttributeName[property] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].displayName;
                            }

                            var attributeSettings = new Dictionary<string, object>();
                            var defaultSettings = new Dictionary<string, object>();
                            var visibilitySettings = new Dictionary<string, object>();

                            // The cached dictionary itself is taken, not a copy. Keys added below
                            // are therefore written into the cache entry, and the same instance is
                            // stored on the function.
                            if (!MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].attributeSettings.IsNullOrEmpty())
                            {
                                attributeSettings = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].attributeSettings;
                                // An existing defaultSettings entry is the base that the fields
                                // below add to or override.
                                if (attributeSettings.ContainsKey("defaultSettings"))
                                {
                                    defaultSettings = attributeSettings["defaultSettings"].ObjectToDictionary();
                                }
                            }
                            // Visibility holds only the non-null flags: hidden true with mandatory
                            // and readOnly null gives {"hidden": true}. When any flag is set, this
                            // replaces a visibility key from the cached defaultSettings as a
                            // whole.
                            if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].hidden != null)
                            {
                                visibilitySettings["hidden"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].hidden;
                            }
                            if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].mandatory != null)
                            {
                                visibilitySettings["mandatory"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].mandatory;
                            }
                            if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].readOnly != null)
                            {
                                visibilitySettings["readOnly"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].readOnly;
                            }
                            // Non-empty fields win over keys of the same name already in
                            // defaultSettings.
                            if (!MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].helpText.IsNullOrEmpty())
                            {
                                defaultSettings["helpText"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].helpText;
                            }
                            if (!MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].placeholder.IsNullOrEmpty())
                            {
                                defaultSettings["placeholder"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].placeholder;
                            }
                            if (!MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].defaultValue.IsNullOrEmpty())
                            {
                                defaultSettings["defaultValue"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].defaultValue;
                            }
                            if (MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].isRunTimeGenerator != null)
                            {
                                defaultSettings["isRunTimeGenerator"] = MgmtFunctionAttributesCache[managementFunctionInfo.functionId][property].isRunTimeGenerator;
                            }
                            if (visibilitySettings.Any())
                            {
                                defaultSettings["visibility"] = visibilitySettings;
                            }
                            if (defaultSettings.Any())
                            {
                                attributeSettings["defaultSettings"] = defaultSettings;
                            }
                            // Nothing is stored for a property with no settings at all; the
                            // function's attributeSettings dictionary is created on first use.
                            if (attributeSettings.Any())
                            {
                                if (managementFunctionInfo.attributeSettings == null)
                                {
                                    managementFunctionInfo.attributeSettings = new Dictionary<string, object>();
                                }
                                managementFunctionInfo.attributeSettings[property] = attributeSettings;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, managementFunctionInfo?.ToJsonString() ?? "");
            }
        }
    }

}
