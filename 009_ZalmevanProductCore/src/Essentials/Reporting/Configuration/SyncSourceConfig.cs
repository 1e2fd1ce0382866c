/*
 * Builds static lookup tables from Excel workbooks that map sync tasks to the persistent models
 * they cover, and each model back to its tasks. Read treats every sheet name as a task and the
 * first column of each row as a model. ReadMeta instead takes tasks from a Meta sheet, caches
 * their SyncTaskInfo, and reads each task's models from the sheet named in that row. Both register
 * a model only when AttributesCache has loaded that type. GetTaskName later turns a cached task
 * into a display label, so ReadMeta must run first.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class SyncSourceConfig
    {
        /// <summary>
        /// Keyed by TaskName from the Meta sheet; a later row with the same name replaces the
        /// earlier one.
        /// </summary>
        public static Dictionary<string, SyncTaskInfo> SyncTaskInfoCache = new Dictionary<string, SyncTaskInfo>();
        public static Dictionary<String, List<String>> ItemsByPersistentModel = new Dictionary<String, List<String>>();
        /// <summary>
        /// Maps a task name to its models; the set keeps each model only once per task.
        /// </summary>
        public static Dictionary<string, HashSet<String>> ItemsByTaskType = new Dictionary<string, HashSet<String>>();
        /// <summary>
        /// Maps a workload number to a task name. Each workload can belong to only one task,
        /// because a second Add for the same workload throws.
        /// </summary>
        public static Dictionary<int, string> ItemsByWorkLoad = new Dictionary<int, string>();
        public static string fullSync = "Full Sync";
        public static string sync = "Sync";

        public static void Read(string configFilePath)
        {
            ExcelUtil eu = new ExcelUtil(configFilePath);
            HSSFWorkbook workBook = eu.getExcelWorkBook();
            for (int sheetCount = 0; sheetCount < workBook.NumberOfSheets; sheetCount++)
            {
                ISheet sheet = workBook.GetSheetAt(sheetCount);
                var taskName = sheet.SheetName.Trim();
                
                eu.ReadSheet(sheet.SheetName, (row) =>
                {
                    // The first cell of every row must exist and hold text; otherwise reading it
                    // throws.
                    var persistentModel = row.GetCell(0).StringCellValue.Trim();
                    if (Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.HasLoadedType(persistentModel))
                    {
                        if (ItemsByTaskType.ContainsKey(taskName)) ItemsByTaskType[taskName].Add(persistentModel);
                        else ItemsByTaskType.Add(taskName, new HashSet<string>() { persistentModel });

                        // Unlike ReadMeta, this adds the task name without checking, so a model
                        // listed twice on one sheet gets the task name twice.
                        if (ItemsByPersistentModel.NotContainsKey(persistentModel)) ItemsByPersistentModel[persistentModel] = new List<string>();
                        ItemsByPersistentModel[persistentModel].Add(taskName);
                    }

                    return true;
                });
            }
        }
        public static string GetTaskName<T>(bool isFullSync = false)
        {
            return GetTaskName(typeof(T).Name, isFullSync);
        }
        public static string? GetTaskName(string taskType, bool isFullSync = false)
        {
            try
            {
                var postFix = isFullSync ? fullSync : sync;
                // A task type missing from the cache throws, and the exception is logged and
                // turned into null. With DisplayName Mailbox and isFullSync true, the result is
                // Mailbox Full Sync.
                return SyncTaskInfoCache[taskType].DisplayName + " " + postFix;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        public static void ReadMeta(string configFilePath)
        {
            try
            {
                ExcelUtil eu = new ExcelUtil(configFilePath);                
                var workBook = eu.getExcelWorkBook();

                ExcelLoader.LoadExcelSheet1<SyncTaskInfo>(configFilePath, "Meta", null, (syncTaskInfo, extraProps) =>
                {
                    var taskName = syncTaskInfo.TaskName;
                    // The task info is cached before its model sheet is looked up, so GetTaskName
                    // can still name a task whose sheet is missing.
                    SyncTaskInfoCache[taskName] = syncTaskInfo.DeepCopy();

                    // The Name column of the Meta row names the sheet that lists this task's
                    // models.
                    if (workBook.GetSheet(extraProps["Name"].ToString()) is { } sheet)
                    {
                        var sheetName = sheet.SheetName;
                        ExcelLoader.LoadExcelSheet1<syncTaskInfoPersistentModel>(configFilePath, sheetName, (persistentModel) =>
                        {
                            if (Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.HasLoadedType(persistentModel.persistentModel))
                            {
                                if (ItemsByTaskType.ContainsKey(taskName)) ItemsByTaskType[taskName].Add(persistentModel.persistentModel);
                                else ItemsByTaskType.Add(taskName, new HashSet<string>() { persistentModel.persistentModel });

                                if (ItemsByPersistentModel.NotContainsKey(persistentModel.persistentModel)) ItemsByPersistentModel[persistentModel.persistentModel] = new List<string>();
                                if (!ItemsByPersistentModel[persistentModel.persistentModel].Contains(taskName)) ItemsByPersistentModel[persistentModel.persistentModel].Add(taskName);
                            }

                            return true;
                        });

                        // Workloads are mapped only for tasks whose model sheet exists.
                        if (syncTaskInfo.WorkLoads != null)
                        {
                            foreach (var workLoad in syncTaskInfo.WorkLoads)
                            {
                                ItemsByWorkLoad.Add(workLoad, taskName);
                            }
                        }

                        return true;
                    }

                    // When no sheet has that name, the task gets no models and no workloads.
                    return false;
                });
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }

    public class SyncTaskInfo
    {
        public string TaskName { get; set; }
        public string DisplayName { get; set; }
        public Zalmevan.Common.Constants.PeriodType PeriodType { get; set; }
        public Int32 Frequency { get; set; }
        public String ProgressType { get; set; }
        public String InfoMessage { get; set; }
        public String NoteMessage { get; set; }
        public String Icon { get; set; }        
        /// <summary>
        /// Workload numbers that ReadMeta maps to this task in ItemsByWorkLoad.
        /// </summary>
        public List<int> WorkLoads { get; set; }
        public List<String> ModuleDoodleIcons { get; set; }
        public int MonitoringEntityId { get; set; }
        public bool SyncNowDisabled { get; set; }
        public string disableReason { get; set; }
        public bool ShowSyncExecutionHistory { get; set; }
        public string ModuleName { get; set; }       
    }
    public class syncTaskInfoPersistentModel
    {
        public string persistentModel { get; set; }
    }
}
