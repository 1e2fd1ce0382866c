/*
 * Registers the Active Directory product with the licensing system and keeps its license usage
 * figures current. DefineLicenseRequirement copies the pack instances built by
 * ADLicenseModule.Initialize, so Initialize must run first or these fields stay null. It then
 * fills the add-on pack from monitoring entity configs, registers the packs, and registers a hook
 * carrying OnLicenseChange, onTrialActivate and ComputeLicensedUsersQuantity as callbacks.
 * ComputeLicensedUsersQuantity sums licensed users over tenants and writes the used and
 * to-purchase totals onto the three Insights packs before publishing them. The trial methods start
 * trials on the matching packs, and every entry point logs its exceptions instead of throwing.
 */
using Zalmevan.ActiveDirectory.Operations.Setup.Tenant;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Entity.Monitoring;
using NHibernate.Criterion;
using System;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Delegation;
using NHibernate;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;

namespace Zalmevan.ActiveDirectory.Configurations
{
    public class ADLicenseComponents
    {
        public static LicenseComponent AdminPack;
        public static LicenseComponent ReportPack;
        public static LicenseComponent AuditPack;
        public static LicenseComponent TenantPack;
        public static LicenseComponent AddOnPack;
        public static LicenseComponent ProPack;

        public static LicenseComponent AdminPackPro;
        public static LicenseComponent ReportPackPro;
        public static LicenseComponent AuditPackPro;
        public static LicenseComponent TenantPackPro;
        public static LicenseComponent AddOnPackPro;

        public static LicenseComponent InsightsReportPack;
        public static LicenseComponent InsightsAuditPack;
        public static LicenseComponent ManagementPack;

        public static void DefineLicenseRequirement()
        {
            Log.Info($" {nameof(ADLicenseComponents)} {nameof(DefineLicenseRequirement)} started");

            ReportPack = ADLicenseModule.ReportPack;
            AuditPack = ADLicenseModule.AuditPack;
            TenantPack = ADLicenseModule.TenantPack;
            AddOnPack = ADLicenseModule.AddOnPack;

            ReportPackPro = ADLicenseModule.ReportPackPro;
            AuditPackPro = ADLicenseModule.AuditPackPro;
            TenantPackPro = ADLicenseModule.TenantPackPro;
            AddOnPackPro = ADLicenseModule.AddOnPackPro;

            // ProPack is the same instance as AuditPackPro. Registering it under "proPack" in the
            // shared name map makes lookups by that name resolve to the audit Pro component.
            ProPack = AuditPackPro;

            LicenseComponent.ItemByName["proPack"] = ProPack;

            InsightsReportPack = ADLicenseModule.InsightsReportPack;
            InsightsAuditPack = ADLicenseModule.InsightsAuditPack;
            ManagementPack = ADLicenseModule.ManagementPack;

            // The add-on list is replaced with a new one, so calling this again rebuilds the list
            // and does not add to an old one.
            AddOnPack.productName = "ActiveDirectory";
            AddOnPack.addOns = new List<AddOn>();

            // Every monitoring entity whose name starts with "Zalmevan.ActiveDirectory" becomes
            // one add-on of the add-on pack.
            var addonEntities = MonitoringEntityConfig.GetAll().Values
                .Where(mEntityConfig => mEntityConfig.MonitoringEntity.StartsWith("Zalmevan.ActiveDirectory"));

            foreach (var addonEntityConfig in addonEntities)
            {
                AddOnPack.addOns.Add(new AddOn(AddOnPack, addonEntityConfig));
                // The null-conditional passes a null type name when an entity config has no
                // resolved MonitoringEntityType.
                ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(addonEntityConfig.MonitoringEntityType?.FullName, EssentialsLicenseComponents.GetReportRuleForOnHoldEntity);
            }

            CostableEntityLicenser.SetLicensePack(AddOnPack);

            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameActiveDirectory, InsightsReportPack);
            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameActiveDirectory, InsightsAuditPack);
            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameActiveDirectory, ManagementPack);
            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameActiveDirectory, AddOnPack);

            // The hook ties this product's name to three callbacks: OnLicenseChange on license
            // changes, onTrialActivate with a pack name, and ComputeLicensedUsersQuantity for
            // usage counts.
            LicenseHookComponent licenseHookComponent = new LicenseHookComponent(
                ProductNameConstants.ProductNameActiveDirectory,
                OnLicenseChange, onTrialActivate, ComputeLicensedUsersQuantity);
            GlobalLicenseDetails.RegisterLicenseHookComponent(licenseHookComponent);

            ProductLicenseSettings.RegisterProductLicenseSettings(ProductNameConstants.ProductNameActiveDirectory, new ProductLicenseSettings(true, true));

        }

        /// <summary>
        /// Two tenant sets are counted. Tenants not scheduled for deletion count as used, and
        /// tenants whose deletion was never initiated (DeleteInitiatedBy of 0) count toward
        /// purchase. For example, tenant A with 50 users and tenant B with 30 users, whose deletion
        /// was initiated but not yet scheduled, give Used 80 and ToPurchase 50.
        /// </summary>
        public static void ComputeLicensedUsersQuantity()
        {
            List<int> usedTenants = (from t in ScopeInfoCache<AdTenantInfo>.GetEnumerator()
                                     where !t.IsDeleteScheduled
                                     select t.TenantId).ToList();

            // With no used tenants the method returns early, so the packs keep their previous
            // quantities and nothing is published.
            if (usedTenants.Count == 0)
                return;

            int licensedUsersCount = ComputeLicensedUsers(usedTenants);

            List<int> toPurchaseTenants = (from t in ScopeInfoCache<AdTenantInfo>.GetEnumerator()
                                           where t.DeleteInitiatedBy == 0
                                           select t.TenantId).ToList();

            int toPurchaseLicensedUsersCount = ComputeLicensedUsers(toPurchaseTenants);

            Log.Info($"Used:{licensedUsersCount} ToPurchase:{toPurchaseLicensedUsersCount}");
            UpdateLicensedUsersQuantity(licensedUsersCount, toPurchaseLicensedUsersCount);
        }

        /// <summary>
        /// Sums the LicensedUsers column over the given tenant ids with a criteria projection and
        /// takes the single result row. Any exception is logged and counted as 0.
        /// </summary>
        private static int ComputeLicensedUsers(List<int> tenants)
        {
            try
            {
                using (DelegationContext.App)
                {
                    AbstractCriterion criteria = Restrictions.In("TenantId", tenants);


                    using (ISession session = DBService.GetSession())
                    {
                        return session.CreateCriteria<AdTenantInfo>()
                            .SetProjection(Projections.Sum("LicensedUsers"))
                            .Add(criteria).List<int>()[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "");
                return 0;
            }
        }

        /// <summary>
        /// The same two figures go onto all three Insights packs. ComputedLicenseDetails.Set is
        /// called afterwards so the new quantities are published together.
        /// </summary>
        public static void UpdateLicensedUsersQuantity(int usedQuantity, int toPurchaseQuantity)
        {
            ADLicenseComponents.InsightsReportPack.usedQuantity = usedQuantity;
            ADLicenseComponents.InsightsReportPack.toPurchaseQuantity = toPurchaseQuantity;
            
            ADLicenseComponents.InsightsAuditPack.usedQuantity = usedQuantity;
            ADLicenseComponents.InsightsAuditPack.toPurchaseQuantity = toPurchaseQuantity;
            
            ADLicenseComponents.ManagementPack.usedQuantity = usedQuantity;
            ADLicenseComponents.ManagementPack.toPurchaseQuantity = toPurchaseQuantity;
            
            ComputedLicenseDetails.Set();
        }

        /// <summary>
        /// Starts the product-wide trial pack found in the computed details under this product's
        /// name, then the Insights Report pack. A missing product or pack entry throws, and the
        /// exception is logged.
        /// </summary>
        public static void StartProductTrial()
        {
            try
            {
                var licenseComponent = ComputedLicenseDetails.Get().LCsByProduct[ProductNameConstants.ProductNameActiveDirectory][ProductLicenseComponents.ProductTrialPackName];
                licenseComponent.StartTrialV2();

                InsightsReportPack.StartTrialV2();
                Log.Info("ProductTrial activated from ActiveDirectory");
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error while activating ActiveDirectory ProductTrial");
            }
        }

        /// <summary>
        /// Matches the pack name against the three Insights packs and starts only that pack's
        /// trial. Unknown names are ignored, and true is returned in every case.
        /// </summary>
        public static object onTrialActivate(string packName)
        {
            try
            {
                if (packName == InsightsReportPack.packName)
                    InsightsReportPack.StartTrialV2();
                else if (packName == InsightsAuditPack.packName)
                    InsightsAuditPack.StartTrialV2();
                else if (packName == ManagementPack.packName)
                    ManagementPack.StartTrialV2();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        /// <summary>
        /// state must be the LicenseHookComponent registered above, because it is cast to that type
        /// to read the trial-expiry flag.
        /// </summary>
        public static object OnLicenseChange(object state)
        {
            Log.Info("Started : " + ProductNameConstants.ProductNameActiveDirectory + " LicenseHook.");

            try
            {
                // Everything runs in the context of product 101, and the same id is passed to each
                // licensing call below.
                using (MicroserviceContext.ForProduct(101))
                {
                    GlobalProductItems.UpdateAllProductItemsByActiveLicense(101);

                    ProductLicensePack licensePack = LicenseManagement.GetActiveProductPack(ProductNameConstants.ProductNameActiveDirectory);
                    LicenseHookComponent licenseHookComponent = (LicenseHookComponent)state;
                    // Features are put on hold when the trial has expired, or when no license is
                    // activated and the active pack is a trial.
                    bool onHold = licenseHookComponent.isTrialExpired || 
                        (!ComputedLicenseDetails.Get().licenseActivated && licensePack.isTrial);

                    FeaturePack scheduleFeaturePack = LicenseManagement.GetFeaturePack(FeatureNames.ScheduleFeature, "", 101);
                    SchedulerOperation.OnLicenseChange(scheduleFeaturePack, onHold);

                    FeaturePack alertFeaturePack = LicenseManagement.GetFeaturePack(FeatureNames.AlertsFeature, "", 101);
                    AlertPolicyLicensing.OnLicenseChange(alertFeaturePack, onHold, 101);

                    ReminderLicensing.OnLicenseActivate(101);

                    FeaturePack workflowExecutionFeaturePack = LicenseManagement.GetFeaturePack(FeatureNames.Workflow + "." + FeatureNames.Execution, "", 101);
                    CpiLicensing.CreateUpdateUsageTracker<WorkflowProfile>(workflowExecutionFeaturePack.usageLimit, 101, 0);

                    ReportBoard.RecomputeLicenseFor(101);

                    Log.Info("Finished : " + ProductNameConstants.ProductNameActiveDirectory + " LicenseHook.");
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, "Error while Executing LicenseHook - " + ProductNameConstants.ProductNameActiveDirectory + " ");
            }
            return true;
        }
    }
}
