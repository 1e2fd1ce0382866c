/*
 * Holds the settings for one column update: the column to set and its value, an overWrite flag,
 * and either a match column and value that pick rows or the updateAllRows flag.
 */
namespace Zalmevan.Common.Utils
{
    public class RowColumnData
    {
        public string? matchColumnName { get; set; }
        public object? matchColumnValue { get; set; }
        public string updateColumnName { get; set; }
        public object updateColumnValue { get; set; }
        public bool overWrite { get; set; } = true;
        public bool updateAllRows { get; set; } = false;

        public RowColumnData(string matchColumnName, object matchColumnValue, string updateColumnName, object updateColumnValue, bool overrideValue = true)
        {
            this.matchColumnName = matchColumnName;
            this.matchColumnValue = matchColumnValue;
            this.updateColumnName = updateColumnName;
            this.updateColumnValue = updateColumnValue;
            this.overWrite = overrideValue;
        }
        /// <summary>
        /// Leaves matchColumnName and matchColumnValue null and sets updateAllRows to true, which
        /// tells this form apart from the matching constructor.
        /// </summary>
        public RowColumnData(string updateColumnName, object updateColumnValue, bool overrideValue = true)
        {
            this.updateColumnName = updateColumnName;
            this.updateColumnValue = updateColumnValue;
            this.updateAllRows = true;
            this.overWrite = overrideValue;
        }
    }
}
