/*
 * Builds the Essentials add-on license pack at startup and registers it with costing and license
 * tracking. DefineLicenseRequirement takes the pack from EssentialsLicenseModule, so Initialize
 * there must run first. It adds one add-on per matching monitoring entity and registers
 * GetReportRuleForOnHoldEntity as that entity's super-admin notification rule. It then starts a
 * trial on the registered component. The callback adds an on-hold report to a scheduled report
 * when the entity has an intimation mail report.
 */
#nullable enable
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zalmevan.ProductCore.Entity.Costing.CostableEntityLicenser;
using static Zalmevan.ProductCore.Essentials.Mgmt.Workflow.WorkflowProfile;

namespace Zalmevan.ProductCore.Configurations
{
    public class EssentialsLicenseComponents
    {
        public static readonly string ProductName = "Essentials";
        public static LicenseComponent? EssentialAddOnPack = null;
        #region LICENSE_COMPONENT
        public static void DefineLicenseRequirement()
        {

            Log.Info("Essentials License Components DefineLicenseRequirement invoked...");
            EssentialAddOnPack = EssentialsLicenseModule.EssentialsAddOnPack;
            // The ! operators assume Initialize already set the pack; a fresh add-on list replaces
            // any add-ons from an earlier call.
            EssentialAddOnPack!.productName = ProductName;

            EssentialAddOnPack!.addOns = new List<AddOn>();
            // Only entities whose MonitoringEntity starts with "Zalmevan.ProductCore" get an
            // add-on and a super-admin report rule.
            foreach (var mEntityConfig in MonitoringEntityConfig.GetAll().Values.Where(mEntityConfig => mEntityConfig.MonitoringEntity.StartsWith("Zalmevan.ProductCore")))
            {
                EssentialAddOnPack.addOns.Add(new AddOn(EssentialAddOnPack!, mEntityConfig));
                ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(mEntityConfig.MonitoringEntityType?.FullName, GetReportRuleForOnHoldEntity);
            }

            CostableEntityLicenser.SetLicensePack(EssentialAddOnPack);
            ComputedLicenseDetails.RegisterLicenseComponent(ProductName,EssentialAddOnPack);

            // The key equals EssentialsLicenseModule.EssentialsAddOnPackName, the name given to
            // the pack when it is created.
            var lcObject = ComputedLicenseDetails.Get().LCsByProduct[ProductName]["essentialsAddOn"];
            lcObject.StartTrialV2(false, 0, 15);
        }
        public static void GetReportRuleForOnHoldEntity(string entityName, ScheduledReportInfo scheduledReportInfo, object? item =null)
        {
            try
            {
                MonitoringEntityConfig mEntityConfig = MonitoringEntityConfig.Get(entityName);
                // A report id of 0 means the entity has no intimation mail report, so nothing is
                // added.
                if (mEntityConfig.IntimationMailReport != 0)
                {
                    var type = CostableEntityLicenser.GetAddOn(entityName)?.CostableEntityType;
                    // The on-hold report keeps items that are under tracking, with costing status
                    // 2 and on-hold reason 1.
                    var onHoldReport = new ReportDetails
                    {
                        reportId = mEntityConfig.IntimationMailReport,
                        unSavedFilterRules = new List<ReportRule>
                         {
                            ReportRule.CreateWithType(type, "IsUnderTracking", Common.Constants.ComparisonOperator.EQUAL_TO, true),
                            ReportRule.CreateWithType(type, "CostingStatus",Common.Constants.ComparisonOperator.EQUAL_TO ,2),
                            ReportRule.CreateWithType(type, "CostingOnHoldReason", Common.Constants.ComparisonOperator.EQUAL_TO,1)
                        }
                    };
                    // Any failure in this block, including the entity lookup or adding the report,
                    // is logged and not rethrown.
                    scheduledReportInfo.reportsDetailsObject.Add(mEntityConfig.IntimationMailReport, onHoldReport);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Issue occured while setting the report rule in scheduledReportInfo for {entityName} --->  {e}.");
            }
        }
        #endregion
    }
}
