/*
 * Runs the next upgrade step for the same plugin. Its preload batch rewrites stored failed-logon
 * records, while its main batch only runs a step that returns true. Both batches use one
 * BatchExecutionTracker keyed by product version and plugin name, and run only when it reports
 * pending work. Only DoPatch marks the tracker done and publishes its state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate.Criterion;
using Tracker = Zalmevan.ProductCore.Essentials.Tracking.Tracker;

namespace Zalmevan.ActiveDirectory.Helpers.Patch
{
    public class ActiveDirectory_Version_6002_to_6003
    {
        private static readonly BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static ActiveDirectory_Version_6002_to_6003()
        {
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.ActiveDirectory.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId);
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
                    _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                    // The logon rewrite belongs to the preload batch, after the sample step.
                    // DoPatch does not run it.
                    _batchExecutionTracker.Execute(nameof(UpdateValueInLogonForAccountLockOut), UpdateValueInLogonForAccountLockOut);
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
                    PluginStateController.UpdateLoadProgress("Performing Patch...");
                    _batchExecutionTracker.Execute(nameof(SamplePatchFunction), SamplePatchFunction);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // DoPreLoadPatch never calls Done or publishes the status event; only this
                    // path does.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        public static bool UpdateValueInLogonForAccountLockOut()
        {
            try
            {
                // Started as a task and waited on, so the method returns only after the work has
                // finished. Errors inside the task are logged there and never reach the tracker.
                Task.Run(() =>
                {
                    try
                    {
                        Log.Info("UpdateValueInLogonForAccountLockOut started");
                        // Loads every EventID 4625 record whatever its Others value, because the
                        // Others test is made per record below.
                        var logons = DBService.GetSession().CreateCriteria<Logon>()
                        .Add(Restrictions.Eq("EventID", 4625)).List<Logon>().ToList();
                        foreach (var logon in logons)
                        {
                            try
                            {
                                // Only a record whose Status matches case-insensitively and whose
                                // Others is 1 gets AccountLockout 1 and Others 0. Every other
                                // record keeps its flags.
                                if (!string.IsNullOrEmpty(logon.Status) && logon.Status.Equals("0xC0000234",StringComparison.OrdinalIgnoreCase) && logon.Others == 1)
                                {
                                    logon.AccountLockout = 1;
                                 logon.Others = 0;
                                }

                                if (!string.IsNullOrEmpty(logon.T_TargetUserName))
                                    logon.T_TargetUserNameOnly = logon.T_TargetUserName.Contains("\\")
                                        ? logon.T_TargetUserName.Split("\\")[1]
                                        : logon.T_TargetUserName;
                            }
                            catch(Exception e)
                            {
                                // An error on one record is logged and that record stays in the
                                // list saved below.
                                Log.Info(e.ToString());
                            }
                        }
                        DBService.BulkSaveOrUpdate(logons);
                        Log.Info("UpdateValueInLogonForAccountLockOut Completed.");
                        return true;
                    }
                    catch (Exception e)
                    {
                        Tracker.UpdateAppEvent(patchId + "-UpdateValueInLogonForAccountLockOut-Err", e.Message);
                        Log.Error("UpdateValueInLogonForAccountLockOut");
                        Log.Exception(e);
                        // Every path in this method returns true, so the tracker records the step
                        // as run even after an error. The error shows only in the app event and
                        // the log.
                        return true;
                    }
                }).Wait();

            }
            catch (Exception e)
            {
                Tracker.UpdateAppEvent(patchId + "-UpdateValueInLogonForAccountLockOut-Err", e.Message);
                Log.Error("UpdateValueInLogonForAccountLockOut");
                Log.Exception(e);
                return true;
            }
            return true;
        }
    }
}
