/*
 * Applies one version upgrade's settings and data changes as named tasks run through a
 * BatchExecutionTracker that is keyed by the installed product version. DoPreLoadPatch runs the
 * product-settings conversion. DoPatch then runs the filter, tracker, license, view and recompute
 * tasks in a fixed sequence and calls Done in a finally block. Both entry points first ask the
 * shared tracker whether any task is pending and do nothing when none is. Each task returns true
 * or false to the tracker, and the entry points log any exception that escapes instead of
 * rethrowing it.
 */
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Util;
using Constants = Zalmevan.ProductCore.Essentials.Constants;
using CacheManager = Zalmevan.ProductCore.Essentials.Caching.CacheManager;

namespace Zalmevan.Office365.Helpers.Patch
{
	public class Version_3301_to_3310
	{
        private static PerformanceTracker perfTracker;
        /// <summary>
        /// Created once by the static constructor and shared by NoPatch, DoPreLoadPatch and
        /// DoPatch, so all three report to the same batch key.
        /// </summary>
        private static BatchExecutionTracker _batchExecutionTracker;
        static Version_3301_to_3310()
        {
            // The key embeds InstallationConfig.productVersion, so the tracker's record of pending
            // tasks is scoped to the current product version.
            _batchExecutionTracker = new BatchExecutionTracker($"Patch-{InstallationConfig.productVersion}");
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
                    // A pre-load failure is logged and swallowed, so the caller goes on to the
                    // main phase regardless.
                    _batchExecutionTracker.Execute("UpdateProductSettingsToNewFormat", UpdateProductSettingsToNewFormat);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, " ");
                };
			}
		}

		public static void DoPatch()
        {
			if (_batchExecutionTracker.HasAnyPendingTask())
			{
				try
                {
                    // All tasks share one try, so an exception that escapes Execute skips every
                    // task after it in this list.
                    _batchExecutionTracker.Execute("ReportDefaultFilter", ReportDefaultFilter);

                    _batchExecutionTracker.Execute("UpdateTracker", UpdateTracker);

                    _batchExecutionTracker.Execute("UpgradeLicense", UpgradeLicense);
                    _batchExecutionTracker.Execute("CreateUserBySubscriptionsView", CreateUserBySubscriptionsView);
                    _batchExecutionTracker.Execute("ExchangeStatRecompute", ExchangeStatRecompute);
                }
                catch (Exception ex)
				{
					Log.Exception(ex, " ");
				}
				finally
				{
					// Done is reached even when an earlier Execute throws.
					_batchExecutionTracker.Done();
				}
			}
		}

        private static bool ExchangeStatRecompute()
        {
            return true;
        }

        private static bool CreateUserBySubscriptionsView()
        {
            // The cache entry is written before the view is created, and the task reports success
            // once CreateView returns.
            CacheManager.Put("LicenseTerm", "FreeForSuperAdmin", true);
            UserBySubscriptionsViewMap.CreateView();

            return true;
        }

        public static bool ReportDefaultFilter()
        {
            try
            {
                Log.Info("Updating Default Filters...");
                List<CustomFilterFormatFromJson> reports = Plugin.Office365.ReadConfigFile<List<CustomFilterFormatFromJson>>("ReportsFilter.json", false);
                // Only a config list of exactly five entries is acted on, and its fifth item
                // (index 4) is taken as the new default filter. Any other count, for example 4, is
                // only logged, and the task still returns true.
                if (reports.Count == 5)
                {
                    CustomFilterFormatFromJson report = reports[4];
                    Log.Info("NewFilter:  " + report.filters.ToJsonString());
                    // The filter is created under ProfileManagement.SUPER_ADMIN_ID, with its
                    // filters object serialized to JSON before it is passed on.
                    ReportHelper.createReportFilter(report.filterName, report.description, report.filters.ToJsonString(), ProfileManagement.SUPER_ADMIN_ID, report.reportId, report.objectClass, report.saveToOtherReports, report.defaultFilterUniqueId);
                }
                else
                {
                    Log.Info($"New ReportDefaultFilter not found: {reports.Count}");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpdateTracker()
        {
            try
            {
                // Domains are fetched only when an auth entry for the first Azure app is cached.
                // Otherwise nothing is notified and the task still succeeds.
                if (AzureAppAuthInfoCache.GetByAppName(AzureAppInfo.FirstApp.name) != null)
                {
                    List<GraphApiClient.Domain> domains = GraphApiClient.GetDomains(1);
                    // Keeps only the names of verified domains. For example, a.com verified and
                    // b.com unverified yields just a.com.
                    var domainNames = domains.FindAll((d) => d.isVerified).Select((d) => d.name);
                    // The ?? fallback hands Notify an empty string if serialization yields null.
                    Tracker.Notify("DomainInfo", domainNames.ToJsonString(true) ?? "");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpgradeLicense()
		{
			try
			{
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool UpdateProductSettingsToNewFormat()
        {
            try
            {
                Dictionary<string, List<DateTime>> productTrialInfo = new Dictionary<string, List<DateTime>>();
                ProductSettings settings = ProductSettings.Get(); ;

                Log.Info("UpdateProductSettingsToNewFormat before  " + settings.ToJsonString());

                // Round-trips any stored trialInfo property through JSON into a name-to-dates map.
                // A missing property, or a null from any step, gives an empty map.
                productTrialInfo = ProductSettings.GetCustomProperty("trialInfo")?.ToJsonString()?.DeserializeFromJson<Dictionary<string, List<DateTime>>>() ?? new Dictionary<string, List<DateTime>>();
 
                // Writes only when a legacy trialStartDate is set and no adminPack entry exists
                // yet, so a second run leaves an existing entry untouched.
                if (settings.trialStartDate != default && !productTrialInfo.ContainsKey("adminPack"))
                {
                    // Stores the start and an end 15 days later: a start day D gives the pair [D,
                    // D+15 days].
                    productTrialInfo["adminPack"] = new List<DateTime>() { settings.trialStartDate, settings.trialStartDate.AddDays(15) };
                    ProductSettings.SetCustomProperty("trialInfo", productTrialInfo);
                    Log.Info("Patch code AdminPack trial start date updated new format. It should be executed only once. ProductTrialInfo " + productTrialInfo.ToJsonString());
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
	}
}
