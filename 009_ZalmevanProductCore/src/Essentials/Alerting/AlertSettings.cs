/*
 * Holds one alert policy's rule settings and resolves its group-by attributes to display names
 * through AttributesCache, caching the names on the instance.
 */
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertSettings
    {
        public long policyId { get; set; }
        public AlertSettingsType type { get; set; }
        public AlertSettingsComparisonOperator comparison { get; set; }
        public int count { get; set; }
        public int duration { get; set; }
        public AlertDurationUnit durationUnit { get; set; }
        /// <summary>
        /// With Replace, Json.NET assigns a newly built list instead of appending to a list already
        /// present.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> groupByAttributes { get; set; }
        public AlertCompareToUnits alertCompareToUnit { get; set; }
        public AlertCompareToComparisonOperator comparedToOperator { get; set; }
        public AlertCompareTo alertCompareTo { get; set; }
        public AlertRaiseMethod alertRaiseMethod { get; set; }
        public Dictionary<string, object> dynamicProperties { get; set; }

        /// <summary>
        /// Json.NET skips this non-public cache by default.
        /// </summary>
        List<string> groupByAttributesDisplayName = null;
        /// <summary>
        /// Expects groupByAttributes to be set. Later calls return the cached list whatever
        /// reportId is passed, and they ignore later edits to groupByAttributes.
        /// </summary>
        public List<string> GetGroupByAttributesDisplayName(int reportId)
        {
            var displayNames = new List<string>();
            if (groupByAttributesDisplayName == null)
            {
                foreach (var attribute in groupByAttributes)
                {
                    displayNames.Add(AttributesCache.GetAttributeInfo(reportId, attribute, false).attributeDisplayName);
                }
                groupByAttributesDisplayName = displayNames;
            }
            return groupByAttributesDisplayName;
        }
    }    
}
