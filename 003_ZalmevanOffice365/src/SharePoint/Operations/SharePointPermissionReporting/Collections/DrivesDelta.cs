/*
 * Holds one drive's delta-sync record: its keys, Graph delta and next links, status and sync
 * times. It is built from a DriveCollection and persisted with NHibernate under a four-column
 * composite key. Equals compares the same four columns, while for ITableCache the record is keyed
 * by hexPath instead.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Zalmevan.ProductCore.Essentials.Caching;
using NHibernate.Hql.Ast.ANTLR.Tree;
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class DrivesDelta : ITableCache
    {
        public DrivesDelta() { }
        /// <summary>
        /// Names cross over here: siteId takes the drive's siteIdString, siteIdPk takes its siteId,
        /// driveIdPk takes driveId, and driveId takes the drive's id. status starts at 0.
        /// </summary>
        public DrivesDelta(DriveCollection drive)
        {
            tenantId = drive.tenantId;
            siteId = drive.siteIdString;
            siteIdPk = drive.siteId;
            driveIdPk = drive.driveId;
            siteType= drive.siteType;
            driveId = drive.id;
            hexPath = drive.hexPath;
            status = 0;
        }

        /// <summary>
        /// Through ITableCache, id reads hexPath and assignments are dropped; the public id
        /// property below is a separate stored value.
        /// </summary>
        string ITableCache.id { get => hexPath; set { } }

        public virtual string id { get; set; }
        public virtual string hexPath { get; set; }
        /// <summary>
        /// The getter returns the current UTC time on each read and the setter discards values, so
        /// a loaded record never keeps its stored time and each save writes the time of that read.
        /// </summary>
        public virtual DateTime recordDateTime { get { return DateTime.UtcNow; } set { } }
        public virtual int tenantId { get; set; }
        public virtual int siteType { get; set; }
        public virtual int siteIdPk { get; set; }
        public virtual int driveIdPk { get; set; }
        public virtual string siteId { get; set; }
        public virtual string driveId { get; set; }
        public virtual string odataDeltaLink { get; set; }
        public virtual string odataNextLink { get; set; }
        public virtual int status { get; set; }
        /// <summary>
        /// The enum Status is not listed in DrivesDeltaMap, so only the int status is persisted.
        /// </summary>
        public virtual DeltaSyncStatus Status { get; set; }
        public virtual DateTime lastSyncedTime { get; set; }
        public virtual DateTime lastSuccessfulSyncTime { get; set; }
        public virtual string failureReason { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is DrivesDelta otherObject))
                return false;

            if (otherObject.tenantId == tenantId && otherObject.siteType == siteType && otherObject.siteIdPk == siteIdPk && otherObject.driveIdPk == driveIdPk)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // For tenantId 1, siteIdPk 2, siteType 3 and driveIdPk 4 the hashed string is 1234.
            // These are the four fields Equals compares, so equal records hash alike.
            return $"{tenantId}{siteIdPk}{siteType}{driveIdPk}".GetHashCode();
        }
    }

    public class DrivesDeltaMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<DrivesDelta>
    {
        public static string tableName = ("spod_analytics" + nameof(DrivesDelta)).CamelCaseToUnderscroreCase();
        public DrivesDeltaMap() 
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.siteType);
                map.Property(x => x.siteIdPk);
                map.Property(x => x.driveIdPk);
            });
            Property(x => x.hexPath);
            Property(x => x.recordDateTime);
            Property(x => x.id, mapping => 
            {
                mapping.Length(4001);
            });
            Property(x => x.driveId, mapping => 
            {
                mapping.Length(4001);
            });
            Property(x => x.siteId, mapping => 
            {
                mapping.Length(4001);
            });
            Property(x => x.odataDeltaLink, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.odataNextLink, mapping => 
            {
                mapping.Length(4001);
            });
            Property(x => x.status);
            Property(x => x.lastSyncedTime);
            Property(x => x.lastSuccessfulSyncTime);
            Property(x => x.failureReason, mapping => 
            {
                mapping.Length(4001);
            });
        }
    }
}
