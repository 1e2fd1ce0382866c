/*
 * Stores a OneDrive site web as a monitoring entity that can be costed, queued for sync and cached
 * in the table cache. It is identified by scope type, scope id, site Guid and web Guid. Prepare
 * looks up the numeric siteId from SpodTableCache by the "siteGuid,siteWebGuid" string, and the
 * hex ids are derived from the numeric ids. SyncNow starts a OneDrivePermissionAnalyticsSyncJob
 * limited to this site web. BeforeFullSync marks its drive delta rows as failed with their links
 * cleared, then writes the doFullSync flag.
 */
using Zalmevan.Office365.SharePoint.Operations;
using Zalmevan.Office365.SharePoint.Operations.OneDrivePermissionReporting;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Operations.OneDrivePermissionReporting;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SyncJob;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;



namespace Zalmevan.Office365.MonitoringEntities.PersistentObjects
{
    [Serializable]

    public class OneDriveEntity : CostableAndSyncQueueableMonitoringEntity<SpoWeb>, ISharepointAndOneDriveEntity, ITableCache, IPuRuleCostableEntity
    {
        public virtual int siteId { get; set; }

        /// <summary>
        /// Both hex ids are computed from the numeric ids by ToSpodHexConversion. Their setters
        /// ignore assignments.
        /// </summary>
        public virtual string siteHexId { get => siteId.ToSpodHexConversion(); set { } }
        public virtual string driveHexId { get => driveId.ToSpodHexConversion(); set { } }
        [MapFromEntity("siteId", true)]
        public virtual Guid siteGuid { get; set; }

        [MapFromEntity("id", true)]
        public virtual Guid siteWebGuid { get; set; }

        [MapFromEntity("url", false)]
        
        public virtual string siteUrl { get; set; }
        [MapFromEntity("siteTitle", false)]
        public virtual string siteName { get; set; }

        public virtual int driveId { get; set; }

        public virtual int syncCount { get; set; }

        /// <summary>
        /// This "siteGuid,siteWebGuid" string is the key used to find DrivesDelta rows and to
        /// resolve siteId in Prepare.
        /// </summary>
        public virtual string siteIdString { get => $"{siteGuid},{siteWebGuid}"; set { } }

        /// <summary>
        /// A read-only view of the GetVersionData bit in Settings. Assignments are ignored.
        /// </summary>
        public virtual bool GetVersionData
        {
            get => HasSetting(OneDriveEntitySetting.GetVersionData);
            set { }
        }
        public virtual int Settings { get; set; }

        /// <summary>
        /// Stores the datetime of the current costing status
        /// </summary>
        public virtual DateTime CostingStatusChangeDateTime { get; set; }

        /// <summary>
        /// Builds "ScopeId_siteGuid_siteWebGuid". The explicit ITableCache.id below returns the
        /// same format.
        /// </summary>
        public virtual string id
        {
            get => $"{ScopeId}_{siteGuid}_{siteWebGuid}";
            set { }
        }
        
        public virtual bool doFullSync { get; set; }

        public virtual bool HasSetting(OneDriveEntitySetting setting)
        {
            return (Settings & (int)setting) == (int)setting;
        }

        /// <summary>
        /// All four identity fields must match. Any object that is not a OneDriveEntity returns
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is OneDriveEntity)
            {
                var other = (OneDriveEntity)obj;
                if (other?.ScopeType == ScopeType && other.ScopeId == ScopeId && other.siteGuid == siteGuid && other.siteWebGuid == siteWebGuid)
                {
                    return true;
                }
            }

            return false;
        }

        string ITableCache.id { get => $"{ScopeId}_{siteGuid}_{siteWebGuid}"; set { } }

        public override (bool, string) SyncNow()
        {
            var context = new Dictionary<string, object>
            {
                {OneDrivePermissionAnalyticsSyncJob.CriterionKey, Restrictions.Where<OneDriveEntity>(o => o.siteGuid == siteGuid && o.siteWebGuid==siteWebGuid) }
            };

            var task = TaskManager.Run<OneDrivePermissionAnalyticsSyncJob>(ScopeId, DelegationContext.GetCurrentContext().user.id,
                SyncSourceConfig.GetTaskName<OneDrivePermissionAnalyticsSyncJob>(), 0, context);

            return (task.isSuccess, task.isSuccess ? $"Sync started successfully for '{Name}'." : task.message);
        }

        public override bool BeforeFullSync()

        {
            try
            {
                // Delta rows are matched on siteIdString, which Prepare also uses.
                var deltaData = DBService.FetchDatabaseItems<DrivesDelta>(Restrictions.Where<DrivesDelta>(x => x.siteId == siteIdString), null, 1000);

                foreach (DrivesDelta item in deltaData)
                {
                    // Each row is set to status 3 with a manual-trigger reason, its delta and next
                    // links are cleared, and it is written through TableCache.Put rather than
                    // saved directly.
                    item.status = 3;
                    item.failureReason = "Full Sync Triggered Manually";
                    item.odataDeltaLink = null;
                    item.odataNextLink = null;
                    TableCache.Put<DrivesDelta>(item);
                }

                // The flag is written only after every delta row has been reset.
                DBService.DynamicUpdate<OneDriveEntity>(this, m => m.doFullSync = true);

                return true;
            }
            catch (Exception ex)
            {
                // The original exception is only logged. Callers receive a generic exception
                // instead of false.
                Common.Utils.Log.Exception(ex);

                throw new Exception("Unknown Internal Error");
            }

        }

        public override int GetHashCode()
        {
            // Concatenates the four Equals fields with no separator, so it stays consistent with
            // Equals.
            return $"{ScopeType}{ScopeId}{siteGuid}{siteWebGuid}".GetHashCode();
        }

        public override void Prepare()
        {
            siteId = SpodTableCache.GetSiteId(ScopeId, siteIdString);
        }
    }
}
