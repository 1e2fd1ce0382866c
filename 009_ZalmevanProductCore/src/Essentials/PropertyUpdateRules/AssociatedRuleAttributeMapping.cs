/*
 * Keeps a shared three-level lookup that maps an attribute of one source model to the matching
 * attribute name in an associated model. The lookup is keyed first by original model, then by
 * original attribute, then by associated model. Initialize puts a fresh lookup into
 * AssociatedRuleConfigCache, seeds two mappings and logs the result, and it logs rather than
 * throws if anything fails. Add and Get index that lookup directly, so Initialize has to run
 * first.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.AssociatedRuleConfig;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class AssociatedRuleAttributeMapping
    {
        public int originalPuRuleId { get; set; }
        public string originalAttributeName { get; set; }
        public int associatedPuRuleId { get; set; }
        public string associatedAttributeName { get; set; }

        public static void Initialize()
        {
            try
            {
                AssociatedRuleConfigCache.mappingList = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                Add("AzureActiveDirectoryStsLogon", "CreationTime", "AzureSignIns", "createdDateTime");
                Add("AzureActiveDirectoryStsLogon", "UserGuid", "AzureSignIns", "userGuid");
                Log.PuruleInfo("AssociatedMappingList: " + AssociatedRuleConfigCache.mappingList.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Creates any missing level on the way down. When the same original model, attribute and
        /// associated model are added twice, the first associated attribute name stays and later
        /// ones are ignored.
        /// </summary>
        public static void Add(string originalPM, string originalAttributeName, string associatedPM, string associatedAttributeName)
        {
            if (!AssociatedRuleConfigCache.mappingList.ContainsKey(originalPM))
                AssociatedRuleConfigCache.mappingList[originalPM] = new Dictionary<string, Dictionary<string, string>>();

            if (!AssociatedRuleConfigCache.mappingList[originalPM].ContainsKey(originalAttributeName))
                AssociatedRuleConfigCache.mappingList[originalPM][originalAttributeName] = new Dictionary<string, string>();

            if (!AssociatedRuleConfigCache.mappingList[originalPM][originalAttributeName].ContainsKey(associatedPM))
                AssociatedRuleConfigCache.mappingList[originalPM][originalAttributeName][associatedPM] = associatedAttributeName;
        }


        /// <summary>
        /// Returns null as soon as any of the three keys is absent. With the seeded data, original
        /// model AzureActiveDirectoryStsLogon, attribute UserGuid and associated model AzureSignIns
        /// give userGuid.
        /// </summary>
        public static string Get(string originalPM, string originalAttributeName, string associatedPM)
        {
            Log.PuruleInfo($" OriginalPM:{originalPM} and originalAttributeName:{originalAttributeName}, associatedPM {associatedPM}");
            if (AssociatedRuleConfigCache.mappingList.ContainsKey(originalPM) &&
                AssociatedRuleConfigCache.mappingList[originalPM].ContainsKey(originalAttributeName) &&
                AssociatedRuleConfigCache.mappingList[originalPM][originalAttributeName].ContainsKey(associatedPM))
                return AssociatedRuleConfigCache.mappingList[originalPM][originalAttributeName][associatedPM];
            else
                return null;
        }
    }

}
