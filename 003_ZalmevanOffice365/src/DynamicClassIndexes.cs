using System.Linq;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.NewDBperformance.IndexCreator.DynamicTableIndexCreator;

namespace Zalmevan.Office365
{
    /// <summary>
    /// Registers the Office 365 reports built on dynamic classes (the persistent models generated at run time), whose
    /// tables get the index of their default view at the plugin's first-time setup.
    /// </summary>
    public class DynamicClassIndexes
    {
        public static void registerIndexMethods()
        {
            if (!ReportConfigCache.reportsById.TryGetValue(0, out var reports))
                return;
            foreach (var report in reports.Values.Where(r => r.module == ModulesEnum.Office365 && (r.persistentModel?.StartsWith(ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace + ".") ?? false)))
                DynamicTablesIndexExecutor.register(ModulesEnum.Office365.ToString(), report.reportId);
        }
    }
}
