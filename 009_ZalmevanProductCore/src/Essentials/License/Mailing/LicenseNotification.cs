/*
 * Registers callbacks with ExpiryNotificationManager that fill notification macros and report
 * filters for license-expiry mail. Each macro preparer takes one module key and its list of
 * on-hold item names. It writes count, name or list entries into the shared macro dictionary and
 * may append an HTML-bolded count phrase to onHoldModule. The report rule callbacks put a filter
 * on a module's main report that selects paused or archived items by on-hold reason. The admin
 * rule then adds an addedBy filter to the entry that the super-admin rule stored, so it depends on
 * that entry already existing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;

namespace Zalmevan.ProductCore.Essentials.License.Mailing
{
    public class LicenseNotification
    {
        public static void Initialize()
        {
            Log.Info("Initializing...");
            // These string names are the keys under which the manager's registry holds the
            // callbacks.
            ExpiryNotificationManager.RegisterNotificationMacro("PrepareMacroDataForAddOnPacks", PrepareMacroDataForAddOnPacks);
            ExpiryNotificationManager.RegisterNotificationMacro("PrepareMacroDataForFeaturePacks", PrepareMacroDataForFeaturePacks);
            ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(typeof(ScheduledReportInfo).FullName, GetReportRuleForOnHoldSchedule);
            ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(typeof(AlertPolicy).FullName, AlertPolicyLicensing.GetReportRuleForOnHoldPolicy);
            ExpiryNotificationManager.RegisterNotificationAdminReportRule(typeof(ScheduledReportInfo).FullName, GetAdminReportRuleForOnHoldSchedule);
            ExpiryNotificationManager.RegisterNotificationAdminReportRule(typeof(AlertPolicy).FullName, AlertPolicyLicensing.GetAdminReportRuleForOnHoldPolicy);
        }

        public static void PrepareMacroDataForFeaturePacks(Dictionary<string, object> macroObj, KeyValuePair<string, List<string>> item, List<string> onHoldModule)
        {
            try
            {
                PersistentModelInfo modelInfo = PersistentModelInfo.Items[item.Key];
                var macroKey = modelInfo.PersistentTypeAsType.Name;
                // An empty list writes nothing and adds no phrase.
                var total = item.Value.Count;

                if (total > 0)
                {
                    macroObj[macroKey + "Count"] = total;

                    // For example, 20 names give Count 20, a List of the first 15 names, and
                    // "<b>20</b> " followed by the plural item name.
                    if (total == 1)
                    {
                        macroObj[macroKey + "Name"] = item.Value[0];
                        onHoldModule.Add($"<b>{total}</b> {modelInfo.itemNameSingular}");
                    }
                    else
                    {
                        macroObj[macroKey + "List"] = item.Value.Take(15).ToList();
                        onHoldModule.Add($"<b>{total}</b> {modelInfo.itemNamePlural}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so macroObj may be left partly filled.
                Log.Error($"Some error occur, while prepare macro value: {ex}");
            }
        }

        public static void PrepareMacroDataForAddOnPacks(Dictionary<string, object> macrObj, KeyValuePair<string, List<string>> item, List<string> onHoldModule)
        {

            try
            {

                MonitoringEntityConfig modelInfo = MonitoringEntityConfig.Get(item.Key);
                // The macro prefix is the add-on's product name, so every entity config of the
                // same add-on adds to the same Product, FreeLimits and EntitiesCount keys.
                var macroKey = CostableEntityLicenser.GetAddOn(modelInfo.MonitoringEntityModel).productName;
                var total = item.Value.Count;

                // In-scope configs feed the product totals, while out-of-scope configs are listed
                // as on hold instead.
                if (!modelInfo.IsScopeDisabled)
                {
                    macrObj[macroKey + "Product"] = macroKey;

                    //Counting free limit 
                    macrObj[macroKey + "FreeLimits"] = (macrObj[macroKey + "FreeLimits"]?.ToString()) + (macrObj[macroKey + "FreeLimits"] != (object)"" ? ", " : "");
                    // The line above appends a ", " separator before this config's part. A free
                    // limit of 0 appends nothing; a limit of 3 appends "3 " followed by the plural
                    // item name.
                    var freeLimitCount = CostableEntityLicenser.GetFreeLimitsCount(modelInfo.MonitoringEntityModel);
                    if (freeLimitCount > 0)
                        macrObj[macroKey + "FreeLimits"] += ($"{freeLimitCount} {(freeLimitCount == 1 ? modelInfo.ItemNameSingular : modelInfo.ItemNamePlural)}");

                    // The existing EntitiesCount value must already be an int; otherwise the cast
                    // fails and the catch below logs it.
                    macrObj[macroKey + "EntitiesCount"] = (int)macrObj[macroKey + "EntitiesCount"] + item.Value.Count;
                }
                else
                {
                    if (total == 1)

                        onHoldModule.Add($"<b>{total}</b> {modelInfo.ItemNameSingular}");
                    else

                        onHoldModule.Add($"<b>{total}</b> {modelInfo.ItemNamePlural}");
                }

                // The per-config count is written whether or not the scope is disabled.
                macrObj[$"{modelInfo.Id}Count"] = total;

                // A Name entry is written only for a single item in a disabled scope; every other
                // case gets a List of at most 15 names, even for one in-scope item.
                if (total == 1 && modelInfo.IsScopeDisabled)
                {
                    macrObj[$"{modelInfo.Id}Name"] = item.Value[0];
                }
                else
                {
                    macrObj[$"{modelInfo.Id}List"] = item.Value.Take(15).ToList();
                }

            }
            catch (Exception ex)
            {
                Log.Error($"Some error occur, while prepare macro value: {ex}");
            }
        }

        public static void GetReportRuleForOnHoldSchedule(string moduleName, ScheduledReportInfo scheduledReportInfo, Object item = null)
        {
            PersistentModelInfo modelInfo = PersistentModelInfo.Get(moduleName);
            // Modules whose mainReport is 0 get no report entry.
            if (modelInfo.mainReport != 0)
            {
                ComputedLicenseDetails licenseDetails = ComputedLicenseDetails.Get();

                // This start date is nullable, so when licenseDetails or the active pack is null
                // it never equals default(DateTime).
                var duration = licenseDetails?.activeLicensePack?.startDate;
                // The reason is 1 only when licenseActivated is explicitly false and the start
                // date is DateTime.MinValue; in every other case, including null license details,
                // it is 2.
                var item_onhold = new ReportDetails
                {
                    reportId = modelInfo.mainReport,

                    unSavedFilterRules = new List<ReportRule> {
                    ReportRule.CreateWithType(type: modelInfo.PersistentTypeAsType, propertyName: "status", condition: ComparisonOperator.In,
                    value: new List<int> { (int)PersistentModelInfo.PersistentItemRetentionStatus.Paused, (int)PersistentModelInfo.PersistentItemRetentionStatus.Archived}.ToJsonString(false)),
                       ReportRule.CreateWithType(type: modelInfo.PersistentTypeAsType, propertyName: "onHoldReason", condition: ComparisonOperator.Equal,
                            value: (licenseDetails?.licenseActivated == false && duration == default(DateTime) ? 1 : 2) )
                    }
                };


                // The entry is keyed by the main report id and replaces any earlier entry for that
                // report.
                scheduledReportInfo.reportsDetailsObject[modelInfo.mainReport] = item_onhold;
            }
        }

        public static void GetAdminReportRuleForOnHoldSchedule(string moduleName, ScheduledReportInfo scheduledReportInfo, Object item = null)
        {
            PersistentModelInfo modelInfo = PersistentModelInfo.Get(moduleName);
            if (modelInfo.mainReport != 0)
            {

                var item_onhold_forAdmin = scheduledReportInfo.reportsDetailsObject[modelInfo.mainReport];
                // The filter is added to the stored rule list itself, so calling this twice adds
                // two addedBy filters.
                item_onhold_forAdmin.unSavedFilterRules.Add(ReportRule.CreateWithType(type: modelInfo.PersistentTypeAsType, propertyName: "addedBy", condition: ComparisonOperator.Equal, value: scheduledReportInfo.addedBy));

            }
        }
    }
}
