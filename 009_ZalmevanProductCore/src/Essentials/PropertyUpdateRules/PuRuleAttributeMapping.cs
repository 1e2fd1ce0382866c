/*
 * Keeps an in-memory index of attribute mappings for property update rules in
 * PuRulesCache.puRuleAttributeMappingDict, nested by rule id, then attribute name, then source
 * data model identifier. AddPuRuleAttributeMapping creates whichever nesting levels are missing
 * and stores the mapping at the innermost level. AttributeMappingExists walks the same three keys
 * to tell whether a mapping has been registered. Both use the shared cache, so a lookup only sees
 * mappings added before it.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PuRuleAttributeMapping
    {
        public int puRuleId { get; set; }
        public virtual int versionId { get; set; }
        public string attributeName { get; set; }
        public string sourceDataModelIdentifier { get; set; }
        public string mappedDataModelIdentifier { get; set; }
        public string sourceAttributeName { get; set; }

        public static bool AddPuRuleAttributeMapping(PuRuleAttributeMapping puRuleAttributeMapping)
        {
            try
            {
                Log.PuruleInfo(
                    "Processing puRuleAttributeMapping " +
                    puRuleAttributeMapping.ToJsonString(isPrettyFormat: false));


                // Add puRuleIdMapping;
                if (PuRulesCache.puRuleAttributeMappingDict.NotContainsKey(puRuleAttributeMapping.puRuleId))
                {
                    PuRulesCache.puRuleAttributeMappingDict[puRuleAttributeMapping.puRuleId] =
                        new Dictionary<string, Dictionary<string, PuRuleAttributeMapping>>();
                }

                if (PuRulesCache.puRuleAttributeMappingDict[puRuleAttributeMapping.puRuleId]
                    .NotContainsKey(puRuleAttributeMapping.attributeName))
                {
                    PuRulesCache.puRuleAttributeMappingDict[puRuleAttributeMapping.puRuleId]
                            [puRuleAttributeMapping.attributeName] =
                        new Dictionary<string, PuRuleAttributeMapping>();
                }

                // The first mapping for a key triple wins: two mappings with puRuleId 7,
                // attributeName "a" and sourceDataModelIdentifier "s" leave the first at
                // [7]["a"]["s"], and the second is only logged.
                if (PuRulesCache.puRuleAttributeMappingDict[puRuleAttributeMapping.puRuleId]
                    [puRuleAttributeMapping.attributeName].NotContainsKey(
                        puRuleAttributeMapping.sourceDataModelIdentifier))
                {
                    PuRulesCache
                            .puRuleAttributeMappingDict[puRuleAttributeMapping.puRuleId]
                            [puRuleAttributeMapping.attributeName]
                            [puRuleAttributeMapping.sourceDataModelIdentifier] =
                        puRuleAttributeMapping;
                }
                else
                {
                    Log.PuruleError("Duplicate entry for PuRuleAttributeMapping:" +
                                    puRuleAttributeMapping?.ToJsonString(true));
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, and control still reaches the return
                // below.
                Log.Exception(e);
            }

            return true;
        }

        public static bool AttributeMappingExists(int puRuleId, string attributeName,
            string sourceDataModelIdentifier)
        {
            // Each level is tested with ContainsKey before it is indexed, so an unknown rule id or
            // attribute name gives false instead of an indexer exception. A null identifier gives
            // false without any lookup.
            return sourceDataModelIdentifier != null && (
                PuRulesCache.puRuleAttributeMappingDict.ContainsKey(puRuleId) &&
                PuRulesCache.puRuleAttributeMappingDict[puRuleId].ContainsKey(attributeName) &&
                PuRulesCache.puRuleAttributeMappingDict[puRuleId][attributeName]
                    .ContainsKey(sourceDataModelIdentifier));
        }
    }
}
