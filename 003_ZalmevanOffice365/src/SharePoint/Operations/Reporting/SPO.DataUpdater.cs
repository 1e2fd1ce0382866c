/*
 * Records one SharePoint sync's results and reports its progress for one tenant. Each Update
 * method writes its object through UpdateDB as a partition record. For site, web, site-permission
 * and geo-instance records, it also pushes a progress snapshot to the task's clients. The static
 * dataUpdater registry maps a tenant to its live instance, which lets the static UpdateProgress
 * fill that instance's stat dictionary from anywhere. An instance registers itself and starts the
 * current TaskInfo in its constructor. WriteStat must be called last: it computes stats,
 * deregisters the instance and finishes the task.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Delegation;
using Zalmevan.Office365.SharePoint.Multi_Geo;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.SharePoint.Operations.Reporting
{
	public class DataUpdater
	{
		/// <summary>
		/// Filled through the static UpdateProgress; sent to clients as "modules" and written into
		/// the init file on a first execution.
		/// </summary>
		public Dictionary<string, object> stat;

		public TaskInfo syncInfo;

		public string currentSite; //It stores Web name actually not site name

		/// <summary>
		/// Set by UpdateWeb and sent to clients as "progressDetail".
		/// </summary>
		public string currentSiteUrl;

		public int tenantId;

		public bool isInitialSync;

		/// <summary>
		/// Holds one live instance per tenant; a newer instance for the same tenant overwrites the
		/// earlier entry.
		/// </summary>
		public static Dictionary<int, DataUpdater> dataUpdater = new Dictionary<int, DataUpdater>();

		/// <summary>
		/// Constructor for DataUpdater
		/// </summary>
		public DataUpdater()
		{
		}

		/// <summary>
		/// Binds this instance to the task currently in TaskContext and starts it; isInitialSync is
		/// taken from that task's isFirstExecution.
		/// </summary>
		public DataUpdater(int tenantId)
		{
			this.tenantId = tenantId;
			var t = Office365DelegationControl.Tenant.id;
			PrepareStatObject();
			stat = new Dictionary<string, object>();
			syncInfo = TaskContext.GetCurrent();
			syncInfo.Start();
			isInitialSync = syncInfo.isFirstExecution;

			UpdateProgress();
			dataUpdater[tenantId] = this;
		}

		public void PrepareStatObject()
		{		
			// Registers this instance under tenantId so that static UpdateProgress calls reach it.
			dataUpdater[tenantId] = this;
		}

		/// <summary>
		/// Finishes the sync in a fixed order: a forced progress push, the init file (first
		/// execution only), stats for three classes, the SharePoint post-collection change update,
		/// removal from the registry, and then Finish on the task.
		/// </summary>
		public TaskResult WriteStat(bool isSuccess = true, string message = "")
		{
			Log.Enabled($"SPO data sync is over-{tenantId}");

			UpdateProgress(true);

			var syncResult = isSuccess ? new TaskResult(true, message) : new TaskResult(false, message);

			var currentSyncInfo = TaskContext.GetCurrent();

			if (isInitialSync)
			{
				// Produces text such as "Success:True \nMetrics: {...}", with stat serialized as
				// JSON.
				var data = $"Success:{isSuccess} \nMetrics: {stat.ToJsonString(true)}";
				// Writes to a path under the tenant id; for tenant 7 this is
				// "7\initCollection-spo.info".
				Plugin.Office365.CreateInitFile($"{tenantId}\\initCollection-spo.info", data);
				Log.Info("InitCollection-SPO:\n" + data);
			}

			ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation.StatsComputationFinal.ComputeStats(tenantId, "DynamicallyCreatedClasses.SpoSiteGroupStats", true);
			ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation.StatsComputationFinal.ComputeStats(tenantId, "DynamicallyCreatedClasses.SpoSiteStats", true);
			ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation.StatsComputationFinal.ComputeStats(tenantId, "DynamicallyCreatedClasses.SpoListStats", true);

			ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.ChangeManagementService.ChangeTrackPostCollection.UpdatePostCollection(false, AuditDataModule.Sharepoint);

			// From here on, static UpdateProgress calls for this tenant are dropped.
			dataUpdater.Remove(tenantId);
			syncInfo.Finish(syncResult);

			return syncResult;
		}

		/// <summary>
		/// Does nothing when the tenant has no registered instance.
		/// </summary>
		public static void UpdateProgress(int tenantId, string key, object value)
		{
			if (dataUpdater.ContainsKey(tenantId))
			{
				dataUpdater[tenantId].stat[key] = value;
			}
		}

		/// <summary>
		/// Builds the payload shape that clients receive: the stat dictionary plus the current web
		/// title and URL.
		/// </summary>
		private object GetProgressData()
		{
			return new Dictionary<string, object>
			{
				{ "modules", stat },
				{ "progressText", currentSite },
				{ "progressDetail", currentSiteUrl },
			};
		}

		/// <summary>
		/// Pushes to clients only when forceUpdate is true; exceptions are logged and not rethrown,
		/// so a failed push does not stop the caller's database write.
		/// </summary>
		private void UpdateProgress(bool forceUpdate = false)
		{
			try
			{
				if (forceUpdate)
					syncInfo.UpdateClients(currentSite, new TaskProgress(GetProgressData()));
			}
			catch (Exception ex)
			{
				Zalmevan.Common.Utils.Log.Exception(ex);
			}
		}

		/// <summary>
		/// Returns whether the insert succeeded; SpoSite is one of the types for which UpdateDB
		/// forces a progress push.
		/// </summary>
		public bool UpdateSite(SpoSite spoSite)
		{
			bool success;

			try
			{
			}
			catch (Exception ex)
			{
				Zalmevan.Common.Utils.Log.Exception(ex);
			}

			success = UpdateDB(spoSite);

			return success;
		}


		public bool UpdateWeb(SpoWeb spoWeb)
		{
			// Set before UpdateDB, so the forced push for SpoWeb reports this web's title and URL.
			currentSite = spoWeb.title;
			currentSiteUrl = spoWeb.url;
			return UpdateDB(spoWeb);
		}

		public bool UpdateList(SpoList list)
		{
			return UpdateDB(list);
		}

		public void UpdateSiteUser(SpoSiteUser spoSiteUser)
		{
			UpdateDB(spoSiteUser);
		}

		public void UpdateGroup(SpoSiteGroup spoSiteGroup)
		{
			UpdateDB(spoSiteGroup);
		}

		public void UpdateSiteGroupMember(SpoSiteGroupMember spoSiteGroupMember)
		{
			UpdateDB(spoSiteGroupMember);
		}

		public void UpdateSitePermission(SpoSitePermission spoSitePermission)
		{
			UpdateDB(spoSitePermission);
		}

		public void UpdateGeoTenant(SpoGeoTenant spoGeoTenant)
		{
			UpdateDB(spoGeoTenant);
		}

		public void UpdateGeoInstance(SpoMultiGeoInstance geoInstance)
		{
			UpdateDB(geoInstance);
		}

		/// <summary>
		/// The push is decided by the compile-time type T: UpdateList passes SpoList and pushes
		/// nothing, while UpdateWeb passes SpoWeb and pushes. On a failed insert, the object is
		/// logged as JSON, and the status is returned to the caller.
		/// </summary>
		private bool UpdateDB<T>(T obj) where T : IPartitionRecord
		{
			var type = typeof(T);

			UpdateProgress(type == typeof(SpoSite) || type == typeof(SpoWeb) || type == typeof(SpoSitePermission) ||
			               type == typeof(SpoMultiGeoInstance));

			var status = DBService.InsertPartitionRecord(obj);
			if (!status)
				Log.Enabled(obj.ToJsonString());

			return status;
		}

		#region Nested Class For Stat

		/// <summary>
		/// Counters for sites; the constructor allocates auditConfig with 16 entries and
		/// sharingCapabilities with 4, so they can be indexed without null checks.
		/// </summary>
		public class SiteStat
		{
			public int total;
			public int auditEnabled;
			public int[] auditConfig;
			public long totalStorage;
			public double _totalStorage;
			public int denyAddAndCustomizePages;
			public int pwaEnabled;
			public int[] sharingCapabilities;
			public int linkSharing;
			public int shareByEmail;
			public int trimAuditLog;

			public SiteStat()
			{
				auditConfig = new int[16];
				sharingCapabilities = new int[4];
			}


		}

		public class WebStat
		{
			public int total;
			public int inactive;
			public int inactive7;
			public int inactive180;
			public int rss;
			public int membersCanShare;
			public int noCrawl;
			public int recycleBin;
			public int syndication;
			public Dictionary<string, int> type;

			public WebStat()
			{
				// Starts empty, so counts per web type can be added without a null check.
				type = new Dictionary<string, int>();
			}
		}

		/// <summary>
		/// Integer counters for lists, all starting at zero.
		/// </summary>
		public class ListStat
		{
			public int total;
			public int versioning;
			public int versioningDisabled;
			public int explicitPermission;
			public int irmEnabled;
			public int irmExpire;
			public int irmReject;
			public int noCrawl;
			public int enableAttachement;
			public int hidden;
			public int empty;
		}

		public class SiteUserStat
		{
			public int total;
		}

		/// <summary>
		/// Counters for site groups and their members.
		/// </summary>
		public class SiteGroupStat
		{
			public int allowMembersEditMembership;
			public int allowRequestToJoinLeave;
			public int autoAcceptRequestToJoinLeave;
			public int canCurrentUserEditMembership;
			public int canCurrentUserManageGroup;
			public int canCurrentUserViewMembership;
			public int onlyAllowMembersViewMembership;
			public int empty;
			public int total;
			public int totalMember;
			public int scannedMember;
		}

		#endregion Nested Class For Stat
	}
}
