/*
 * Holds a SharePoint or OneDrive file audit record, and its Transform derives flattened fields
 * from the raw values: JSON text for nested data, sentinel-coded list types, device details parsed
 * from the user agent, and file-type codes. Transform runs the base conversion first, then these
 * derivations in order, then updateStat, which fills site type and user classification through
 * SpodUtil. Both methods catch and log their own exceptions, so a failure stops the remaining
 * steps of that method without reaching the caller. Equality and hashing use only TenantId and Id.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointFileOperation : AuditRecord, ISharePointBase
    {
        public virtual Guid Site { get; set; }

        public virtual string ItemType { get; set; }

        public virtual string EventSource { get; set; }

        public virtual string SourceName { get; set; }

        public virtual string UserAgent { get; set; }

        public virtual string MachineDomainInfo { get; set; }

        public virtual string MachineId { get; set; }

        public virtual string SiteUrl { get; set; }

        public virtual string SourceRelativeUrl { get; set; }

        public virtual string SourceFileName { get; set; }

        public virtual string SourceFileExtension { get; set; }

        public virtual string DestinationRelativeUrl { get; set; }

        public virtual string DestinationFileName { get; set; }

        public virtual string DestinationFileExtension { get; set; }

        public virtual string UserSharedWith { get; set; }

        public virtual string SharingType { get; set; }

        public virtual string WebId { get; set; }

        public virtual string ListId { get; set; }

        public virtual string ListItemUniqueId { get; set; }

        public virtual bool CustomUniqueId { get; set; }

        public virtual string CorrelationId { get; set; }

        public virtual string ApplicationDisplayName { get; set; }

        public virtual Guid? ApplicationId { get; set; }

        public virtual bool? DoNotDistributeEvent { get; set; }

        public virtual string ImplicitShare { get; set; }

        public virtual string FileSyncBytesCommitted { get; set; }

        public virtual bool IsSystemEvents { get; set; }

        public virtual string VirusInfo { get; set; }

        public virtual string RemoteItemWebUrl { get; set; }

        public virtual Dictionary<string, object> SensitivityLabelEventData { get; set; }

        /// <summary>
        /// JSON text of SensitivityLabelEventData, filled by Transform; the T_-prefixed fields in
        /// general hold flattened forms of the neighbouring raw values.
        /// </summary>
        public virtual string T_SensitivityLabelEventData { get; set; }

        public virtual string Platform { get; set; }

        public virtual long? FileSizeBytes { get; set; }

        public virtual string AuthenticationType { get; set; }

        public virtual string BrowserName { get; set; }

        public virtual string BrowserVersion { get; set; }

        public virtual string T_appAccessContext { get; set; }

        public virtual bool? IsManagedDevice { get; set; }

        public virtual int? ListBaseType { get; set; }

        /// <summary>
        /// Set by Transform to ListBaseType, or to int.MaxValue when that is missing.
        /// </summary>
        public virtual int T_listBaseType { get; set; }

        public virtual int? ListServerTemplate { get; set; }

        public virtual int T_listServerTemplate { get; set; }

        public virtual bool? HighPriorityMediaProcessing { get; set; }

        public virtual Guid? SensitivityLabelId { get; set; }

        public virtual Guid? SiteSensitivityLabelId { get; set; }

        public virtual string SensitivityLabelOwnerEmail { get; set; }

        public virtual string DeviceDisplayName { get; set; }

        public virtual Guid? AssertingApplicationId { get; set; }

        public virtual ArrayList AssociatedAdminUnits { get; set; }

        public virtual string T_associatedAdminUnits { get; set; }

        public virtual string Device { get; set; }

        public virtual string OS { get; set; }

        public virtual string DevicePlatform { get; set; }

        public virtual string EventSignature { get; set; }

        public virtual string GeoLocation { get; set; }

        public virtual int SourceFileType { get; set; }

        public virtual int DestinationFileType { get; set; }

        public virtual int SiteType { get; set; }

        public virtual bool IsActivityByOneDriveOwner { get; set; }

        public virtual int UserVisibility { get; set; }

        public virtual string UserDomainName { get; set; }

        public virtual int TargetUserVisibility { get; set; }

        public virtual string TargetUserDomainName { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is SharePointFileOperation)
            {
                var b = (SharePointFileOperation)obj;
                return (int?)b?.TenantId == TenantId && b.Id == Id;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins TenantId and Id with a bar before hashing, keeping the hash in step with
            // Equals.
            return string.Join("|", new List<object> { TenantId, Id }).GetHashCode();
        }

        public override void Transform()
        {
            try
            {
                base.Transform();

                this.T_SensitivityLabelEventData = SensitivityLabelEventData.ToJsonString();

                // Records by this fixed system account are flagged; the flag is only ever set
                // here, never cleared.
                if (UserId == "app@sharepoint")
                    IsSystemEvents = true;

                this.T_appAccessContext = this.AppAccessContext?.ToJsonString();

                this.T_associatedAdminUnits = this.AssociatedAdminUnits?.ToJsonString();

                // Sentinel rules: with ListBaseType present, a server template that is missing or
                // outside the ListServerTemplates enum becomes int.MaxValue; with ListBaseType
                // missing, the base type becomes int.MaxValue and the template 0. For example
                // ListBaseType 1 with ListServerTemplate null logs the message with an empty value
                // and stores 1 and int.MaxValue.
                if (ListBaseType != null)
                {
                    this.T_listBaseType = ListBaseType.Value;
                    if (ListServerTemplate != null && Enum.IsDefined(typeof(ListServerTemplates), ListServerTemplate.Value))
                        this.T_listServerTemplate = ListServerTemplate.Value;
                    else
                    {
                        Log.Info($"Not defined in ListServerTemplates: {ListServerTemplate}");
                        T_listServerTemplate = int.MaxValue;
                    }
                }
                else
                {
                    this.T_listBaseType = int.MaxValue;
                    this.T_listServerTemplate = 0;
                }

                // Only browser-style agents containing "Mozilla" are parsed; the returned pairs
                // must carry Device, OS and Platform, and Platform lands in DevicePlatform, not in
                // the Platform property.
                if (UserAgent != null && UserAgent.Contains("Mozilla"))
                {
                    var keyValuePairs = HandleExtendedPropertiesAndUserAgent(UserAgent);

                    if (keyValuePairs != null)
                    {
                        this.Device = keyValuePairs["Device"];
                        this.OS = keyValuePairs["OS"];
                        this.DevicePlatform = keyValuePairs["Platform"];
                    }
                }

                // Only a folder with no source extension gets the Folders code, and ItemType is
                // read only when the extension is null. For example ItemType "Folder" with a null
                // extension gives Folders, while "File" with a null extension is still passed to
                // GetFileTypeFromExtension.
                this.SourceFileType = (SourceFileExtension != null || ItemType.ToLower() != "folder")
                    ? (int)SpodUtil.GetFileTypeFromExtension(SourceFileExtension)
                    : (int)SPFileTypes.Folders;

                // -1 marks a record without a destination extension.
                this.DestinationFileType = (DestinationFileExtension != null) ?
                    (int)SpodUtil.GetFileTypeFromExtension(DestinationFileExtension) :
                    -1;

                // Runs last so its statistics see the fields the base conversion has set; an
                // exception in any earlier step skips it.
                updateStat();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        public virtual void updateStat()
        {
            try
            {
                // Workload must be exactly "OneDrive" (case-sensitive) for code 1, and every other
                // workload gives 2; a null Workload throws here, so the catch below logs it and
                // leaves all four statistics unset.
                this.SiteType = Workload.Equals("OneDrive")
                    ? 1
                    : 2;

                this.IsActivityByOneDriveOwner = SpodUtil.isActivityByOneDriveOwner(UserId, SiteUrl, Workload);

                this.UserVisibility = SpodUtil.ClassifyUser(TenantId, UserId);
                this.UserDomainName = SpodUtil.getDomainName(TenantId, UserId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
