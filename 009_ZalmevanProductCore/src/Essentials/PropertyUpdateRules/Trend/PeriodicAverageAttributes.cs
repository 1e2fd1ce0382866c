/*
 * Holds the settings of one periodic-average attribute of a property update rule table, and a
 * shared static registry that groups these settings by rule table name. Callers fill the
 * properties and then call AddPeriodicAverageAttributes, which files the entry under its
 * puRuleTableName.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


#nullable disable
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.Trend
{
    public class PeriodicAverageAttributes
    {

        /// <summary>
        /// Shared by every caller in the process; the key is the rule table name, and each list
        /// keeps entries in the order they were added.
        /// </summary>
        public static Dictionary<string, List<PeriodicAverageAttributes>> periodicAverageAttributesByTableName = [];

        /// <summary>
        /// Creates the table's list on first use, then appends without any duplicate check, so
        /// adding the same settings twice stores them twice. It returns true on every path that
        /// completes. puRuleTableName is the dictionary key and so must not be null.
        /// </summary>
        public static bool AddPeriodicAverageAttributes(PeriodicAverageAttributes periodicAverageAttribute)
        {
            if (!periodicAverageAttributesByTableName.ContainsKey(periodicAverageAttribute.puRuleTableName))
            {
                periodicAverageAttributesByTableName[periodicAverageAttribute.puRuleTableName] = [];
            }
            periodicAverageAttributesByTableName[periodicAverageAttribute.puRuleTableName].Add(periodicAverageAttribute);
            return true;
        }

        public virtual string attributeName
        {
            get; set;
        }

        public virtual string puRuleTableName
        {
            get; set;
        }

        public virtual string mappedAttributeName
        {
            get; set;
        }

        public virtual PeriodType averagePeriod
        {
            get; set;
        }

        public virtual PeriodType averagePeriodFor
        {
            get; set;
        }

        public virtual PeriodType aggPeriodType
        {
            get; set;
        }
    }

}
