/*
 * Holds one audit operation category read from the workbook's meta sheet, adding to
 * AuditOperationCategory the ids of the workloads it covers. The static Items table holds the
 * current product's categories once they are loaded.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using System;
using System.Collections.Generic;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    public class ActiveDirectoryAuditOperationCategoryInfo : AuditOperationCategory
    {
        public static Dictionary<int, AuditOperationCategory> Items;
        public List<int> workloads;
        public ActiveDirectoryAuditOperationCategoryInfo()
        {
            workloads = new List<int>();
        }
        public void Parse(string workloads)
        {
            try
            {
                // Names are split on commas without trimming, so "A, B" looks up " B". Each name
                // must exist in the workload cache. The first unknown name, or null input, ends
                // parsing and is only logged; ids added before it are kept.
                string[] workloadList = workloads.Split(',');
                foreach (string workloadName in workloadList)
                {
                    int id = ActiveDirectoryAuditLogRecordTypeCache.workloads[workloadName];
                    this.workloads.Add(id);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
