/*
 * Defines a persisted row of per-period activity counters for a SharePoint location, mapped with
 * NHibernate mapping-by-code. A row is identified by a seven-part composite key: tenant, site,
 * web, list, date-time, period and scope key. Every other mapped property is an integer counter
 * stored as its own column. The nested map class sets the table name and the key, and the Equals
 * and GetHashCode overrides give the value semantics NHibernate relies on to tell composite-keyed
 * rows apart in a session.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    /// <summary>
    /// Every property is virtual, as NHibernate needs for the proxies it builds of mapped classes.
    /// </summary>
    public class AggregatedDriveItemStats
    {
        /// <summary>
        /// These properties, together with dateTime, period and scopeKey, make up the composite
        /// key; listItemUniqueId sits among them but is not part of that key.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual Guid siteId { get; set; }
        public virtual string webId { get; set; }
        public virtual string listId { get; set; }
        public virtual string listItemUniqueId { get; set; }
        public virtual DateTime dateTime { get; set; }
        public virtual int period { get; set; }
        /// <summary>
        /// Counters from here on start at zero on a new instance, and each one mapped below is
        /// written as a plain column with no column name given in this mapping.
        /// </summary>
        public virtual int filesAccessed { get; set; }
        public virtual int filesCheckedIn { get; set; }
        public virtual int filesVersionAllMinorsRecycled { get; set; }
        public virtual int fileMalwareDetected { get; set; }
        public virtual int filesDeletedSecondRecycleBin { get; set; }
        public virtual int filesDeletedFirstRecycleBin { get; set; }
        public virtual int filesViewed { get; set; }
        public virtual int filesFetched { get; set; }
        public virtual int filesPreviewed { get; set; }
        public virtual int filesUploaded { get; set; }
        public virtual int filesRestored { get; set; }
        public virtual int filesRenamed { get; set; }
        public virtual int filesMoved { get; set; }
        public virtual int filesModified { get; set; }
        public virtual int filesDownloaded { get; set; }
        public virtual int filesDiscardedCheckout { get; set; }
        public virtual int filesDeleted { get; set; }
        public virtual int filesCopied { get; set; }
        public virtual int filesCheckedOut { get; set; }
        public virtual int foldersDeletedSecondRecycleBin { get; set; }
        public virtual int foldersDeletedFirstRecycleBin { get; set; }
        public virtual int foldersCreated { get; set; }
        public virtual int foldersPreviewed { get; set; }
        public virtual int foldersUploaded { get; set; }
        public virtual int foldersRestored { get; set; }
        public virtual int foldersRenamed { get; set; }
        public virtual int foldersMoved { get; set; }
        public virtual int foldersModified { get; set; }
        public virtual int foldersDownloaded { get; set; }
        public virtual int foldersDeleted { get; set; }
        public virtual int foldersCopied { get; set; }
        public virtual int foldersDiscardedCheckout { get; set; }
        public virtual int foldersCheckedOut { get; set; }
        public virtual int foldersCheckedIn { get; set; }
        public virtual int foldersAccessed { get; set; }
        /// <summary>
        /// scopeKey is declared after the counters but is the last part of the composite key, so a
        /// change to it identifies a different row.
        /// </summary>
        public virtual string scopeKey { get; set; }
        public virtual int pageAccessed { get; set; }
        public virtual int pagesViewed { get; set; }
        public virtual int pagesDeleted { get; set; }
        public virtual int pagesDownloaded { get; set; }
        public virtual int pagesModified { get; set; }
        public virtual int pagesUploaded { get; set; }
        public virtual int pagesPreviewed { get; set; }
        public virtual int filesSharedWithOrgLinks { get; set; }
        public virtual int filesSharedAnonymously { get; set; }
        public virtual int filesAccessedWithAnonLinks { get; set; }
        public virtual int filesAccessedWithOrgLinks { get; set; }
        public virtual int filesSharedWithSecureLink { get; set; }
        public virtual int filesAccesesedWithSecureLinks { get; set; }
        /// <summary>
        /// The nested mapping class tells NHibernate which table to use, which properties form the
        /// key and which are plain columns.
        /// </summary>
        public class AggregatedDriveItemStatsMap :
           ClassMapping<AggregatedDriveItemStats>
        {
            /// <summary>
            /// Public and static, so the name is computed once, when the map type is first used,
            /// and shared by every map instance; it is the fixed analytics prefix joined to the
            /// entity type name and passed through the shared case converter.
            /// </summary>
            public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(AggregatedDriveItemStats).Name);

            public AggregatedDriveItemStatsMap()
            {
                Table(tableName);
                // A row is unique only for the whole seven-part combination, so one list can own
                // many rows that differ by time, period or scope key.
                ComposedId(map =>
                            {
                                map.Property(x => x.tenantId);
                                map.Property(x => x.siteId);
                                map.Property(x => x.webId);
                                map.Property(x => x.listId);
                                map.Property(x => x.dateTime);
                                map.Property(x => x.period);
                                map.Property(x => x.scopeKey);
                            });
                // Each counter becomes a non-key column; the order of these calls does not need to
                // follow the order of the property declarations.
                Property(x => x.filesAccessed);
                Property(x => x.filesCheckedIn);
                Property(x => x.filesCheckedOut);
                Property(x => x.filesCopied);
                Property(x => x.filesDeleted);
                Property(x => x.filesDiscardedCheckout);
                Property(x => x.filesDownloaded);
                Property(x => x.filesModified);
                Property(x => x.filesMoved);
                Property(x => x.filesRenamed);
                Property(x => x.filesRestored);
                Property(x => x.filesUploaded);
                Property(x => x.filesPreviewed);
                Property(x => x.filesFetched);
                Property(x => x.filesViewed);
                Property(x => x.filesDeletedFirstRecycleBin);
                Property(x => x.filesDeletedSecondRecycleBin);
                Property(x => x.fileMalwareDetected);
                Property(x => x.filesVersionAllMinorsRecycled);
                Property(x => x.foldersAccessed);
                Property(t => t.foldersCheckedIn);
                Property(t => t.foldersCheckedOut);
                Property(t => t.foldersCopied);
                Property(t => t.foldersDeleted);
                Property(t => t.foldersDiscardedCheckout);
                Property(t => t.foldersDownloaded);
                Property(t => t.foldersModified);
                Property(t => t.foldersMoved);
                Property(t => t.foldersRenamed);
                Property(t => t.foldersRestored);
                Property(t => t.foldersUploaded);
                Property(t => t.foldersPreviewed);
                Property(t => t.foldersCreated);
                Property(t => t.foldersDeletedFirstRecycleBin);
                Property(t => t.foldersDeletedSecondRecycleBin);
                Property(t => t.pageAccessed);
                Property(t => t.pagesViewed);
                Property(t => t.pagesDeleted);
                Property(t => t.pagesDownloaded);
                Property(t => t.pagesModified);
                Property(t => t.pagesUploaded);
                Property(t => t.pagesPreviewed);
                Property(t => t.filesSharedWithOrgLinks);
                Property(t => t.filesSharedAnonymously);
                Property(t => t.filesAccessedWithAnonLinks);
                Property(t => t.filesAccessedWithOrgLinks);
                Property(t => t.filesSharedWithSecureLink);
                Property(t => t.filesAccesesedWithSecureLinks);
            }
        }

        /// <summary>
        /// NHibernate compares composite-keyed entities through Equals and GetHashCode, so both
        /// overrides must agree on the key fields; the counters play no part in equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is AggregatedDriveItemStats driveStat)
            {
                // All seven composite key fields are compared, scopeKey included, so two rows that
                // differ only by scope key are not equal here.
                if (driveStat?.tenantId == tenantId &&
                    driveStat.siteId == siteId &&
                    driveStat.webId == webId &&
                    driveStat.listId == listId &&
                    driveStat.dateTime == dateTime &&
                    driveStat.period == period &&
                    driveStat.scopeKey == scopeKey)
                    return true;
            }
            // Reached for null and for any object that is not an AggregatedDriveItemStats.
            return false;
        }

        /// <summary>
        /// Equal objects always build the same string and so hash alike; for example webId "ab"
        /// with listId "c" and webId "a" with listId "bc" build the same string too, giving a
        /// shared hash that Equals still tells apart.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash uses the same fields that Equals compares. The values are joined without separators, and
            // dateTime is formatted with the current culture.
            return $"{tenantId}{siteId}{webId}{listId}{dateTime}{period}{scopeKey}".GetHashCode();
        }
    }
}
