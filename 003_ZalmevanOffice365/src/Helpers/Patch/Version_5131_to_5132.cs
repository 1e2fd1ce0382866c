/*
 * Groups one release's database and data-model upgrade steps around a static
 * BatchExecutionTracker. DoPatch runs three named steps in order: a placeholder, a per-tenant
 * MailTrafficPolicy transform handed to ExecuteAsTask, and a rebuild of the sign-in and Spo models
 * with their views. The primary-key and column-type methods are public but not registered here.
 * The key updates are run by Version_5132_to_5133's pre-load phase. Unlike the transform and
 * rebuild steps, the key and column-type methods do not catch exceptions.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Newtonsoft.Json;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Caching;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Version_5131_to_5132
    {
        private static BatchExecutionTracker _batchExecutionTracker;
        private static string patchId;

        static Version_5131_to_5132()
        {
            patchId = "Patch-" + InstallationConfig.productVersion;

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
            // Skips the whole batch when the tracker has nothing pending.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    // The transform is given to ExecuteAsTask instead of Execute, and it comes
                    // before the model rebuild in call order.
                    _batchExecutionTracker.ExecuteAsTask("TransformMailTrafficPolicy", TransformMailTrafficPolicy);
                    _batchExecutionTracker.Execute("RecomputeDpmViews", RecomputeDpmViews);
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                finally
                {
                    // Runs whether or not a step threw, closing the batch and publishing its JSON
                    // state.
                    _batchExecutionTracker.Done();
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-UpdateStatus-Batch",
                        JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool UpdateAggregatedAuditOperationOfUserKey()
        {
            // Eleven key columns. Compared with the plain aggregated-operation key below, this
            // list adds Name and UserGuid.
            var newPrimaryKeys = new List<string>()
            {
                "TenantId", "UserId", "ResultStatusId", "Period",
                "CreationTime", "WorkloadId", "CategoryId", "OperationId",
                "Name", "UserGuid", "RecordType"
            };
            // Every name goes through StringUtil.CamelCaseToUnderscroreCase before the table's key
            // is replaced. The method returns true unconditionally, so only an exception from
            // DbPatchHelper signals failure, and nothing here catches it.
            DbPatchHelper.UpdatePrimaryKey("o365audit_aggregated_audit_operation_of_user", 
                        newPrimaryKeys.Select(x=> StringUtil.CamelCaseToUnderscroreCase(x)).ToList());
            return true;
        }

        public static bool UpdateAggregatedAuditOperationKey()
        {
            // Nine key columns: the user variant's list without Name and UserGuid.
            var newPrimaryKeys = new List<string>()
            {
                "TenantId", "UserId", "ResultStatusId", "Period",
                "CreationTime", "WorkloadId", "CategoryId", "OperationId", "RecordType"
            };
            DbPatchHelper.UpdatePrimaryKey("o365audit_aggregated_audit_operation",
                        newPrimaryKeys.Select(x => StringUtil.CamelCaseToUnderscroreCase(x)).ToList());
            return true;
        }

        public static bool SamplePatchFunction()
        {
            return true;
        }

        public static bool ChangeAuditTablesColumnTypeVarcharToText()
        {
            // Each conversion result is stored before the results are combined, so all four types
            // are converted even if an earlier one reports failure. The method returns true only
            // when all four succeed.
            var auditSuccess = DbPatchHelper.VarChar255ToText(typeof(AuditRecord));
            var signInAccessPolicySuccess = DbPatchHelper.VarChar255ToText(typeof(SignInAccessPolicy));
            var signInsRiskDetectionsSuccess = DbPatchHelper.VarChar255ToText(typeof(SignInsRiskDetections));
            var azureSignInsSuccess = DbPatchHelper.VarChar255ToText(typeof(AzureSignIns));

            return auditSuccess && signInAccessPolicySuccess && signInsRiskDetectionsSuccess && azureSignInsSuccess;
        }

        public static bool TransformMailTrafficPolicy()
        {
            try
            {
                // A fixed start date rather than one relative to now, so every run starts from the
                // same point whatever the current date.
                DateTime dateToTransformFrom = new(2022, 05, 01); //Transformation from 2022-05-01
                                                                  // Transforming MailTrafficPolicy data for all configured tenants.
                foreach (TenantInfo tenant in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    Log.Info($"T:{tenant.TenantId} Starting transforming MailTrafficPolicy data from {dateToTransformFrom} for {tenant.TenantName} tenant...");
                    DataTransformer.Do("MailTrafficPolicy", tenant.TenantId, dateToTransformFrom);
                    Log.Info($"T:{tenant.TenantId} Finished transforming MailTrafficPolicy data from {dateToTransformFrom} for {tenant.TenantName} tenant...");
                }
                return true;
            }

            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        public static bool RecomputeDpmViews()
        {
            try
            {
                Log.Info("patch function RecomputeDpmViews invoked");
                // Seven models, passed in one list. Each has its related views deleted before the
                // models are recomputed.
                var dpmsToBeRecomputed = new List<string>
                {
                    "RiskSignInView",
                    "SpoList",
                    "SpoSite",
                    "SpoSiteUser",
                    "SpoSiteGroup",
                    "SpoSiteGroupMember",
                    "SpoWeb"
                };
                DynamicPersistentModelHelper.DeleteViewsRelatedToDPMs(dpmsToBeRecomputed);
                DynamicPersistentModelHelper.RecomputingDPMs(dpmsToBeRecomputed, true);
                Log.Info("patch function RecomputeDpmViews completed");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, "error while patching RecomputeDpmViews", true);
                return false;
            }
        }
    }
}
