/*
 * Loads the audit record type workbook into static lookups, one workload per sheet. Before loading
 * each sheet, Initialize sets the shared workload and recordTypes fields. ExcelLoader then hands
 * every row to Prepare, which appends it to that sheet's list, and the finished list is stored
 * under the sheet name. Because Prepare works only through this shared state, Initialize must run
 * before any lookup is read, and sheets cannot be loaded in parallel.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public static class ActiveDirectoryAuditLogRecordTypeCache
    {
        public static Dictionary<string, int> workloads;
        public static Dictionary<int, string> workloadsById;
        public static Dictionary<string, List<ActiveDirectoryAuditLogRecordType>> recordTypeByWorkload;

        public static List<ActiveDirectoryAuditLogRecordType> recordTypes;

        public static string workload;

        public static Dictionary<string, string> categoryByPersistentModel;

        public static void Initialize()
        {
            workloads = new Dictionary<string, int>();
            workloadsById = new Dictionary<int, string>();
            recordTypeByWorkload = new Dictionary<string, List<ActiveDirectoryAuditLogRecordType>>();
            categoryByPersistentModel = new Dictionary<string, string>();

            var excelUtil = new ExcelUtil(fileLocation);
            var workbook = excelUtil.getExcelWorkBook();

            for (int i = 0; i < workbook.Count; ++i)
            {
                var sheet = workbook.GetSheetAt(i);
                var sheetName = sheet.SheetName.Trim();

                workload = sheetName;

                recordTypes = new List<ActiveDirectoryAuditLogRecordType>();

                ExcelLoader.LoadExcelSheet1<ActiveDirectoryAuditLogRecordType>(fileLocation, sheetName, Prepare);

                // Sheet ids are 1-based in workbook order, so the third sheet gets id 3; a
                // repeated trimmed sheet name makes Add throw.
                workloads.Add(workload, i + 1);
                workloadsById.Add(i + 1, workload);
                recordTypeByWorkload.Add(workload, recordTypes);
            }
        }

        /// <summary>
        /// Set when the class is first used, so a later change to the plugin's config directory is
        /// not seen.
        /// </summary>
        public static string fileLocation = Plugin.ActiveDirectory.configDirectory + @"\ActiveDirectoryAuditLogRecordType.xls";

        public static bool Prepare(ActiveDirectoryAuditLogRecordType recordType)
        {
            try
            {
                recordType.Path = (recordType.Path != null) ? recordType.Path : workload;

                // Example: a row with no TaskCategoryName but a ProviderName is named by its
                // provider.
                recordType.RecordTypeName = (recordType.TaskCategoryName != null) ? recordType.TaskCategoryName : (recordType.ProviderName != null) ? recordType.ProviderName : recordType.ClassName;

                recordTypes.Add(recordType);

                if (!categoryByPersistentModel.ContainsKey(recordType.ClassName))
                {
                    categoryByPersistentModel.Add(recordType.ClassName, recordType.Category);
                }

                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);

                return false;
            }
        }
    }
}
