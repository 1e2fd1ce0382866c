/*
 * A per-tenant record, persisted through NHibernate, that holds the paging and delta links of a
 * site-collection sync along with its timing and status. Transform copies the links from one
 * GraphResponse<SiteCollection> page. Update then stamps the sync times, works out the status and
 * passes the record to SpodTableCache. Callers therefore run Transform for each page before
 * calling Update.
 */
using System;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Operations.Graph;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;

public class TenantDeltaLinks
{

    public virtual int tenantId { get; set; }
    public virtual string odataDeltaLink { get; set; }

    public virtual string odataContext { get; set; }

    public virtual string odataNextLink { get; set; }

    public virtual DateTime lastSyncedDateTime { get; set; }

    public virtual DateTime lastSuccessfulSyncedDateTime { get; set; }

    public virtual int lastSyncStatus { get; set; }

    public virtual string message { get; set; }
    public virtual bool isCompleted { get; set; }
    public virtual string fullSyncInfo { get; set; }
    public TenantDeltaLinks()
    {

    }

    /// <summary>
    /// Used to save tenant id to execute SQl on this based.
    /// </summary>
    /// <param name="tenant"></param>
    public TenantDeltaLinks(int tenant)
    {
        this.tenantId = tenant;
        // A new record starts as LicenseExpired, and only a successful Update changes it to
        // Success.
        this.lastSyncStatus = (int)AuditDataStatus.LicenseExpired;
    }

    public class SitesDeltaMap : ClassMapping<TenantDeltaLinks>
    {
        /// <summary>
        /// The table name is built from a fixed prefix plus the class name, converted by
        /// StringUtil.
        /// </summary>
        public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + nameof(TenantDeltaLinks));

        public SitesDeltaMap()
        {
            Table(tableName);

            // tenantId is the primary key, so each tenant has at most one row.
            Id(x => x.tenantId);

            Property(x => x.odataDeltaLink, mapping => { mapping.Length(4001); });
            Property(x => x.odataNextLink, mapping => { mapping.Length(4001); });
            Property(x => x.lastSyncedDateTime);
            Property(x => x.lastSuccessfulSyncedDateTime);

            Property(x => x.lastSyncStatus);
            Property(x => x.message);
            Property(x => x.isCompleted);
            Property(x => x.fullSyncInfo);

        }
    }

    public override bool Equals(object obj)
    {
        if (obj is TenantDeltaLinks)
        {
            var item = (TenantDeltaLinks)obj;
            if (item?.tenantId == tenantId && item?.odataDeltaLink == odataDeltaLink)
                return true;
        }
        return false;
    }

    public override int GetHashCode()
    {
        // The hash uses the same two fields as Equals, so equal objects hash alike; for example,
        // tenant 7 with no delta link hashes the string "7|".
        return (tenantId.ToString() + "|" + odataDeltaLink).GetHashCode();
    }

    public virtual void Transform(GraphResponse<SiteCollection> Delta, int tenantId)
    {
        this.tenantId = tenantId;
        // nextLink is always copied, even when null, so the last page clears it. deltaLink is
        // replaced only when present, so the last known delta link survives the intermediate
        // pages.
        odataNextLink = Delta.nextLink;
        if (Delta.deltaLink is not null)
        {
            odataDeltaLink = Delta.deltaLink;
        }
    }

    public virtual bool Update(bool isfailedSync = false)
    {
        try
        {
            this.lastSyncedDateTime = DateTime.UtcNow;
            if (!isfailedSync)
            {
                // Success is recorded only when paging has finished and a delta link exists. A
                // mid-paging Update changes lastSyncedDateTime but leaves the status and message
                // as they were.
                if (odataNextLink is null && odataDeltaLink is not null)
                {
                    lastSuccessfulSyncedDateTime = lastSyncedDateTime;
                    lastSyncStatus = (int)AuditDataStatus.Success;
                    message = "Success";
                }
            }
            else
            {
                // On a failed sync, a message starting with "_Dev" is recorded as LicenseExpired
                // and any other message as Failed. A null message throws here and ends in the
                // catch.
                if (message.StartsWith("_Dev"))
                    lastSyncStatus = (int)AuditDataStatus.LicenseExpired;
                else
                    lastSyncStatus = (int)AuditDataStatus.Failed;
            }
            // The record reaches the cache on every path that does not throw, whether the sync
            // succeeded or failed.
            SpodTableCache.Put(this, true);

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported as false rather than passed up to the caller.
            Log.Exception(ex);
        }
        return false;
    }
}
