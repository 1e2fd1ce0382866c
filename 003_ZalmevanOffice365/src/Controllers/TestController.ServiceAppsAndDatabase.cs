/*
 * Provides GET maintenance endpoints on TestController. They rebuild caches, create or recreate
 * per-tenant service applications, start data collection, recompute stats, and run database upkeep
 * such as index work, retention cleanup, vacuum and view recreation. Every route except getStatus
 * carries AllowLocalhostOnly, and some also require a super admin. Many handlers walk
 * TenantInfo.GetTenantsForSync for the requested tenant id and do the work per tenant; longer jobs
 * run on a new Thread or Task and return at once, so their outcome appears only in the log. The
 * legacy-auth endpoints write cache keys under ExchPsClient.CacheKeyPrefix_UseLegacyAuth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.Office365.Exchange.Operations.Reporting;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Helpers.Patch;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Azure.Msol.Operations.Reporting;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.DataBase.Pgsql.Performance;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Maintenance;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Filters.Encode;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Npgsql;
using ExchPsClient = Zalmevan.Office365.Util.ExchPsClient;

namespace Zalmevan.Office365.Controllers
{
	public partial class TestController : ControllerBase
	{
		[AcceptVerbs("GET")]
		[Route("reloadAccountCache")]
		[AllowLocalhostOnly]
		public string ReloadAccountCache()
		{
			// The account cache is initialized inside the DelegationContext.App scope, which the
			// log line calls the system scope. The using block disposes that scope even if
			// Initialize throws.
			using (DelegationContext.App)
			{
				Log.Info("Initializing Account Cache using system scope");
				TableCache.Initialize<Account>();
			}
			return "Successfully Reloaded Accounts Cache";
		}
		
		[AcceptVerbs("GET")]
		[Route("serviceApp/create")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string CreateServiceApp(int tenantId) => CreateServiceApplication(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanServiceApplication);

		[AcceptVerbs("GET")]
		[Route("serviceApp/recreate")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string ReCreateServiceApp(int tenantId) => ReCreateServiceApplication(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanServiceApplication);

		[AcceptVerbs("GET")]
		[Route("serviceApp/updatePermission")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string UpdateServiceAppPermission(int tenantId, PersistentObjects.ServiceApplicationName appName = PersistentObjects.ServiceApplicationName.ZalmeVanServiceApplication)
		{
			// Tenants without AdvancedReporting are skipped and do not appear in the result, so if
			// no tenant qualifies only this prefix is returned.
			var statMsg = "Service App Permission Update Status> ";
			foreach (var t in TenantInfo.GetTenantsForSync(tenantId, true))
			{
				if (!t.AdvancedReporting) continue;
				// The enum's integer value selects the ServiceApplicationType that
				// ServiceAppManagement works with.
				var sm = new ServiceAppManagement(t.TenantId, ServiceApplicationType.Get((int)appName));
				var status = sm.UpdatePermissons();
				statMsg += $"{t.TenantName}:{status} ";
			}
			return statMsg;
		}

		[AcceptVerbs("GET")]
		[Route("delegatedServiceApp/create")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string CreateDelegatedServiceApp(int tenantId) => CreateServiceApplication(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanDelegatedService);

		[AcceptVerbs("GET")]
		[Route("delegatedServiceApp/recreate")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string ReDelegatedCreateServiceApp(int tenantId) => ReCreateServiceApplication(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanDelegatedService);
		

		/// <summary>
		/// Builds one status line such as "X Recreation Status&gt; A:s1 B:s2 " for app X and
		/// tenants A and B. Each processed tenant adds "name:status " in the order that
		/// GetTenantsForSync returns the tenants.
		/// </summary>
		private string HandleServiceApplication(int tenantId, PersistentObjects.ServiceApplicationName appName, bool recreate = false)
		{
			var opType = recreate ? "Recreation" : "Create";
			var res = new System.Text.StringBuilder($"{appName} {opType} Status> ");
			foreach (var t in TenantInfo.GetTenantsForSync(tenantId, true))
			{
				if (!t.AdvancedReporting) continue; // Service application used only for advanced reporting
				// The cached info for this tenant and app is removed before Setup or Recreate
				// runs, so the cache does not keep the entry from before this call.
				ServiceApplicationInfoCache.Delete(t.TenantId, appName);

				var sm = new ServiceAppManagement(t.TenantId, ServiceApplicationType.Get((int)appName));
				// The recreate flag chooses between Recreate and Setup. The flag also sets the
				// "Recreation" or "Create" word in the header above.
				var status = recreate ? sm.Recreate() : sm.Setup();
				res.Append($"{t.TenantName}:{status} ");
			}

			return res.ToString();
		}

		private string CreateServiceApplication(int tenantId, PersistentObjects.ServiceApplicationName appName) => HandleServiceApplication(tenantId, appName);

		private string ReCreateServiceApplication(int tenantId, PersistentObjects.ServiceApplicationName appName) => HandleServiceApplication(tenantId, appName, true);

		[AcceptVerbs("GET")]
		[Route("RecomputeGroupSize")]
		[AllowLocalhostOnly]
		public string RecomputeGroupSize(int tenantId = 1)
		{
			// tenantId defaults to 1 when the query omits it. The second argument here is false,
			// whereas the service-app handlers pass true.
			foreach (var tenant in TenantInfo.GetTenantsForSync(tenantId, false))
			{
				Log.Info("Processing " + tenant.TenantFriendlyName);

				var processed = LinkManager.RecomputeLinksAndCount(tenant.TenantId);
				Log.Info($"Processed {tenant.TenantFriendlyName}: {processed}");
			}

			return "Successfully Computed Links";
		}

		[AcceptVerbs("GET")]
		[Route("RecomputeCrunchedStat")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string RecomputeCrunchedStat(string statTypes, int userId, int tenantId = 1)
		{
			// The second argument is fixed at 1. Only the boolean result of Recompute chooses
			// which message is returned.
			if (DashboardStatsCache.Recompute(statTypes, 1, tenantId, userId))
				return "Started Recompute Job Successfully";
			else
				return "Error while starting the Recompute job!";
		}

		[AcceptVerbs("GET")]
		[Route("aadPostDataCollection")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string AadPostDataCollection(int tenantId = 1)
		{
			// The request returns before collection finishes, because the work runs in a started
			// Task whose result is never awaited.
			new Task(() =>
			{
				foreach (var tenant in TenantInfo.GetTenantsForSync(tenantId, false))
				{
					// The tenant list was already fetched with the original id, so reassigning the
					// captured tenantId here only changes the id handed to DataCollector.Start.
					tenantId = tenant.TenantId;
					Log.Info("Performing for tenant " + tenant.TenantFriendlyName);
					DataCollector.Start(tenantId, false);
				}

				Log.Info("Completed AAD Post Data Collection");
			}).Start();

			Log.Info("Started AAD Post Data Collection");

			return "Started AAD post data collection";
		}

		[AcceptVerbs("GET")]
		[Route("postMailboxDataCollection")]
		[AllowLocalhostOnly]
		[AllowSuperAdminOnly]
		public string PostMailboxDataCollection(int tenantId = 1)
		{
			try
			{
				// if one job is interrupted, then dataCollectionStat will not be empty, so don't run another partition data collection job.
				var dataCollectionStat = CacheManager.Get<Dictionary<int, Dictionary<string, object>>>("O365-Exch-PostDataCollectionProgress");
				// Setup runs only when the cache holds no progress map, or the map has no entry
				// under key 1. Otherwise the cached map is logged and the request is refused.
				if (dataCollectionStat == null || !dataCollectionStat.ContainsKey(1))
				{
					// create a object and set value in it and put in cache. This helps make it test only post partition data collection
				    var t = new Dictionary<string, object>();
				    // The progress object's stat is loaded from the tenant's stored
				    // "EXO-DataCollectionProgress" profile for the Exchange module.
				    var dp = new DataCollectionProgress(tenantId, true, false)
				    {
				        stat = ProfileTypeTenantManager.Get<Dictionary<string, object>>("EXO-DataCollectionProgress",
				            ModulesEnum.Exchange, tenantId)
				    };
				    var dataCollectionProgress = dp;
				    // The "mailboxStat" entry is round-tripped through JSON to get a typed
				    // MailboxStatInfo. A missing key or an unconvertible value throws, and the
				    // catch below turns that into the error message.
				    var mailboxStat = dataCollectionProgress.stat["mailboxStat"].ToJsonString().DeserializeFromJson<MailboxStatInfo>();
					t["count"] = mailboxStat.total;
					t["dataCollectionProgress"] = dataCollectionProgress;
					// mailboxScanned is set to the total, so the progress shows every mailbox as
					// already scanned and only the post-partition step is left to run.
					dataCollectionProgress.mailboxStuffs.mailboxScanned = mailboxStat.total;
					// The cache entry is replaced with a map holding only this tenant's progress.
					// It is written before the partition check below and is not removed if that
					// check fails.
					CacheManager.Put("O365-Exch-PostDataCollectionProgress", new Dictionary<int, Dictionary<string, object>>
					{
						{ tenantId, t }
					});
					// Start the data collection
					var state = PartitionRecordManager.MakeActivePartition<Mailbox>();
					if(state)
					{
						ExchangeDataCollector.Initialize();
						return "Initiated the data collection";
					}
    
					return "Already another partition is in progress...";
				}

				// When a progress map is already cached, it is logged in indented JSON before the
				// refusal is returned.
				Log.Info(dataCollectionStat?.ToJsonString(true));

				return "Already Interrupted Job Info is found... So failed to fulfill your request.";
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return "Error while initiating PostMailboxDataCollection";
			}
		}

		private void OldTestMethods()
		{
		}

		/// <summary>
		/// Both operation and tenantId are route segments, so the default operation value is used
		/// only if routing supplies none.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("MSOLOperations/{operation}/{tenantId}")]
		[AllowLocalhostOnly]
		public string PopulateMsolUsers(int tenantId, int operation = 1)
		{
			// operation = 1 - Collect MSOL user information (initial)
			// operation = 2 - View Refresh for Users
			// operation = 4 - Collect MSOL Subscription information

			new Thread(() =>
			{
				#region Test mode operations
				// Operation 2 rebuilds the MSOL user view once and does not loop over tenants.
				if(operation == 2)
				{
					MsolUserViewMap.CreateView();
					Log.Info("View Created and Updated.");
				}
				else
				{
					foreach (var t in TenantInfo.GetTenantsForSync(tenantId, false))
					{
						// Reassigns the captured tenantId only after the tenant list has been
						// fetched, so each case gets the current tenant's id. Case 4 reads
						// t.TenantId directly.
						tenantId = t.TenantId;
						var response = "";
						switch (operation)
						{
							case 1:
								Log.Info("Starting to collect MSOL Data - " + t.TenantFriendlyName + "...");
								// The false argument here and the true argument in case 11
								// separate the normal collection from the full initial sync.
								MsolDataCollector.Start(tenantId, false);
								Log.Info("Finished collecting MSOL Data - " + t.TenantFriendlyName + "...");
								response = "Finished Collecting MSOL Data.";
								break;

							case 4:
								MsolDataCollector.CollectMsolSubscription(t.TenantId);
								response = "MsolSubscription updated - " + t.TenantFriendlyName + ".";
								break;
							
							case 11: // For initial Sync for Office 365.
								Log.Info("Starting to full sync MSOL Data - " + t.TenantFriendlyName + "...");
								MsolDataCollector.Start(tenantId, true);
								response = "Initial Sync Succeeded on MSOL Objects - " + t.TenantFriendlyName + ".";
								break;
					
							// Unknown operation codes still loop over every tenant and log
							// "Unknown operation" once per tenant.
							default:
								response = "Unknown operation";
								break;
						}

						Log.Info("MSOL-TestTrigger-Status: " + response);
					}
				}
				#endregion
			}).Start();
			return "Initiated MSOL Data collection. Check Logs for Status.";
		}

		[AcceptVerbs("GET")]
		[Route("updateUserBySubscriptionView")]
		[AllowLocalhostOnly]
		public string UpdateUserBySubscriptionView()
		{
			// The view is dropped synchronously but recreated on the thread pool. The reply is
			// sent before the new view exists, and the view is absent until CreateView completes.
			DBService.DropView(UserBySubscriptionsViewMap.viewName);
			Task.Run(() => UserBySubscriptionsViewMap.CreateView());
			return "User By Subscription View Recreated";
		}

		[AcceptVerbs("GET")]
		[Route("EnableTLSSupport")]
		[AllowLocalhostOnly]
		public string EnableTLSSupport()
		{
			// Returns "Success" or the failure text based only on the boolean from
			// UseStrongCrypto.
			return DotNetUtil.UseStrongCrypto() ? "Success" : "Failed - Refer logs.";
		}

		[AcceptVerbs("GET")]
		[Route("CreateDBTableIndexes")]
		[AllowLocalhostOnly]
		public string CreateTableIndexes() => Office365PluginStateController.CreateTableIndexes() ? "Completed. Please check the logs for status." : "Error: Please check logs.";

		[AcceptVerbs("GET")]
		[Route("VerifyExistingIndexes")]
		[AllowLocalhostOnly]
		public string VerifyExistingDbIndexes()
		{
			Version_3500_to_3600.VerifyExistingDbIndexes();
			return "Completed. Please check the logs for status.";
		}

		[AcceptVerbs("GET")]
		[Route("DropOldTableIndexes")]
		[AllowLocalhostOnly]
		public string DropOldTableIndexes()
		{
			Version_3500_to_3600.DropIndexes();
			return "Completed. Please check the logs for status.";
		}

		[AcceptVerbs("GET")]
		[Route("ClrChedData/{tName}/{cName}/{retDur}/{dBatDur}")]
		[AllowLocalhostOnly]
		public string ClearDbData(string tName, string cName, string retDur, string dBatDur)
		{
			string tableToClear = tName; // Example: o365audit_audit_record
			string dateColToCompare = cName; // Example: -
			TimeSpan retentionDuration = DateRangeUtil.GetTimeSpan(retDur); // example: d1
			// An empty batch duration or "-" becomes null, which means no batch duration. The same
			// null string is passed on to ClearPostRetentionData.
			dBatDur = (!String.IsNullOrEmpty(dBatDur) && !dBatDur.Equals("-")) ? dBatDur : null;
			TimeSpan? deletionBatchDuration = dBatDur == null ? null : DateRangeUtil.GetTimeSpan(dBatDur); // example: m5

			// A retention below one second, or a supplied batch duration below one second, is
			// rejected before any thread starts.
			if ((retentionDuration.TotalSeconds < 1) || (deletionBatchDuration.HasValue && deletionBatchDuration.Value.TotalSeconds < 1))
				return "Error. Please contact "+ WebSiteLink.supportEmail+".";

			new Thread(() =>
			{
				try
				{
					Dictionary<string, string> tNameAndCName = new Dictionary<string, string>();
					// "aud" maps three audit tables to creation_time and "mt" maps the message
					// trace table to received. Any other name leaves the map empty; cName plays no
					// part in choosing the tables.
					switch (tableToClear)
					{
						case "aud":
							tNameAndCName["o365audit_audit_record"] = "creation_time";
							tNameAndCName["o365audit_aggregated_audit_operation"] = "creation_time";
							tNameAndCName["o365audit_aggregated_audit_operation_of_user"] = "creation_time";
							break;
						case "mt":
							tNameAndCName["office365_rws_message_trace"] = "received";
							break;
					}
					
					// One day is added before truncating to whole days. For example, a 1-day
					// retention becomes 2 days, and a 36-hour retention becomes 2.5 days, which
					// the int cast in the next call truncates to 2.
					retentionDuration = retentionDuration.Add(new TimeSpan(1, 0, 0, 0));

					// A status above zero is logged as success; zero or a negative status is
					// logged as an error for the short table name.
					long status = RetentionHandler.ClearPostRetentionData(tNameAndCName, (int)retentionDuration.TotalDays, dBatDur);

					Log.Info(status > 0 ? $"Finished cleaning up the table: {tableToClear}." : $"Some error occurred when deleting Old Records -- TableName:{tableToClear}.");
				}
				catch (Exception e0)
				{
					Log.Error($"Error when deleting records from DB..");
					Log.Exception(e0);
				}
			}).Start();

			return "Started Clearing the records. Please check the result in logs.";
		}

		[AcceptVerbs("GET")]
		[Route("GetMinDate/{tName}/{cName}")]
		[AllowLocalhostOnly]
		public string GetMinDateValue(string tName, string cName)
		{
			try
			{
				// The try only covers creating and starting the thread. The name mapping and the
				// query run after the reply has been sent.
				new Thread(() =>
				{
					// The short codes are expanded to real table and column names; any other names
					// pass through unchanged.
					ProcessNames(ref tName, ref cName);
					RetentionHandler.GetEarliestDate(tName, cName);
				}).Start();
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return "Some Error occurred: Please check logs.";
			}
			return "Invoked the query. Please check logs.";
		}

		/// <summary>
		/// Changes both arguments in place: "aud" and "mt" become their table and date column, and
		/// any other value leaves both arguments untouched.
		/// </summary>
		private void ProcessNames(ref string tableToClear, ref string dateColToCompare)
		{
			switch (tableToClear)
			{
				case "aud":
					tableToClear = "o365audit_audit_record";
					dateColToCompare = "creation_time";
					break;
				case "mt":
					tableToClear = "office365_rws_message_trace";
					dateColToCompare = "received";
					break;
			}
		}

		[AcceptVerbs("GET")]
		[Route("VacuumDB/{isFull}/{tName}")]
		[AllowLocalhostOnly]
		public string VacuumDB(bool isFull, string tName)
		{
			// A "-" segment is passed to PgSqlMonitor as a null table name.
			if (tName.Equals("-"))
				tName = null;

			new Thread(() =>
			{
				PgSqlMonitor.VacuumDB(isFull, tName);
			}).Start();

			return "Started Vacuum. Results will be printed in logs when completed.";
		}

		[AcceptVerbs("GET")]
		[Route("BackupDB")]
		[AllowLocalhostOnly]
		public bool BackupDB()
		{
			return false;
		}

		[AcceptVerbs("GET")]
		[Route("PrepPgConf/{disk}")]
		[AllowLocalhostOnly]
		public string PreparePostgreSqlConf(string disk = "HDD")
		{
			// The disk segment is passed on as given; the "HDD" default applies only if routing
			// supplies no value.
			PgsqlPerformanceManager.UpdatePgSqlConfForPerformance(disk);
			return "Configuration printed into logs.";
		}
	    
	    
		[AcceptVerbs("GET")]
		[Route("CalculateDiskUsage")]
		[AllowLocalhostOnly]
		public string CalculateDiskUsage()
		{
			Log.Info("Starting to collect information.");
			try
			{
				// Exceptions are logged, and the same reply is returned whether or not the check
				// succeeded.
				DiskWatcher.VerifyFreeSpace();
			}
			catch (Exception e)
			{
				Log.Exception(e);
			}
			return "Verified Free Space - Refer logs.";
		}
	    
		[AcceptVerbs("GET")]
		[Route("recomputeDiskStats")]
		[AllowLocalhostOnly]
		public string RecomputeDiskStats()
		{
			Log.Info("Starting to collect information.");
			try
			{
				// Unlike CalculateDiskUsage, this passes true for both arguments and reports
				// failure when VerifyFreeSpace throws.
				DiskWatcher.VerifyFreeSpace(true, true);
				return "Disk Stats recomputed successfully.";
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return "Unable to compute the disk stats. Please check the logs.";
			}
		}
	    
		[AcceptVerbs("GET")]
		[Route("updateDriveConsNotifyPercent/{warningPercent}/{criticalPercent}")]
		[AllowLocalhostOnly]
		public string UpdateDriveConsumptionNotificationPercent(double warningPercent = 0, double criticalPercent = 0)
		{
			// Each threshold is updated in its own ExceptionUtil.Try. A value of 0 or below, which
			// is also the default, leaves that threshold unchanged.
			ExceptionUtil.Try(() =>
			{
				if (warningPercent > 0)
				{
					var warningDriveWatcherConfig = DiskWatcherConfig.GetWarningNotificationConfig();
					warningDriveWatcherConfig.NotifyPercent = warningPercent;
					DiskWatcherConfig.SetWarningNotificationConfig(warningDriveWatcherConfig);
					Log.Info($"Updated Warning notification percentage as {warningPercent}");
				}
			});

			ExceptionUtil.Try(() =>
			{
				if (criticalPercent > 0)
				{
					var criticalDriveWatcherConfig = DiskWatcherConfig.GetCriticalNotificationConfig();
					criticalDriveWatcherConfig.NotifyPercent = criticalPercent;
					DiskWatcherConfig.SetCriticalNotificationConfig(criticalDriveWatcherConfig);
					Log.Info($"Updated Critical notification percentage as {criticalPercent}");
				}
			});
			
		    
			return "Updated the values.";
		}

		[AcceptVerbs("GET")]
		[Route("getStatus")]
		public Object GetDevStatus()
		{
			// This endpoint has no localhost restriction. Instead, whether the remote address is
			// local is reported back as a flag, and a missing address passes null to
			// IsLocalIpAddress.
			bool isLocal = IpUtil.IsLocalIpAddress(HttpContext.Connection.RemoteIpAddress?.ToString());

			return  new Dictionary<string, object>
			{
				{ "isDevMode", AppConfig.IsDevMode },
				{ "isDebugMode", AppConfig.IsDebugMode },
				{ "isSuperAdmin", DelegationContext.GetCurrentContext().user.isSuperAdmin },
				{ "isLocal", isLocal },
				{ "isDemo", AppConfig.IsDemoMode }
			};
		}
		
		[AcceptVerbs("GET")]
		[Route("forceCreateExchMatView")]
		[AllowLocalhostOnly]
		public string ForceCreateExchMatView()
		{
			ExchangeUserViewMap.RecreateExchangeViews();
		    return "Operation Finished. Check logs.";
		}
		
		[AcceptVerbs("GET")]
		[Route("exchAuthSelection/{useLegacyAuth}/{tenantIdForAuth}")]
		[AllowLocalhostOnly]
		public string ExchAuthSelection(bool useLegacyAuth, string tenantIdForAuth)
		{
			try
			{
				// Convert.ToInt32 throws for non-numeric or out-of-range text, which the catch
				// reports as not updated. An id of 0 sets the global flag.
				int tenantId = Convert.ToInt32(tenantIdForAuth);
				if (tenantId.Equals(0))
				{
					CacheManager.Put(ExchPsClient.CacheKeyPrefix_UseLegacyAuth, useLegacyAuth);
					Log.Info($"UseLegacy: {useLegacyAuth} Globally.");
					return "Auth method updated globally.";
				}

				// Per-tenant keys add "-{tenantId}" to the shared prefix, so tenant 5 is stored
				// under "{prefix}-5", apart from the global key.
				CacheManager.Put($"{ExchPsClient.CacheKeyPrefix_UseLegacyAuth}-{tenantId}", useLegacyAuth);
				Log.Info($"UseLegacy: {useLegacyAuth} -- TenantID: {tenantId}");
				return "Auth method updated for chosen tenant.";
			}
			catch
			{
				Log.Info($"Non-numeric tenant ID used for auth method updation: {tenantIdForAuth}");
				return "Auth Method Not Updated.";
			}
		}
		
		[AcceptVerbs("GET")]
		[Route("clearLegacyModernAuthSel")]
		[AllowLocalhostOnly]
		public string ClearLegacyModernAuthSelection()
		{
			try
			{
				// Passes the prefix used by both the global key and the per-tenant keys written in
				// ExchAuthSelection.
				CacheManager.DeleteMatching(ExchPsClient.CacheKeyPrefix_UseLegacyAuth);
				return "Cleared.";
			}
			catch (Exception e)
			{
				Log.Exception(e);
				return "Error Clearing.";
			}
		}
		
		[AcceptVerbs("GET")]
		[Route("GetCertificateInfo")]
		[AllowLocalhostOnly]
		public string GetCertificateInfo(int tenantId)
		{
			// Logs the certificate file path, whether a certificate key is set (without its
			// value), the client id and the tenant's initial domain.
			var info = ServiceApplicationInfoCache.Get(tenantId, PersistentObjects.ServiceApplicationName.ZalmeVanServiceApplication);
			Log.Info($"CertificateFilePath:{Plugin.Office365.configDirectory}\\{tenantId}\\{ServiceApplicationType.ZalmevanServiceApplication.CertName}.pfx");
			Log.Info(string.IsNullOrEmpty(info.certKey) ? "Certificate key is not set." : "Certificate key is set.");
			Log.Info(info.clientId.ToString());
			Log.Info(TenantInfo.GetInitialDomain(tenantId));
			return "Printed Successfully";
		}
	}
}
