/*
 * Scans a record's attribute-id/value pairs, resolves each id against the report's attribute
 * metadata, and returns the first value whose attribute is named OperationId, parsed as an int, or
 * 0 when none matches.
 */
using System.Collections.Generic;

using Zalmevan.ProductCore.Essentials.Configurations.Attributes;


namespace Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler
{
    public class Operation
    {
        public static int GetOperationId(Dictionary<string, object> data, int reportId)
        {
            
            foreach (KeyValuePair<string, object> entry in data)
            {
                Attributes attribute = AttributesCache.GetAttributeInfo(reportId, int.Parse(entry.Key));
                if (attribute.attributeName == "OperationId")
                    return int.Parse(entry.Value.ToString());
            }
            return 0;
        }
    }
}
