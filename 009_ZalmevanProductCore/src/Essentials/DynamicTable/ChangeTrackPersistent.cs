/*
 * Loads the change-tracking setup for one audit module from an Excel workbook and keeps it in
 * static lookup tables that the getters at the end read. Initialize reads the "Meta" sheet first,
 * turning each row into a ChangeTrackPersistent and registering its snapshot table names,
 * notification links and sync job. It then loads the "PersistentAttributes" sheet and every other
 * sheet, where each other sheet's name must match a Meta row's name. After that, UpdatePrimaryKeys
 * rebuilds the primary and common attributes of each tracked model's snapshot tables. The static
 * dictionaries only grow: nothing shown here clears them, so a second Initialize adds to what the
 * first stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Audit;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.DynamicTable
{
    public class ChangeTrackPersistent
    {

        public static string ChangeTrackKey = "ChangeTrack";
        /// <summary>
        /// Instances are filled from rows of the "Meta" sheet by ExcelLoader, so these properties
        /// take their values from that sheet's cells.
        /// </summary>
        public virtual string persistentModelNameSpace { get; set; }
        public virtual string name { get; set; }
        public virtual bool isCombinedPersistentModel { get; set; }
        public virtual string syncJob { get; set; }
        public virtual string scopeName { get; set; }
        public virtual string combinedPersistentModel { get; set; }
        public virtual string notificationMappedPersistent { get; set; }
        public virtual int createdOperationId { get; set; }
        public virtual int deletedOperationId { get; set; }
        public virtual int restoredOperationId { get; set; }

        /// <summary>
        /// Attribute lists per combined table name, split by the row's isPrimaryAttribute flag:
        /// primary rows go to PersistentPrimaryAttributes and all others go here.
        /// </summary>
        public static Dictionary<string, List<Attributes>> PersistentAttributes = new Dictionary<string, List<Attributes>>();
        public static Dictionary<string, List<Attributes>> PersistentPrimaryAttributes = new Dictionary<string, List<Attributes>>();
        /// <summary>
        /// Keyed by the syncJob text; a model with no sync job is left out, and several models can
        /// share one job's list.
        /// </summary>
        public static Dictionary<string, List<ChangeTrackPersistent>> changeTrackPersistentBySyncJob = new Dictionary<string, List<ChangeTrackPersistent>>();
        /// <summary>
        /// Keyed by the persistentModelNameSpace text from the sheet, not by the resolved type's
        /// FullName that persistentToAuditDataModule uses.
        /// </summary>
        public static Dictionary<string, ChangeTrackPersistent> changeTrackInfoByPersistent = new Dictionary<string, ChangeTrackPersistent>();
        public static Dictionary<string, AuditDataModule> persistentToAuditDataModule = new Dictionary<string, AuditDataModule>();

        /// <summary>
        /// Initializes the change track information from the specified excel file.
        /// </summary>
        /// <param name="fileLocation">The location of the change track information excel.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        public static void Initialize(string fileLocation, AuditDataModule auditDataModule)
        {
            // A failure anywhere in this block stops the remaining sheets and also skips the
            // SnapshotConfig, PuRule and primary-key steps below; it is only logged.
            try
            {
                // Maps a Meta row's name to its row, so a later sheet with that same name knows
                // which tracked model its attribute rows belong to.
                var primaryKeyInfoBySheetName = new Dictionary<string, ChangeTrackPersistent>();
                ExcelUtil excelUtil = new ExcelUtil(fileLocation);
                // The workbook is used only to list sheet names; the same ExcelUtil instance is
                // passed to every ExcelLoader call.
                var workBook = excelUtil.getExcelWorkBook();
                /*
                 * Load the sheet meta and load the sheet name as map key for futher process
                 */
                ExcelLoader.LoadExcelSheet1<ChangeTrackPersistent>(fileLocation, sheetName: "Meta", callBack: (changeTrackPersistent) =>
                {
                    try
                    {
                        // Only rows whose model type can be resolved are stored; a row that fails
                        // here leaves its mapper sheet unmatched, so that sheet's rows are ignored
                        // later.
                        if (AddTrackingPersistent(changeTrackPersistent, auditDataModule))
                        {
                            primaryKeyInfoBySheetName[changeTrackPersistent.name] = changeTrackPersistent;
                            changeTrackInfoByPersistent[changeTrackPersistent.persistentModelNameSpace] = changeTrackPersistent;
                        }
                        // Returns true even when the row is not tracked; false is returned only
                        // when an exception was thrown and logged.
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                    return false;
                },
                    excelUtil: excelUtil);

                // Meta has already been read above, so the loop skips it and handles every other
                // sheet in workbook order.
                for (int currentExcelIndex = 0; currentExcelIndex < workBook.NumberOfSheets; currentExcelIndex++)
                {
                    var currentSheetName = workBook.GetSheetAt(currentExcelIndex).SheetName;
                    if (currentSheetName == "Meta")
                    {
                        continue;
                    }
                    else if (currentSheetName == "PersistentAttributes")
                    {
                        // This sheet uses the callback that also receives extraProps, because
                        // AddPeristentAttributes reads persistentModelNameSpace and
                        // isPrimaryAttribute from it.
                        ExcelLoader.LoadExcelSheet1<Attributes>(
                             fileLocation: fileLocation,
                             sheetName: "PersistentAttributes",
                             callBack: null,
                             callbackWithMissingProps: (attribute, extraProps) =>
                             {
                                 AddPeristentAttributes(attribute, extraProps, auditDataModule);
                                 return true;
                             },
                             excelUtil: excelUtil);
                    }
                    else
                    {
                        // Any other sheet is treated as a column mapping for the Meta row with the
                        // same name as the sheet.
                        ExcelLoader.LoadExcelSheet1<CMAttributeMapper>(
                             fileLocation: fileLocation,
                             sheetName: currentSheetName,
                             callBack: (attribute) =>
                             {
                                 try
                                 {
                                     // A sheet with no matching Meta row, or whose model type was
                                     // not found, adds nothing and every row returns false.
                                     if (primaryKeyInfoBySheetName.ContainsKey(currentSheetName))
                                     {
                                         AddMapperAttributes(attribute, primaryKeyInfoBySheetName[currentSheetName], auditDataModule);
                                         return true;
                                     }
                                 }
                                 catch (Exception e)
                                 {
                                     Log.Exception(e);
                                 }
                                 return false;
                             },
                             excelUtil: excelUtil);
                    }

                }
                // These three run only after all sheets are read, and UpdatePrimaryKeys goes last
                // for this audit module.
                SnapshotConfig.Initialize(auditDataModule);
                PuRule.Initialize(auditDataModule);
                UpdatePrimaryKeys(auditDataModule);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Adds the tracking persistent.
        /// </summary>
        /// <param name="changeTrackPersistent">The track persistent.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        /// <returns><c>true</c> if the persistent model type is found and tracked, <c>false</c> otherwise.</returns>
        public static bool AddTrackingPersistent(ChangeTrackPersistent changeTrackPersistent, AuditDataModule auditDataModule)
        {
            // Resolves the model type from the full name in the sheet; an unknown name returns
            // false and nothing else is registered for that row.
            var persistentType = ReportConfigCache.GetPersistentModelTypeForFullName(changeTrackPersistent.persistentModelNameSpace);
            if (persistentType == null)
            {
                return false;
            }

            // Keyed by the resolved type's FullName; GetAuditDataModuleForPersistent reads this
            // map.
            persistentToAuditDataModule[persistentType.FullName] = auditDataModule;
            SnapshotConfig.AddTrackedPersistentModel(auditDataModule, changeTrackPersistent.persistentModelNameSpace);
            // Builds a two-way link: each tracked model points to one notification model, and each
            // notification model keeps a list of the tracked models that point to it.
            if (!changeTrackPersistent.notificationMappedPersistent.IsNullOrEmpty())
            {
                SnapshotConfig.notificationPersistentByTrackedMap[persistentType.FullName] = changeTrackPersistent.notificationMappedPersistent;
                if (!SnapshotConfig.trackedPersistentByNotificationMap.ContainsKey(changeTrackPersistent.notificationMappedPersistent)) SnapshotConfig.trackedPersistentByNotificationMap[changeTrackPersistent.notificationMappedPersistent] = new List<string>();
                SnapshotConfig.trackedPersistentByNotificationMap[changeTrackPersistent.notificationMappedPersistent].Add(persistentType.FullName);
            }

            // The combined name is used only when the flag is set and a combined name is given;
            // otherwise the row's own name becomes the snapshot table name with false as the last
            // argument.
            if (changeTrackPersistent.isCombinedPersistentModel && changeTrackPersistent.combinedPersistentModel != null)
            {
                SnapshotConfig.AddSnapshotTableName(auditDataModule.ToString(), changeTrackPersistent.persistentModelNameSpace, changeTrackPersistent.combinedPersistentModel, true);
            }
            else
            {
                SnapshotConfig.AddSnapshotTableName(auditDataModule.ToString(), changeTrackPersistent.persistentModelNameSpace, changeTrackPersistent.name, false);
            }

            // Rows with an empty syncJob are still tracked but are not listed under any sync job.
            if (!changeTrackPersistent.syncJob.IsNullOrEmpty())
            {
                if (changeTrackPersistentBySyncJob.NotContainsKey(changeTrackPersistent.syncJob)) changeTrackPersistentBySyncJob[changeTrackPersistent.syncJob] = new List<ChangeTrackPersistent>();
                changeTrackPersistentBySyncJob[changeTrackPersistent.syncJob].Add(changeTrackPersistent);
            }

            return true;
        }

        /// <summary>
        /// Adds the mapper attributes.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <param name="changeTrackPersistent">The change track persistent.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        /// <returns>System.Boolean.</returns>
        public static bool AddMapperAttributes(CMAttributeMapper attribute, ChangeTrackPersistent changeTrackPersistent, AuditDataModule auditDataModule)
        {
            // Both caches are static members of CMAttributeMapper, so the changes made below are
            // seen by all of its users.
            var graphPersistentMapping = CMAttributeMapper.GraphPersistentMapping;
            var defaultValueDeleteCache = CMAttributeMapper.defaultValueDeleteCache;
            string persitentModelName = changeTrackPersistent.persistentModelNameSpace;
            // Primary-key rows are stored against the attribute-history table of the combined
            // model when the persistent is combined, else against the persistent itself.
            if (attribute.isPrimaryKey)
            {
                var tabelName = changeTrackPersistent.isCombinedPersistentModel ? changeTrackPersistent.combinedPersistentModel : persitentModelName;
                var attributeHistoryTableName = SnapshotConfig.GetSnapshotTableName(tabelName, SnapshotTable.AttributeHistory);
                PrimaryKeyHandler.AddPrimaryKeyInfo(attributeHistoryTableName, attribute);
            }
            else
            {
                // For a non-key row, sourceName maps to targetName; when a sourceName repeats, the
                // first row read is kept and later ones are skipped.
                if (graphPersistentMapping.NotContainsKey(persitentModelName))
                    graphPersistentMapping.Add(persitentModelName, new Dictionary<string, string>());
                if (!attribute.targetName.IsNullOrEmpty() && !attribute.sourceName.IsNullOrEmpty() &&
                    graphPersistentMapping[persitentModelName].NotContainsKey(attribute.sourceName))
                    graphPersistentMapping[persitentModelName].Add(attribute.sourceName, attribute.targetName);
                // A callback is registered only when both a class type and a method name are set;
                // it is keyed by the model and the targetName.
                if (attribute.callBackClassType != null && !attribute.callBackMethodName.IsNullOrEmpty()) ChangeManagementCallbackService.AddChangeManagementCallbackService(persitentModelName, attribute.targetName, attribute.callBackClassType.FullName, attribute.callBackMethodName, attribute.isLiveTrigger);
            }
            // This check runs for primary-key rows too; a later row with the same targetName
            // replaces the earlier default value.
            if (attribute.forDelete && !attribute.targetName.IsNullOrEmpty())
            {
                if (defaultValueDeleteCache.NotContainsKey(persitentModelName)) defaultValueDeleteCache[persitentModelName] = new Dictionary<string, object>();
                defaultValueDeleteCache[persitentModelName][attribute.targetName] = attribute.defaultValue;
            }
            // Always returns true; problems surface only as exceptions, which Initialize's
            // callback logs.
            return true;
        }

        /// <summary>
        /// Adds the peristent attributes.
        /// </summary>
        /// <param name="attribute">The attribute.</param>
        /// <param name="extraProps">The extra props.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        /// <returns>System.Boolean.</returns>
        public static bool AddPeristentAttributes(Attributes attribute, Dictionary<string, Object> extraProps, AuditDataModule auditDataModule)
        {
            try
            {
                // Only the last dot-separated part of the namespace is kept: "A.B.Users" becomes
                // "Users"; without that column the empty string is passed on.
                string persistentModelFullName = "";
                if (extraProps.ContainsKey("persistentModelNameSpace"))
                {
                    persistentModelFullName = extraProps["persistentModelNameSpace"].ToString().Split('.').LastOrDefault();
                }
                var tableName = SnapshotConfig.GetCombinedPersistentModelName(persistentModelFullName, auditDataModule.ToString());
                // isPrimaryAttribute is parsed with bool.Parse, so a cell that is not "true" or
                // "false" throws, is logged below, and the row is not stored.
                if (extraProps.ContainsKey("isPrimaryAttribute") && bool.Parse(extraProps["isPrimaryAttribute"].ToString()))
                {
                    if (PersistentPrimaryAttributes.NotContainsKey(tableName))
                    {
                        PersistentPrimaryAttributes.Add(tableName, new List<Attributes>());
                    }
                    PersistentPrimaryAttributes[tableName].Add(attribute);
                    // A primary attribute goes only into PersistentPrimaryAttributes and returns
                    // early, so it is never added to PersistentAttributes as well.
                    return true;
                }
                else
                {
                    if (PersistentAttributes.NotContainsKey(tableName))
                    {
                        PersistentAttributes.Add(tableName, new List<Attributes>());
                    }
                }
                PersistentAttributes[tableName].Add(attribute);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Returns true on both success and a logged exception.
            return true;
        }

        /// <summary>
        /// Updates the primary keys.
        /// </summary>
        /// <param name="auditDataModule">The audit data module.</param>
        public static void UpdatePrimaryKeys(AuditDataModule auditDataModule)
        {
            // For each tracked model of this audit module, three snapshot tables are refreshed; a
            // failure on one model is logged and the loop moves to the next.
            var persistents = SnapshotConfig.GetTrackedPersistentModelForAuditModule(auditDataModule.ToString());
            foreach (var persistent in persistents)
            {
                try
                {
                    //Update primary keys for summary and history tables
                    var summaryTable = SnapshotConfig.GetSnapshotTableName(persistent, SnapshotTable.ObjectSummary);
                    // The summary and object-history tables take keys and common attributes from
                    // SnapshotMetaInfo and are added without an AttributesCache.
                    var summaryType = ReportConfigCache.GetPersistentModelType(summaryTable);
                    var summaryPrimaryKeys = SnapshotMetaInfo.GetPrimaryKey(summaryTable);
                    var summaryCommonAttributes = SnapshotMetaInfo.GetCommonAttributes(summaryTable);
                    AddPrimaryAttributes(summaryType, summaryPrimaryKeys);
                    AddCommonAttributes(summaryType, summaryCommonAttributes);
                    var objectHistoryTable = SnapshotConfig.GetSnapshotTableName(persistent, SnapshotTable.ObjectHistory);
                    var objectHistoryType = ReportConfigCache.GetPersistentModelType(objectHistoryTable);
                    var objectHistorypPrimaryKeys = SnapshotMetaInfo.GetPrimaryKey(objectHistoryTable);
                    var objectHistoryCommonAttributes = SnapshotMetaInfo.GetCommonAttributes(objectHistoryTable);
                    AddPrimaryAttributes(objectHistoryType, objectHistorypPrimaryKeys);
                    AddCommonAttributes(objectHistoryType, objectHistoryCommonAttributes);

                    //Update primary keys in attribute summary
                    var attributeSummaryTable = SnapshotConfig.GetSnapshotTableName(persistent, SnapshotTable.AttributeSummary);
                    var attributeSummaryType = ReportConfigCache.GetPersistentModelType(attributeSummaryTable);
                    // The attribute-summary table works differently: its cache is loaded first,
                    // its stored Attributes rows are deleted, the keys and common attributes are
                    // added, and the cache is persisted and read back.
                    AttributesCache attributeSummaryCache = AttributesCache.Load(attributeSummaryType, attributeSummaryType.FullName);
                    // The delete has to come before Persist, so that the stored rows for this
                    // model are rebuilt from the cache rather than kept beside it.
                    DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", attributeSummaryType.FullName));
                    var attributeSummaryPrimaryKeys = SnapshotConfig.GetPrimaryAttributes(attributeSummaryTable);
                    var attributeSummaryCommonAttributes = SnapshotConfig.GetCommonAttributes(attributeSummaryTable);
                    AddPrimaryAttributes(attributeSummaryType, attributeSummaryPrimaryKeys, attributeSummaryCache);
                    AddCommonAttributes(attributeSummaryType, attributeSummaryCommonAttributes, attributeSummaryCache);
                    attributeSummaryCache.Persist();
                    // Reloads from the database so the in-memory attributes match what Persist
                    // just wrote.
                    AttributesCache.LoadAttributeFromDb(attributeSummaryType.FullName, attributeSummaryType);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }
        /// <summary>
        /// Attributes with an attributeId of 0 are not added to the global cache, but they still go
        /// to attributesCache when one is passed.
        /// </summary>
        public static void AddCommonAttributes(Type type, List<Attributes> commonAttributes, AttributesCache attributesCache = null)
        {
            var persistentModel = type.FullName;
            foreach (var commonAttribute in commonAttributes)
            {
                if (commonAttribute.attributeId != 0) AttributesCache.AddAttribute(persistentModel, commonAttribute);

                attributesCache?.prepareAttributesCacheProps(commonAttribute, new Dictionary<string, Object>());
            }
        }

        /// <summary>
        /// Positions in the primary-key list start at 1 and count only attributes with a nonzero
        /// id: ids 5, 0, 9 give 5 at position 1 and 9 at position 2.
        /// </summary>
        public static void AddPrimaryAttributes(Type type, List<Attributes> primaryAttributes, AttributesCache attributesCache = null)
        {
            int CurrentPosition = 0;
            var persistentModel = type.FullName;
            foreach (var primaryAttribute in primaryAttributes)
            {
                try
                {
                    if (primaryAttribute.attributeId != 0)
                    {
                        AttributesCache.AddAttribute(persistentModel, primaryAttribute);
                        AttributesCache.AddAttributeIdInPrimaryKeyList(persistentModel, ++CurrentPosition, primaryAttribute.attributeId);
                    }
                    // Global identifiers are registered even when attributeId is 0, in which case
                    // that 0 is the id that gets registered.
                    if (!primaryAttribute.globalIdentifier.IsNullOrEmpty())
                    {
                        foreach (var globalIdentifier in primaryAttribute.globalIdentifier)
                        {
                            GlobalAttributeReference.Add(type, globalIdentifier, primaryAttribute.attributeId);
                        }
                    }

                    attributesCache?.prepareAttributesCacheProps(primaryAttribute, new Dictionary<string, Object>());
                }
                catch (Exception e)
                {
                    // Each failing attribute is logged with its name and model, and the loop goes
                    // on to the next one without using up a position.
                    Log.Exception(e, "Problem in the attribute : " + primaryAttribute.attributeName + " of persistent : " + type.FullName);
                }

            }
        }

        /// <summary>
        /// Gets the persistent attributes.
        /// </summary>
        /// <param name="persistentModel">The persistent model.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        /// <returns>System.Collections.Generic.List&lt;Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes&gt;.</returns>
        public static List<Attributes> GetPersistentAttributes(string persistentModel, string auditDataModule)
        {
            // The arguments are passed in the order the local helper takes them, as
            // AddPeristentAttributes does when it stores the list.
            var combinedModel = SnapshotConfig.GetCombinedPersistentModelName(persistentModel, auditDataModule);
            // Returns the stored list itself, so changes the caller makes to it are seen by later
            // callers; an unknown model gets a new empty list.
            if (PersistentAttributes.ContainsKey(combinedModel))
            {
                return PersistentAttributes[combinedModel];
            }
            return new List<Attributes>();
        }

        /// <summary>
        /// Gets the persistent primary attributes.
        /// </summary>
        /// <param name="persistentModel">The persistent model.</param>
        /// <param name="auditDataModule">The audit data module.</param>
        /// <returns>System.Collections.Generic.List&lt;Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes&gt;.</returns>
        public static List<Attributes> GetPersistentPrimaryAttributes(string persistentModel, string auditDataModule)
        {
            // Same lookup as GetPersistentAttributes, but over PersistentPrimaryAttributes; an
            // unknown model gets a new empty list.
            var combinedModel = SnapshotConfig.GetCombinedPersistentModelName(persistentModel, auditDataModule);
            {
                if (PersistentPrimaryAttributes.ContainsKey(combinedModel))
                {
                    return PersistentPrimaryAttributes[combinedModel];
                }
            }
            return new List<Attributes>();
        }

        /// <summary>
        /// Gets the change track information for synchronize job.
        /// </summary>
        /// <param name="syncJobName">Name of the synchronize job.</param>
        /// <returns>List&lt;ChangeTrackPersistent&gt;.</returns>
        public static List<ChangeTrackPersistent> GetChangeTrackInfoForSyncJob(string syncJobName)
        {
            // Returns the stored list for the job, or a new empty list when the job has no tracked
            // models.
            if (changeTrackPersistentBySyncJob.ContainsKey(syncJobName))
                return changeTrackPersistentBySyncJob[syncJobName];
            return new List<ChangeTrackPersistent>();
        }


        /// <summary>
        /// The key is the persistentModelNameSpace text as written in the Meta sheet; unlike the
        /// other getters, an unknown key returns null.
        /// </summary>
        public static ChangeTrackPersistent GetChangeTrackPersistents(string persistent)
        {
            if (changeTrackInfoByPersistent.ContainsKey(persistent))
                return changeTrackInfoByPersistent[persistent];
            return null;
        }

        /// <summary>
        /// Gets the change track information for synchronize job depends upon its scope.
        /// </summary>
        /// <param name="syncJobName">Name of the synchronize job.</param>
        /// <param name="persistentModelFullName">Full name of the persistent model.</param>
        /// <returns>ChangeTrackPersistent.</returns>
        public static ChangeTrackPersistent GetChangeTrackPersistent(string syncJobName, string persistentModelFullName)
        {
            // Never returns null: when the job is unknown or no entry matches, a new
            // ChangeTrackPersistent with default values is returned instead.
            var changeTrackPersistent = new ChangeTrackPersistent();
            if (changeTrackPersistentBySyncJob.ContainsKey(syncJobName))
            {
                // Matches by suffix on the namespace and takes the first matching entry in the
                // order the rows were read.
                changeTrackPersistent = changeTrackPersistentBySyncJob[syncJobName].Where(item => item.persistentModelNameSpace.EndsWith(persistentModelFullName))?.FirstOrDefault();
            }
            return changeTrackPersistent ?? new ChangeTrackPersistent();
        }
        /// <summary>
        /// Keyed by resolved type FullName; any model not registered by AddTrackingPersistent falls
        /// back to AuditDataModule.M365.
        /// </summary>
        public static AuditDataModule GetAuditDataModuleForPersistent(string persistentFullName)
        {
            if (persistentToAuditDataModule.ContainsKey(persistentFullName))
                return persistentToAuditDataModule[persistentFullName];
            return AuditDataModule.M365;
        }

        /// <summary>
        /// Checks if created.
        /// </summary>
        /// <param name="persistentModel">The persistent model.</param>
        /// <param name="operationId">The operation identifier.</param>
        /// <returns>System.Boolean.</returns>
        public static bool CheckIsCreated(string persistentModel, int operationId)
        {
            // Only createdOperationId is compared here; an unknown model returns false for any
            // operationId.
            if (changeTrackInfoByPersistent.ContainsKey(persistentModel) && changeTrackInfoByPersistent[persistentModel].createdOperationId == operationId) return true;
            return false;
        }

        /// <summary>
        /// Determines whether [is persistent tracked] [the specified persistent model].
        /// </summary>
        /// <param name="persistentModelFullName">Full name of the persistent model.</param>
        /// <returns><c>true</c> if [is persistent tracked] [the specified persistent model]; otherwise, <c>false</c>.</returns>
        public static bool CheckPersistentIsTracked(string persistentModelFullName)
        {
            // Looks only at models whose type resolved during Initialize, because rows whose type
            // was not found never reach this map.
            if (changeTrackInfoByPersistent.ContainsKey(persistentModelFullName)) return true;
            return false;
        }
    }
}
