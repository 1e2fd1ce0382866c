/*
 * Supplies SharePoint and OneDrive statistic callbacks. Each callback fills derived fields on a
 * crunched stat object and then reports progress. Web stats get a JSON count of webs per template,
 * queried per tenant and site type. Tenant storage stats get a total quota and a remaining quota
 * derived from the used bytes and the used percentage. UpdateProgress chooses the progress key
 * from the stat's runtime class name, siteType and, for lists, typeId.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Delegation;
using System.Text.Json;


using Zalmevan.Office365.SharePoint.PersistentObjects;
using System.Reflection;
using Zalmevan.ProductCore.Essentials.StatMapping;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;

namespace Zalmevan.Office365.Operations.Statistics.StatisticsCallBack
{
    public class SPOStatsCallBack
    {
        public static void FinalCallBackSpoWebStats(ICrunchedStat crunchedStat)
        {
            var type = crunchedStat.GetType();
            var descriptors = PropertyDescriptorCollectionCache.Get(type);
            // The stat's scopeId is used as the tenant id for the query.
            int tenantId = int.Parse(descriptors["scopeId"].GetValue(crunchedStat).ToString());
            int siteType = int.Parse(descriptors["siteType"].GetValue(crunchedStat).ToString());
            using (var session = DBService.GetSession(false))
            {
                ICriteria q = session.CreateCriteria<SpoWeb>();
                q.Add(Restrictions.Eq("tenantId", tenantId));
                q.Add(Restrictions.Eq("siteType", siteType));
                // Groups webs by template and counts them, so each record is an object array of
                // template and count.
                ProjectionList pl = Projections.ProjectionList()
                                .Add(Projections.GroupProperty("webTemplate"))
                                .Add(Projections.Count("id"));
                q.SetProjection(pl);
                Zalmevan.ProductCore.Essentials.Delegation.DelegationRuleManager.UpdateDelegationRules(q, true);
                Dictionary<string, int> builtinWebTemplates = new Dictionary<string, int>();
                var list = q.List<object>();
                foreach (var record in list)
                {
                    object[] rec = (object[])record;
                    // A null template becomes the empty-string key.
                    string webTemplateId = Convert.ToString(rec[0]);
                    int count = Convert.ToInt32(rec[1]);
                    builtinWebTemplates[webTemplateId] = count;
                }
                // The template-to-count dictionary is stored as a JSON string in t_type, and
                // progress is reported only after the session has closed.
                descriptors["t_type"].SetValue(crunchedStat, builtinWebTemplates.ToJsonString());
            }
            UpdateProgress(crunchedStat);
        }
        public static void UpdateTenantStorageData(ICrunchedStat crunchedStat)
        {
            try
            {
                var type = crunchedStat.GetType();
                var descriptors = PropertyDescriptorCollectionCache.Get(type);
                // A missing descriptor falls back to "0". A present property holding null makes
                // ToString throw, which the catch logs, and progress is then not reported.
                long UsedStorageBytes = long.Parse(descriptors["totalStorageQuotaUsed"]?.GetValue(crunchedStat).ToString() ?? "0");
                double percentage = double.Parse(descriptors["storageUsedPercentage"]?.GetValue(crunchedStat).ToString() ?? "0");
                // A percentage of 0 would divide to infinity or NaN before the cast to long, so
                // the totals are only derived when the percentage is not zero.
                if (percentage != 0)
                {
                    // Total = used ÷ percentage × 100, truncated to long. With 500 bytes used at
                    // 25 percent, the total is 2000 and the remaining quota is 1500.
                    long TotalStorageBytes = (long)((UsedStorageBytes / percentage) * 100);
                    long StorageRemainingBytes = TotalStorageBytes - UsedStorageBytes;

                    descriptors["totalStorageQuota"]?.SetValue(crunchedStat, TotalStorageBytes);
                    descriptors["storageRemaining"]?.SetValue(crunchedStat, StorageRemainingBytes);
                }

                UpdateProgress(crunchedStat);
            }
            catch (Exception ex) { Zalmevan.Common.Utils.Log.Exception(ex); }
        }
        /// <summary>
        /// siteType and scopeId are unboxed directly to int, so both properties must exist and hold
        /// int values on every stat class passed in, even SpoSiteStats, which ignores siteType.
        /// Class names not matched here report nothing.
        /// </summary>
        public static void UpdateProgress(ICrunchedStat crunchedStat)
        {
            Type type = crunchedStat.GetType();
            string className = type.Name;

            int siteType = (int)type.GetProperty("siteType").GetValue(crunchedStat);
            int tenantId = (int)type.GetProperty("scopeId").GetValue(crunchedStat);

            if(className == "SpoSiteStats")
            {
                DataUpdater.UpdateProgress(tenantId, "site", crunchedStat);
                DataUpdater.UpdateProgress(tenantId, "drive", crunchedStat);
            }
            else if(className == "SpoWebStats")
            {
                // A siteType of 2 selects the plain keys and 1 the oneDrive-prefixed keys; any
                // other value reports nothing.
                if (siteType == 2)
                    DataUpdater.UpdateProgress(tenantId, "web", crunchedStat);
                else if (siteType == 1)
                    DataUpdater.UpdateProgress(tenantId, "oneDriveWebStat", crunchedStat);
            }
            else if (className == "SpoListStats")
            {
                int typeId = (int)type.GetProperty("typeId").GetValue(crunchedStat);
                if (typeId == (int)ListType.SiteList)
                {
                    if (siteType == 2)
                        DataUpdater.UpdateProgress(tenantId, "list", crunchedStat);
                    else if (siteType == 1)
                        DataUpdater.UpdateProgress(tenantId, "oneDriveListStat", crunchedStat);
                }
                else if (typeId == (int)ListType.DocumentLibrary)
                {
                    if (siteType == 2)
                        DataUpdater.UpdateProgress(tenantId, "documentLib", crunchedStat);
                    else if (siteType == 1)
                        DataUpdater.UpdateProgress(tenantId, "oneDriveDocumentLibraryStat", crunchedStat);
                }
                else if (typeId == (int)ListType.SiteUser)
                    DataUpdater.UpdateProgress(tenantId, "siteUser", crunchedStat);
            }else if(className == "SpoSiteGroupStats")
            {
                if(siteType == 2)    
                    DataUpdater.UpdateProgress(tenantId, "siteGroup", crunchedStat);
                else if (siteType == 1)
                    DataUpdater.UpdateProgress(tenantId, "oneDriveSiteGroupStat", crunchedStat);
            }
        }
    }
}
