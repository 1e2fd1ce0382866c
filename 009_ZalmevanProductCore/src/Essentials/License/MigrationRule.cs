/*
 * One migration rule; category selects reports (1) or a feature (2), and map and value feed the
 * lookup.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.License
{
    public class MigrationRule
    {
        public int category { get; set; }
        public string key { get; set; }
        public Object value { get; set; }
        public int map { get; set; }

    }
}
