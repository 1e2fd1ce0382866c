/*
 * Builds the setup choices for the storage site: whether to create a new site or reuse an existing
 * one, plus its title, owner and tenants. GetSpoStorageSetupInfo first fills new-site defaults
 * from the logged-in account. Only during initial setup does it look for an earlier configuration
 * list among the stored SpoList records. When that list exists and SpoStorageHelper confirms it as
 * an old config site, a site report filtered by URL supplies the existing site's row, and the type
 * switches to Existing.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    public class SpoStorageSetupInfo
    {
        public SiteType Type { get; set; }

        public int OldSiteTenantId { get; set; }

        public int NewSiteOwnerTenantId { get; set; }

        public Dictionary<int, object> OldSite { get; set; }

        public string NewSiteTitle { get; set; }

        public Dictionary<int, object> NewSiteOwner { get; set; }


        /// <summary>
        /// A new dictionary is built on each call, and each module gets its own list with the same
        /// four submodules, so changing one list leaves the other intact.
        /// </summary>
        public static Dictionary<ModulesEnum, List<SubModulesEnum>> SharePointCloudUsageRegister()
        {
            return new Dictionary<ModulesEnum, List<SubModulesEnum>>()
            {
                { ModulesEnum.SHAREPOINT_ONLINE,new List<SubModulesEnum>()
                    {
                        SubModulesEnum.SHAREPOINT_ONLINE_TRACKS,
                        SubModulesEnum.SHAREPOINT_ONLINE_CLOUD_STORAGE,
                        SubModulesEnum.SHAREPOINT_ONLINE_SUMMARY_REPORT,
                        SubModulesEnum.SHAREPOINT_SITE_MANAGEMENT
                    } },
                { ModulesEnum.ONEDRIVE_FOR_BUSINESS,new List<SubModulesEnum>()
                    {
                        SubModulesEnum.SHAREPOINT_ONLINE_TRACKS,
                        SubModulesEnum.SHAREPOINT_ONLINE_CLOUD_STORAGE,
                        SubModulesEnum.SHAREPOINT_ONLINE_SUMMARY_REPORT,
                        SubModulesEnum.SHAREPOINT_SITE_MANAGEMENT
                    } },
            };
        }

        public static SpoStorageSetupInfo GetSpoStorageSetupInfo(bool isInitialSetup)
        {
            SpoStorageSetupInfo spoStorageSetupInfo = new SpoStorageSetupInfo();
            // Defaults are set outside the try, so a failure in SetDefaultInfo reaches the caller,
            // while failures inside the try still return these defaults.
            spoStorageSetupInfo.SetDefaultInfo();
            try
            {
                if (isInitialSetup)
                {
                    var oldConfigSharePointSiteObject =
                DBService.FetchDatabaseFirstItem<SpoList>(Restrictions.Eq("title", SpoStorageProductLevelSites.GetListName()));
                    if (oldConfigSharePointSiteObject != null && SpoStorageHelper.IsOldConfigSite(oldConfigSharePointSiteObject.tenantId, oldConfigSharePointSiteObject.siteUrl))
                    {
                        ReportDetails reportDetails = new ReportDetails();
                        long totalRecordsCount = 1;
                        int businessRoleId = AppAuthenticator.GetLoggedInUserId();
                        reportDetails.globalFilters = new List<ReportRule>();
                        ReportRule reportRule = ReportRule.Create<SpoSite>(nameof(SpoSite.url), ComparisonOperator.Equal, oldConfigSharePointSiteObject.siteUrl);
                        reportDetails.globalFilters.Add(reportRule);
                        // The report is narrowed to rows whose url equals the old site's URL. If
                        // none match, index 0 throws and the catch logs it. The caller then gets
                        // the new-site defaults with OldSite unset.
                        var siteDetails = ReportHelper.GetReport(0, ref totalRecordsCount, 0, typeof(SpoSite), businessRoleId, reportDetails, ResultFormatSettings.Default, null, -1, true, false).ToJsonString().DeserializeFromJson<PagedList<SpoSite>>().CompactItems;
                        spoStorageSetupInfo.OldSite = siteDetails[0];
                        spoStorageSetupInfo.OldSiteTenantId = oldConfigSharePointSiteObject.tenantId;
                        spoStorageSetupInfo.Type = SiteType.Existing;
                        return spoStorageSetupInfo;
                    }
                    Log.Info("Old config site not found.");
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return spoStorageSetupInfo;
        }

        void SetDefaultInfo()
        {
            this.NewSiteTitle = $"{ProductConfig.companyName} Storage Site";
            Account loginAccountData = AccountManager.GetLoggedInUserAccount();
            this.Type = SiteType.New;
            // Both tenant ids start as the login account's dataSourceTypeId; the existing-site
            // path later replaces OldSiteTenantId with the list's tenant.
            this.OldSiteTenantId = loginAccountData.dataSourceTypeId;
            this.NewSiteOwnerTenantId = loginAccountData.dataSourceTypeId;
            this.NewSiteOwner = GetLoginUserObject(loginAccountData);
        }

        /// <summary>
        /// Looks up the logged-in user by login name and tenant id and returns the first report
        /// row. It returns null when the query fails or finds no row, which leaves NewSiteOwner
        /// null.
        /// </summary>
        Dictionary<int, object> GetLoginUserObject(Account account)
        {
            try
            {
                
                long totalRecordsCount = 1;
                // The report action id is fixed at 1 here, while the existing-site lookup queries the
                // site class itself.
                int actionId = 1;
                int businessRoleId = AppAuthenticator.GetLoggedInUserId();

                var reportDetails = new ReportDetails();
                reportDetails.globalFilters = new List<ReportRule>();
                // Both rules go into globalFilters, so a row must match both the user principal
                // name and the tenant.
                var reportRule1 = ReportRule.Create<UserMFADetailedView>(nameof(UserMFADetailedView.userPrincipalName), ComparisonOperator.Equal, account.loginName);
                var reportRule2 = ReportRule.Create<UserMFADetailedView>(nameof(UserMFADetailedView.tenantId), ComparisonOperator.Equal, account.dataSourceTypeId);
                reportDetails.globalFilters.Add(reportRule1);
                reportDetails.globalFilters.Add(reportRule2);

                var configuredProductLevelOwnerDetails = ReportHelper.GetReport(0, ref totalRecordsCount, actionId, null, businessRoleId, reportDetails, ResultFormatSettings.Default, null, -1, true, false).ToJsonString().DeserializeFromJson<PagedList<MsolUserView>>().CompactItems[0];
                return configuredProductLevelOwnerDetails;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return null;
            }
        }
    }
}
