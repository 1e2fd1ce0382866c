/*
 * Keeps the license packs of this product in static fields, attaches lifecycle hooks to them, and
 * keeps their used and to-purchase quantities current. DefineLicenseRequirement must run first: it
 * copies each pack from O365LicenseModule into these fields, registers hooks and add-ons, and
 * hands the packs to the shared license registries, so the other methods rely on it having run.
 * The quantity methods total licensed users from TenantInfo rows and token use from entity
 * tracking, write the totals into the packs, and publish them through
 * ComputedLicenseDetails.Set(). The edition hooks all lead into OnEditionActivate, which applies
 * the active feature limits to the scheduler, alerts, reminders, workflow, delegation, backup, AI
 * search and report board. Most pack hooks only log, and nearly all catch and log their own
 * exceptions and return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Entity.Costing;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.License.Mailing;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase.Pgsql.Backup;
using Zalmevan.ProductCore.AI;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using ConfigurationProfile = Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;

namespace Zalmevan.Office365.Configurations
{
    /// <summary>
    /// Static holder for this product's license packs and their hook callbacks; nothing here is
    /// per-instance, so every caller shares the same pack objects and quantities.
    /// </summary>
    public class O365LicenseComponents
    {
        /// <summary>
        /// These fields stay null until DefineLicenseRequirement assigns them, and any member that
        /// reads them before that throws a NullReferenceException.
        /// </summary>
        public static LicenseComponent ReportPack;
        public static LicenseComponent AuditPack;
        public static LicenseComponent AddOnPack;
        public static LicenseComponent FeaturePack;
        /// <summary>
        /// Assigned the same object as AuditPackPro in DefineLicenseRequirement, so reading or
        /// changing either field affects the same pack.
        /// </summary>
        public static LicenseComponent ProPack;
        public static LicenseComponent ReportPackPro;
        public static LicenseComponent AuditPackPro;
        public static LicenseComponent AddOnPackPro;
        /// <summary>
        /// InsightsPack and ManagementPack always receive identical used and to-purchase quantities
        /// from UpdateLicensedUsersQuantity.
        /// </summary>
        public static LicenseComponent InsightsPack;
        public static LicenseComponent ManagementPack;

        /// <summary>
        /// Works out two licensed-user totals from the cached tenant list and stores them in the
        /// user-based packs; it is also passed to the LicenseHookComponent in
        /// DefineLicenseRequirement, so the license framework can call it.
        /// </summary>
        public static void ComputeLicensedUsersQuantity()
        {
            // Used quantity counts tenants that are not scheduled for deletion; only their ids are
            // passed on, and the sum is taken from the database, not from the cache.
            var tenants = ScopeInfoCache<TenantInfo>.GetEnumerator().Where(t => !t.IsDeleteScheduled).Select(t => t.TenantId).ToList();
            // NOTE: Avoid tenant len less than or equal to zero (discussed in customer call and loged as an issue in TFS.
            if (tenants.Count == 0) return; // Do not override with 0

            // The database sum is taken per id list, so each call to ComputeLicensedUsers opens
            // its own session.
            var usedQuantity = ComputeLicensedUsers(tenants);
            // The to-purchase total uses a different filter, DeleteInitiatedBy == 0, so a tenant
            // can count in one total but not the other. Example: tenant A with 50 users not
            // scheduled, tenant B with 30 users scheduled but DeleteInitiatedBy 0 gives used 50
            // and to-purchase 80.
            tenants =  ScopeInfoCache<TenantInfo>.GetEnumerator().Where(t => t.DeleteInitiatedBy == 0).Select(t => t.TenantId).ToList();
            var toPurchaseQuantity = ComputeLicensedUsers(tenants);
            Log.Info($"Used:{usedQuantity} ToPurchase:{toPurchaseQuantity}");
            // Both totals are written together, after the early return above, so an empty cache
            // keeps the previous quantities rather than writing zeros.
            UpdateLicensedUsersQuantity(usedQuantity, toPurchaseQuantity);
        }

        /// <summary>
        /// Sums TenantInfo.LicensedUsers over the rows whose TenantId is in the given list, using
        /// an NHibernate criteria query with a sum projection and reading the first result element.
        /// </summary>
        private static int ComputeLicensedUsers(List<int> tenants)
        {
            try
            {
                // The query runs inside the DelegationContext.App scope, which is disposed when
                // the block ends, together with the session opened below.
                using (DelegationContext.App)
                {
                    // Create session
                    AbstractCriterion whereClause = Restrictions.In(nameof(TenantInfo.TenantId), tenants);
                    // The session from DBService.GetSession(false) is disposed by the using
                    // statement as soon as the sum is returned.
                    using (var session = DBService.GetSession(false))
                        return session.CreateCriteria<TenantInfo>()
                            .SetProjection(Projections.Sum(nameof(TenantInfo.LicensedUsers)))
                            .Add(whereClause).List<int>()[0];
                }
            }

            catch(Exception ex)
            {
                // Any failure, including a database error, is logged and returns 0; the caller
                // does not tell this apart from a real total of zero and stores it as the
                // quantity.
                Log.Exception(ex);
                return 0;
            }

        }

        /// <summary>
        /// Writes the same pair of quantities into InsightsPack and ManagementPack and then
        /// publishes them; both packs must already be assigned by DefineLicenseRequirement.
        /// </summary>
        public static void UpdateLicensedUsersQuantity(int usedQuantity,int toPurchaseQuantity)
        {
            InsightsPack.usedQuantity = usedQuantity;
            InsightsPack.toPurchaseQuantity = toPurchaseQuantity;
            ManagementPack.usedQuantity = usedQuantity;
            ManagementPack.toPurchaseQuantity = toPurchaseQuantity;
            // Set() is called after both packs are updated, so the published details never show
            // one pack updated and the other not.
            ComputedLicenseDetails.Set();
        }

        /// <summary>
        /// Derives the add-on pack quantities from entity tracking token totals, which are
        /// fractional and rounded up. Example: 12.2 consumed tokens gives usedQuantity 13, and 0.0
        /// gives 0.
        /// </summary>
        public static void UpdateAddOnPackUsedQuantity()
        {
            // Convert.ToInt32 throws OverflowException if the rounded total exceeds int range, and
            // there is no catch here, so the exception reaches the caller.
            AddOnPack.usedQuantity = Convert.ToInt32(Math.Ceiling(EntityTrackingLicensing.GetTotalConsumedTokensForAllMonitoringEntity()));
            // The to-purchase quantity is the number of tokens needed to enable entities that are
            // currently on hold, rounded up in the same way.
            AddOnPack.toPurchaseQuantity = Convert.ToInt32(Math.Ceiling(EntityTrackingLicensing.GetTotalTokensRequiredToEnableOnHoldMonitoringEntity())); 

            ComputedLicenseDetails.Set();
        }

        /// <summary>
        /// Refreshes the add-on pack first and then the user-based packs; each step calls
        /// ComputedLicenseDetails.Set() on its own, so the details are published twice.
        /// </summary>
        public static void UpdateUsedQuantityForAll()
        {
            UpdateAddOnPackUsedQuantity();
            // If the tenant cache is empty this step returns early, so only the add-on quantities
            // change on that call.
            ComputeLicensedUsersQuantity();
        }

        /// <summary>
        /// One-time setup: copies each pack from O365LicenseModule into the static fields, attaches
        /// hook sets, builds the add-on list and registers packs and hooks with the shared license
        /// services. AddOnPack, InsightsPack and ManagementPack get no per-pack hook set here.
        /// </summary>
        public static void DefineLicenseRequirement()
        {
            Log.Info($" {nameof(O365LicenseComponents)} DefineLicenseRequirement started");
            ReportPack = O365LicenseModule.ReportPack;
            // Hook order for SetLicenseHooks is activate, expiry, renew, trial extend, upgrade,
            // downgrade; every registration below follows the same order.
            ReportPack.SetLicenseHooks(ReportPackActivate, ReportPackExpiry, ReportPackRenew, ReportPackTrialExtend, ReportPackUpgrade, ReportPackDowngrade);
            AuditPack = O365LicenseModule.AuditPack;
            AuditPack.SetLicenseHooks(AuditPackActivate, AuditPackExpiry, AuditPackRenew, AuditPackTrialExtend, AuditPackUpgrade, AuditPackDowngrade);
            AddOnPack = O365LicenseModule.AddOnPack;
            FeaturePack = O365LicenseModule.FeaturePack;
            // FeaturePack uses the OnEdition* hooks, so each FeaturePack lifecycle event re-runs
            // the full feature re-evaluation in OnEditionActivate.
            FeaturePack.SetLicenseHooks(OnEditionActivate, OnEditionExpiry, OnEditionRenew, OnEditionTrialExtend, OnEditionUpgrade, OnEditionDowngrade);
            ReportPackPro = O365LicenseModule.ReportPackPro;
            ReportPackPro.SetLicenseHooks(ProReportPackActivate, ProReportPackExpiry, ProReportPackRenew, ProReportPackTrialExtend, ProReportPackUpgrade, ProReportPackDowngrade);
            AuditPackPro = O365LicenseModule.AuditPackPro;
            AuditPackPro.SetLicenseHooks(ProAuditPackActivate, ProAuditPackExpiry, ProAuditPackRenew, ProAuditPackTrialExtend, ProAuditPackUpgrade, ProAuditPackDowngrade);
            AddOnPackPro = O365LicenseModule.AddOnPackPro;
            ProPack = AuditPackPro;
            InsightsPack = O365LicenseModule.InsightsPack;
            ManagementPack = O365LicenseModule.ManagementPack;
            // Registers the AuditPackPro object under the "proPack" key, so lookups by that name
            // return AuditPackPro.
            LicenseComponent.ItemByName["proPack"]= ProPack;

            AddOnPack.productName = "O365";
            // The add-on list is replaced with a new empty list on every call, so running this
            // method again rebuilds the add-ons instead of duplicating them.
            AddOnPack.addOns = new List<AddOn>();

            // Only monitoring entities whose name starts with "Zalmevan.Office365" become add-ons
            // of this product.
            foreach (MonitoringEntityConfig mEntityConfig in MonitoringEntityConfig.GetAll().Values.Where(mEntityConfig => mEntityConfig.MonitoringEntity.StartsWith(nameof(Zalmevan) + "." + nameof(Office365))))
            {
                // Each matching monitoring entity config becomes one AddOn owned by AddOnPack.
                AddOnPack.addOns.Add(new AddOn(AddOnPack, mEntityConfig));
                // The super-admin report rule is registered for every matching entity type; with a
                // null MonitoringEntityType the null-conditional passes a null name.
                ExpiryNotificationManager.RegisterNotificationSuperAdminReportRule(mEntityConfig.MonitoringEntityType?.FullName, EssentialsLicenseComponents.GetReportRuleForOnHoldEntity);
                // Only the TenantInfo entity also gets the admin report rule, which is why
                // GetAdminReportRuleForOnHoldEntity filters by TenantName.
                if (mEntityConfig.MonitoringEntityType?.Name == nameof(TenantInfo) )
                    ExpiryNotificationManager.RegisterNotificationAdminReportRule(mEntityConfig.MonitoringEntityType?.FullName, GetAdminReportRuleForOnHoldEntity); 
            }

            CostableEntityLicenser.SetLicensePack(AddOnPack);
            // Insights and Management packs are registered under
            // ProductNameConstants.ProductNameO365, while AddOnPack is registered under the
            // literal "O365".
            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameO365, InsightsPack);
            ComputedLicenseDetails.RegisterLicenseComponent(ProductNameConstants.ProductNameO365, ManagementPack);
            ComputedLicenseDetails.RegisterLicenseComponent("O365", AddOnPack);
            // The hook component bundles the edition handler, the trial handler and the quantity
            // recompute, and it is registered globally on the next line.
            LicenseHookComponent o365LicenseHookComponent = new(ProductNameConstants.ProductNameO365, OnEditionActivate, onTrialActivate, ComputeLicensedUsersQuantity);
            GlobalLicenseDetails.RegisterLicenseHookComponent(o365LicenseHookComponent);
            LicenseNotification.Initialize();
            ProductLicenseSettings.RegisterProductLicenseSettings(ProductNameConstants.ProductNameO365, new ProductLicenseSettings(true, true));
        }

        /// <summary>
        /// Starts a 15-day trial for the pack whose packName matches; the two checks are separate
        /// ifs, so a name matching both packs starts both, and an unknown name starts none.
        /// </summary>
        public static object onTrialActivate(string packName)
        {
            try
            {
                if(packName == InsightsPack.packName)
                    InsightsPack.StartTrialV2(false, daysToExtend: 15);
                if(packName == ManagementPack.packName)
                    ManagementPack.StartTrialV2(false, daysToExtend: 15);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            

            // Returns boxed true whether or not a trial started or an exception was logged.
            return true;
        }
        /// <summary>
        /// Re-reads the active license and applies every feature limit to the matching subsystem,
        /// in a fixed order. Any exception is logged at the end, so a failure skips all later steps
        /// but still returns true.
        /// </summary>
        public static object OnEditionActivate(object state)
        {
            try
            {
                // All the feature lookups below target ProductEssentialsId, and this context sets
                // that product for the work in the block.
                using (MicroserviceContext.ForProduct(ProductNameConstants.ProductEssentialsId))
                {
                    Log.Info(nameof(OnEditionActivate) + @" called");

                    // only during edition change (and specific to version 21.1.3048)
                    if (!GlobalProductItems.isInitialized)
                    {
                        // The flag is set so that the skipped run is recorded; the method returns
                        // here without changing any feature state.
                        GlobalProductItems.isEditionHookRestricted = true;
                        Log.Info($"GlobalProductItems not initialized - Process terminated");
                        return true;
                    }

                    // Product items are refreshed from the active license before any feature pack
                    // is read, so the lookups below see the current license.
                    GlobalProductItems.UpdateAllProductItemsByActiveLicense(ProductNameConstants.ProductEssentialsId);
                    // state must be a LicenseHookComponent; any other type makes this cast throw,
                    // and the catch block then logs it and skips everything that follows.
                    var licenseHookComponent = (LicenseHookComponent)state;

                    var productPack = LicenseManagement.GetActiveProductPack(ProductNameConstants.ProductNameO365);
                    // Example: trial not expired, licenseActivated false and productPack.isTrial
                    // true gives onHold true; an activated license with an unexpired trial gives
                    // false.
                    var onHold = licenseHookComponent.isTrialExpired || (!ComputedLicenseDetails.Get().licenseActivated && productPack.isTrial);  // will support for existing users under trial those are not getting the sync due to no session
                    var scheduleFeature = LicenseManagement.GetFeaturePack(FeatureNames.ScheduleFeature, productId: ProductNameConstants.ProductEssentialsId);
                    // The scheduler and the alert policies receive both their feature pack and the
                    // on-hold state, so they react to holds as well as to limits.
                    SchedulerOperation.OnLicenseChange(scheduleFeature, onHold);
                    var alertFeature = LicenseManagement.GetFeaturePack(FeatureNames.AlertsFeature, productId: ProductNameConstants.ProductEssentialsId);
                    AlertPolicyLicensing.OnLicenseChange(alertFeature, onHold, ProductNameConstants.ProductEssentialsId);
                    ReminderLicensing.OnLicenseActivate(ProductNameConstants.ProductEssentialsId);
                    var workflowFeature = LicenseManagement.GetFeaturePack(FeatureNames.Workflow + "." + FeatureNames.Execution, productId: ProductNameConstants.ProductEssentialsId);
                    // The workflow usage tracker is created or updated with the workflow execution
                    // feature's usageLimit.
                    ConfigurationProfile.CpiLicensing.CreateUpdateUsageTracker<WorkflowProfile>(workflowFeature.usageLimit, ProductNameConstants.ProductEssentialsId);

                    #region Disable extra admins
                    // Three outcomes follow: no delegation feature disables all admins with roles,
                    // a role-delegation feature applies its own free limit or re-enables admins,
                    // and delegation without role delegation applies delegationFeature.freeLimit.
                    var delegationFeature = LicenseManagement.GetFeaturePack(FeatureNames.Delegation);
                    if (delegationFeature != null)
                    {
                        var roleDelegation = LicenseManagement.GetFeaturePack(FeatureNames.Delegation, FeatureNames.RoleDelegate);
                        if(roleDelegation != null)
                        {
                            if(roleDelegation.isPartiallyAllowed)
                            {
                                // With a partially allowed feature, DisableAdminWithRoles gets
                                // freeLimit; OnHoldTime.renew is passed when on hold, otherwise
                                // OnHoldTime.license.
                                ProfileManagement.DisableAdminWithRoles(roleDelegation.freeLimit, onHold ? OnHoldTime.renew : OnHoldTime.license, onHold, false);
                            } 
                            else
                            {
                                // When role delegation is fully allowed, accounts disabled by the
                                // system are re-enabled instead of limited.
                                ProfileManagement.EnableSystemDisabledAccount();
                            }
                        }
                        else
                        {
                            ProfileManagement.DisableAdminWithRoles(delegationFeature.freeLimit, onHold ? OnHoldTime.renew : OnHoldTime.license, onHold, false);
                            Log.Info($"Executed Disabling Admins - {productPack.packName}");
                        }

                        Log.Info("Executed Delegation Check Successfully.");
                    }
                    else // default when the license is all disabled.
                    {
                        // A limit of 0 is passed so the delegation call is given no free admin
                        // slots.
                        var delegationLimit = 0; // all admins should be disabled.
                        ProfileManagement.DisableAdminWithRoles(delegationLimit, onHold ? OnHoldTime.renew : OnHoldTime.license, onHold, false);
                        Log.Info($"Executed Disabling Admins");
                    }
                    #endregion

                    // Backup validation is given the same on-hold state as the other subsystems.
                    BackupHelper.ExecuteOnHoldValidator(onHold);

                    var aiFeature = LicenseManagement.GetFeaturePack(FeatureNames.AISearch);
                    // The AI search usage tracker is updated with no product id, unlike the
                    // workflow tracker above, which passes ProductEssentialsId.
                    ConfigurationProfile.CpiLicensing.CreateUpdateUsageTracker<IntelligentSqlComposer>(aiFeature.usageLimit);

                    // The report board is recomputed last, after every other subsystem has taken
                    // its new limits.
                    ReportBoard.RecomputeLicenseFor(ProductNameConstants.ProductEssentialsId);
                    Log.Info($@"Verifying Features pack has Done by " + productPack.packName + @" Features.");
                    Log.Info("Expiry Notification mail (hold) - executed.");
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        /// <summary>
        /// Expiry needs no separate logic: it re-runs OnEditionActivate, which recomputes onHold
        /// from the trial and license state.
        /// </summary>
        public static object OnEditionExpiry(object state)
        {
            try
            {
                OnEditionActivate(state);

                Log.Info(@"Excecuted Edition Expiry Successfully.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        /// <summary>
        /// Renewal re-runs the same edition re-evaluation, so the new license state lifts or
        /// applies holds through OnEditionActivate.
        /// </summary>
        public static object OnEditionRenew(object state)
        {
            try
            {
                OnEditionActivate(state);

                Log.Info(@"Excecuted Edition Renewal Successfully.");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object OnEditionTrialExtend(object state)
        {
            try
            {
                // The cast comes before OnEditionActivate, so a state that is not a
                // LicenseComponent makes the cast throw and skips the re-evaluation; the catch
                // only logs it.
                var mLicensePack = (LicenseComponent)state;

                OnEditionActivate(state);

                Log.Info(@$"Executed for Trial Extend - Active Edition {mLicensePack.edition}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }

        public static object OnEditionUpgrade(object state)
        {
            try
            {
                // The edition is read from the cast state only for the log line; the feature work
                // is the same as for activation.
                var mLicensePack = (LicenseComponent)state;

                OnEditionActivate(state);

                Log.Info(@$"Executed on Upgraded to {mLicensePack.edition}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }

        public static object OnEditionDowngrade(object state)
        {
            try
            {
                // Downgrade also re-runs OnEditionActivate, whose delegation step can disable
                // admins beyond the new free limit.
                var mLicensePack = (LicenseComponent)state;

                OnEditionActivate(state);

                Log.Info(@$"Executed on Downgrade to {mLicensePack.edition}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        /// <summary>
        /// Only logs; ReportPackRenew also returns through this method.
        /// </summary>
        public static object ReportPackActivate(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object ReportPackExpiry(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;
                // GetExecuteOnTrialExpiryFlag decides whether the log calls this a trial or a
                // license expiry.
                var packageType = mLicensePack.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";

                Log.Info(@$"{packageType} expired. trialEndDate: {mLicensePack.endDate} licenseEndDate: {mLicensePack.licenseEndDate}");

                const string actionName = "LicenseMgmt";
                // IsTrial is true exactly when licenseEndDate equals DateTime.MinValue, that is,
                // when no license end date has been set. Example: a pack with only a trial end
                // date reports IsTrial True.
                Tracker.UpdateAppEvent(actionName, $@" {nameof(ReportPack)} expiry execution completed. Disabled premium scheduler. IsTrial  {!(mLicensePack.licenseEndDate != DateTime.MinValue)}");

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Besides logging, a failure here also sends a Tracker notification containing
                // only the exception message.
                Tracker.Notify("License/Trial Expired ReportPack Exception occurred", e.Message);
            }

            return true;
        }

        public static object ReportPackRenew(object state)
        {
            // This log line runs outside any try block; the returned value is whatever
            // ReportPackActivate returns.
            Log.Info(@"Executed Successfully");

            return ReportPackActivate(state);
        }

        public static object ReportPackTrialExtend(object state)
        {
            try
            {
                
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object ReportPackUpgrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object ReportPackDowngrade(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;
                // The downgrade is logged with the same trial-or-license wording and both end
                // dates used by the expiry hook.
                var packageType = mLicensePack.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";

                Log.Info($"{packageType} expired. trialEndDate: {mLicensePack.endDate} licenseEndDate: {mLicensePack.licenseEndDate}");

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object AuditPackActivate(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;

                // The scheduler is told about activation before the edition check, so it runs for
                // every edition.
                SchedulerOperation.OnActivateLicense();

                // Only Pro and Enterprise run the pro activation; every other edition runs the pro
                // expiry path, so the pro audit pack follows the base pack's edition.
                if (mLicensePack.edition == LicenseEdition.Pro || mLicensePack.edition == LicenseEdition.Enterprise)
                {
                    ProAuditPackActivate(state);
                }
                else
                {
                    ProAuditPackExpiry(state);
                }

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object AuditPackExpiry(object state)
        {
            try
            {
                var mAuditPack = (LicenseComponent)state;
                var packageType = mAuditPack.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";

                Log.Info(@$"{packageType} expired. trialEndDate: {mAuditPack.endDate} licenseEndDate: {mAuditPack.licenseEndDate}");

                // Expiry of the base audit pack always runs the pro audit expiry too, before the
                // app event is recorded.
                ProAuditPackExpiry(state);

                const string actionName = "LicenseMgmt";
                // IsTrial follows the same rule as in ReportPackExpiry: true only when
                // licenseEndDate is DateTime.MinValue.
                Tracker.UpdateAppEvent(actionName, $@" {nameof(AuditPack)} expiry execution completed. Disabled premium scheduler. IsTrial  {!(mAuditPack.licenseEndDate != DateTime.MinValue)}");

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Tracker.Notify("License/Trial Expired AuditPack Exception occurred", e.Message);
            }

            return true;
        }

        public static object AuditPackRenew(object state)
        {
            Log.Info(@"Executed Successfully");

            return AuditPackActivate(state);
        }

        public static object AuditPackTrialExtend(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;

                // This relies on the LicenseEdition order: any edition that compares greater than
                // or equal to Pro forwards to the pro trial-extend hook.
                if (mLicensePack.edition >= LicenseEdition.Pro)
                {
                    ProAuditPackTrialExtend(state);
                }

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object AuditPackUpgrade(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;

                // Same edition test as the trial-extend hook; below Pro, only the log line runs.
                if (mLicensePack.edition >= LicenseEdition.Pro)
                {
                    ProAuditPackUpgrade(state);
                }

                Log.Info("Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        public static object AuditPackDowngrade(object state)
        {
            try
            {
                var mLicensePack = (LicenseComponent)state;

                // At Pro or above the pro downgrade hook does the logging; below Pro the downgrade
                // is logged here as an expiry.
                if (mLicensePack.edition >= LicenseEdition.Pro)
                {
                    ProAuditPackDowngrade(state);
                }
                else
                {
                    var packageType = mLicensePack.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";
                    Log.Info(@$"{packageType} expired. trialEndDate: {mLicensePack.endDate} licenseEndDate: {mLicensePack.licenseEndDate}");
                }

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProReportPackActivate(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProReportPackExpiry(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProReportPackRenew(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
                // The return inside try passes on ProReportPackActivate's result; true after the
                // catch is returned only if an exception was caught.
                return ProReportPackActivate(state);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProReportPackTrialExtend(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProReportPackUpgrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProReportPackDowngrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackActivate(object state)
        {
            try
            {
                // ProPack and AuditPackPro are the same object, so the first and third values
                // printed always match.
                Log.Info(@$"Executed Successfully --> {AuditPackPro.isActive}{ReportPackPro.isActive}{ProPack.isActive}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackExpiry(object state)
        {
            try
            {
                // The state is cast and its trial flag read, but only the success line is logged.
                var licenseComponent = (LicenseComponent)state;
                
                var packageType = licenseComponent.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackRenew(object state)
        {
            try
            {
                Log.Info(@"Executing AuditPackPro Renew");

                // Renewal logs and returns the result of ProAuditPackActivate, which only logs the
                // isActive flags.
                return ProAuditPackActivate(state);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackTrialExtend(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackUpgrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProAuditPackDowngrade(object state)
        {
            try
            {
                var licenseComponent = (LicenseComponent)state;
                // Logs the trial-or-license wording with both end dates, as the base audit pack
                // hooks do.
                var packageType = licenseComponent.GetExecuteOnTrialExpiryFlag() ? "Trial" : "License";

                Log.Info(@$"{packageType} expired. trialEndDate: {licenseComponent.endDate} licenseEndDate: {licenseComponent.licenseEndDate}");

                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        /// <summary>
        /// Only logs and returns true.
        /// </summary>
        public static object ProTenantPackActivate(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProTenantPackExpiry(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProTenantPackRenew(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProTenantPackTrialExtend(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProTenantPackUpgrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProTenantPackDowngrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        /// <summary>
        /// Only logs and returns true.
        /// </summary>
        public static object ProPackActivate(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProPackExpiry(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }
        public static object ProPackRenew(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);

            }

            return true;
        }
        public static object ProPackTrialExtend(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProPackUpgrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;
        }
        public static object ProPackDowngrade(object state)
        {
            try
            {
                Log.Info(@"Executed Successfully");
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return true;
        }

        /// <summary>
        /// Starts 15-day trials for the product trial pack, InsightsPack and AddOnPack;
        /// ManagementPack is not started here, and onTrialActivate starts it when asked by name.
        /// </summary>
        public static void StartProductTrial()
        {
            // The product trial pack is looked up through the published license details, by
            // product name and then by ProductLicenseComponents.ProductTrialPackName.
            var productPack = ComputedLicenseDetails.Get().LCsByProduct[ProductNameConstants.ProductNameO365][ProductLicenseComponents.ProductTrialPackName];
            productPack.StartTrialV2(false, daysToExtend: 15);
            InsightsPack.StartTrialV2(false, daysToExtend: 15);
            AddOnPack.StartTrialV2(false, daysToExtend: 15);
        }

        /// <summary>
        /// Records an app event when the active pack's used quantity exceeds its purchased
        /// quantity. ReportPack is checked before AuditPack, so when both are active only
        /// ReportPack is tracked.
        /// </summary>
        public static void TrackLicenseOverUsage()
        {
            LicenseComponent licensePack = null;
            if (ReportPack.isActive)
            {
                licensePack = ReportPack;
            }
            else if (AuditPack.isActive)
            {
                licensePack = AuditPack;
            }

            if (licensePack != null)
            {
                // Example: purchased 100 and used 120 gives diff 20, and the event text "100:120"
                // with the value 20; used 90 gives diff -10 and nothing is recorded.
                var diff = licensePack.usedQuantity - licensePack.purchasedQuantity;
                if (diff > 0)
                {
                    Tracker.UpdateAppEvent("LicenseOverUsage", $"{licensePack.purchasedQuantity}:{licensePack.usedQuantity}", diff);
                    Log.Info($"License OverUsage Purchased: {licensePack.purchasedQuantity} Used: {licensePack.usedQuantity} and OverUsedComponent: {diff}");
                }
            }
        }

        /// <summary>
        /// Logs five packs as JSON; unlike the hooks, it rethrows after logging, so a failure
        /// reaches the caller.
        /// </summary>
        public static void Print()
        {
            try
            {
                Log.Info($" {nameof(ReportPack)} {ReportPack.ToJsonString()}");
                Log.Info($" {nameof(AuditPack)} {AuditPack.ToJsonString()}");
                Log.Info($" {nameof(ReportPackPro)} {ReportPackPro.ToJsonString()}");
                Log.Info($" {nameof(AuditPackPro)} {AuditPackPro.ToJsonString()}");
                Log.Info($" {nameof(AddOnPack)} {AddOnPack.ToJsonString()}");
            }
            catch (Exception e)
            {
                Log.Exception(e);
                throw;
            }
        }

        //custom section
        public static void GetAdminReportRuleForOnHoldEntity(string entityName, ScheduledReportInfo scheduledReportInfo, object item = null)
        {
            // Adds a TenantName In filter to the entity's intimation mail report, where item must
            // be a List<string> of tenant names serialized as JSON. Registered for TenantInfo
            // only, in DefineLicenseRequirement.
            try
            {
                var monitoringEntity = MonitoringEntityConfig.Get(entityName);
                // The ReportDetails are taken from reportsDetailsObject by the monitoring entity's
                // IntimationMailReport key.
                ReportDetails reportDetails = scheduledReportInfo.reportsDetailsObject[monitoringEntity.IntimationMailReport];

                // The rule is built on the entity's tracked template type, looked up by
                // entityName, and is added to unSavedFilterRules.
                reportDetails.unSavedFilterRules.Add(ReportRule.CreateWithType(ProductCore.Entity.Tracking.BuiltInTemplateClasses.MonitoringEntity.Types[entityName],
                    nameof(TenantInfo.TenantName), ComparisonOperator.In, ((List<string>)item).ToJsonString()));

                scheduledReportInfo.reportsDetailsObject.Add(monitoringEntity.IntimationMailReport, reportDetails);
            }
            catch (Exception ex)
            {
                // Errors are logged with Log.Error and not rethrown, so the caller continues with
                // the scheduled report as it was after any changes made before the failure.
                Log.Error($@"Issue occured while setting the report rule in {nameof(scheduledReportInfo)} for {entityName} --->  {ex}.");
            }
        }
    }
}
