/*
 * Upgrades Active Directory plugin data from 6005 to 6006 through a BatchExecutionTracker keyed by
 * product version and plugin name. The pre-load phase clears six sync cookie fields on every
 * cached domain, writing each domain to cache and database. The main phase runs only the sample
 * task, then marks the tracker done and records its serialised state as an app event.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6005_to_6006
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static ActiveDirectory_Version_6005_to_6006()
        {
            // Depends only on the installed version and plugin name, not on this class, so it
            // matches the id built by the other patch classes.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        /// <summary>
        /// Only the cookie reset follows the sample task, and an exception escaping Execute is just
        /// logged.
        /// </summary>
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too
                    _batchExecutionTracker.Execute("SetDomainCookiesNull", SetDomainCookiesNull);
                }
                catch (Exception e) { Log.Exception(e, " "); }
            }
        }

        /// <summary>
        /// Done and the app event sit in finally, but inside the pending-task branch, so nothing is
        /// recorded when no task is pending.
        /// </summary>
        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too

                    //Your code
                }
                catch (Exception e) { Log.Exception(e); }
                finally
                {
                    //Dont Remove below statement
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        /// <summary>
        /// Sets userCookie, groupCookie, computerCookie, contactCookie, printQueueCookie and
        /// msfve_recoveryinformationCookie to null for every domain during upgrade.
        /// </summary>
        /// <returns></returns>
        public static bool SetDomainCookiesNull()
        {
            // Clears the user, group, computer, contact, print queue and recovery-information
            // cookies together for each domain. Both the cache and the database are updated, a
            // failing domain is logged at Info level and skipped, and the step always returns
            // true.
            List<ADDomains> adDomains = TableCache.GetAll<ADDomains>();
            Log.Info("Setting Domain Cookies to Null");
            foreach (var domain in adDomains)
            {
                try
                {
                    domain.userCookie = null;
                    domain.groupCookie = null;
                    domain.computerCookie = null;
                    domain.contactCookie = null;
                    domain.printQueueCookie = null;
                    domain.msfve_recoveryinformationCookie = null;
                    TableCache.Put(domain, true);
                    DBService.Update(domain, true);
                }
                catch (Exception e) { Log.Info(e.Message); }
            }
            return true;
        }
    }
}
