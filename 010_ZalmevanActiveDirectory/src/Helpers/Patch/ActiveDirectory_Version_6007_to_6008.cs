/*
 * Upgrades Active Directory plugin data from 6007 to 6008 through a BatchExecutionTracker keyed by
 * product version and plugin name. After the sample task, the main phase sets a password rotation
 * status on every inter-domain trust account in ad_ad_users with one SQL update. It then marks the
 * tracker done and records the tracker's state as an app event.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Helpers.Patch;
using Newtonsoft.Json;
using System;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6007_to_6008
    {
        private static BatchExecutionTracker _batchExecutionTracker;

        private static string patchId;

        static ActiveDirectory_Version_6007_to_6008()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }
        public static void DoPreLoadPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", GeneralPatchHelper.SamplePatchFunction); // Every Patch must use a sample patching task, as third party may invoke AD_Patch Dll too
                }
                catch (Exception e) { Log.Exception(e, " "); }
            }
        }

        /// <summary>
        /// Done and the app event run in finally inside the pending-task branch, so a failing
        /// backfill still closes the tracker.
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
                    _batchExecutionTracker.Execute("BackfillTrustPwdRotationStatus", BackfillTrustPwdRotationStatus); // Backfill trust account pwd rotation status for existing rows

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
        /// Updates trust account's password rotation status for all trust accounts. Required for existing data.
        /// </summary>
        /// <returns></returns>
        public static bool BackfillTrustPwdRotationStatus()
        {
            try
            {
                Log.Info("BackfillTrustPwdRotationStatus Loading");
                // Update pwd rotation status for all trust accounts
                string updateSql = $@"update ad_ad_users
                                   set trust_pwd_rotation_status = case
                                         when pwd_lastset is null then {(int)Operations.Helper.TrustPwdRotationStatusEnum.NotApplicable}
                                         when pwd_lastset_in_days_count > {45} then {(int)Operations.Helper.TrustPwdRotationStatusEnum.Unhealthy}
                                         else {(int)Operations.Helper.TrustPwdRotationStatusEnum.Healthy} end
                                 where inter_domain_trust_account = true;";
                // Examples: 46 days gives Unhealthy, and exactly 45 gives Healthy because the test
                // is strictly greater. A null day count with a non-null pwd_lastset compares as
                // unknown in SQL and also gives Healthy.
                using (var session = Zalmevan.ProductCore.Persistence.DBService.GetSession())
                {
                    // ExecuteUpdate returns the number of rows changed, which is every row with
                    // inter_domain_trust_account true, whatever its previous status.
                    int rowsUpdated = session.CreateSQLQuery(updateSql).ExecuteUpdate();
                    Log.Info($"BackfillTrustPwdRotationStatus updated {rowsUpdated} trust account(s)");
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "BackfillTrustPwdRotationStatus failed");
                return false;
            }
        }
    }
}
