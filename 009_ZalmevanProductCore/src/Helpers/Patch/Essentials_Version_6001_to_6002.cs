using NHibernate;
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    #region Patch for 6.0.0.1
    /// <summary>
    /// Patch to update essentials data of 6.0.0.1 to 6.0.0.2.
    /// </summary>
    public class Essentials_Version_6001_to_6002
    {
        /// <summary>
        /// Shared by both entry points, so steps run in DoPreLoadPatch and in DoPatch are recorded
        /// under one patch id; DoPatch serializes it to JSON at the end.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker = null;
        /// <summary>
        /// Built only from the installed product version and the Essentials plugin name, so it does
        /// not include this class's version pair; UpdateReportColumns also uses it as the prefix of
        /// its error app event.
        /// </summary>
        private static string patchId;

        /// <summary>
        /// Because this runs before any static member is used, _batchExecutionTracker is already
        /// set when NoPatch, DoPreLoadPatch or DoPatch runs.
        /// </summary>
        static Essentials_Version_6001_to_6002()//for static variables, this executes only once when the first static method is invoked
        {
            //Initializing Batch execution Tracker:
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + AppEnvironment.Plugins.Plugin.Essentials.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            //Called from delegation helper when there is no patch!
            _batchExecutionTracker.NoPatch();
        }


        public static void DoPreLoadPatch()   // Executes before plugins loaded
        {
            // When nothing is pending, the whole block is skipped, including the log line.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // Steps run in the listed order inside one try block, so if a step throws, the
                    // later steps in this block are skipped and the exception is only logged.
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    
                    _batchExecutionTracker.Execute("UpdateReportColumns", UpdateReportColumns);
                 
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                }
            }
        }
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");

                    PluginStateController.UpdateLoadProgress("Performing Patch...");


                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("DisableNotifyIfRecipientsEmpty", Essentials_Version_6000_to_6001.DisableNotifyIfRecipientsEmpty);
                    _batchExecutionTracker.Execute("UpdateScheduledReportExportLocationMacroName", UpdateScheduledReportExportLocationMacroName);

                    _batchExecutionTracker.Execute("ClearEditionPacks", ClearEditionPacks);
                    _batchExecutionTracker.Execute("ClearV5136SafetyBackup", ClearV5136SafetyBackup);


                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // The finally block runs whether or not a step threw, so the tracker is marked
                    // done and its serialized state is saved every time the pending check passes.
                    _batchExecutionTracker.Done(true);
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }


            }
        }

        /// <summary>
        /// A no-op step that always succeeds; both DoPreLoadPatch and DoPatch execute it under the
        /// same name.
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Clears the profiled report attribute cache for the listed report IDs with the Report
        /// config type, making one Clear call per group. If any call throws, the later calls do not
        /// run, the message is stored as an app event named patchId plus
        /// "-UpdateReportColumns-Err", and false is returned.
        /// </summary>
        public static bool UpdateReportColumns()
        {
            try
            {
                Log.Info("Cleaning up updated reports...");

                // Report IDs that got updated:
                ProfiledReportAttributesCache.Clear(new List<int> { 5000170 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5100310 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 5100301 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 60077 }, ProfiledAttributesConfigTypes.Report, true);
                ProfiledReportAttributesCache.Clear(new List<int> { 32235, 32236, 32229, 32239, 32240,
                                                     32241, 32231, 32232, 32237, 32238, 32233, 32234,
                                                     32245, 32246, 32247, 32248, 32249,32396,32230,32399 }, ProfiledAttributesConfigTypes.Report, true);
                
               

            }

            catch (Exception ex)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateReportColumns-Err", ex.Message);
                Log.Exception(ex);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Previous: Office365, ActiveDirectory
		/// New: productName
        /// </summary>
        public static bool UpdateScheduledReportExportLocationMacroName()
        {
            try
            {
                // Every fetched scheduled report, queried with top set to 1000, has its export
                // path rewritten and saved.
                foreach (var scheduledReportInfo in DBService.FetchDatabaseItems<ScheduledReportInfo>(top: 1000))
                {
                    // The installation-root macro is replaced first, then both "Office365" and
                    // "ActiveDirectory" become {Product_Name} wrapped in MACRO_SEPARATOR. For
                    // example, "Office365\Reports" becomes MACRO_SEPARATOR + "{Product_Name}" +
                    // MACRO_SEPARATOR + "\Reports". Replace is case-sensitive, so "office365"
                    // stays as it is.
                    scheduledReportInfo.exportLocation = scheduledReportInfo.exportLocation
                        .Replace(ProductFolder.installedRootMacro,
                            EmailTemplateHandler.MACRO_SEPARATOR + "{ZalmeVan_Installation_Folder}" + EmailTemplateHandler.MACRO_SEPARATOR)
                        .Replace("Office365",
                            EmailTemplateHandler.MACRO_SEPARATOR + "{Product_Name}" + EmailTemplateHandler.MACRO_SEPARATOR)
                        .Replace("ActiveDirectory",
                            EmailTemplateHandler.MACRO_SEPARATOR + "{Product_Name}" + EmailTemplateHandler.MACRO_SEPARATOR);
                    // Each row is written back even when no replacement changed it. A throw on one
                    // row ends the loop with false, and rows updated before it keep their new
                    // paths.
                    DBService.Update(scheduledReportInfo);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool ClearV5136SafetyBackup()
        {
            try
            {
                // The session is only used to list matching table names and is disposed before the
                // backup file is deleted.
                using (ISession session = DBService.GetSession())
                {
                    // ILIKE compares case-insensitively, so names starting with v5136_ in any
                    // letter case are listed.
                    string sql = "SELECT tablename FROM pg_tables WHERE tablename ILIKE 'v5136_%' ";
                    IList<string> tableNames = session.CreateSQLQuery(sql).List<string>();
                    foreach (var tableName in tableNames)
                    {
                        // Tables are dropped one at a time through DBService. If a drop throws,
                        // the remaining tables stay, the backup file is not deleted, and false is
                        // returned.
                        DBService.DropTable(tableName);
                    }
                }
                var backupFilePath = Path.Combine(ProductFolder.backupRoot, "v5136backup.dmp");
                // File.Delete does not throw for a file that is already gone, so a second run
                // still returns true as long as the backup folder exists.
                File.Delete(backupFilePath);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool ClearEditionPacks()
        {
            try
            {
                // The table is truncated before the cache entry is removed; if truncation throws,
                // the cache entry stays and false is returned.
                DBService.TruncateTable("license_edition_packs");
                CacheManager.Delete("global-edition-packs"); // for indirect cleaning
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }
    #endregion
}
