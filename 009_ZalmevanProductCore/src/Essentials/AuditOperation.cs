using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials
{
    /// <summary>
    /// One audit operation of a product, read from a row of the product's audit events sheet or
    /// made up for an operation the sheet does not list. itemsById holds, per product id, the
    /// operations by operation id; the modules fill the dictionary that InitData creates.
    /// </summary>
    public class AuditOperation
    {
        public static Dictionary<int, Dictionary<int, AuditOperation>> itemsById = new Dictionary<int, Dictionary<int, AuditOperation>>();

        public int operationId { get; set; }
        public int eventId { get; set; }
        public string operation { get; set; }
        public string friendlyName { get; set; }
        public string description { get; set; }
        public string color { get; set; }
        public int categoryId { get; set; }

        /// <summary>
        /// Creates the product's dictionary once; a later call keeps what was added to it.
        /// </summary>
        public static void InitData(int productId)
        {
            lock (itemsById)
            {
                if (!itemsById.ContainsKey(productId))
                    itemsById[productId] = new Dictionary<int, AuditOperation>();
            }
        }
    }
}
