/*
 * Defines the per-file-type statistics row for a document library item, plus its NHibernate
 * mapping. A row is seeded from DocumentLibStats and DriveCollection, and the caller then fills in
 * fileTypePk, fileCount and size. The seven key fields define the composite id and drive Equals
 * and GetHashCode. cacheId and GetCacheId join them, without siteType, into a string so that rows
 * can be matched by a single text key.
 */
using Microsoft.Graph;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Management.Automation;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class FileTypeStatsCollection
    {
        /// <summary>
        /// Concatenates the key fields with no separator, e.g. tenant 1, site 23, drive 4, parent
        /// "p", id "x", file type 7 gives "1234px7"; siteType is not part of it. The setter
        /// discards any value, so the key always follows the fields, and the map does not persist
        /// it.
        /// </summary>
        public virtual string cacheId { 
             
            get
            {
                return $"{tenantIdPk}{siteIdPk}{driveIdPk}{parentIdPk}{id}{fileTypePk}";
            }
            set
            {
                    
                } }
        public virtual int tenantIdPk { get; set; }
        public virtual int siteType { get; set; }
        public virtual int siteIdPk { get; set; }
        public virtual int driveIdPk { get; set; }
        public virtual string parentIdPk { get; set; }
        public virtual string id { get; set; }
        public virtual int fileTypePk { get; set; }
        public virtual string siteIdString { get; set; }
        public virtual string driveIdString { get; set; }
        public virtual Guid sharepointIdsSiteId { get; set; }
        public virtual Guid sharepointIdsWebId { get; set; }
        public virtual int fileCount { get; set; }
        public virtual long size { get; set; }

        public FileTypeStatsCollection()
        {

        }

        /// <summary>
        /// Copies tenant, site, drive, parent, item id and SharePoint ids from the library stats,
        /// and the string ids from the drive; fileTypePk, fileCount and size stay 0 until the
        /// caller sets them.
        /// </summary>
        public FileTypeStatsCollection(DocumentLibStats documentLibStats, DriveCollection driveCollection)
        {
            this.tenantIdPk = documentLibStats.tenantIdPk;
            this.siteType = documentLibStats.siteType;
            this.siteIdPk = documentLibStats.siteIdPk;
            this.id = documentLibStats.id;
            this.driveIdPk = documentLibStats.driveIdPk;
            this.parentIdPk = documentLibStats.parentIdPk;
            this.driveIdString = driveCollection.id;
            this.siteIdString = driveCollection.siteIdString;
            this.sharepointIdsSiteId = documentLibStats.siteId;
            this.sharepointIdsWebId = documentLibStats.siteWebId;

        }

        

        /// <summary>
        /// Builds the same string as cacheId without needing an instance, but takes the file type
        /// as text; it equals an instance's cacheId only when fileType is the text form of that
        /// instance's fileTypePk.
        /// </summary>
        public static string GetCacheId(DocumentLibStats documentLibStats, string fileType)
        {
            return $"{documentLibStats.tenantIdPk}{documentLibStats.siteIdPk}{documentLibStats.driveIdPk}{documentLibStats.parentIdPk}{documentLibStats.id}{fileType}";
        }



        /// <summary>
        /// Compares the same seven key fields as GetHashCode and the composite id, which NHibernate
        /// uses to tell composite-key entities apart. A null argument yields false:
        /// that?.tenantIdPk is null, the first comparison fails, and the rest are never evaluated.
        /// </summary>
        public override bool Equals(object obj)
        {
            var that = (FileTypeStatsCollection)obj;
            if (that?.tenantIdPk == tenantIdPk && that.siteIdPk == siteIdPk && that.driveIdPk == driveIdPk && that.parentIdPk == parentIdPk && that.id == id && that.fileTypePk == fileTypePk && that.siteType == siteType)
                return true;
            else
                return false;
        }
        public override int GetHashCode()
        {
            // The "|" separators keep adjacent values apart, so tenant 1, siteType 0, site 23
            // ("1|0|23") and tenant 12, siteType 0, site 3 ("12|0|3") hash different strings.
            return $"{tenantIdPk}|{siteType}|{siteIdPk}|{driveIdPk}|{parentIdPk}|{id}|{fileTypePk}".GetHashCode();
        }

    }
    public class FileTypeStatsCollectionMap : ClassMapping<FileTypeStatsCollection>
    {
        public static string tableName = StringUtil.CamelCaseToUnderscroreCase("spod_analytics" + typeof(FileTypeStatsCollection).Name);

        public FileTypeStatsCollectionMap()
        {
            Table(tableName);

            // Uses the same fields as Equals, so a row is unique per tenant, site type, site,
            // drive, parent, item id and file type.
            ComposedId(map =>
            {
                map.Property(x => x.tenantIdPk);
                map.Property(x => x.siteType);
                map.Property(x => x.siteIdPk);
                map.Property(x => x.driveIdPk);
                map.Property(x => x.parentIdPk);
                map.Property(x => x.id);
                map.Property(x => x.fileTypePk);
            });
            
            Property(x => x.sharepointIdsSiteId);
            Property(x => x.sharepointIdsWebId);
            Property(x => x.fileCount);
            Property(x => x.siteIdString);
            Property(x => x.driveIdString);
            Property(x => x.size);
        }
    }
}
