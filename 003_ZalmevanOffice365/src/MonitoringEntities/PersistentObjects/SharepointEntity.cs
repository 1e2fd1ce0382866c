/*
 * A persisted SharePoint site web tracked for monitoring, identified by scope type, scope id, site
 * guid and web guid. Derived strings such as the hex ids, siteIdString and id have empty setters.
 * The mapper can write them, but every read recomputes them from the stored fields. SyncNow starts
 * a permissions sync job limited to this guid pair. BeforeFullSync resets the site's drive delta
 * records and flags doFullSync. Prepare fills siteId from the table cache using siteIdString.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.Reporting;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SyncJob;
using Zalmevan.Office365.SharePoint.PersistentObjects;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.MonitoringEntities.PersistentObjects;

[Serializable]
public class SharepointEntity : CostableAndSyncQueueableMonitoringEntity<SpoWeb>, ISharepointAndOneDriveEntity, ITableCache,
    IPuRuleCostableEntity
{
    /// <summary>The user kinds SpodUtil.ClassifyUser returns: the SPUserType values.</summary>
    public const int L_UserType_Internal = (int)SharePoint.Operations.SharePointPermissionReporting.Main.SPUserType.Internal;
    public const int L_UserType_System = (int)SharePoint.Operations.SharePointPermissionReporting.Main.SPUserType.System;
    public const int L_UserType_External = (int)SharePoint.Operations.SharePointPermissionReporting.Main.SPUserType.External;
    public const int L_UserType_Anonymous = (int)SharePoint.Operations.SharePointPermissionReporting.Main.SPUserType.Anonymous;
    public const int L_UserType_Unknown = (int)SharePoint.Operations.SharePointPermissionReporting.Main.SPUserType.Unknown;
    /// <summary>The site kinds of the SharePoint audit records: the spoSiteType values.</summary>
    public const int L_SiteType_Personal = (int)spoSiteType.OneDriveSite;
    public const int L_SiteType_OfficeSites = (int)spoSiteType.SharepointSite;

    public virtual int siteId { get; set; }

    /// <summary>
    /// Assigned values are discarded, and the getter always converts the current siteId.
    /// </summary>
    public virtual string siteHexId
    {
        get => siteId.ToSpodHexConversion();
        set { }
    }

    public virtual string driveHexId
    {
        get => driveId.ToSpodHexConversion();
        set { }
    }

    [MapFromEntity("siteId", true)]
    public virtual Guid siteGuid { get; set; }

    [MapFromEntity("id", true)]
    public virtual Guid siteWebGuid { get; set; }

    [MapFromEntity("url")]
    public virtual string siteUrl { get; set; }

    [MapFromEntity("title")]
    public virtual string siteName { get; set; }

    public virtual int driveId { get; set; }

    public virtual int syncCount { get; set; }

    public virtual DateTime CostingStatusChangeDateTime { get; set; }

    /// <summary>
    /// Two guids joined by a comma. BeforeFullSync finds DrivesDelta rows by this string, and
    /// Prepare uses it to look up siteId.
    /// </summary>
    public virtual string siteIdString
    {
        get => $"{siteGuid},{siteWebGuid}";
        set { }
    }

    public virtual bool GetVersionData
    {
        get => HasSetting(SharepointEntitySetting.GetVersionData);
        set { }
    }

    public virtual int Settings { get; set; }

    /// <summary>
    /// True only when every bit of setting is present. For example, Settings 5 and setting 4 give 5
    /// &amp; 4 = 4, so true; setting 6 gives 4, not 6, so false.
    /// </summary>
    public virtual bool HasSetting(SharepointEntitySetting setting)
    {
        return (Settings & (int)setting) == (int)setting;
    }

    /// <summary>
    /// ScopeId and both guids joined by underscores, giving a key that also includes the scope,
    /// unlike siteIdString.
    /// </summary>
    public virtual string id
    {
        get => $"{ScopeId}_{siteGuid}_{siteWebGuid}";
        set { }
    }

    public virtual bool doFullSync { get; set; }


    public override bool Equals(object obj)
    {
        switch (obj)
        {
            // Only another SharepointEntity with equal ScopeType, ScopeId and both guids matches.
            // A different type, or null, falls to the default and returns false.
            case SharepointEntity se when se.ScopeType == ScopeType && se.ScopeId == ScopeId && se.siteGuid == siteGuid && se.siteWebGuid == siteWebGuid:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The explicit ITableCache id builds the same string as the public id, so both views give one
    /// key.
    /// </summary>
    string ITableCache.id { get => $"{ScopeId}_{siteGuid}_{siteWebGuid}"; set { } }

    public override (bool, string) SyncNow()
    {
        var criteria = new Dictionary<string, object>
        {
            { SharePointPermissionsSyncJob.CriterionKey, Restrictions.Where<SharepointEntity>(s => s.siteGuid == siteGuid && s.siteWebGuid == siteWebGuid) }
        };

        // The restriction on this entity's guid pair goes to the job under its criterion key, and
        // the job is run for this scope as the current delegation user.
        var result = TaskManager.Run<SharePointPermissionsSyncJob>(ScopeId,
            DelegationContext.GetCurrentContext().user.id,
            SyncSourceConfig.GetTaskName<SharePointPermissionsSyncJob>(false), 0, criteria);

        // On failure the job's own message is returned in place of the success text.
        return (result.isSuccess, result.isSuccess ? $"Sync started successfully for '{Name}'." : result.message);
    }

    public override bool BeforeFullSync()
    {
        var result = false;
        try
        {
            var deltas = DBService.FetchDatabaseItems<DrivesDelta>(Restrictions.Where<DrivesDelta>(x => x.siteId == siteIdString), null, 1000);

            foreach (var delta in deltas)
            {
                // Each delta gets status 3 and a failure reason, and loses both its delta link and
                // its next link. It is then written through TableCache, so no saved paging
                // position remains for it.
                delta.status = 3;
                delta.failureReason = "Full Sync Triggered Manually";
                delta.odataDeltaLink = null;
                delta.odataNextLink = null;
                TableCache.Put<DrivesDelta>(delta, true);
            }

            // doFullSync is written only after every fetched delta has been reset.
            DBService.DynamicUpdate(this, m => m.doFullSync = true);

            result = true;
        }
        catch (Exception e)
        {
            Log.Exception(e);
            throw new Exception("Unknown Internal Error");
        }

        return result;
    }

    public override int GetHashCode()
    {
        // Hashes the same four fields that Equals compares, so entities that are equal produce
        // equal hashes.
        return $"{ScopeType}{ScopeId}{siteGuid}{siteWebGuid}".GetHashCode();
    }

    public override void Prepare()
    {
        // siteIdString must already be valid here, because siteId is looked up from it within this
        // scope.
        siteId = SpodTableCache.GetSiteId(ScopeId, siteIdString);
    }
}
