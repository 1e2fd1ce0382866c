/*
 * Extends the shared AuditOperationCategory with the list of workload ids that the category
 * covers, filled by the two Parse overloads from workload names. Each name is turned into an id by
 * AuditLogWorkloadTypeExtension.GetId and appended in order.
 */
using Zalmevan.Office365.Operations.Activity.Schema;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditOperationCategoryInfo : Zalmevan.ProductCore.Essentials.AuditOperationCategory
    {
        /// <summary>
        /// Static, so one map from int keys to categories is shared by all instances.
        /// </summary>
        public static Dictionary<int, Zalmevan.ProductCore.Essentials.AuditOperationCategory> Items;
        public List<int> workloads;

        /// <summary>
        /// Starts with an empty list so that Parse can append to it straight away.
        /// </summary>
        public AuditOperationCategoryInfo()
        {
            workloads = new List<int>();
        }
        /// <summary>
        /// Splits on commas without trimming, so "A, B" passes " B" with its leading space to
        /// GetId. Ids are appended to those already present, so repeated calls accumulate.
        /// </summary>
        public void Parse(string workloads)
        {
            try
            {
                string[] workloadTypesStr = workloads.Split(',');
                foreach (var workloadType in workloadTypesStr)
                {
                    var workLoadId = AuditLogWorkloadTypeExtension.GetId(workloadType);
                    this.workloads.Add(workLoadId);
                }
            }
            catch (System.Exception ex)
            {
                // A null input or a failing GetId is logged, and the ids added before the failure
                // are kept.
                Common.Utils.Log.Exception(ex);
            }
        }

        /// <summary>
        /// Same as the string overload, but takes names that are already separated. Any names after
        /// one that fails are not added.
        /// </summary>
        public void Parse(List<string> workloads)
        {
            try
            {
                foreach (var workloadType in workloads)
                {
                    var workLoadId = AuditLogWorkloadTypeExtension.GetId(workloadType);
                    this.workloads.Add(workLoadId);
                }
            }
            catch (System.Exception ex)
            {
                Common.Utils.Log.Exception(ex);
            }
        }
    }
}
