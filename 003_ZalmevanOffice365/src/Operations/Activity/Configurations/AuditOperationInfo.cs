/*
 * Loads audit operations and their categories from a spreadsheet in the configuration directory
 * into static lookups, and maps incoming audit records to numeric operation, category and workload
 * ids. Call init first: Initialize builds the maps from the "meta" sheet and every later sheet,
 * then LoadTempOperationIdCollection merges the temporary ids kept in the cache. An operation that
 * GetId cannot find gets a temporary id from GetTempOperationId, counting down from a cached
 * index, and that id is kept in the cache and the key-value store. When a cached temporary
 * operation later appears in the spreadsheet, RemoveFromTempID moves stored records from the
 * temporary id to the spreadsheet id and category.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Helper;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync.DefaultStores;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditOperationInfo
    {
        /// <summary>
        /// Keyed first by workload name, then by operation name in lower case with spaces and dots
        /// removed. GetId reads this map, so both sides must be normalized the same way.
        /// </summary>
        public static Dictionary<string, Dictionary<string, AuditOperation>> ItemsByWorkLoad;
        /// <summary>
        /// Cached temporary operations whose workload and normalized name are now also defined in
        /// the spreadsheet. RemoveFromTempID walks this map to re-point stored records to the
        /// spreadsheet id.
        /// </summary>
        public static Dictionary<string, Dictionary<string, AuditOperation>> RemovedTempItemsByWorkLoad;
        /// <summary>
        /// Initialize assigns the AuditOperation.itemsById dictionary for the current product to
        /// this field, so both names refer to the same dictionary object and additions here show up
        /// there too.
        /// </summary>
        public static Dictionary<int, AuditOperation> ItemsById;
        /// <summary>
        /// Holds only the temporary ids handed out by GetTempOperationId or restored from the
        /// cache, and is saved to the key-value store under storeKeyName.
        /// </summary>
        public static Dictionary<int, AuditOperation> TempItemsById;

        private static readonly string fileLocation = Plugin.Office365.configDirectory + @"\auditEvents.xls";

        /// <summary>
        /// Set in Initialize. The workbook supplies only the sheet count and sheet names; rows are
        /// read through ExcelLoader from the same path.
        /// </summary>
        private static ExcelUtil excelUtil;
        private static HSSFWorkbook excelWorkBook;

        private static AuditOperationCategoryInfo categoryInfo;

        /// <summary>
        /// Cache key for the map of workload to normalized operation to temporary id.
        /// </summary>
        private static readonly string TempAuditOperationIdCollectionKey = "TempAuditOperationIdCollectionKey";
        /// <summary>
        /// Cache key for the last temporary id handed out; the next one is this value minus one.
        /// </summary>
        private static readonly string TempAuditOperationIdIndexKey = "TempAuditOperationIdIndex";

        private static string storeKeyName = "o365.audit.tempOperationIds";

        /// <summary>
        /// Keyed by the sheetId column of the "meta" sheet. Each operation sheet finds its category
        /// here by its own sheet name, so sheet names must equal sheetId values.
        /// </summary>
        public static Dictionary<string, AuditOperationCategoryInfo> metainfo;

        /// <summary>
        /// The order matters: LoadTempOperationIdCollection decides whether a cached temporary id
        /// is now superseded by checking ItemsByWorkLoad, which only holds spreadsheet operations
        /// once Initialize has run.
        /// </summary>
        public static void init()
        {
            Initialize();
            LoadTempOperationIdCollection();
        }

        private static void Initialize()
        {
            try
            {
                // Both workload maps are replaced on each call. ItemsById is not cleared; it is
                // taken from AuditOperation's per-product data below.
                ItemsByWorkLoad = new Dictionary<string, Dictionary<string, AuditOperation>>();
                RemovedTempItemsByWorkLoad = new Dictionary<string, Dictionary<string, AuditOperation>>();

                // The product id from the current call context selects which product's operation
                // and category data are loaded and shared.
                int productId = ProductCore.Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                AuditOperation.InitData(productId);
                AuditOperationCategory.InitData(productId);

                ItemsById = AuditOperation.itemsById[productId];
                AuditOperationCategoryInfo.Items = AuditOperationCategory.items[productId];

                TempItemsById = new Dictionary<int, AuditOperation>();
                metainfo = new Dictionary<string, AuditOperationCategoryInfo>();

                excelUtil = new ExcelUtil(fileLocation);
                excelWorkBook = excelUtil.getExcelWorkBook();

                // Each "meta" row parses its own Workload value, then goes into the category Items
                // by indexId and into metainfo by sheetId. When a key repeats, the first row is
                // kept.
                ExcelLoader.LoadExcelSheet1<AuditOperationCategoryInfo>(fileLocation, "meta", (categoryInfo) => {
                    categoryInfo.Parse(categoryInfo.Workload);

                    if (AuditOperationCategoryInfo.Items.NotContainsKey(categoryInfo.indexId))
                        AuditOperationCategoryInfo.Items.Add(categoryInfo.indexId, categoryInfo);

                    if (metainfo.NotContainsKey(categoryInfo.sheetId))
                        metainfo.Add(categoryInfo.sheetId, categoryInfo);
                    
                    return true;
                });

                // Index 0 is skipped. Every other sheet is read as a list of operations belonging
                // to the category whose sheetId equals the sheet name.
                for (int i = 1; i < excelWorkBook.NumberOfSheets; i++)
                {
                    string sheetName = excelWorkBook.GetSheetAt(i)?.SheetName;

                    // The lambda parameter is a row of type AuditOperation. metaProps carries
                    // further per-row values that are read by key below.
                    ExcelLoader.LoadExcelSheet1<AuditOperation>(fileLocation, sheetName, null, (AuditOperationInfo, metaProps) =>
                    {
                        try
                        {
                            AuditOperationInfo.categoryId = metainfo[sheetName].indexId;
                            // Turns a camel-case friendly name into space-separated words through
                            // AuditValueTransformer.
                            AuditOperationInfo.friendlyName = AuditValueTransformer.CamelCaseToSpaceSeparatorIgnoringPsCmdlet(AuditOperationInfo.friendlyName);

                            // The same operation object is registered under every workload of its
                            // category.
                            foreach (var wl in metainfo[sheetName].Workload)
                            {
                                if (ItemsByWorkLoad.NotContainsKey(wl))
                                {
                                    ItemsByWorkLoad[wl] = new Dictionary<string, AuditOperation>();
                                }
                                // Normalized key: "Add member to group." becomes
                                // "addmembertogroup". Add throws when the normalized name already
                                // exists in that workload; the catch below then logs the error and
                                // returns false for the row.
                                ItemsByWorkLoad[wl].Add(AuditOperationInfo.operation.ToLower().Replace(" ", "").Replace(".", ""), AuditOperationInfo);
                            }

                            // The first row seen for an operationId is kept in ItemsById.
                            if (ItemsById.NotContainsKey(AuditOperationInfo.operationId))
                                ItemsById.Add(AuditOperationInfo.operationId, AuditOperationInfo);

                            // Every loaded row also becomes an entry of the "auditEventsAll"
                            // report enum, built by GetEnumConfig.
                            ReportEnums.Add("auditEventsAll", GetEnumConfig(AuditOperationInfo));

                            // An AuditInfo is built only when the row has extra properties. Each
                            // key is optional, and a null value maps to 0, null or false.
                            if (metaProps.Count > 0)
                            {
                                AuditInfo auditInfo = new AuditInfo();
                                auditInfo.OperationId = AuditOperationInfo.operationId;
                                if (metaProps.ContainsKey("revertReportId"))
                                    auditInfo.revertReportId = metaProps["revertReportId"] == null ? 0 : int.Parse(metaProps["revertReportId"].ToString());
                                if (metaProps.ContainsKey("revertOperation"))
                                    auditInfo.revertOperation = metaProps["revertOperation"] == null ? null : metaProps["revertOperation"].ToString();
                                if (metaProps.ContainsKey("CallBackClassName"))
                                    auditInfo.CallBackClassName = metaProps["CallBackClassName"] == null ? null : metaProps["CallBackClassName"].ToString();
                                if (metaProps.ContainsKey("CallBackMethodName"))
                                    auditInfo.CallBackMethodName = metaProps["CallBackMethodName"] == null ? null : metaProps["CallBackMethodName"].ToString();
                                if (metaProps.ContainsKey("PreInsertFunction"))
                                    auditInfo.PreInsertFunction = metaProps["PreInsertFunction"] == null ? null : metaProps["PreInsertFunction"].ToString();
                                // bool.Parse accepts only "True" or "False" in any case. Any other
                                // text throws, so the row is logged and rejected.
                                if (metaProps.ContainsKey("IsMultiValueProperty"))
                                    auditInfo.IsMultiValueProperty = bool.Parse(metaProps["IsMultiValueProperty"] == null ? false.ToString() : metaProps["IsMultiValueProperty"].ToString());
                                // Reads JSON text into nested dictionaries. Malformed JSON throws
                                // and rejects the row through the catch.
                                if (metaProps.ContainsKey("objDetail"))
                                    auditInfo.objDetail = metaProps["objDetail"] == null ? null :
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object>>>>(metaProps["objDetail"].ToString());
                                if (metaProps.ContainsKey("parseInfo"))
                                    auditInfo.parseInfo = metaProps["parseInfo"] == null ? null :
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, object>>>>(metaProps["parseInfo"].ToString());
                                if (metaProps.ContainsKey("defaultValueCM"))
                                    auditInfo.defaultValueCM = metaProps["defaultValueCM"] == null ? null :
                                        Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(metaProps["defaultValueCM"].ToString());
                                if (metaProps.ContainsKey("persistentModel") && metaProps["persistentModel"] != null)
                                    auditInfo.persistentModel = metaProps["persistentModel"].ToString();

                                // A name that is present but empty or not a CollectionType member
                                // (the match is case-sensitive) falls back to Organization_Wide.
                                // If the key is absent or its value is null, the property is left
                                // unset.
                                if (metaProps.ContainsKey("CollectionType") && metaProps["CollectionType"] != null)
                                {
                                    auditInfo.CollectionType = CollectionType.Organization_Wide;
                                    var val = metaProps["CollectionType"]?.ToString();
                                    if (!val.IsNullOrEmpty() && Enum.IsDefined(typeof(CollectionType), val))
                                    {
                                        auditInfo.CollectionType = (CollectionType)Enum.Parse(typeof(CollectionType), val);
                                    }
                                }

                                AuditInfo.AddAuditInfo(ModulesEnum.o365, auditInfo);
                            }

                            return true;
                        }
                        catch(Exception ex)
                        {
                            // A failure here affects only this row. The loader is told false, and
                            // the other rows and sheets continue.
                            Log.Exception(ex);
                            return false;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure outside the row callbacks stops the rest of the load. The maps keep
                // whatever was added before it.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Restores temporary ids from the cache. If nothing is cached, it returns before patching
        /// or saving to the store.
        /// </summary>
        private static void LoadTempOperationIdCollection()
        {
            try
            {
                var tempOperationIdCollection = CacheManager.Get<Dictionary<string, Dictionary<string, int>>>(TempAuditOperationIdCollectionKey);
                if (tempOperationIdCollection == null) return;

                foreach (var workloadMappedOperationIds in tempOperationIdCollection)
                {
                    string workload = workloadMappedOperationIds.Key;
                    foreach (var operationIdMap in workloadMappedOperationIds.Value)
                    {
                        int operationId = operationIdMap.Value;
                        string operation = operationIdMap.Key;

                        // A restored entry has no categoryId set, and its friendly name is the
                        // normalized operation key.
                        AuditOperation operationInfo = new AuditOperation
                        {
                            operationId = operationId,
                            operation = operation,
                            friendlyName = operation
                        };

                        // The spreadsheet now defines this operation, so the spreadsheet entry
                        // stays in the maps and the temporary one is queued for patching.
                        if (ItemsByWorkLoad.ContainsKey(workload) && ItemsByWorkLoad[workload].ContainsKey(operation))
                        {
                            if (!RemovedTempItemsByWorkLoad.ContainsKey(workload))
                                RemovedTempItemsByWorkLoad[workload] = new Dictionary<string, AuditOperation>();
                            RemovedTempItemsByWorkLoad[workload][operation] = operationInfo;
                        }
                        else
                        {
                            // Temporary ids for workloads that the spreadsheet does not know are
                            // dropped from memory with a warning. They stay in the cached
                            // collection.
                            if (ItemsByWorkLoad.NotContainsKey(workload))
                            {
                                Log.Warn($"Incorrect Workload found: '{workload}' for operation '{operation}'");
                                continue;
                            }

                            // The entry is added to all three maps so that GetId and Transform
                            // resolve it like a spreadsheet operation.
                            ItemsByWorkLoad[workload][operation] = operationInfo;
                            ItemsById[operationId] = operationInfo;
                            TempItemsById[operationId] = operationInfo;
                        }
                    }
                }
                // Patching runs before the remaining temporary ids are saved to the store.
                RemoveFromTempID();
                KeyValueStore.Add(storeKeyName, TempItemsById, 0L, null, true);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Hands out a new id for an operation that is missing from the lookups. If the cached
        /// index is -3, the new id is -4; it is written back as the index, added to the cached
        /// collection and registered in memory. Returns 0 if anything fails.
        /// </summary>
        private static int GetTempOperationId(string workload, string operation, int recordType)
        {
            try
            {
                int tempOperationId = CacheManager.Get<int>(TempAuditOperationIdIndexKey);
                tempOperationId--;

                var tempOperationIdCollection = CacheManager.Get<Dictionary<string, Dictionary<string, int>>>(TempAuditOperationIdCollectionKey) ?? new Dictionary<string, Dictionary<string, int>>();

                // Makes the id known to the lookups that Transform reads, by workload and by id.
                void Register(int id)
                {
                    if (!ItemsByWorkLoad.ContainsKey(workload))
                        ItemsByWorkLoad[workload] = new Dictionary<string, AuditOperation>();

                    ItemsByWorkLoad[workload][operation] = new AuditOperation
                    {
                        operationId = id,
                        operation = operation,
                        friendlyName = operation
                    };

                    ItemsById[id] = ItemsByWorkLoad[workload][operation];
                    TempItemsById[id] = ItemsByWorkLoad[workload][operation];
                }

                if (!tempOperationIdCollection.ContainsKey(workload))
                    tempOperationIdCollection[workload] = new Dictionary<string, int>();

                // The cache already has an id for this pair, so that id is reused and registered
                // again in memory. The decremented value is dropped and the index is not advanced.
                if (tempOperationIdCollection[workload].ContainsKey(operation))
                {
                    Log.Enabled("This should not be executed. It may due to tempOperationIdCollection initialization error. " + workload + ":" + operation);
                    DataDiscoveryHandler.SaveDiscoveredData(workload + ":" + operation, operation, Common.Utils.Purpose.Activity, ProductName.Office365.ToString(), FeatureName.AuditOperations.ToString());
                    int cachedId = tempOperationIdCollection[workload][operation];
                    Register(cachedId);
                    return cachedId;
                }

                // The index is stored before the collection, so the next call continues from this
                // id.
                CacheManager.Put(TempAuditOperationIdIndexKey, tempOperationId);

                tempOperationIdCollection[workload][operation] = tempOperationId;
                CacheManager.Put(TempAuditOperationIdCollectionKey, tempOperationIdCollection);

                Register(tempOperationId);

                // The store is rewritten with every temporary id known so far, including the new
                // one.
                KeyValueStore.Add(storeKeyName, TempItemsById, 0L, null, false);

                Log.Enabled($"UnknownAuditOperation: {workload}:{recordType}:{operation}:{tempOperationId}");
                // Reports each new unknown operation, with workload, record type and operation,
                // together with its temporary id.
                Tracker.UpdateAppEvent("UnknownAuditOperation", $"{workload}:{recordType}:{operation}", tempOperationId);
                DataDiscoveryHandler.SaveDiscoveredData(workload + ":" + operation, operation, Common.Utils.Purpose.Activity, ProductName.Office365.ToString(), FeatureName.AuditOperations.ToString());

                return tempOperationId;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return 0;
            }
        }

        /// <summary>
        /// Resolves an operation id. The operation is lower-cased with spaces and dots removed, and
        /// the workload is used exactly as given. Example: workload "Exchange" and "New-Inbox
        /// Rule." become the key "new-inboxrule"; if it is missing, a temporary id is created under
        /// that normalized name. A null operation throws in ToLower, and the catch makes the method
        /// return 0.
        /// </summary>
        public static int GetId(string workload, string operation, int recordType)
        {
            try
            {
                operation = operation.ToLower().Replace(" ", "").Replace(".", "");

                return ItemsByWorkLoad.ContainsKey(workload) && ItemsByWorkLoad[workload].ContainsKey(operation) ?
                        ItemsByWorkLoad[workload][operation].operationId :
                        GetTempOperationId(workload, operation, recordType);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "workload:" + workload + " operation:" + operation);
            }
            return 0;
        }

        /// <summary>
        /// Fills the record's ids in place and returns the same object. CategoryId is read through
        /// ItemsById with the id just resolved, so a temporary operation yields the category its
        /// entry carries, which is never set in this class.
        /// </summary>
        public static AuditRecord Transform(AuditRecord auditRecord)
        {
            auditRecord.OperationId = GetId(auditRecord.Workload, auditRecord.Operation, auditRecord.RecordType);
            auditRecord.CategoryId = ItemsById[auditRecord.OperationId].categoryId;
            auditRecord.WorkloadId = auditRecord.Workload.GetId();
            
            return auditRecord;
        }

        /// <summary>
        /// For each queued operation, the method removes it from the cached collection. It then
        /// rewrites AuditRecord and AggregatedAuditOperation rows from the temporary id to the
        /// spreadsheet id and category, and reports the number of records changed. The trimmed
        /// collection is saved back to the cache only after every queued entry has been handled.
        /// </summary>
        public static void RemoveFromTempID()
        {
            try
            {
                if (RemovedTempItemsByWorkLoad.Count > 0)
                {
                    Log.Info("Patching removed tempIds...");
                    var tempOperationIdCollection = CacheManager.Get<Dictionary<string, Dictionary<string, int>>>(TempAuditOperationIdCollectionKey);
                    Dictionary<string, int> updatedTempIdCollection = new Dictionary<string, int>();

                    foreach (var workloadMapRemovedItems in RemovedTempItemsByWorkLoad)
                    {
                        string workload = workloadMapRemovedItems.Key;
                        Log.Info("Patching started for workload: " + workload);
                        foreach (var operationMapRemovedItem in workloadMapRemovedItems.Value)
                        {
                            string operation = operationMapRemovedItem.Key;
                            int operationId = operationMapRemovedItem.Value.operationId;
                            Log.Info("Patching operation: " + operation);

                            // The cached collection is the same source that filled the queue in
                            // LoadTempOperationIdCollection, so the workload key is expected to be
                            // present here.
                            tempOperationIdCollection[workload].Remove(operation);
                            int recordsUpdated = AuditRecord.UpdateTempOperationId(operationId, ItemsByWorkLoad[workload][operation].operationId, ItemsByWorkLoad[workload][operation].categoryId);
                            AggregatedAuditOperation.UpdateTempOperationId(operationId, ItemsByWorkLoad[workload][operation].operationId, ItemsByWorkLoad[workload][operation].categoryId);

                            Tracker.UpdateAppEvent("UnknownAuditOperationOK", $"{workload}:{operation}:{recordsUpdated}");
                            updatedTempIdCollection.Add(workload + ":" + operation, recordsUpdated);
                        }
                    }

                    CacheManager.Put(TempAuditOperationIdCollectionKey, tempOperationIdCollection);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Builds the report enum entry: the id as value, the trimmed operation as name, the
        /// friendly name for display, plus the color.
        /// </summary>
        private static EnumConfig GetEnumConfig(AuditOperation operationInfo)
        {
            var enumConfig = new EnumConfig();
            enumConfig.value = operationInfo.operationId;
            enumConfig.name = operationInfo.operation.Trim();
            enumConfig.displayName = operationInfo.friendlyName;
            enumConfig.color = operationInfo.color;

            return enumConfig;
        }

        private static void ParseWorkload(AuditRecord auditRecord)
        {
            
        }
    }
}
