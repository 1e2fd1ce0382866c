/*
 * Localhost-only maintenance endpoints under office365/test. They change configuration, expand
 * roles, recompute directory object links, log scheduled jobs and re-evaluate schedule reports,
 * mostly by handing off to one static service each. Most actions catch any exception, log it and
 * return false or a failure message, so a caller has to read the return value to learn whether the
 * action ran. Two static helpers, not exposed as routes, copy each authorizing user's DroidId into
 * the service app and Azure app auth caches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using NHibernate.Criterion;
using NHibernate.SqlTypes;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Helpers;
using Zalmevan.Office365.Helpers.Patch;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.CommonSettings;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Http;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/test")]
    [ApiController]
    [SkipResponseTransform]
    public partial class TestController : ControllerBase
    {
        #region test

        /// <summary>
        /// Writes the collectAll query value to the "teams-deepinsights-chat-collectAll" config
        /// key. It returns false only when UpdateConfig throws, and the exception is logged first.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("TeamsChatCollectAll")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public bool TeamsChatCollectAll(bool collectAll)
        {
            try
            {
                AppConfig.UpdateConfig("teams-deepinsights-chat-collectAll", collectAll);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }


        [AcceptVerbs("GET")]
        [Route("UpdateMangementProfileDetailFor6k")]
        [AllowLocalhostOnly]
        public bool UpdateMangementProfileDetailFor6k()
        {
            try
            {
                // Outside dev mode this skips the update but still returns true, so true does not
                // prove that the sidebar profile detail was changed.
                if (AppConfig.IsDevMode)
                {
                    SidebarLinks.UpdateMangementProfileDetailFor6k();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        [AcceptVerbs("POST")]
        [Route("startEntitySyncJobs")]
        [AllowLocalhostOnly]
        public string StartEntitySyncJobs()
        {
            try
            {
                // Passes through the status string from the disk usage evaluation. On failure the
                // exception message is appended to the reply instead.
                return DiskWatcher.EvaluateInstalledDiskUsageAndManageSync();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "Unexpected error, Message:" + e.Message;
            }
        }

        [AcceptVerbs("GET")]
        [Route("validateAuditStringProperties")]
        [AllowLocalhostOnly]
        public static string ValidateAuditStringProperties()
        {
            // This guard returns before any reflection or mapping lookups, so nothing is scanned
            // outside dev mode.
            if (!AppConfig.IsDevMode) return "Its only for development purpose";
            try
            {
                var derivedTypes = ClassUtil.GetInheritedClasses(typeof(AuditRecord));
                // The base type is appended to its subclasses so that columns mapped directly on
                // AuditRecord are checked as well.
                var allTypes = derivedTypes.Concat(new[] { typeof(AuditRecord) });
                foreach (var sourceType in allTypes)
                {
                    var properties =
                    PersistentManager.NHibernatePersistentManager.GetProperties(sourceType) ?? Enumerable.Empty<string>();
                    // A null from either the property lookup or the id lookup counts as empty, so
                    // an unmapped type adds nothing instead of throwing. Id properties are
                    // included because they are also mapped columns.
                    var propertiesList = properties.Concat(PersistentManager.NHibernatePersistentManager.GetIdProperties(sourceType) ?? Enumerable.Empty<string>()).ToList();
                    foreach (var propertyName in propertiesList)
                    {
                        SqlType sqlType = PersistentManager.NHibernatePersistentManager.GetSqlTypeForProperty(sourceType, propertyName);
                        // Only String-typed columns with a mapped length of 0 are logged. For
                        // example, a String column with Length 255 is skipped. Findings are only
                        // logged, and the result is still "Validation Success", which means no
                        // exception occurred rather than no column was found.
                        if (sqlType.DbType is System.Data.DbType.String && sqlType.Length == 0)
                            Log.Info($"Found varchar property from audit, Property: {propertyName} , Type: {sourceType}"); ;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "Validation Failed";
            }
            return "Validation Success";
        }

        [AcceptVerbs("GET")]
        [Route("ExpandDefaultRole")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string ExpandDefaultRole()
        {
            // The reply depends only on the bool from ExpandDefaultRoles. This method has no
            // try/catch, so an exception reaches the framework.
            if (ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo.ExpandDefaultRoles()) return "Default Role Expanded Successfully";
            return "Default Role Expansion Failed";
        }

        [AcceptVerbs("GET")]
        [Route("ExpandCustomRole")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string ExpandCustomRole()
        {
            if (ProductCore.Essentials.Delegation.Persistence.Persistence.ManagementProfileInfo.ExpandCustomRoles()) return "Custom Role Expanded Successfully";
            return "Custom Role Expansion Failed";
        }

        /// <summary>
        /// Public, static and mutable, so any code that changes these lists changes them for every
        /// user of this class in the process.
        /// </summary>
        public static List<string> allowedKeys = new List<string> { "o365-rws", "-O365Audit_", "o365-usgReport-", "config-" };

        public static List<string> profileSettingsAllowedKeys = new List<string> { "Email-Rws", "Audit-LastDataCollection", "UsageReport-" };

        /// <summary>
        /// For each cached entry, this looks up the ProductUser whose data source type is User's,
        /// whose DataSourceTypeId equals the entry's tenantSequenceId and whose ObjectId equals
        /// appAuthorizerId. It then stores that user's DroidId back through Put. Entries without a
        /// matching user are left as they are.
        /// </summary>
        public static bool UpdateDroidIdInServiceAppAuthInfo()
        {
            try
            {
                // ToList iterates over a separate list, so Put calls inside the loop do not modify
                // the collection being enumerated.
                List<ServiceAppAuthInfo> appAuthInfos = ServiceAppAuthInfoCache.Items.ToList();
                foreach (ServiceAppAuthInfo appAuthInfo in appAuthInfos)
                {
                    ProductUser user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DataSourceType", CommonService.GetDataSourceType(typeof(User))) &
                                                                                  Restrictions.Eq("DataSourceTypeId", appAuthInfo.tenantSequenceId) &
                                                                                  Restrictions.Eq("ObjectId", appAuthInfo.appAuthorizerId));
                    if (user != null)
                    {
                        appAuthInfo.appAuthorizerDroidId = user.DroidId;
                        ServiceAppAuthInfoCache.Put(appAuthInfo);
                    }
                }
                // A failure partway through returns false, but entries already Put keep their new
                // DroidId.
                return true;
            } catch (Exception e)
            { Log.Exception(e); return false; }
        }

        /// <summary>
        /// Same lookup and write-back as the service app variant, applied to the Azure app auth
        /// cache. A partial failure also leaves earlier entries updated.
        /// </summary>
        public static bool UpdateDroidIdInAzureAppAuthInfo()
        {
            try
            {
                List<AzureAppAuthInfo> AppAuthInfos = Zalmevan.Office365.Operations.Auth.AzureAppAuthInfoCache.Items.ToList();
                foreach (AzureAppAuthInfo AppAuthInfo in AppAuthInfos)
                {
                    ProductUser user = DBService.FetchDatabaseFirstItem<ProductUser>(Restrictions.Eq("DataSourceType", CommonService.GetDataSourceType(typeof(User))) &
                                                                                  Restrictions.Eq("DataSourceTypeId", AppAuthInfo.tenantSequenceId) &
                                                                                  Restrictions.Eq("ObjectId", AppAuthInfo.appAuthorizerId));
                    if (user != null)
                    {
                        AppAuthInfo.appAuthorizerDroidId = user.DroidId;
                        Zalmevan.Office365.Operations.Auth.AzureAppAuthInfoCache.Put(AppAuthInfo);
                    }
                }
                return true;
            }
            catch (Exception e)
            { Log.Exception(e); return false; }
        }

        [AcceptVerbs("GET")]
        [Route("recomputeDirObjLinks")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeLinks(int tenantId)
        {
            try
            {
                // A false result from RecomputeLinks ends the request early with the retry
                // message, and the group members view is not refreshed in that case.
                if (!LinkManager.RecomputeLinks(tenantId)) return "Skipped: an Azure sync is currently running; retry after the sync completes";
                // The view is refreshed only after links were recomputed, so it reflects the new
                // links.
                GroupMembersViewMap.RefreshViewData();
                return "Re-computation completed for directory object links";
            }
            catch(Exception e) {
                Log.Exception(e);
                return "Error occurred in re-computation";
            }
        }

        [AcceptVerbs("GET")]
        [Route("recomputeAllDirObjLinks")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string RecomputeLinksForAllTenants()
        {
            try
            {
                // Collects ids of tenants whose recompute returned false, so one skipped tenant
                // does not stop the others.
                var skippedTenants = new List<int>();
                foreach (var tenantInfo in TenantInfo.GetTenantsForSync())
                {
                    // An exception here aborts the whole loop. Later tenants are not processed and
                    // the view refresh below is skipped.
                    if (!LinkManager.RecomputeLinks(tenantInfo.TenantId)) skippedTenants.Add(tenantInfo.TenantId);
                }
                // A single refresh after all tenants runs even when some were skipped. For
                // example, with tenants 3 and 7 skipped the reply reads "except tenant(s) 3, 7".
                GroupMembersViewMap.RefreshViewData();
                if (skippedTenants.Count > 0) return "Recomputation completed, except tenant(s) " + string.Join(", ", skippedTenants) + " - an Azure sync was running; retry for those tenants after the sync completes";
                return "Recomputation completed for directory object links for all tenants";
            }
            catch (Exception e) {
                Log.Exception(e);
                return "Error occurred in recomputation for all tenants";
            }
        }
        
        [AcceptVerbs("GET")]
        [Route("logAllJobs")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string LogAllJobs()
        {
            try
            {
                // The job details go to the log, not to the response. The reply only reports
                // whether logging threw.
                SchedulerFactoryUtil.LogAllJobs();
                return "Logged the scheduled jobs successfully.";
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return "Error occurred while logging scheduled jobs. Check logs for details.";
            }
        }

        [AcceptVerbs("GET")]
        [Route("EvaluateOnHoldStatusOfScheduleReport")]
        [AllowLocalhostOnly]
        [AllowSuperAdminOnly]
        public string EvaluateOnHoldStatusOfScheduleReport()
        {
            // There is no try/catch here, so a failure propagates to the framework. Otherwise the
            // reply is always "Executed" and carries no result of the recompute.
            Office365_Version_6000_to_6001.ReComputeScheduleReports();
            return "Executed";
        }

        #endregion
    }
}
