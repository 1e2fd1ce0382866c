/*
 * Represents one SharePoint sharing audit event, which Transform enriches after the base
 * AuditRecord transform has run. Nested objects are serialized into the T_ string fields, and an
 * item type code and a folder name are derived. An angle-bracket EventData string is split into
 * HtmlData and specific sharing fields, device details come from a browser user agent, and the
 * file type is classified before updateStat assigns site and user classifications. Most failures
 * are logged and swallowed rather than rethrown, so a record can be left partly transformed.
 * Equality uses only TenantId and Id.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SharePointSharingOperation : AuditRecord, ISharePointBase
    {
        public virtual Guid Site { get; set; }
        public virtual string ItemType { get; set; }
        public virtual int ItemTypeCode { get; set; }
        public virtual string EventSource { get; set; }
        public virtual string SourceName { get; set; }
        public virtual string UserAgent { get; set; }
        public virtual string MachineDomainInfo { get; set; }
        public virtual string MachineId { get; set; }
        public virtual string TargetUserOrGroupName { get; set; }
        public virtual string TargetUserOrGroupType { get; set; }
        public virtual string EventData { get; set; }
        public virtual string WebId { get; set; }
        public virtual string ListId { get; set; }
        public virtual string ListItemUniqueId { get; set; }
        /// <summary>
        /// Transform copies this list into T_ModifiedProperties as a JSON string.
        /// HtmlData/T_HtmlData and AssociatedAdminUnits/T_associatedAdminUnits are paired the same
        /// way.
        /// </summary>
        public virtual List<Dictionary<string, object>> ModifiedProperties { get; set; }
        public virtual string T_ModifiedProperties { get; set; }
        public virtual string SourceRelativeUrl { get; set; }
        public virtual string SourceFileName { get; set; }
        public virtual string SourceFileExtension { get; set; }
        public virtual string SiteUrl { get; set; }

        public virtual string UniqueSharingId { get; set; }
        public virtual string CorrelationId { get; set; }
        public virtual string ApplicationDisplayName { get; set; }
        public virtual Guid ApplicationId { get; set; }
        public virtual bool IsSystemEvents { get; set; }
        public virtual string T_appAccessContext { get; set; }

        public virtual Dictionary<string, string> HtmlData { get; set; }

        public virtual string T_HtmlData { get; set; }

        /// <summary>
        /// Set only by Transform. sharingMode and sharingModeData both come from the
        /// PermissionsGranted entry of EventData: sharingMode holds the parsed SharingPermission
        /// (Unknown on failure) and sharingModeData holds the raw text.
        /// </summary>
        public virtual int sharingMode { get; set; }
        public virtual string sharingModeData { get; set; }
        public virtual int sharingType { get; set; }

        //Group Details
        public virtual string AddedToGroup { get; set; }
        public virtual bool MembersCanShareApplied { get; set; }
        public virtual string EventDataGroup { get; set; }

        //Additional Details
        public virtual bool copyRoleAssignments { get; set; }
        public virtual bool clearSubScopes { get; set; }
        public virtual DateTime ExpirationDate { get; set; }
        public virtual string SharingLevel { get; set; }
        public virtual string SharedBy { get; set; }
        public virtual string InvitedAccount { get; set; }

        public virtual string Platform { get; set; }
        public virtual string AuthenticationType { get; set; }
        public virtual string BrowserName { get; set; }
        public virtual string BrowserVersion { get; set; }
        public virtual bool? IsManagedDevice { get; set; }
        public virtual string DeviceDisplayName { get; set; }
        public virtual ArrayList AssociatedAdminUnits { get; set; }
        public virtual string T_associatedAdminUnits { get; set; }
        public virtual string Device { get; set; }
        public virtual string OS { get; set; }
        public virtual string DevicePlatform { get; set; }
        public virtual string EventSignature { get; set; }
        public virtual string GeoLocation { get; set; }
        public virtual int SiteType { get; set; }
        public virtual bool IsActivityByOneDriveOwner { get; set; }
        public virtual int UserVisibility { get; set; }
        public virtual string UserDomainName { get; set; }
        public virtual int TargetUserVisibility { get; set; }
        public virtual string TargetUserDomainName { get; set; }
        public virtual int SourceFileType { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is SharePointSharingOperation)
            {
                SharePointSharingOperation t = (SharePointSharingOperation)obj;

                if (t?.TenantId == TenantId &&
                t.Id == Id)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            return String.Join<Object>("|", new List<Object> { TenantId, Id }).GetHashCode();
        }
        public override void Transform()
        {
            try
            {
                base.Transform();
                T_appAccessContext = AppAccessContext.ToJsonString();
                T_associatedAdminUnits = AssociatedAdminUnits?.ToJsonString();
                // A null or unknown ItemType leaves ItemTypeCode at its default.
                if (Enum.TryParse(ItemType, out SharePointItemType parsedItemType))
                {
                    ItemTypeCode = (int)parsedItemType;
                }
                // For folders, the file name is the last '/'-separated segment of ObjectId, so
                // "sites/a/Docs/Reports" gives "Reports"; a trailing '/' gives an empty name.
                if (ItemTypeCode == (int)SharePointItemType.Folder)
                {
                    var t = ObjectId.Split('/');
                    SourceFileName = t[t.Length - 1];
                }
                if (ModifiedProperties != null)
                {
                    T_ModifiedProperties = ModifiedProperties?.ToJsonString();
                }

                // The match on this fixed account id is exact and case-sensitive.
                if (UserId == "app@sharepoint")
                    IsSystemEvents = true;

                // Keeps the text after the last '/'. For "a/b/c", LastIndexOf is 3, so
                // Substring(4, 5 - 3 - 1) gives "c"; with no '/', LastIndexOf is -1 and the whole
                // ObjectId is kept. A "group" entry parsed from EventData below overwrites this
                // value.
                if (string.Equals(Operation, "AddedToSecureLink", StringComparison.OrdinalIgnoreCase))
                    EventDataGroup = ObjectId.Substring(ObjectId.LastIndexOf("/") + 1, ObjectId.Length - ObjectId.LastIndexOf("/") - 1);

                // EventData is read as a run of <Key>Value</Key> elements. Splitting on "><"
                // leaves pieces such as PermissionsGranted>Contribute</PermissionsGranted; the key
                // is the text before the first '>' and the value is the text up to the next '<'.
                if (EventData != null && EventData.ToString().Contains("<"))
                {
                    HtmlData = new Dictionary<string, string>();
                    var array = EventData.Split(new string[] { "><" }, StringSplitOptions.None);

                    foreach (var item in array)
                    {
                        // A piece with no '>' makes Split('>')[1] throw. That failure, or a
                        // failing Boolean.Parse or DateTime.Parse below, is logged and the piece
                        // is left out of HtmlData, while the remaining pieces are still processed.
                        try
                        {
                            string key = item.ToString().TrimStartEnd("<", ">").Split('>')[0].TrimStart("<");
                            String value = item.ToString().TrimStartEnd("<", ">").Split('>')[1].Split('<')[0];
                            // Whitespace is removed and the key lowercased only for matching, so
                            // "Permissions Granted" hits the same branch as "PermissionsGranted";
                            // HtmlData keeps the key as written.
                            String key1 = Regex.Replace(key, @"\s+", "").ToLower();
                            try
                            {
                                if (key1 == "permissionsgranted")
                                    sharingMode = EnumUtil.intEnumParser(value, SharingPermission.Unknown, false);
                            }
                            catch (Exception e)
                            {
                                Log.Info($"Missing Sharing Permission in SharePoint Sharing Operation :  {value} ");
                                sharingMode = (int)SharingPermission.Unknown;
                            }
                            try
                            {
                                // Characters other than ASCII letters and digits are stripped
                                // before Enum.Parse, which here is case-sensitive and also accepts
                                // numeric text. A value matching no SharingType member throws, and
                                // the catch stores 0.
                                if (key1 == "type")
                                    sharingType = (int)Enum.Parse(typeof(SharingType), Regex.Replace(value.ToString(), "[^0-9a-zA-Z]+", ""));
                            }
                            catch (Exception e)
                            {
                                Log.Info($"Missing Sharing Type in SharePoint Sharing Operation :  {value} ");
                                sharingType = 0;
                            }
                            if (key1 == "permissionsgranted")
                                sharingModeData = value;

                            if (key1 == "addedtogroup")
                                AddedToGroup = value;

                            if (key1 == "memberscanshareapplied")
                                MembersCanShareApplied = Boolean.Parse(value);

                            if (key1 == "group")
                                EventDataGroup = value;

                            if (key1 == "copyroleassignments")
                                copyRoleAssignments = Boolean.Parse(value);

                            if (key1 == "clearsubscopes")
                                clearSubScopes = Boolean.Parse(value);

                            // Parsed with the "en" culture, so the date order does not depend on
                            // the machine's culture.
                            if (key1 == "expirationdate")
                                ExpirationDate = DateTime.Parse(value, new CultureInfo("en"));

                            if (key1 == "sharinglevel")
                                SharingLevel = value;

                            if (key1 == "sharedby")
                                SharedBy = value;

                            if (key1 == "invitedaccount")
                                InvitedAccount = value;

                            // Add throws on a key already seen, so a repeated element is logged as
                            // a format error and HtmlData keeps its first value, although the
                            // branches above have already applied the later value.
                            HtmlData.Add(key, value);
                        }
                        catch (Exception e)
                        {
                            Log.Info("Event Data Format is Incorrect : " + item);
                            Log.Exception(e);
                        }
                        // Re-serialized after every piece, so once the loop ends T_HtmlData holds
                        // the whole dictionary, even when the last piece failed.
                        T_HtmlData = HtmlData?.ToJsonString();
                    }
                }
                // If the returned dictionary lacked Device, OS or Platform, the indexer would
                // throw into the outer catch, and the file type and updateStat steps would be
                // skipped.
                if (UserAgent != null && UserAgent.Contains("Mozilla"))
                {
                    Dictionary<string, string> deviceDetails = HandleExtendedPropertiesAndUserAgent(UserAgent);
                    if (deviceDetails != null)
                    {
                        Device = deviceDetails["Device"];
                        OS = deviceDetails["OS"];
                        DevicePlatform = deviceDetails["Platform"];
                    }
                }

                // Only an item whose ItemType is "folder" in any case and which has no
                // SourceFileExtension maps to SPFileTypes.Folders. Every other combination,
                // including a file with a null extension, goes through GetFileTypeFromExtension.
                SourceFileType = (int)((SourceFileExtension != null || !"folder".Equals(ItemType?.ToLower())) ? SpodUtil.GetFileTypeFromExtension(SourceFileExtension) : SPFileTypes.Folders);

                updateStat();
            }
            catch (Exception e)
            {
                Log.Info("Overall Event Data : " + EventData);
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Fields are set in order, and a throw stops the rest with the exception only logged; a
        /// null Workload, for example, fails before anything is set. SiteType needs an exact,
        /// case-sensitive "OneDrive". The actor (UserId) and the target (TargetUserOrGroupName) are
        /// classified and their domain names looked up the same way through SpodUtil.
        /// </summary>
        public virtual void updateStat()
        {
            try
            {
                SiteType = Workload.Equals("OneDrive") ? (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.OneDriveSite : (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.SharepointSite;
                IsActivityByOneDriveOwner = SpodUtil.isActivityByOneDriveOwner(UserId, SiteUrl, Workload);
                UserVisibility = (int)SpodUtil.ClassifyUser(TenantId, UserId);
                UserDomainName = SpodUtil.getDomainName(TenantId, UserId);
                TargetUserVisibility = (int)SpodUtil.ClassifyUser(TenantId, TargetUserOrGroupName);
                TargetUserDomainName = SpodUtil.getDomainName(TenantId, TargetUserOrGroupName);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
    }
}
