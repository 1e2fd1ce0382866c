/*
 * Holds the settings of one easy filter for a report, with defaults set in the constructor.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class EasyFilterConfig
    {
        public int easyFilterId { get; set; }
        public string attributeName { get; set; }
        public string filterName { get; set; }
        public string filterDisplayName { get; set; }
        public List<string> attributeNames { get; set; }
        public string isMultiSelection { get; set; }
        public string dataType { get; set; }
        public int defaultCondition { get; set; }
        public string inputType { get; set; }
        public string defaultStaticOptionsPropertyName { get; set; }
        public object datasource { get; set; }
        public List<string> persistentModel { get; set; }

        /// <summary>
        /// An object built without these fields has defaultCondition -1 and isMultiSelection as an
        /// empty string, rather than 0 and null.
        /// </summary>
        public EasyFilterConfig(){
            defaultCondition = -1;
            isMultiSelection = "";
        }
    }
}
