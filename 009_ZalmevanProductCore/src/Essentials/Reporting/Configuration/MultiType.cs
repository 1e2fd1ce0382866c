/*
 * Holds two dictionaries keyed by string: one leads to a two-level lookup of dynamic keys and
 * values, the other to a three-level lookup. The constructor creates both empty, so neither starts
 * null.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    public class MultiType
    {
        public Dictionary<string, Dictionary<dynamic, dynamic>> twoLevelData;
        public Dictionary<string, Dictionary<dynamic, Dictionary<dynamic, dynamic>>> threeLevelData;

        public MultiType()
        {
            twoLevelData = new Dictionary<string, Dictionary<dynamic, dynamic>>();
            threeLevelData = new Dictionary<string, Dictionary<dynamic, Dictionary<dynamic, dynamic>>>();
        }
    }
}
