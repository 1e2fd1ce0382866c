/*
 * Builds lookup tables of audit operations from an Excel workbook in the plugin's config
 * directory, then uses them to fill in the operation name, category id and workload id on audit
 * records. The static constructor runs Initialize, which prepares the product's shared operation
 * and category dictionaries and loads the "meta" sheet with PrepareMetaContent as callback.
 * PrepareMetaContent stores the category in the static categoryInfo field and only then loads that
 * category's own sheet with PrepareOperationInfo, which reads categoryInfo. Transform,
 * GetOperation and GetCategoryId only read the finished tables.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using ActiveDirectoryAuditRecord = Zalmevan.ActiveDirectory.Operations.Activity.Schema.ActiveDirectoryAuditRecord;

using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Linq;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    public class ActiveDirectoryAuditOperationInfo
    {
        public static Dictionary<string, Dictionary<int, AuditOperation>> ItemsByWorkLoad;
        /// <summary>
        /// After Initialize this is the same dictionary object as AuditOperation.itemsById for the
        /// current product, so entries written here land there too.
        /// </summary>
        public static Dictionary<int, AuditOperation> ItemsById;
        private static string fileLocation = Plugin.ActiveDirectory.configDirectory + "\\auditEvents.xls";
        private static Common.Utils.ExcelUtil excelUtil;
        private static HSSFWorkbook excelWorkBook;
        private static ActiveDirectoryAuditOperationCategoryInfo categoryInfo;
        static ActiveDirectoryAuditOperationInfo()
        {
            Initialize();
        }
        private static void Initialize()
        {
            // Failures are logged and swallowed, which can leave the tables partly filled.
            // ItemsByWorkLoad is assigned first, so GetOperation finds an empty table rather than
            // null.
            try
            {
                ItemsByWorkLoad = new Dictionary<string, Dictionary<int, AuditOperation>>();
                int currentProductId = ProductCore.Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                AuditOperation.InitData(currentProductId);
                AuditOperationCategory.InitData(currentProductId);
                ItemsById = AuditOperation.itemsById[currentProductId];
                ActiveDirectoryAuditOperationCategoryInfo.Items = AuditOperationCategory.items[currentProductId];
                ProductCore.Essentials.ExcelToTable.ExcelLoader.LoadExcelSheet1<ActiveDirectoryAuditOperationCategoryInfo>(fileLocation, "meta", PrepareMetaContent);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        private static bool PrepareMetaContent(ActiveDirectoryAuditOperationCategoryInfo Info)
        {
            try
            {
                categoryInfo = Info;

                // Workload is joined with commas so that Parse can split it back and map each name
                // to a workload id.
                string workloadsString = string.Join(",", categoryInfo.Workload);
                categoryInfo.Parse(workloadsString);

                // Add throws on a duplicate indexId. The catch then returns false, and that
                // category's operation sheet is never loaded.
                ActiveDirectoryAuditOperationCategoryInfo.Items.Add(categoryInfo.indexId, categoryInfo);
                Log.Enabled("Reading AuditOperationID from " + categoryInfo.Name);
                ProductCore.Essentials.ExcelToTable.ExcelLoader.LoadExcelSheet1<AuditOperation>(fileLocation, categoryInfo.sheetId, PrepareOperationInfo);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        private static bool PrepareOperationInfo(AuditOperation operationInfo)
        {
            try
            {
                operationInfo.friendlyName = ProductCore.Essentials.ValueTransformer.ValueTransformer.CamelCaseToSpaceSeparatorIgnoringPsCmdlet(operationInfo.friendlyName);
                operationInfo.categoryId = categoryInfo.indexId;
                // An operation is registered once for each workload of its category. If the
                // category has no workloads, the operation is registered nowhere.
                foreach (int workload in categoryInfo.workloads)
                {
                    string workloadName = ActiveDirectoryAuditLogRecordTypeCache.workloadsById[workload];
                    int key = operationInfo.eventId;

                    if (!ItemsByWorkLoad.ContainsKey(workloadName))
                        ItemsByWorkLoad[workloadName] = new Dictionary<int, AuditOperation>();

                    // This inner catch keeps one failure from stopping the other workloads. A
                    // duplicate event id within a workload makes Add throw, and then ItemsById and
                    // the report enum are not updated for that workload.
                    try
                    {
                        ItemsByWorkLoad[workloadName].Add(key, operationInfo);
                        // This uses the indexer rather than Add, so an event id seen again under
                        // another workload or category overwrites the earlier entry. ItemsById
                        // ends up holding the last one loaded.
                        ItemsById[operationInfo.eventId] = operationInfo;
                        ProductCore.Essentials.Reporting.Configuration.ReportEnums.Add("auditEventsAll", GetEnumConfig(operationInfo), true);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, operationInfo.ToJsonString() + " ");
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        
        /// <summary>
        /// Returns the operation name for a workload and event id. It returns null when either is
        /// not registered, and an empty string when the lookup throws, as it does for a null
        /// workload.
        /// </summary>
        public static string GetOperation(string workload, int eventid)
        {
            string operation;
            try
            {
                if (ItemsByWorkLoad.ContainsKey(workload)
                    && ItemsByWorkLoad[workload].ContainsKey(eventid))
                {
                    operation = ItemsByWorkLoad[workload][eventid].operation;
                }
                else
                {
                    operation = null;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"workload:{workload} operation:{eventid}");
                operation = "";
            }
            return operation;
        }
        /// <summary>
        /// Looks up by event id alone, ignoring workload, and returns 0 for an unregistered id.
        /// </summary>
        public static int GetCategoryId(int EventId)
        {
            if (ItemsById.ContainsKey(EventId))
            {
                return ItemsById[EventId].categoryId;
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Fills in the record in place and returns the same object. The workload lookup is not
        /// guarded, so a Channel missing from the workload cache throws to the caller.
        /// </summary>
        public static ActiveDirectoryAuditRecord Transform(ActiveDirectoryAuditRecord auditRecord)
        {
            auditRecord.Operation = GetOperation(auditRecord.Channel, auditRecord.EventID);
            auditRecord.CategoryId = GetCategoryId(auditRecord.EventID);
            auditRecord.WorkloadId = ActiveDirectoryAuditLogRecordTypeCache.workloads[auditRecord.Channel];
            return auditRecord;
        }

        private static ProductCore.Essentials.Reporting.Configuration.EnumConfig GetEnumConfig(AuditOperation operationInfo)
        {
            var enumConfig = new ProductCore.Essentials.Reporting.Configuration.EnumConfig();
            enumConfig.value = operationInfo.eventId;
            // Trim drops surrounding spaces from the sheet value. A null operation throws here and
            // is caught by PrepareOperationInfo's inner catch.
            enumConfig.name = operationInfo.operation.Trim();
            enumConfig.displayName = operationInfo.friendlyName;
            enumConfig.color = operationInfo.color;
            return enumConfig;
        }

    }
}
