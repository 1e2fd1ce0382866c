/*
 * One spreadsheet row of migration config: the product and license versions it applies to, its
 * pack and product ids, and its rules.
 */
using System.Collections.Generic;


namespace Zalmevan.ProductCore.Essentials.License
{
    public class MigrationInfo
    {
        public int version { get; set; }
        
        public int lcVersion { get; set; }

        public int packId { get; set; }

        public int productId { get; set; }

        public List<MigrationRule> migrationInfo { get; set; } = new List<MigrationRule>();


    }
}
