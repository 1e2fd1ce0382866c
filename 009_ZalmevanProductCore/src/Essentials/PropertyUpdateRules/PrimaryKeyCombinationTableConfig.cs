/*
 * Describes one table's settings: its name, the attributes forming its primary key, a source
 * table, expansion and periodic-average flags, and attribute combinations given as lists of names.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    public class PrimaryKeyCombinationTableConfig
    {
        public string tableName { get; set; }
        public List<string> primaryAttributes { get; set; }
        public bool columnExpand { get; set; }

        public bool rowExpand { get; set; }
        public bool enumExpand { get; set; }

        public string fromTable { get; set; }

        public bool periodicAverage { get; set; }
        public List<List<string>> UACombinations { get; set; }
    }
}
