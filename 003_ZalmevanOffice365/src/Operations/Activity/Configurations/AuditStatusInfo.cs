/*
 * Tracks, for each tenant, whether audit log ingestion is enabled, when it was opted into and set
 * up, and whether collection looks stalled. Status is stored under the "Audit-StatusInfo" profile
 * key for each tenant; GetAuditStatus reads it and recomputes the two derived flags.
 * CheckAuditStatus queries the tenant's audit configuration only while the stored state is not
 * enabled. EnableAudit records an authorization time, turns auditing on and checks again, and
 * AutoEnableAudit repeats this for tenants that authorized it earlier but are still disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Http;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using System.Text.Json;
using Zalmevan.Common.Constants;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Activity.Configurations;
using System.ComponentModel.DataAnnotations;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Activity.Schema;
using NHibernate.Hql.Ast.ANTLR;
using NPOI.Util;
using Zalmevan.Office365.Operations.Reporting;

namespace Zalmevan.Office365.Operations.Activity.Configurations
{
    public class AuditStatusInfo
    {
        public int tenantId;

        public bool isEnabled;
        public DateTime optInTime;        
        public DateTime setupTime;

        /// <summary>
        /// Holds either the text returned by AuditConfigManager.EnableAudit, a failure description,
        /// or an exception message.
        /// </summary>
        public string status;
        public int totalEvents;
        /// <summary>
        /// Read by HasAuditDataCollectionError; error reporting needs more than 5. Nothing in this
        /// class sets it.
        /// </summary>
        public int totalSync;

        /// <summary>
        /// Derived flags, recomputed each time a status is read or checked.
        /// </summary>
        public bool isAuditUserStatsReady = false;
        public bool hasError = false;

        /// <summary>
        /// Static flag shared across tenants. It is set when any checked tenant is not enabled and
        /// is never cleared here, and it gates GetAuditDisabledTenants.
        /// </summary>
        public static bool hasAnyTenantWithoutAuditEnable = false;

        public AuditStatusInfo(int tenantId)
        {
            this.tenantId = tenantId;
        }

        /// <summary>
        /// Once the stored status is enabled, the remote configuration is not queried again. An
        /// empty result or an exception only sets status; neither case is persisted.
        /// </summary>
        public static AuditStatusInfo CheckAuditStatus(int tenantId, bool isLongRetry = false)
        {
            Log.Info($" tenantId:{tenantId} isLongRetry:{isLongRetry}");

            var auditStatusInfo = GetAuditStatus(tenantId) ?? new AuditStatusInfo(tenantId);
            try
            {
                if (!auditStatusInfo.isEnabled)
                {
                    Collection<PSObject> jObj = AuditConfigManager.GetAuditConfig(tenantId, isLongRetry);
                    if (jObj.NotNullAndHasAny())
                    {
                        Log.Info($"{jObj.ToJsonString(false)}");
                        // The cast throws if the property is missing or not a bool, and the catch
                        // stores the message in status.
                        auditStatusInfo.isEnabled = (bool)jObj[0].Properties["UnifiedAuditLogIngestionEnabled"].Value;
                        var optInTime = jObj[0].Properties["UnifiedAuditLogFirstOptInDate"]?.Value;
                        if (optInTime != null)
                            auditStatusInfo.optInTime = ((DateTime) optInTime).ToUniversalTime();

                        Log.Info($"T:{tenantId} isEnabled:{auditStatusInfo.isEnabled} optInTime:{auditStatusInfo.optInTime}");
                        auditStatusInfo.Persist();
                    }
                    else
                        auditStatusInfo.status = "PowerShell Initialization Failed";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, tenantId.ToString());
                auditStatusInfo.status = ex.Message;
            }

            if (!auditStatusInfo.isEnabled)
                hasAnyTenantWithoutAuditEnable = true;

            auditStatusInfo.isAuditUserStatsReady = IsAuditUserStatsReady(auditStatusInfo.tenantId);
            auditStatusInfo.hasError = auditStatusInfo.HasAuditDataCollectionError();

            return auditStatusInfo;
        }

        /// <summary>
        /// While the tenant's setup is initiated, enabled, configured and not scheduled for
        /// deletion, readiness means the user id cache has loaded and has nothing pending. In every
        /// other state, readiness means the AuditSyncJob task has passed its first execution.
        /// </summary>
        public static bool IsAuditUserStatsReady(int tenantId)
        {
            var jobDetail = ScopeInfoCache<TenantInfo>.Get(tenantId);
            if (jobDetail.IsEnabled && jobDetail.SyncStatus == (int)SysAccountSetupSate.SYSACC_SETUP_INITIATED && !jobDetail.IsDeleteScheduled && jobDetail.IsConfigured)
                return UserIdCache.HasLoaded(tenantId) && !UserIdCache.HasPendingExecution(tenantId);
            return !TaskInfo.Get<AuditSyncJob>(tenantId).isFirstExecution;
        }

        /// <summary>
        /// Returns true only for an enabled tenant whose opt-in is more than 2 whole days old,
        /// whose stats are ready and which has more than 5 syncs, yet has no aggregated operation
        /// created in the last 5 days. An opt-in 2 days and 23 hours ago gives Days = 2, so the
        /// result is false. Any exception also gives false.
        /// </summary>
        public bool HasAuditDataCollectionError()
        {
            try
            {
                Log.Info($"Verifying Audit Data Collection for T:{tenantId}");

                if (!isEnabled || DateTime.Now.Subtract(optInTime).Days <= 2 || !isAuditUserStatsReady || totalSync <= 5)
                    return false;

                using (var session = DBService.GetSession())
                    if (!session.Query<AggregatedAuditOperation>().Any(x => x.TenantId == tenantId && x.CreationTime > DateTime.Now.AddDays(-5)))
                        return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        public static AuditStatusInfo AutoEnableAudit(int tenantId)
        {
            var auditStatusInfo = GetAuditStatus(tenantId) ?? new AuditStatusInfo(tenantId);
            if (ProfileTypeTenantManager.HasKey("Audit-AuthorizeEnableTime", ModulesEnum.o365, tenantId) && !auditStatusInfo.isEnabled)
            {
                Log.Info($"Enabling Auditing as per previous request for the tenant: {tenantId}");
                return EnableAudit(tenantId);
            }
            return auditStatusInfo;
        }

        /// <summary>
        /// The authorization time is written only on the first call for a tenant; AutoEnableAudit
        /// later relies on its presence.
        /// </summary>
        public static AuditStatusInfo EnableAudit(int tenantId)
        {
            if (!ProfileTypeTenantManager.HasKey("Audit-AuthorizeEnableTime", ModulesEnum.o365, tenantId))
                ProfileTypeTenantManager.Put("Audit-AuthorizeEnableTime", ModulesEnum.o365, DateTime.UtcNow, tenantId);
            
            var auditStatusInfo = CheckAuditStatus(tenantId);

            if (!auditStatusInfo.isEnabled)
            {                
                auditStatusInfo.status = AuditConfigManager.EnableAudit(tenantId);

                // After a reported success, status is checked again. If it is still disabled, the
                // dehydrated-tenant handling is tried and enabling is retried once. setupTime is
                // then saved even if the final check is still disabled.
                if(auditStatusInfo.status == "Enabled")
                {
                    auditStatusInfo = CheckAuditStatus(tenantId);
                    if (!auditStatusInfo.isEnabled)
                    {
                        Log.Info($"Might be dehydratedTenant");
                        if (AuditConfigManager.HandleDehydratedTenant(tenantId))
                        {
                            Log.Info($"Dehydration Fixed");
                            AuditConfigManager.EnableAudit(tenantId);
                            auditStatusInfo = CheckAuditStatus(tenantId);
                        }
                    }
                    

                    auditStatusInfo.setupTime = DateTime.UtcNow;
                    auditStatusInfo.Persist();
                }
            }

            auditStatusInfo.isAuditUserStatsReady = IsAuditUserStatsReady(tenantId);
            auditStatusInfo.hasError = auditStatusInfo.HasAuditDataCollectionError();

            return auditStatusInfo;
        }

        public static AuditStatusInfo GetAuditStatus(int tenantId)
        {
            // Returns null when nothing is stored for the tenant, and callers then start from a
            // new instance.
            var auditStatusInfo = ProfileTypeTenantManager.Get<AuditStatusInfo>("Audit-StatusInfo", ModulesEnum.o365, tenantId);
            if (auditStatusInfo != null)
            {
                auditStatusInfo.isAuditUserStatsReady = IsAuditUserStatsReady(tenantId);
                auditStatusInfo.hasError = auditStatusInfo.HasAuditDataCollectionError();
            }

            return auditStatusInfo;
        }

        /// <summary>
        /// Returns an empty list until the static flag is set. After that, it lists the tenantId of
        /// every entry GetMatchingWithKey returns for the status key.
        /// </summary>
        public static List<int> GetAuditDisabledTenants()
        {
            List<int> tenantIds = new List<int>();
            if (hasAnyTenantWithoutAuditEnable)
            {
                var auditStatusInfoList = ProfileTypeTenantManager.GetMatchingWithKey<AuditStatusInfo>("Audit-StatusInfo", ModulesEnum.o365);
                foreach (var auditStatusInfo in auditStatusInfoList)
                {
                    tenantIds.Add(auditStatusInfo.tenantId);
                }
            }
            return tenantIds;
        }

        /// <summary>
        /// Every tenant is attempted even after one fails, and the result is true only if all of
        /// them end up enabled.
        /// </summary>
        public static bool EnableAudit(List<int> tenantIds)
        {
            bool allEnabled = true;
            foreach(int tenantId in tenantIds)
            {
                allEnabled &= EnableAudit(tenantId).isEnabled;
            }

            return allEnabled;
        }

        /// <summary>
        /// The first time a tenant is saved, a metrics post with the installation id, the enabled
        /// flag and the opt-in time is sent on a background task and not awaited. The status is
        /// then stored and advanced reporting is initialized again for the tenant.
        /// </summary>
        public void Persist()
        {
            var auditStatusInfo = GetAuditStatus(tenantId);
            if (auditStatusInfo == null)
            {
                Task.Run(() =>
                {
                    HttpUtil.Post(WebSiteLink.installationLogUrl + "postMetrics", null, null, new Dictionary<string, string>
                    {
                        { "id",  Tracker.installationId },
                        { "statType",  "auditStatus" },
                        { "metrics",  $" AuditEnabled:{isEnabled}\n OptInTime:{optInTime}" }
                    }, "application/json; utf-8");
                });                     
            }
            ProfileTypeTenantManager.Put("Audit-StatusInfo", ModulesEnum.o365, this, tenantId);
            AdvancedReportingInfo.Initialize(tenantId);
        }
    }
}
