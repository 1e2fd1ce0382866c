/*
 * Loads the built-in alert policies from the "AlertPolicy" and "AlertSettings" sheets of a
 * configuration workbook. A policy is kept in a static dictionary only if it is not yet stored or
 * has a higher versionId than the stored copy. Each kept policy with a settings row is then marked
 * internal and in use, and put into TableCache. In dev mode, the portal's existing internal
 * policies are deleted and deployment flags are patched first. PostInitialize must come after
 * Initialize, since it only acts once Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;


namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class DefaultAlertPolicyLoader
    {
        /// <summary>
        /// Shared across calls; a second Initialize over the same sheet makes Add throw per row,
        /// which is logged.
        /// </summary>
        private static Dictionary<long, AlertPolicy> defaultAlertPolicy = new Dictionary<long, AlertPolicy>();
        private static bool postInitilizationRequired = false;

        public static void Initialize(string configFile, int portalID = 0)
        {
            postInitilizationRequired = true;
            if (AppConfig.IsDevMode)
            {
                DeleteDefaultPolicies(portalID);
                PatchAlertPolicyDeploymentStatus();
            }
            
            int seqId = 0;
            ExcelLoader.LoadExcelSheet1<AlertPolicy>(configFile, "AlertPolicy", (policy) =>
            {
                try
                {
                    // seqId numbers the rows in sheet order, but only for rows whose lookup did
                    // not throw.
                    AlertPolicy currentData = DBService.FetchDatabaseFirstItem<AlertPolicy>(Restrictions.Eq("id", policy.id));
                    policy.seqId = ++seqId;
                    if (currentData == null || currentData.versionId < policy.versionId)
                    {

                        // Keeps the stored deployment flag when the policy already exists, so a
                        // version bump does not reset it.
                        policy.isDeployed = currentData != null ? currentData.isDeployed : false;
                        if (policy.reportDetails == null)
                        {
                            policy.reportDetails = new Essentials.Reporting.Configuration.ReportDetails() { reportId = policy.reportId };
                        }
                        defaultAlertPolicy.Add(policy.id, policy);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                return true;
            });

            ExcelLoader.LoadExcelSheet1<AlertSettings>(configFile, "AlertSettings", (alertSetting) =>
            {
                try
                {
                    // Settings rows for policies not kept above (unchanged versions) are ignored,
                    // and kept policies without a settings row never reach TableCache.
                    if (defaultAlertPolicy.ContainsKey(alertSetting.policyId))
                    {
                        AlertPolicy policy = defaultAlertPolicy[alertSetting.policyId];
                        policy.alertSettings = alertSetting;
                        policy.isInternal = true;
                        policy.status = AlertPolicyHandler.AlertPolicyStatusEnum.InUse;
                        TableCache.Put(policy);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
                return true;
            });
        }

        public static void PostInitialize()
        {
            if (postInitilizationRequired)
            {
                Delegation.AlertPolicyPermissionManager.Initialize();
            }
        }

        /// <summary>
        /// Removes the portal's internal, non-temporary policies from the table and reinitializes
        /// the AlertPolicy cache, so stale entries are dropped.
        /// </summary>
        public static void DeleteDefaultPolicies(int portalID)
        {
            string criteria = $"isInternal=true and isTemporary=false and addedFromPortal={portalID}";
            DBService.DeleteTableData(typeof(AlertPolicy), criteria);
            TableCache.Initialize<AlertPolicy>();
        }

        public static bool PatchAlertPolicyDeploymentStatus() {
            try {
                // Gathers each distinct templateId of stored policies; the policies whose ids
                // appear in this list are then flagged as deployed and saved in bulk.
                List<object> templateIds = DBService.FetchDatabaseItemsByProjection<AlertPolicy>(Restrictions.Gt("id", 0L), Projections.ProjectionList().Add(Projections.GroupProperty("templateId"), "templateId"), null, 1000).ToList();
                templateIds.Remove(0); // To remove other policies which are not having templateId
                var alertPolicy = DBService.FetchDatabaseItems<AlertPolicy>(Restrictions.In("id", templateIds), null, 1000).ToList();
                if (alertPolicy != null) {
                    alertPolicy.ForEach(x => x.isDeployed = true);
                    DBService.BulkInsertOrUpdate(alertPolicy);
                }
                return true;
            }
            catch (Exception ex) {
                // Failures are logged and reported as false rather than thrown.
                Log.Error("The PatchAlertPolicyDeploymentStatus returns error : " + ex);
                return false;
            }
        }
    }
}
