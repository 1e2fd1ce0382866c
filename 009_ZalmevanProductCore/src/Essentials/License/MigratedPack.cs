/*
 * Holds what one migrated license pack gains: features keyed by pack name and report items keyed
 * by serviceId/type/id, both starting empty.
 */
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class MigratedPack
    {
        public Dictionary<string, FeaturePack> migratedFeatures;
        public Dictionary<string, ProductItem> migratedReports;
       
        public MigratedPack() {
            migratedFeatures = new Dictionary<string, FeaturePack>();
            migratedReports = new Dictionary<string, ProductItem>();
        }
    }
}
