/*
 * Serves the office365/audit API: detail rows for single audit records, user activity statistics,
 * workload and record-type lists, and creating, reading and clearing background syncs for audit
 * logs and Azure sign-ins. Most actions hand their arguments straight to static helpers and return
 * the result. GetData picks the entity class for a record type at runtime and calls the generic
 * GetPagedList through reflection, so GetPagedList must stay public, static and keep its name.
 * GetUserActivityData replaces the tenant in the filter with the current scope before dispatching
 * on a string key.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Tracking;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Task = System.Threading.Tasks.Task;

namespace Zalmevan.Office365.Controllers
{
    [Route("office365/audit")]
    [ApiController]
    public class AuditController : ControllerBase
    {
        /// <summary>
        /// Looked up once by name with Public and Static flags; if GetPagedList is renamed or made
        /// non-public this is null, and every GetData call then throws inside its try and returns
        /// null.
        /// </summary>
        private static readonly MethodInfo GetPagedListMethodInfo = typeof(AuditController).GetMethod("GetPagedList", BindingFlags.Public | BindingFlags.Static);

        [AcceptVerbs("GET", "POST")]
        [Route("getData")]
        [CancelableQuery]
        public object GetData(Guid id, int type)
        {
            try
            {
                // The enum cast does not check the value; a type with no entry in
                // AuditLogRecordClasses.Items makes the lookup throw KeyNotFoundException, which
                // is logged below and turns into a null response.
                AuditLogRecordType recordType = (AuditLogRecordType) type;
                
                var auditClassInfo = AuditLogRecordClasses.Items[recordType];
                
                // Closes GetPagedList<T> over the mapped entity class, so a record type mapped to
                // class X runs GetPagedList<X>(id).
                MethodInfo genericMethodInfo =
                    GetPagedListMethodInfo.MakeGenericMethod(new Type[] {auditClassInfo.classType});
                
                // Data source
                var result = genericMethodInfo.Invoke(null, new object[] {id});

                // The value alone is a dictionary keyed by int, so the class name is sent with it
                // to tell the client how to read it.
                Dictionary<string, object> resultReturnal = new Dictionary<string, object>();
                resultReturnal.Add("value",result);
                resultReturnal.Add("classType",auditClassInfo.classType.Name);
                
                // The usage event is recorded only after the record was fetched; a failed lookup
                // skips it.
                Tracker.UpdateUserEvent("Audit-DetailedView-Open", type.ToString());

                return resultReturnal;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            // Every failure above, including a missing record, reaches the client only as null.
            return null;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("getUserActivityData/{dataSource}/{aggregatedype?}/{pageNumber:int?}")]
        [CancelableQuery]
        public object GetUserActivityData(string dataSource, [FromBody] UserActivityFilter filter, string aggregatedype = null,int pageNumber = 1)
        {
            // Any tenantId sent in the body is overwritten with the scope id, and Validate runs
            // afterwards so it checks the server-chosen tenant.
            filter.tenantId = DynamicScopeManager.GetScopeId(1);
            filter.Validate();

            if (dataSource == "GetOverallSuccessAndFailureCount")
            {
                return UserStats.GetOverallSuccessAndFailureCount(filter);
            }
            else if (dataSource == "GetFailureCountOfUser")
            {
                return UserStats.GetFailureCountOfUser(filter);
            }
            else if (dataSource == "GetSuccessAndFailureCountByWorkload")
            {
                return UserStats.GetSuccessAndFailureCountByWorkload(filter);
            }
            else if (dataSource == "GetActivityTrendByWorkload")
            {
                return UserStats.GetActivityTrendByWorkload(filter);
            }
            else if (dataSource == "GetUserInfo")
            {
                // Only the first entry of userIds is read, so this handler needs a filter with at
                // least one user id.
                return UserStats.GetUserInfo(filter.tenantId, filter.userIds[0]);
            }
            else if (dataSource == "GetActivitySummaryByCategory")
            {
                return UserStats.GetActivitySummaryByCategory(filter);
            }
            else if (dataSource == "GetAggregatedActivityStat")
            {
                // The optional route values aggregatedype and pageNumber are used only by this
                // handler and the next; pageNumber is 1 when the route omits it.
                return UserStats.GetAggregatedActivityStat(aggregatedype, pageNumber, filter);
            }
            else if (dataSource == "GetLicensedUserStat")
            {
                return UserStats.GetLicensedUserStat(aggregatedype, filter);
            }
            else if (dataSource == "GetUserPhoto")
            {
                return UserStats.GetUserPhoto(filter);
            }
            else
            {
                // Keys are compared case-sensitively; an unknown key is logged and answered with
                // null rather than an HTTP error status.
                Log.Error("The requested handler '" + dataSource + "' is not found!.");
                return null;
            }
        }

        /// <summary>
        /// Opens a session, restricts the entity to the row whose Id equals id, and returns the
        /// first compact item of the paged result; the using block disposes the session before the
        /// caller serializes the value.
        /// </summary>
        public static object GetPagedList<T>(Guid id) where T : class
        {
            using (var s = DBService.GetSession(false))
            {
                ICriteria c = s.CreateCriteria<T>().Add(Restrictions.Eq("Id", id));
                
                var result = c.PagedList<T>(s, 0, 0, 1);

                // The cast assumes CompactItems is a List<Dictionary<int, object>>; when no row
                // matches, indexing [0] throws and GetData's catch converts that into null.
                return ((List<Dictionary<int, object>>) result.CompactItems)[0];
            }
        }

        [AcceptVerbs("GET")]
        [Route("getAuditCollectionDates")]
        public object GetAuditCollectionDates(int tenantId)
        {
            return AuditBackgroundSyncInfo.GetAuditCollectionDates(tenantId);
        }

        [AcceptVerbs("GET")]
        [Route("getAuditLogsWorkloads")]
        public object GetAuditLogsWorkloads()
        {
            // The pseudo-entry "All Workloads" is appended so clients can choose every workload;
            // GetAuditLogsRecordTypes recognises that exact string.
            var result = AuditCollectionProgress.GetAuditWorkLoads(0);
            result.Add("All Workloads");
            
            return result;
        }

        [AcceptVerbs("GET")]
        [Route("getAuditLogsRecordTypes")]
        public object GetAuditLogsRecordTypes(string workloadName = null)
        {
            // This literal must match the one added in GetAuditLogsWorkloads; it answers with the
            // single AllRecordTypes name instead of querying per workload.
            if (workloadName == "All Workloads")
                return new List<AuditLogRecordType> {AuditLogRecordType.AllRecordTypes}.Select(e => e.ToString());

            var result = AuditCollectionProgress.GetAuditLogRecordTypesListByWorkLoad(0, workloadName);
            return result.Select(e => e.ToString()).ToList();
        }

        [AcceptVerbs("GET")]
        [Route("getAuditLogWorkloadType")]
        public object GetAuditWorkloadType(string workloadName)
        {
            return GetAuditLogWorkLoad.GetAuditWorkLoadTypeByName(workloadName);
        }

        [AcceptVerbs("POST")]
        [Route("createInitialAuditBackgroundSyncs")]
        public string CreateInitialAuditBackgroundSyncs(int tenantId, DateTime startDate, List<string> auditModules)
        {
            // Initial syncs always pass DateTime.MinValue as the end date; only the start date and
            // the module list come from the caller.
            return AuditBackgroundSyncInfo.CreateMultipleAuditBackgroundSyncs(
                AuditBackgroundSyncInfo.AuditBackgroundSyncType.Initial, tenantId, startDate, DateTime.MinValue,auditModules);
        }

        [AcceptVerbs("POST")]
        [Route("createAuditBackgroundSync")]
        public string CreateAuditBackgroundSync(AuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            // The audit track is written before any sync is created, so it is recorded even when
            // creation then fails.
            AccountAuditTracker.AddAccountAuditTrack(AccountManager.GetLoggedInUserAccount().id,Zalmevan.Configurations.Enums.ModulesEnum.Audit,Zalmevan.Configurations.Enums.SubModulesEnum.Audit_Settings, Zalmevan.Configurations.Enums.ActionName.Sync_Start,auditBackgroundSyncInfo);

            // An Unknown workload means no single workload was chosen, so syncs are created for
            // several at once with a null module list.
            if (auditBackgroundSyncInfo.WorkloadType == AuditLogWorkloadType.Unknown)
                return AuditBackgroundSyncInfo.CreateMultipleAuditBackgroundSyncs(AuditBackgroundSyncInfo.AuditBackgroundSyncType.CPanel,
                    auditBackgroundSyncInfo.TenantId, auditBackgroundSyncInfo.StartDate,auditBackgroundSyncInfo.EndDate, null);

            // The sync type is always forced to CPanel here, whatever the posted body contained.
            auditBackgroundSyncInfo.SyncType = AuditBackgroundSyncInfo.AuditBackgroundSyncType.CPanel;
            var syncId = AuditBackgroundSyncInfo.CreateAuditBackgroundSync(auditBackgroundSyncInfo);
            // A syncId of 0 is the only failure signal from CreateAuditBackgroundSync.
            return (syncId != 0) ? $"Audit background sync created successfully. SyncId:{syncId}" : "Unexpected error occur.";
        }

        [AcceptVerbs("POST")]
        [Route("auditDataAvailableFrom")]
        public string AuditDataAvailableFrom(int tenantId)
        {
            // The cast to DateTime? lets a tenant with no records print an empty value inside the
            // message instead of failing.
            var dataAvailableFromTime = (DateTime?) AuditRecord.GetOldestCreationTime(tenantId);
            return $"Audit Data Available From : {dataAvailableFromTime}";
        }

        [AcceptVerbs("POST")]
        [Route("printAuditBackgroundSyncInfo")]
        public string PrintSyncInfoInLog()
        {
            return AuditBackgroundSyncInfo.PrintAuditBackgroundSyncInfoDetails();
        }

        [AcceptVerbs("POST")]
        [Route("clearAuditBackgroundSyncInfo")]
        public string ClearAllBackgroundSyncs(int tenantId)
        {
            return AuditBackgroundSyncInfo.ClearAllAuditBackgroundSync(tenantId);
        }

        #region Add AzureSignIns
        [AcceptVerbs("GET")]
        [Route("getAzureSignInsEventTypeSetting")]
        public bool GetAzureSignInsEventTypeSettingStatus(int tenantId)
        {
            return AzureSignInsSettings.ShouldCollectAllEventTypesSignIns(tenantId);
        }

        [AcceptVerbs("POST")]
        [Route("setAzureSignInsEventTypeSetting")]
        public bool ModifySignInsEventTypeSettingStatus(int tenantId, bool status, bool doSignInsFullSync = false)
        {
            // The collection info is touched only when the setting change succeeds and a record
            // already exists; otherwise doSignInsFullSync has no effect.
            bool _return = AzureSignInsSettings.ModifySignInsEventTypeSettingStatus(tenantId, status);

            if (_return)
            {
                AzureSignInCollectionInfo a = AzureSignInCollectionInfo.Get(tenantId);
                if (a != null)
                {
                    a.doFullSync = doSignInsFullSync;
                    AzureSignInCollectionInfo.Put(a);
                }
            }
            
            return _return;
        }

        [AcceptVerbs("POST")]
        [Route("createAzureSignInsBackgroundSync")]
        public string CreateAzureSignInsBackgroundSync(AzureSignInCollectionInfo azureSignInCollectionInfo)
        {
            AzureSignInCollectionInfo azureSignInCollectionInfo1 =
                AzureSignInCollectionInfo.Get(azureSignInCollectionInfo.tenantId);
            // The posted info is stored only when no record exists or the stored one is not a
            // background sync, so an active background sync is never replaced here.
            if (azureSignInCollectionInfo1 == null || !azureSignInCollectionInfo1.isBackground)
            {
                AzureSignInCollectionInfo.Put(azureSignInCollectionInfo);
                return "AzureSignIns background sync created successfully";
            }

            // The period is shown newest fetched time first, then oldest.
            return $"AzureSignIns background sync already found. Period: {azureSignInCollectionInfo1.NewestSignInsFetchedTime} -> {azureSignInCollectionInfo1.OldestSignInsFetchedTime}";
        }

        [AcceptVerbs("GET")]
        [Route("getAzureSignInsBackgroundSync")]
        public string GetAzureSignInsBackgroundSync(int tenantId)
        {
            AzureSignInCollectionInfo a = AzureSignInCollectionInfo.Get(tenantId);
            // Uses the same test as CreateAzureSignInsBackgroundSync, so a stored record that is
            // not a background sync is reported as not found.
            if (a == null || !a.isBackground)
            {
                return "No AzureSignIns background sync found";
            }
            
            return $"AzureSignIns background sync found. Period: {a.NewestSignInsFetchedTime} -> {a.OldestSignInsFetchedTime}";
        }
        
        #endregion
    }
}
