/*
 * Adds GET maintenance endpoints to the test controller that reset a tenant's stored sync state
 * and queue background jobs, or that edit persisted configuration caches. The sync endpoints
 * mostly follow one order. First they delete the tenant's stored results or last-collection
 * markers. Then they reload any in-memory settings that mirror them. Finally they pass a job type
 * to TaskManager.Run with the tenant, the caller's user id and a task name from SyncSourceConfig.
 * The cache endpoints check for a super admin, match the key by substring against an allow list,
 * write the change, and reinitialize the matching manager so later reads see it.
 */
using System;
using ISession = NHibernate.ISession;
using Zalmevan.Common;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Configurations.Enums;
using System.Text.Json;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Settings;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Text.Json.Nodes;
using System.Web;
using HtmlAgilityPack;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using Npgsql;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Npgsql.Internal;

using System.Collections.Concurrent;


using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Operations.Activity;
using Zalmevan.Office365.Operations.Activity.Configurations;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Activity.Statistics;
using Zalmevan.Common.Utils;
using System.Linq;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Operations.EmailAnalytics;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Office365.Operations.Sync.Scheduling;

using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using NHibernate.Linq;
using ClientContext = Microsoft.SharePoint.Client.ClientContext;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Graph.Photo;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Constants = Zalmevan.ProductCore.AutomatedDataCollection.Constants;
using Microsoft.Graph.Models;
using DataCollector = Zalmevan.Office365.Operations.Reporter.ReportingWebService.DataCollector;

namespace Zalmevan.Office365.Controllers
{
    using Constants = Zalmevan.ProductCore.AutomatedDataCollection.Constants;
    public partial class TestController: ControllerBase
    {
		/// <summary>
		/// Clears the tenant's rows in both AAD license stats tables and then rebuilds them. Both
		/// DELETE statements run as one raw SQL batch before either ComputeStats call, so the
		/// recompute starts with no existing rows for that tenant.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("RecomputeLicenseStats")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string RecomputeLicenseStats(int tenantId)
        {
            string Sql = $"DELETE FROM office365_stats_aadlicensestats WHERE scope_id = {tenantId}; DELETE FROM office365_stats_aadlicensedetailstats WHERE scope_id = {tenantId};";

            using(ISession session = DBService.GetSession())
                {
                   try{
                       IQuery query = session.CreateSQLQuery(Sql);
                       int updateRecordCount = query.ExecuteUpdate();
                       // License stats are computed before license detail stats. Each class is
                       // named by its full name under the dynamic classes namespace, for example
                       // Constants.DynamicClassesNamespace followed by ".AADLicenseStats".
                       StatsComputationFinal.ComputeStats(tenantId,Constants.DynamicClassesNamespace + ".AADLicenseStats", true);
                       StatsComputationFinal.ComputeStats(tenantId,Constants.DynamicClassesNamespace + ".AADLicenseDetailStats", true); 
                       return "RecomputeLicenseStats successful";
                   } catch(Exception excep)
                     {
                       // A failure in the deletes or in either computation is returned to the
                       // caller as the exception message instead of the success text.
                       return excep.Message;
                     }
                }
        }

		/// <summary>
		/// Rebuilds a tenant's audit aggregates from its stored audit records. Both aggregation
		/// entity tables are emptied for the tenant through HQL. The aggregation then runs over the
		/// span between the tenant's oldest and latest audit record creation times.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("AuditStatRecompute")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string AuditStatRecompute(int tenantId = 1)
        {
            try
            {
				//Remove Tenant's Audit Aggregation Records
				string queryForAuditAggregation = $"delete from {nameof(AggregatedAuditOperation)} where {nameof(AggregatedAuditOperation.TenantId)}={tenantId}";
				int updateCount = DBService.GetSession().CreateQuery(queryForAuditAggregation).ExecuteUpdate();

				queryForAuditAggregation= $"delete from {nameof(AggregatedAuditOperationOfUser)} where {nameof(AggregatedAuditOperationOfUser.TenantId)}={tenantId}";
				updateCount = DBService.GetSession().CreateQuery(queryForAuditAggregation).ExecuteUpdate();

				//Compute For All Available Record
				var endTime = AuditRecord.GetOldestCreationTime(tenantId).ToLocalTime();
				var startTime = AuditRecord.GetLatestCreationTime(tenantId).ToLocalTime();

				var auditAggregationConfig = new AuditLogAggregationInfo(tenantId, endTime, startTime);
				// Do runs the aggregation and Put stores the same config afterwards. If Do throws,
				// Put is skipped, and the error is logged and its message returned.
				AuditAggregation.Do(auditAggregationConfig);
				AuditLogAggregationInfo.Put(auditAggregationConfig);

				return "Statistics has been recomputed";
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ex.Message;
            }
        }

		[AcceptVerbs("GET")]
		[Route("CollectUsageReportingData")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string CollectUsageReportingData(int tenantId)
        {
            // Queues the usage reporting job for the tenant under the calling user's id. The task
            // name comes from SyncSourceConfig with false as its argument, as in the MFA and email
            // endpoints.
            TaskManager.Run<UsageReportingSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<UsageReportingSyncJob>(false));
            // The GUID is new on each call and is not passed to the job, so it only makes each
            // response text distinct.
            return "Started - " + Guid.NewGuid();
        }

		[AcceptVerbs("GET")]
		[Route("SyncPhotos/{tenantId}")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string SyncPhotos(int tenantId = 1)
		{
			// Only the tenant id is handed to PhotoCollector.Start. The endpoint answers OK
			// whenever Start returns without throwing.
			PhotoCollector.Start(tenantId);
			return "OK";
		}

		[AcceptVerbs("GET")]
		[Route("Spo/setSpoSiteAdmin/{tenantId}")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public String setSpoSiteAdmin(int tenantId = 1)
		{
			return "Restricted Functionality";
		}

		[AcceptVerbs("GET")]
		[Route("smartProxy")]
		[AllowLocalhostOnly]
		public string SmartProxy()
		{
			// The initialized state is read before Initialize runs. The reply therefore says
			// Reinitialized when a configuration was already in place, and Initialized otherwise.
			var smartProxyInitialized = SmartProxyConfiguration.IsInitialized();
			SmartProxyConfiguration.Initialize();
			return smartProxyInitialized?"SmartProxy Reinitialized":"SmartProxy Initialized";
		}

		[AcceptVerbs("GET")]
		[Route("ExchangeFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string ExchangeFullSync(int tenantId = 1)
		{
			// For each tenant returned for this id that has AdvancedReporting set, the Exchange
			// last-collection marker is set to midnight of the previous local day. A call on day D
			// writes D-1 at 00:00. Tenants without AdvancedReporting keep their marker. All
			// markers are written before the job is queued.
			foreach (var tenant in TenantInfo.GetTenantsForSync(tenantId, false))
			{
				if(tenant.AdvancedReporting)
                {
					ProfileTypeTenantManager.Put("EXO-LastDataCollection", ModulesEnum.Office365, DateTime.Now.Date.AddDays(-1), tenant.TenantId);
	
				}
			}
			// The job is queued once for tenantId, not once per tenant from the loop above.
			TaskManager.Run<ExchangeSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<ExchangeSyncJob>());
			return "Started the ExchangeSync (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("aadFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string AadFullSync(int tenantId = 1)
		{
			// Full sync is requested through the isFullSync entry in the argument dictionary, not
			// through the task name.
			TaskManager.Run<AzureSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<AzureSyncJob>(), 0, new Dictionary<string, object>() { { "isFullSync", true } });

			return "Started the AzureAD Sync (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("mfaFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string MFAFullSync(int tenantId = 1)
		{
			// Unlike the other sync endpoints, this job is queued with user id 0 instead of the
			// caller's id from DelegationContext.
			TaskManager.Run<MFASyncJob>(tenantId, 0, SyncSourceConfig.GetTaskName<MFASyncJob>(false), 0, new Dictionary<string, object>() { { "isFullSync", true } });

			return "Started the MFA Sync (Mode:FullSync)";
		}
		[AcceptVerbs("GET")]
		[Route("aadFullSyncForAllTenant")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string AadFullSyncForAllTenant()
		{
			// One AzureSyncJob with the isFullSync flag is queued for every tenant that
			// GetTenantsForSync returns for id 0. The caller's context is read again on each
			// iteration.
			foreach(var tenant in TenantInfo.GetTenantsForSync(0, false))
            {
				TaskManager.Run<AzureSyncJob>(tenant.TenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<AzureSyncJob>(), 0, new Dictionary<string, object>() { { "isFullSync", true } });
			}
			

			return "Started the AzureAD Sync for all tenants (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("auditFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string AuditFullSync(int tenantId = 1)
		{
			using (var session = DBService.GetSession())
			{
				var moduleId = (int)ModulesEnum.Office365;
				var profileType = (int)ProfileTypeTenantManager.profileType;
				// Only rows in the AuditLastDataCollection group for this tenant, the Office365
				// module and the manager's profile type are deleted. This removes the tenant's
				// stored audit collection progress.
				string deleteQuery = $"delete from ProfileSettingsCache where (groupName = 'AuditLastDataCollection') AND (profileId = {tenantId}) AND (moduleId = {moduleId}) AND (profileType = {profileType})";

				IQuery query = session.CreateQuery(deleteQuery);
				int deletedCount = query.ExecuteUpdate();
				Log.Info($"Number of Audit Fetch Detail record deleted: {deletedCount}");
			}

			// The settings manager is reloaded after the delete and before the job is queued, so
			// its in-memory copy matches the table when the job starts.
			ProfileSettingsManager.Initialize(true);

			TaskManager.Run<AuditSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<AuditSyncJob>());
			return "Started the Audit Data Recollection (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("UsageReportFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string UsageReportFullSync(int tenantId = 1)
		{
			//Check whether Display_Concealed_Name is changed or not
			UsageReportingSettings usageReportingSettings = new UsageReportingSettings(tenantId);
			usageReportingSettings.VerifyDisplayConcealedNameChanges();

			// The string returned by FullSync is passed straight back to the caller, with
			// isUserTask set to true.
			return UsageReportingDataCollector.FullSync(tenantId, isUserTask: true);
		}
		[AcceptVerbs("GET")]
		[Route("signInFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string SignInFullSync(int tenantId = 1)
		{
			using (var session = DBService.GetSession())
			{
				var moduleId = (int)ModulesEnum.Office365;
				var profileType = (int)ProfileTypeTenantManager.profileType;
                // Here the delete matches the single key SignIn-LastDataCollection, rather than a
                // whole group as in the audit reset.
                string deleteQuery = $"delete from ProfileSettingsCache where (key = 'SignIn-LastDataCollection') AND (profileId = {tenantId}) AND (moduleId = {moduleId}) AND (profileType = {profileType})";

				IQuery query = session.CreateQuery(deleteQuery);
				int deletedCount = query.ExecuteUpdate();
				Log.Info($"Number of Audit Fetch Detail record deleted: {deletedCount}");
			}

			// As in the audit reset, the reload sits between the delete and the job so the cached
			// settings match the table.
			ProfileSettingsManager.Initialize(true);

			TaskManager.Run<SignInSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<SignInSyncJob>());
			return "Started the SignIn Data Recollection (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("emailProtectionFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string EmailProtectionFullSync(int tenantId = 1)
		{
			// All six email protection data sources are cleaned up for the tenant before the ATP
			// job is queued.
			DataCollector.CleanUp(tenantId, new List<string>() {
				"MailDetailATP",
				"MailTrafficATP",
				"MailflowStatus",
				"SpoofMailReport",
				"MailTrafficPolicy",
				"MailTrafficSummary"
			});
			
			TaskManager.Run<EmailATPSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<EmailATPSyncJob>());
			return "Started the Email Protection Data Recollection (Mode:FullSync)";
		}
		[AcceptVerbs("GET")]
		[Route("emailProtectionFullSyncByType")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string EmailProtectionFullSyncByType(string dataSourceType, int tenantId = 1)
        {
			// Only five names are accepted here. MailTrafficSummary, which the full reset cleans,
			// is answered as an invalid type.
			if(dataSourceType.EqualsAnyOf("MailDetailATP",
				"MailTrafficATP",
				"MailflowStatus",
				"SpoofMailReport",
				"MailTrafficPolicy"))
            {
				DataCollector.CleanUp(tenantId, new List<string>() {
					dataSourceType
				});
				// Only the chosen source is cleaned, but the whole EmailATPSyncJob is queued, as
				// in the full reset.
				TaskManager.Run<EmailATPSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<EmailATPSyncJob>());
				return ("Started Email Protection Full Sync for Type " + dataSourceType);
			}
            else
            {
				return ("Invalid data source type - " + dataSourceType);
			}
		}

		[AcceptVerbs("GET")]
		[Route("emailFullSync")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string EmailFullSync(int tenantId = 1)
		{
			// The tenant's collection type picks which ReportingWebServiceConfig cache entry
			// supplies the validity window. V1 maps to 16, V2 maps to 15, and a tenant with no
			// entry defaults to 15. Any other value ends the call before anything is deleted.
			int messTraceType = 0;
			if (DataCollector.MessageTraceCollectionType.ContainsKey(tenantId))
			{
                if (DataCollector.MessageTraceCollectionType[tenantId] == "UseMessageTraceV1")
					messTraceType = 16;
                else if (DataCollector.MessageTraceCollectionType[tenantId] == "UseMessageTraceV2")
                    messTraceType = 15;
				else
					return "ERROR : InValid entry for MessageTraceCollectionType in app.config";

			}
			else
            {
				messTraceType = 15;
			}

			// The window runs from midnight UTC validityDays before today up to now. With
			// validityDays 10 and a call at 14:00 UTC, startDate is 00:00 ten days earlier and
			// endDate is 14:00 today. Both limits are inclusive in the deletes below.
			DateTime endDate = DateTime.UtcNow;
			int validityDays = ReportingWebServiceConfig.Cache[messTraceType].validityDays;
			DateTime startDate = endDate.Date.AddDays(-validityDays);

			DataCollector.EmailLog.Info($"T:{tenantId} Recomputing Email Full Sync from {startDate.ToString("dd MMM yyyy")} - {endDate.ToString("dd MMM yyyy")}");
			// The message trace and email aggregation markers are removed before the aggregated
			// rows, so neither marker is left when the job is queued.
			ProfileTypeTenantManager.Delete("Email-Rws-MessageTrace", tenantId,ModulesEnum.Office365);
			ProfileTypeTenantManager.Delete(EmailAggregationInfo.GetKey(), tenantId,ModulesEnum.Office365);

			// The count returned by each delete is logged, for the tenant aggregate table and then
			// for the user aggregate table.
			int totalRecord = DBService.DeleteDatabaseItems<AggregatedTenantEmailData>(Restrictions.Where<AggregatedTenantEmailData>(x => x.TenantId == tenantId && x.Date >= startDate && x.Date <= endDate));
			DataCollector.EmailLog.Info($"T:{tenantId} {nameof(AggregatedTenantEmailData)} records deleted from {startDate} to {endDate} : {totalRecord}");

			totalRecord = DBService.DeleteDatabaseItems<AggregatedUserEmailData>(Restrictions.Where<AggregatedUserEmailData>(x => x.TenantId == tenantId && x.Date >= startDate && x.Date <= endDate));
			DataCollector.EmailLog.Info($"T:{tenantId} {nameof(AggregatedUserEmailData)} records deleted from {startDate} to {endDate} : {totalRecord}");

			TaskManager.Run<EmailSyncJob>(tenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<EmailSyncJob>(false));
			return "Started Email Data Recollection (Mode:FullSync)";
		}

		[AcceptVerbs("GET")]
		[Route("updatePersistentCache")]
		[AllowLocalhostOnly]
		public string UpdatePersistentCache(string key, string value)
		{
            // These cache endpoints carry AllowLocalhostOnly but not AllowSuperAdminOnly, so the
            // super admin check is made here and a failure answers Access Denied.
            if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) return "Access Denied";
            bool isAllowed = false;
			// A key is allowed when it contains any entry of allowedKeys as a substring. An entry
			// Foo, for example, admits both Foo.Bar and MyFoo.
			foreach(string allowedKey in allowedKeys)
            {
				if(key.Contains(allowedKey))
                {
					isAllowed = true;
					break;
                }
            }

			// The update runs only for an allowed key that CacheManager already holds. An allowed
			// but missing key gets Unable to find the specified key.
			if(isAllowed && CacheManager.HasKey(key))
            {
				using (var session = DBService.GetSession())
				{
					string updateQuery = "update PersistentCache set value=:newValue where key=:cacheKey";

					// Key and value are bound as HQL parameters and written to the table directly.
					// CacheManager is then reinitialized so its cached copy follows the change.
					IQuery query = session.CreateQuery(updateQuery);
					query.SetParameter("newValue", value);
					query.SetParameter("cacheKey", key);
					int updatedCount = query.ExecuteUpdate();
					Log.Info($"Updated Count : {updatedCount}");
				}
					
				CacheManager.Initialize(true);
				return "Successfully Updated the Config";
			}
			else
            {
				if (isAllowed) return "Unable to find the specified key";
				else return "Not authorized to update this key.";
            }
		}

		[AcceptVerbs("GET")]
		[Route("addPersistentCache")]
		[AllowLocalhostOnly]
		public string AddPersistentCache(string key, string value)
		{
			if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) return "Access Denied";
			bool isAllowed = false;
			foreach (string allowedKey in allowedKeys)
			{
				if (key.Contains(allowedKey))
				{
					isAllowed = true;
					break;
				}
			}

			if (isAllowed)
			{
				if(!CacheManager.HasKey(key))
                {
					Log.Info("CacheManager -- Going to add: " + value);
					int intValue = 0;
					bool boolValue = false;
					// The value is stored with the first type that parses. For example, 5 becomes
					// an int and True becomes a bool, since bool.TryParse ignores letter case.
					// Anything else, such as 5.5, stays a string.
					if (int.TryParse(value, out intValue)) CacheManager.Put(key, intValue);
					else if (bool.TryParse(value, out boolValue)) CacheManager.Put(key, boolValue);
					else CacheManager.Put(key, value);
				}
                else
                {
					// An existing key is refused, so this endpoint never overwrites a value.
					// Changes go through UpdatePersistentCache instead.
					return "Key already found. Use Update button to change the value.";
                }
				CacheManager.Initialize(true);
				return "Successfully Added the Config";
			}
			else
			{
				if (isAllowed) return "Unable to find the specified key";
				else return "Not authorized to add this key.";
			}
		}

		[AcceptVerbs("GET")]
		[Route("fetchOnlineSettings")]
		[AllowLocalhostOnly]
		public string FetchOnlineSettingsFromSite()
		{
			try
			{
				// Initialize(true) fetches the online settings again. Any exception is logged and
				// answered with a fixed message rather than its own text.
				OnlineSettings.Initialize(true);
				return "OnlineSettings fetched successfully.";
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return "Error occurred while fetching OnlineSettings.";
			}
		}

		[AcceptVerbs("GET")]
		[Route("deletePersistentCache")]
		[AllowLocalhostOnly]
		public string DeletePersistentCache(string key, string value)
		{
			if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) return "Access Denied";
			bool isAllowed = false;
			foreach (string allowedKey in allowedKeys)
			{
				if (key.Contains(allowedKey))
				{
					isAllowed = true;
					break;
				}
			}

			if (isAllowed && CacheManager.HasKey(key))
			{
				// The key is removed through CacheManager itself, and the cache is then
				// reinitialized as in the update path.
				CacheManager.Delete(key);
				CacheManager.Initialize(true);
				return "Successfully Deleted the Config";
			}
			else
			{
				if (isAllowed) return "Unable to find the specified key";
				else return "Not authorized to delete this key.";
			}
		}

		[AcceptVerbs("GET")]
		[Route("updateProfileSettingsCache")]
		[AllowLocalhostOnly]
		public string UpdateProfileSettingsCache(string key, string value, int profileId)
		{
			// moduleId and profileType are cast to int because they are spliced into the HQL text,
			// while key and value go in as parameters.
			var moduleId = (int)ModulesEnum.Office365;
			var profileType = (int)ProfileTypeTenantManager.profileType;

			if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) return "Access Denied";
			bool isAllowed = false;
			// Profile settings keys are matched against profileSettingsAllowedKeys, a different
			// list from the one the persistent cache endpoints use.
			foreach (string allowedKey in profileSettingsAllowedKeys)
			{
				if (key.Contains(allowedKey))
				{
					isAllowed = true;
					break;
				}
			}

			// The key must already exist for this profile id under the Office365 module. The
			// update then touches only that profile's row, and the settings manager is reloaded.
			if (isAllowed && ProfileTypeTenantManager.HasKey(key, ModulesEnum.Office365, profileId))
			{
				using (var session = DBService.GetSession())
				{
					string updateQuery = $"update ProfileSettingsCache set value=:newValue where (key=:settingKey) AND (profileId={profileId}) AND (moduleId={moduleId}) AND (profileType={profileType})";

					IQuery query = session.CreateQuery(updateQuery);
					query.SetParameter("newValue", value);
					query.SetParameter("settingKey", key);
					int updatedCount = query.ExecuteUpdate();
					Log.Info($"Updated Count : {updatedCount}");
				}

				ProfileSettingsManager.Initialize(true);
				return "Successfully Updated the Config";
			}
			else
			{
				if (isAllowed) return "Unable to find the specified key";
				else return "Not authorized to update this key.";
			}
		}

		[AcceptVerbs("GET")]
		[Route("addProfileSettingsCache")]
		[AllowLocalhostOnly]
		public string AddProfileSettingsCache(string key, string value, int profileId, string groupName = "")
		{
			// Here moduleId stays an enum because it is passed to ProfileTypeTenantManager.Put
			// rather than into query text.
			var moduleId = ModulesEnum.Office365;

			if (!DelegationContext.GetCurrentContext().user.isSuperAdmin) return "Access Denied";
			bool isAllowed = false;
			foreach (string allowedKey in profileSettingsAllowedKeys)
			{
				if (key.Contains(allowedKey))
				{
					isAllowed = true;
					break;
				}
			}

			if (isAllowed)
			{
				if(!ProfileTypeTenantManager.HasKey(key, ModulesEnum.Office365, profileId))
                {
					Log.Info("ProfileSettingsManager -- Going to add: " + value);
					int intValue = 0;
					bool boolValue = false;
					// Parsing follows the same int, then bool, then string order as
					// AddPersistentCache. The true flag and groupName are passed for every type,
					// and groupName is empty when the caller gives none.
					if (int.TryParse(value, out intValue)) ProfileTypeTenantManager.Put(key, moduleId, intValue, profileId, true, groupName);
					else if (bool.TryParse(value, out boolValue)) ProfileTypeTenantManager.Put(key, moduleId, boolValue, profileId, true, groupName);
					else ProfileTypeTenantManager.Put(key, moduleId, value, profileId, true, groupName);
				}
				else
                {
					return "Key already found. Use Update button to change the value.";
				}
				ProfileSettingsManager.Initialize(true);
				return "Successfully Added the Config";
			}
			else
			{
				if (isAllowed) return "Unable to find the specified key";
				else return "Not authorized to add this key.";
			}
		}
	}
}
