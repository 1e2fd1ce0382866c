/*
 * Describes a SharePoint or OneDrive site-and-drive record used by sync jobs: integer ids, GUIDs,
 * URL, name, sync counters and flags. Three default-implemented properties derive strings from
 * other members, and their setters discard any value assigned.
 */
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Extensions;
using System;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SyncJob
{
    public interface ISharepointAndOneDriveEntity
    {
        int siteId { get; set; }
        /// <summary>
        /// Computed from siteId through ToSpodHexConversion on each read, so it always follows the
        /// current siteId.
        /// </summary>
        public string siteHexId { get => IntegerExternsion.ToSpodHexConversion(this.siteId); set { } }
        Guid siteGuid { get; set; }
        Guid siteWebGuid { get; set; }

        /// <summary>
        /// Derived from driveId the same way as siteHexId.
        /// </summary>
        public string driveHexId { get => IntegerExternsion.ToSpodHexConversion(this.driveId); set { } }
        /// <summary>
        /// Joins the two GUIDs with a bare comma, with no space after it; the space inside the
        /// braces only affects the source code.
        /// </summary>
        public string siteIdString { get => $"{this.siteGuid},{ this.siteWebGuid}"; set { } }
        string siteUrl { get; set; }
        string siteName { get; set; }
        int driveId { get; set; }
        int syncCount { get; set; }
        int ScopeId { get; set; }
        DateTime LastSyncTime { get; set; }

        public bool GetVersionData { get; set; }
        public bool doFullSync { get; set; }



    }


}
