/*
 * Describes one row of the audit record type workbook. RecordTypeName is filled by the cache's
 * Prepare from the first non-null of TaskCategoryName, ProviderName and ClassName.
 */
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ActiveDirectoryAuditLogRecordType
    {
        public string? TaskCategoryName { get; set; }
        public int TaskCategoryID { get; set; }
        public string? ProviderName { get; set; }
        public string? ClassName { get; set; }
        public string? Path { get; set; }
        public Dictionary<int, List<string>> ElementNames { get; set; }
        public List<string> EventIds { get; set; }
        public string? Category { get; set; }

        public string RecordTypeName;
    }
}
