using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials
{
    /// <summary>
    /// A category row of an audit events spreadsheet's meta sheet: the sheet that lists its
    /// operations and the workloads they belong to. The categories are kept per product id, in
    /// the same way as the audit operations.
    /// </summary>
    public class AuditOperationCategory
    {
        public static Dictionary<int, Dictionary<int, AuditOperationCategory>> items = new Dictionary<int, Dictionary<int, AuditOperationCategory>>();

        public virtual int indexId { get; set; }
        public virtual string sheetId { get; set; }
        public virtual string Name { get; set; }
        public virtual List<string> Workload { get; set; }

        /// <summary>
        /// Makes sure the product has its category map; a map that is already there is kept, so
        /// every module of one product fills the same map.
        /// </summary>
        public static void InitData(int productId)
        {
            lock (items)
            {
                if (!items.ContainsKey(productId))
                    items[productId] = new Dictionary<int, AuditOperationCategory>();
            }
        }
    }
}
