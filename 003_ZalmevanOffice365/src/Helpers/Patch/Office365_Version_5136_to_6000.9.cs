/*
 * Holds one version upgrade's patch steps as static methods of a partial class, plus a public
 * check for a free Pro Plus trial. Most steps return true on success, catch any exception, log it
 * and return false. AttributeMigration and DropAllJoinedSubClassesView have no catch, so their
 * exceptions reach the caller. PatchForCreatingDelegatedServiceApplication catches per tenant, and
 * TempPatchToDeleteSpoAttributes rolls back its own transaction; both return true either way. The
 * steps work on tenants listed by ScopeInfoCache<TenantInfo>, on database views and tables through
 * DBService, on files under the config root, and on cached auth records for the mail product
 * account.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.Office365.PersistentObjects;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Graph;
using NHibernate;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.Roles;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Zalmevan.ProductCore.Essentials.MigrationHandler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Util;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Exchange;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.Operations;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Auth.DelegatedServiceApp;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Mailing;
using Zalmevan.Office365.Operations.Reporter.Azure;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.View;
using Zalmevan.Office365.Operations.Setup.Tenant;
using static Zalmevan.ProductCore.Persistence.DBService;
using Zalmevan.Office365.Operations.Sync.Scheduling;
using Microsoft.AspNetCore.WebUtilities;
using Zalmevan.Office365.Operations.Reporter;
using Order = NHibernate.Criterion.Order;


namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        #region v6000_Free_Trial

        /// <summary>
        /// Returns the cached info as is once it is marked activated. Otherwise it builds new info
        /// only inside the 90-day window, for an unexpired license of version below 3 whose active
        /// O365 pack is Pro. Every other path, including a missing install date or an exception,
        /// ends in null.
        /// </summary>
        public static FreeTrialActivationInfo CheckFreeProPlusTrialEligibility()
        {
            try
            {
                // The first execution time of the Office365 plugin's batches serves as the install
                // date. When it is null, nothing else is checked and the method returns null.
                var licenseInstalledDate = BatchExecutionTracker.GetExecutionInfo(Plugin.Office365.name).firstExecutionTime;
                FreeTrialActivationInfo freeTrialActivationInfo = new FreeTrialActivationInfo();

                object freeTrialCache = CacheManager.Get("v6000-Free-Trail-Activation-Info");
                if (licenseInstalledDate != null)
                {
                    if (freeTrialCache != null)
                    {
                        // The cached object replaces the fresh instance. If the entry held another
                        // type, the cast throws and the catch turns the call into a null result.
                        freeTrialActivationInfo = (FreeTrialActivationInfo)freeTrialCache;
                    }

                    if (!freeTrialActivationInfo.isActivated)
                    {
                        // The window counts 90 days from the install date and compares against
                        // local time. For example, an install date of day 0 passes on day 90 and
                        // fails on day 91.
                        if ((licenseInstalledDate?.AddDays(90)) >= DateTime.Now)
                        {
                            LicenseDetails? currentLicenseDetails = Zalmevan.ProductCore.Essentials.License.ComputedLicenseDetails.Get().details;
                            if (currentLicenseDetails != null)
                            {
                                // The license end date is compared against UTC time, unlike the
                                // install window above, which uses local time.
                                if (currentLicenseDetails.endDate > DateTime.UtcNow)
                                {
                                    if (currentLicenseDetails.GetLicenseVersion() < 3)
                                    {
                                        PurchaseUnits o365PurchasedUnits = Zalmevan.ProductCore.Essentials.License.ComputedLicenseDetails.GetActivePuchasedUnits(ProductNameConstants.ProductNameO365);
                                        // Only a Pro pack among the active O365 purchased units
                                        // qualifies for the Pro Plus trial.
                                        if (o365PurchasedUnits.packName == EditionName.Pro)
                                        {
                                            freeTrialActivationInfo.trialEdition = LicenseEdition.ProPlus;
                                            // The trial's validity ends where the 90-day install
                                            // window ends, not where the license ends.
                                            freeTrialActivationInfo.validTill = licenseInstalledDate?.AddDays(90);

                                            TimeSpan trialDaysTimeSpan = currentLicenseDetails.endDate - DateTime.UtcNow;
                                            // TimeSpan.Days drops the fraction, and the result is
                                            // capped at 30. A license ending in 12.9 days gives
                                            // 12, and one ending in 45 days gives 30.
                                            freeTrialActivationInfo.trialDays = (trialDaysTimeSpan.Days < 30) ? trialDaysTimeSpan.Days : 30;

                                            CacheManager.Put("v6000-Free-Trail-Activation-Info", freeTrialActivationInfo, true);

                                            return freeTrialActivationInfo;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        return freeTrialActivationInfo;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Exception while fetch eligibility", true);
            }

            // Reached by every ineligible path and after a caught exception. Callers get null, not
            // an empty info object.
            return null;
        }

        #endregion
        /// <summary>
        /// Permissions are updated for all tenants once before the per-tenant loop. If any call
        /// throws, the tenants left in the loop get no flag and no job, and the method returns
        /// false.
        /// </summary>
        private static bool TriggerAADFullSync()
        {
            try
            {
                Azure.AzureApplicationInstance.Management.ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(Azure.AzureApplicationInstance.Management.Config.ServiceApplicationType.ZalmevanServiceApplication);

               foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {

                    // The flag is stored per tenant under "{TenantId}-HasPendingAADFullSync"
                    // before the job is queued, so the pending state exists even while the job is
                    // still waiting to run.
                    CacheManager.Put($"{tenantInfo.TenantId}-HasPendingAADFullSync", true, true);
                    var authInfo = AzureAppAuthInfoCache.Items.FirstOrDefault(authInfo => authInfo.tenantSequenceId == tenantInfo.TenantId);
                    // The job is started with the current delegation context's user id and an
                    // argument dictionary whose "isFullSync" entry is true.
                    TaskManager.Run<AzureSyncJob>(tenantInfo.TenantId, DelegationContext.GetCurrentContext().userId, SyncSourceConfig.GetTaskName<AzureSyncJob>(true), 0, new Dictionary<string, object>() { { "isFullSync", true } });
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Only tenants with AdvancedReporting set have their service application key or secret
        /// updated. An exception for one tenant ends the loop and returns false.
        /// </summary>
        private static bool ServiceAppUpdateSecretAndCertificateForAllTenants()
        {
            try
            {
                foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
                {
                    if (tenantInfo.AdvancedReporting)
                        Azure.AzureApplicationInstance.Management.ServiceAppManagement.GetZalmevanServiceApplicationManagement(tenantInfo.TenantId).UpdateKeyOrSecret(true,true);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Initialize runs before the migrater is built. The four migrations then run in a fixed
        /// order: product views, scheduled reports, alerts and user-customized profiled report
        /// attributes. The result comes from MigrationDone, not from a catch block.
        /// </summary>
        private static bool AttributeMigration()
        {
            Log.Info("Patch - Migration  Starting");
            PatchHandlerForMigration.Initialize();
            AttributeMigrater attributeMigrater = new AttributeMigrater(true);
            attributeMigrater.MigrateProductViews();
            attributeMigrater.MigrateScheduleReports();
            attributeMigrater.MigrateAlerts();
            attributeMigrater.MigrateUserCustomizedProfiledReportAttributes();
            Log.Info("Patch - Migration  Completed");
            return attributeMigrater.MigrationDone;
        }

        private static bool UpdateTaskDetailColumnTypeToText()
        {
            try
            {
                // Changes the column type of dataType on TaskDetail's table to text. The catch
                // covers a failure in the schema change.
                DbPatchHelper.UpdateColumnType(typeof(TaskDetail), "dataType", "text");
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Only applies when a product mail account is set up, and an account with no MailSend auth
        /// record is left alone. Either way the method returns true unless something throws.
        /// </summary>
        private static bool UpdateEmailProductAccountAuthInfo()
        {
            try
            {
                MailAppSettings mailAppSettings = MailAppSettings.Get();
                if (mailAppSettings.isProductAccountSetup)
                {
                    var productAccountAuthInfo = AzureAppAuthInfoCache.GetByUser(mailAppSettings.productAccountId, AzureAppInfo.MailSend.name);
                    if (productAccountAuthInfo != null)
                    {
                        AzureAppAuthInfo updatedProductAccountInfo = productAccountAuthInfo.DeepCopy();
                        // Setting authorizerProfileId to 0 on the cached copy separates the
                        // product account from the profile that authorized it.
                        updatedProductAccountInfo.authorizerProfileId = 0;
                        AzureAppAuthInfoCache.Put(updatedProductAccountInfo);
                        // Registers the account's email under the product and user account linker
                        // key, with the Azure module and the authorizer profile id taken from
                        // before the reset.
                        ProfileTypeAccountManager.Put(new List<string> { updatedProductAccountInfo.userEmail }, MailAppSettingsHelper.ProductAndUserAccountLinkerCacheKey, ModulesEnum.Azure, productAccountAuthInfo.authorizerProfileId);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Follows UpdateEmailProductAccountAuthInfo for the delegated service app Mail module. It
        /// also refreshes the functionality mapper with the updated record and re-points the shared
        /// mailbox info.
        /// </summary>
        private static bool UpdateEmailProductAccountAuthInfoForDevs()
        {
            try
            {
                MailAppSettings mailAppSettings = MailAppSettings.Get();
                if (mailAppSettings.isProductAccountSetup)
                {
                    var productAccountAuthInfo = DelegatedServiceAppFunctionalityMapper.GetServiceAppAuthInfo(mailAppSettings.productAccountId, Zalmevan.Office365.Operations.Auth.DelegatedServiceApp.Module.Mail);
                    if (productAccountAuthInfo != null)
                    {
                        // A deep copy is changed, so the record returned by the mapper keeps its
                        // original authorizerProfileId.
                        ServiceAppAuthInfo updatedProductAccountInfo = productAccountAuthInfo.DeepCopy();
                        updatedProductAccountInfo.authorizerProfileId = 0;
                        ServiceAppAuthInfoCache.Put(updatedProductAccountInfo);
                        // The mapper gets the copy with authorizerProfileId 0, so that value is
                        // what the Mail module mapping holds.
                        DelegatedServiceAppFunctionalityMapper.UpdateFunctionalityMapper(updatedProductAccountInfo, Operations.Auth.DelegatedServiceApp.Module.Mail);

                        SharedMailBoxInfo sharedMailBoxInfo = SharedMailBoxInfo.Get(mailAppSettings.productAccountId);
                        if (sharedMailBoxInfo != null)
                        {
                            SharedMailBoxInfo updatedSharedMailBoxInfo = sharedMailBoxInfo.DeepCopy();
                            // The shared mailbox info is looked up by the product account id, and
                            // its copy has profileId set to that same id before it is stored.
                            updatedSharedMailBoxInfo.profileId = mailAppSettings.productAccountId;
                            SharedMailBoxInfo.Put(updatedSharedMailBoxInfo);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Searches every subdirectory of the config root. With a three-character extension in the
        /// pattern, Directory.GetFiles also matches longer extensions that begin with it, such as
        /// .xlsx.
        /// </summary>
        private static bool removeallxls()
        {
            try
            {
                string[] fileArray = Directory.GetFiles(ProductFolder.configRoot, "*.xls", SearchOption.AllDirectories);

                foreach (String xls in fileArray)
                {
                    // Each delete goes through ExceptionUtil.Try on its own. The outer catch
                    // covers the directory search.
                    ExceptionUtil.Try(() => File.Delete(xls));
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// Deletes every .json file under the config root, in all subdirectories, except one named
        /// dependency file.
        /// </summary>
        private static bool removealljson()
        {
            
            try
            {
                string[] fileArray = Directory.GetFiles(ProductFolder.configRoot, "*.json", SearchOption.AllDirectories);

                foreach (String jsonfile in fileArray)
                {
                    // Only the file name is compared, ordinally and case-sensitively. A file with
                    // this exact name is kept in any folder.
                    if (Path.GetFileName(jsonfile) == "Microsoft.Exchange.Management.ExoPowershellGalleryModule.deps.json")
                    {
                        continue;
                    }

                    ExceptionUtil.Try(() => System.IO.File.Delete(jsonfile));
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
        /// <summary>
        /// The drop-then-create callback goes to RebuildViewsOnTable with the view type. The
        /// materialized view is dropped before CreateView so the new definition does not meet the
        /// old one.
        /// </summary>
        private static bool UpdateViewsForAzureAppCredentials()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(AzureAppCredentialsView));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DBService.DropMaterilaizedView(AzureAppCredentialsViewMap.viewName);
                    AzureAppCredentialsViewMap.CreateView();
                });
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Rebuilds three views one after another, each in its own RebuildViewsOnTable call. If one
        /// throws, the later views are not rebuilt and the method returns false.
        /// </summary>
        private static bool TemppatchForRecreateApplicationViews()
        {
            try
            {
                var types = new List<Type>();
                types.Add(typeof(AzureAppCredentialsView));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DBService.DropMaterilaizedView(AzureAppCredentialsViewMap.viewName);
                    AzureAppCredentialsViewMap.CreateView();
                });

                types = new List<Type>();
                types.Add(typeof(AzureApplicationOwnerView));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DBService.DropMaterilaizedView(AzureApplicationOwnerViewMap.viewName);
                    AzureApplicationOwnerViewMap.CreateView();
                });

                
          
                types = new List<Type>();
                types.Add(typeof(AzureApplicationRolesandScopes));
                DBService.RebuildViewsOnTable(types, () =>
                {
                    DBService.DropMaterilaizedView(AzureApplicationRolesandScopesViewMap.viewName);
                    AzureApplicationRolesandScopesViewMap.CreateView();
                });

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Each tenant has its own try, so a failure for one tenant is logged and the loop goes on.
        /// The method returns true whatever happened.
        /// </summary>
        private static bool PatchForCreatingDelegatedServiceApplication()
        {
            foreach (var tenantInfo in ScopeInfoCache<TenantInfo>.GetEnumerator())
            {
                try
                {
                    // If GetByTenant returns null, reading authenticationRequired throws. The
                    // per-tenant catch logs it and the loop moves on.
                    var hasService = AzureAppAuthInfoCache.GetByTenant(tenantInfo.TenantId, AzureAppInfo.FirstApp.name);
                    // A tenant whose first app still needs authentication is only logged as
                    // needing reauthorization. No service application is set up for it.
                    if (!hasService.authenticationRequired)
                    {
                        // Setup's boolean result only decides whether success or failure is
                        // logged, together with the tenant's client info.
                        bool created = new ServiceAppManagement(tenantInfo.TenantId, Azure.AzureApplicationInstance.Management.Config.ServiceApplicationType.ZalmeVanDelegatedService).Setup();
                        if (created) Log.Info("Created ZalmeVan Delegated Service Application for '" + tenantInfo.TenantFriendlyName + "' tenant successfully.", tenantInfo.ToClient()); else Log.Error("Error While creating ZalmeVan Delegated Service Application for '" + tenantInfo.TenantFriendlyName + "' tenant.", tenantInfo.ToClient());
                    }
                    else
                    {
                        Log.Error($"ZalmeVan Delegated Service Application not created for tenant : {tenantInfo.TenantId} - {tenantInfo.TenantFriendlyName}. Reauthorization required");
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            return true;

        }

        /// <summary>
        /// Both deletes run in one transaction, so either both take effect or, after a failure, the
        /// rollback undoes both. The method returns true in both cases, and a failure shows only in
        /// the log.
        /// </summary>
        private static bool TempPatchToDeleteSpoAttributes()
        {
            using (ISession session = DBService.GetSession())
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    try
                    {

                        // HQL BETWEEN includes both ends, so attribute ids 51001 to 51052 are
                        // removed, 52 rows at most.
                        session.CreateQuery("DELETE FROM Attributes where attributeId BETWEEN 51001 and 51052 ").ExecuteUpdate();
                        session.CreateQuery("DELETE FROM PersistentModelInfo WHERE name ='SpoSiteProperties'").ExecuteUpdate();
                        tx.Commit();
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e);
                        tx.Rollback();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sets a profile's moduleType from the delegation ids mapped to it. Mappings only in
        /// {101,102,103} give Exchange, and mappings only in {2..6} give Azure. A profile with ids
        /// from both sets is left unchanged, and so is a profile with no mappings.
        /// </summary>
        private static bool moduleTypePatch()
        {
            try
            {
                // 1) Load candidate profiles (non-default, non-internal only)
                var configs = DBService.FetchDatabaseItems<ManagementProfileInfo>(null)

                    .Where(x => !x.isDefault
                             && !x.isInternal)
                    .ToList();

                // 2) Load all mappings once
                var allMaps = DBService.FetchDatabaseItems<ManagementProfileDetail>(null).ToList();

                // 3) Precompute delegation-id sets once
                var azureDelegationIds = new HashSet<int> { 2, 3, 4, 5, 6 };
                var onPremiseDelegationIds = new HashSet<int> { 101, 102, 103 };

                var updates = new List<ManagementProfileInfo>();

                // 4) Pre-index mappings by profileId for O(1) lookups per config
                var idsByProfile = allMaps
                    .GroupBy(x => x.profileId)
                    .ToDictionary(g => g.Key, g => g.Select(d => d.delegationId).ToHashSet());

                foreach (var c in configs)
                {
                    if (!idsByProfile.TryGetValue(c.profileId, out var ids))
                        continue;

                    // For example, ids {3, 101} overlap both sets and are skipped. Ids {101} on a
                    // profile marked Azure become Exchange. Ids {2, 7} become Azure.
                    if (ids.Overlaps(azureDelegationIds) && ids.Overlaps(onPremiseDelegationIds))
                    {
                        // mixed both Azure and OnPrem -> skip
                        continue;
                    }

                    // Because of the mixed check above, at most one of these branches can match a
                    // profile. Profiles already holding the right type are not added to the
                    // updates.
                    if (ids.Overlaps(onPremiseDelegationIds) && c.moduleType != ModuleType.Exchange)
                    {
                        c.moduleType = ModuleType.Exchange;
                        updates.Add(c);
                    }
                    else if (ids.Overlaps(azureDelegationIds) && c.moduleType != ModuleType.Azure)
                    {
                        c.moduleType = ModuleType.Azure;
                        updates.Add(c);
                    }
                }

                // Skipping the bulk call when nothing changed avoids an empty write.
                if (updates.Any())
                    DBService.BulkSaveOrUpdate(updates);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Maps dashboard ids to the report ids they depend on. For each role row where a dashboard
        /// names itself as dependent item, all of that profile's rows for the dashboard are
        /// replaced by the self row plus one report row per listed id.
        /// </summary>
        public static bool AddDependentItemsInBoardItemsByRoleTable()
        {
            try
            {
                // Keys are dashboard item ids and values are report item ids. An empty list leaves
                // only the self-referencing row for that dashboard.
                var dashboardDependentItemValue = new Dictionary<int, List<int>>()
                {
                    { 10, new List<int>() },
                    { 31, new List<int>() },
                    { 32, new List<int>() },
                    { 33, new List<int>() },
                    { 34, new List<int>() },
                    { 35, new List<int>()
                            {
                                1005, 1009
                            }
                    },
                    { 36, new List<int>()
                    },
                    { 37, new List<int>()
                    },
                    { 38, new List<int>()
                    },
                    { 39, new List<int>() },
                    { 41, new List<int>()
                            {
                                10501, 10503, 10513
                            }
                    },
                    { 42, new List<int>()
                            {
                                            10001, 10002, 10011
                            }
                    },

                    { 43, new List<int>()
                    },

                    { 44, new List<int>()
                            {
                                1, 29903, 29915
                            }
                    },
                    { 45, new List<int>()
                            {
                                29826, 29827, 29832, 29833
                            }
                    },
                    { 46, new List<int>()
                              {
                                            29826, 29827, 29832, 29833
                              }
                    },
                    { 47, new List<int>()
                                { 1, 29903, 29915 }
                    },

                    { 48, new List< int>()
                                {  14  }
                    },

                    {
                        49, new List<int>()
                            {
                                    10338, 10309, 10316, 10326, 10321, 10331, 10328, 10308, 10337, 10339
                            }
                    },

                    {
                        50, new List<int>()
                            {
                                    10401, 10404, 10405
                            }
                    },
                    {
                        51, new List<int>()
                            {
                                    29915, 1, 29905, 29903
                            }
                    },

                    {
                        52, new List<int>()
                            {
                                    29915, 1, 29909, 29903
                            }
                    },

                    {
                        53, new List<int>()
                            {
                                    29915, 1, 29906, 29903
                            }
                    },

                     {
                        54, new List<int>()
                            {
                                    29915, 1, 29907, 29903
                            }
                    },

                    {
                        55, new List<int>()
                            {
                                    29915, 1, 29908, 29903
                            }
                    },

                    {
                        56, new List<int>()
                            {
                                    29915, 1, 29910, 29903
                            }
                    },

                     {
                        57, new List<int>()
                              {
                                    29903, 29915, 1
                              }
                    },

                    {
                        58, new List<int>()
                              {
                                    29903, 29915, 1
                              }
                    },

                    {
                        59, new List<int>()
                            {

                            }
                    },

                    {
                        60, new List<int>()
                              {
                                    60048, 60056, 60057, 60060, 60087, 60076, 60078, 60092, 60058, 60051, 60067,
                                    60071, 60050, 60075, 60059, 60082, 60092, 60093, 60094, 60089, 60067, 60091
                            }
                    },

                    {
                        61, new List<int>()
                            {
                                   60002, 60022, 60099
                            }
                    },

                    {
                        62, new List<int>()
                        {
                             60048, 60059
                        }
                    }
                };
                
                // Everything below runs under the App delegation context, which is disposed when
                // the block ends.
                using (DelegationContext.App)
                {
                    foreach ((int dashboardId, var dependentItemIds) in dashboardDependentItemValue)
                    {
                        // Only rows whose dependent item is the dashboard itself are selected.
                        // Each such row stands for one profile, profile type and version holding
                        // that dashboard.
                        var allDependentItemRecords = DBService.FetchDatabaseItems<BoardItemsByRoles>(NHibernate.Criterion.Restrictions.Where<BoardItemsByRoles>(x => x.featureType == (int)FeatureType.Dashboard && x.itemId == dashboardId && x.dependentItemFeatureType == (int)FeatureType.Dashboard && x.dependentItemId == dashboardId)).ToList();
                        foreach (var ddItemByRole in allDependentItemRecords)
                        {
                            // Locking on RoleExpand's object for the profile keeps the delete and
                            // re-insert from interleaving with other role changes for that
                            // profile.
                            lock (Zalmevan.ProductCore.Essentials.Delegation.RolesExpand.RoleExpand.GetLockObject((IConfigurationProfileInfoBasic)ddItemByRole))
                            {
                                DBService.DeleteDatabaseItems<BoardItemsByRoles>(NHibernate.Criterion.Restrictions.Where<BoardItemsByRoles>(x => x.profileId == ddItemByRole.profileId && x.profileType == ddItemByRole.profileType && x.version == ddItemByRole.version && x.featureType == (int)FeatureType.Dashboard && x.itemId == dashboardId));
                                DBService.Insert(ddItemByRole, false);

                                //store all dependent items
                                if (dependentItemIds != null)
                                {
                                    foreach (var dependentItemId in dependentItemIds)
                                    {
                                        // The same instance is re-pointed at each report id and
                                        // inserted again, so each listed id gets its own row with
                                        // Report as the dependent feature type.
                                        ddItemByRole.dependentItemFeatureType = (int)FeatureType.Report;
                                        ddItemByRole.dependentItemId = dependentItemId;
                                        ddItemByRole.Insert(ddItemByRole);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads a cached map from persistent names to view names and cascade-drops each view.
        /// Without that cache entry nothing is dropped. Exceptions are not caught here, and the
        /// method otherwise returns true.
        /// </summary>
        private static bool DropAllJoinedSubClassesView()
        {
            var storedViews = CacheManager.Get<Dictionary<String, String>>("JoinedSubClassPersistentNameToViewName");
            if (storedViews != null)
            {
                foreach (var viewName in storedViews.Values)
                {
                    DBService.CascadeDropView(viewName);
                }
            }
            return true;
        }
    }
}
