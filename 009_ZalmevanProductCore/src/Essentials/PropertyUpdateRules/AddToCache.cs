/*
 * Holds one cache entry for a property update rule: the table row, its rule, a recording type and
 * an identifier value, plus an optional rule table name, trend entity key and task context text.
 * Values are stored as given, with no checks.
 */
namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class AddToCache
    {
        public object puTableRow { get; set; }
        public PuRule puRule { get; set; }

        public PURecordingTypes puRecordingTypes { get; set; }

        public string identifierValue { get; set; }
        public string puRuleTableName { get; set; }
        
        public string trendEntityKey { get; set; }
        
        public string taskContextInfo { get; set; }

        /// <summary>
        /// The last three parameters default to null, so callers can pass just the first four. The
        /// dataRecodingType argument is stored in puRecordingTypes.
        /// </summary>
        public AddToCache(object puTableRow, PuRule puRule, PURecordingTypes dataRecodingType, string identifierValue,string puRuleTableName=null,string trendEntityKey=null,string taskContextInfo =null)
        {
            this.puTableRow = puTableRow;
            this.puRule = puRule;
            this.puRecordingTypes = dataRecodingType;
            this.identifierValue = identifierValue;
            this.puRuleTableName = puRuleTableName;
            this.trendEntityKey = trendEntityKey;
            this.taskContextInfo = taskContextInfo;
        }

        public AddToCache()
        {
        }
    }    
}
