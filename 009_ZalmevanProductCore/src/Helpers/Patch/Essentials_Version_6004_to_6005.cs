/*
 * Runs this version's Essentials upgrade steps in three phases: pre-load, main and post. Each
 * phase checks one shared static BatchExecutionTracker for pending work and hands it named step
 * delegates to run. The post phase also re-applies stored delegation info to delegated admins,
 * acting as the most recently logged-in super admin. It then marks the tracker done and records
 * its serialized state as an app event. Each phase logs exceptions instead of rethrowing them, so
 * a failing step never propagates to the caller.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Helpers.Patch.Hotfix;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Zalmevan.ProductCore.Helpers.Patch
{
    public class Essentials_Version_6004_to_6005
    {
        /// <summary>
        /// Shared by all three phases and NoPatch, so they all report to one tracker.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        static string patchId;
        /// <summary>
        /// Runs before any static member is first used; patchId must be assigned before the tracker
        /// is built from it.
        /// </summary>
        static Essentials_Version_6004_to_6005()
        {
            patchId = $"Patch-{InstallationConfig.productVersion}-{Plugin.Essentials.name}";
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        public static void NoPatch() { _batchExecutionTracker.NoPatch(); }

        public static void DoPreLoadPatch()
        {
            // When the tracker reports nothing pending, the phase returns silently without
            // logging.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                // If an Execute call throws, the calls after it in this block do not run, and the
                // error is logged below.
                try
                {
                    Log.Info("PreLoad Patching...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.RefreshProductCoreSnapshot), GeneralPatchHelper.RefreshProductCoreSnapshot);
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.ClearEditionPacks), GeneralPatchHelper.ClearEditionPacks);
                }
                catch (Exception e)
                {
                    Log.Exception(e, " ");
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
                    // Updates the load progress text before the step runs.
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }


        public static void DoPostPatch()
        {
            // The pending check sits inside the try, so the finally block runs whether or not any
            // work was pending.
            try
            {
                if (_batchExecutionTracker.HasAnyPendingTask())
                {
                    Log.Info("Post Patching...");

                    _batchExecutionTracker.Execute(nameof(GeneralPatchHelper.SamplePatchFunction), GeneralPatchHelper.SamplePatchFunction);
                    // Reuses a step defined on the previous version's patch class.
                    _batchExecutionTracker.Execute(nameof(Essentials_Version_6003_to_6004.updateManagementProfileDetailAndConfigProfileDB),
                        Essentials_Version_6003_to_6004.updateManagementProfileDetailAndConfigProfileDB);
                    _batchExecutionTracker.Execute(nameof(ReapplyStoredDelegationInfo), ReapplyStoredDelegationInfo);
                    _batchExecutionTracker.Execute(nameof(Essentials_HotfixPatch_6004.PatchNullDelegationInfo),
                        Essentials_HotfixPatch_6004.PatchNullDelegationInfo);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            finally
            {
                // Runs after a thrown step too, so the tracker is always closed and its state
                // recorded.
                _batchExecutionTracker.Done();
                Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
            }
        }

        /// <summary>
        /// Returns false if no super admin is found or the outer block throws. Otherwise it returns
        /// true, even when some individual admins failed.
        /// </summary>
        public static bool ReapplyStoredDelegationInfo()
        {
            try
            {
                Log.Info("ReapplyStoredDelegationInfo invoked.");

                // Run as the most recently logged in super admin.
                long superAdminId;
                // The super admin is looked up under the app context, and only the id is kept once
                // that scope closes.
                using (DelegationContext.App)
                {
                    Account superAdmin = AccountManager.GetRecentlyLoggedInSuperAdmin();
                    if (superAdmin == null)
                    {
                        Log.Error("ReapplyStoredDelegationInfo: no enabled super admin found. Cannot re-apply delegation.");
                        return false;
                    }
                    superAdminId = superAdmin.id;
                }

                Log.Info($"Running as super admin id={superAdminId}.");

                // The fetch and every permission update below run as that super admin.
                using (DelegationContext.User(superAdminId))
                {
                    // All accounts are fetched, 1000 a page, then filtered in memory, so every
                    // delegated admin with stored delegation info is reapplied by this pass.
                    var delegatedAdminsWithInfo = DBService.FetchDatabaseItems<Account>(null, null, 1000)
                        .Where(a => !a.isSuperAdmin && a.DelegationInfo != null && a.DelegationInfo != "")
                        .ToList();

                    // Finding no matching admins counts as success, so the method returns true.
                    if (delegatedAdminsWithInfo.Count == 0)
                    {
                        Log.Info("ReapplyStoredDelegationInfo: Delegated admins with stored delegation info not found. Nothing to update.");
                        return true;
                    }

                    Log.Info($"ReapplyStoredDelegationInfo: Found {delegatedAdminsWithInfo.Count} delegated admin(s) with stored delegation info to update.");

                    foreach (var admin in delegatedAdminsWithInfo)
                    {
                        // A separate try for each admin means one failure is logged and the loop
                        // moves on to the next admin.
                        try
                        {
                            ProfileManagement pm = new ProfileManagement(admin.id);
                            // Passes the admin's stored DelegationInfo string with false as the
                            // first argument; the change is applied by the Execute call that
                            // follows.
                            pm.UpdatePermissions(false, admin.DelegationInfo);
                            pm.Execute();
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e, $"ReapplyStoredDelegationInfo: failed for admin id={admin.id} ({admin.displayName})");
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any error outside the per-admin loop, including during the fetch, ends the pass
                // with false.
                Log.Exception(e);
                return false;
            }
        }

    }
}
