/*
 * Runs this version's Office 365 plugin upgrade steps through a BatchExecutionTracker keyed by
 * product version and plugin name. The preload phase runs only the placeholder step. DoPatch adds
 * a step that updates the service application's permissions for all tenants. It then closes the
 * batch and records the tracker's JSON form as an app event.
 */
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Linq;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System.Collections.Concurrent;
using Zalmevan.ProductCore.Helpers.Patch;
using System.Data.SqlTypes;
using System.Security.Policy;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Azure.AzureApplicationInstance;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6002_to_6003
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        /// <summary>
        /// Runs once before the class is first used. The id depends on the running product version,
        /// not on the numbers in the class name.
        /// </summary>
        static Office365_Version_6002_to_6003()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // With no pending task, the placeholder step is not called. An exception from Execute
            // is logged and startup continues.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ");
                }
            }
        }
        public static void DoPatch()
        {
            // Skipped entirely when nothing is pending. Otherwise the finally block closes the
            // batch even when a step throws and stops the steps after it.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    try
                    {
                        Log.Info("Patching...");

                        PluginStateController.UpdateLoadProgress("Performing Patch...");

                        _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                        _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                    }
                }
                finally
                {
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }
        /// <summary>
        /// Always succeeds. Both phases register it under the same name.
        /// </summary>
        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// Private step whose result is whatever the tenant-wide permission update returns. A false
        /// from that call marks the step as not done without any logging here. An exception is
        /// logged and also yields false.
        /// </summary>
        private static bool UpdateServiceAppPermission()
        {
            try
            {
                return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
            } 
            catch (Exception exception)
            {
                Log.Exception(exception);
                return false;
            }
        }
    }
}
