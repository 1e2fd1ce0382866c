using System;
using System.Collections.Concurrent;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator.DynamicTableIndexCreator
{
    /// <summary>
    /// Creates, at a module's first-time setup, the index that the default view (sort order and filters) of each
    /// report registered for the module needs, with IndexCreator.createIndexDynamicallyForDefaultReport.
    /// </summary>
    public class DynamicTablesIndexExecutor
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, bool>> reportsByModule = new ConcurrentDictionary<string, ConcurrentDictionary<int, bool>>();

        public static void register(string module, int reportId)
        {
            reportsByModule.GetOrAdd(module, _ => new ConcurrentDictionary<int, bool>())[reportId] = true;
        }

        /// <summary>
        /// A report whose index fails is logged and the next report still gets its index.
        /// </summary>
        public static void createIndexForModule(string module)
        {
            if (!reportsByModule.TryGetValue(module, out var reports))
                return;
            foreach (var reportId in reports.Keys)
            {
                try
                {
                    IndexCreator.createIndexDynamicallyForDefaultReport(reportId);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
    }
}
