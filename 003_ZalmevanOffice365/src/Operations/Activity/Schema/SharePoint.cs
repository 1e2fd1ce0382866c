using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
using System;
using System.Collections.Generic;
using System.Linq;



namespace Zalmevan.Office365.Operations.Activity.Schema
{
    /// <summary>
    /// Audit record for document-site and personal-drive activity; Transform fills the derived
    /// fields from the raw event fields.
    /// </summary>
    public class SharePoint: AuditRecord, ISharePointBase
    {
        #region Common Properties

        // Site GUID
        public virtual Guid Site { get; set; }
        // Type of item from which the activity was done
        public virtual string ItemType { get; set; }
        // Code for type of item from which the activity was done
        public virtual int ItemTypeCode { get; set; }
        // Event source
        public virtual string EventSource { get; set; }
        // User source name
        public virtual string SourceName { get; set; }
        // User Agent of Client
        public virtual string UserAgent { get; set; }
        // Machine domain info
        public virtual string MachineDomainInfo { get; set; }
        // MachineId
        public virtual string MachineId { get; set; }
        // Custom event indicator
        public virtual string CustomEvent { get; set; }
        // Custom unique Id
        public virtual bool CustomUniqueId { get; set; }
        // Event data
        public virtual string EventData { get; set; }
        // List of modified properties
        public virtual List<object> ModifiedProperties { get; set; }
        // List of modified properties
        public virtual string T_ModifiedProperties { get; set; }
        // WebGUID of site where activity happened
        public virtual string WebId { get; set; }
        // ListGUID of site where activity happened
        public virtual string ListId { get; set; }
        // Unique Id of the list item
        public virtual string ListItemUniqueId { get; set; }
        // Correlation ID to correlate activities
        public virtual string CorrelationId { get; set; }
        // Application display name
        public virtual string ApplicationDisplayName { get; set; }
        // Application ID of the Updated by
        public virtual Guid? ApplicationId { get; set; }
        // System Event or not
        public virtual bool IsSystemEvents { get; set; }
        // Additional data of event
        public virtual Dictionary<string, object> HtmlData { get; set; }
        // Additional data of event
        public virtual string T_HtmlData { get; set; }
        // Page name
        public virtual string PageName { get; set; }
        // Permission Level
        public virtual string PermissionLevel { get; set; }
        // PermissionLevel Code
        public virtual long BasePermissionsCode { get; set; }
        // Flag to use custom site creation
        public virtual bool TenantSettingsUseCustomSiteCreationForm { get; set; }
        // Client type
        public virtual string ClientType { get; set; }
        // Site creation source
        public virtual string SiteCreationSource { get; set; }
        // Site creation source Code
        public virtual int SiteCreationSourceCode { get; set; }
        // Flag to show create site command from UI
        public virtual bool TenantSettingsShowCreateSiteCommand { get; set; }

        #endregion

        #region Audit record record type 8, Events = 1317, 1318, 1343, 1344, 1351 - 1357, 1359 - 1360

        // Target file URL
        public virtual string TargetFileUrl { get; set; }
        // Data patriation source file geo location
        public virtual string SourceFileGeo { get; set; }
        // Data patriation target file geo location
        public virtual string TargetFileGeo { get; set; }
        // Restore Event - Source file url
        public virtual string SourceFileUrl { get; set; }
        // AppAccessContext object
        public virtual string T_appAccessContext { get; set; }

        #endregion

        #region Audit log record type 8, Event 42150

        // Platform the search request is from, such as SharePointSearchQuerySubmission or SearchUIAndManagementPlatform.
        public virtual string Platform { get; set; }

        #endregion

        #region Audit log record type 8, Event 3

        // The type of sign-in that occurred. Such as Login.
        public virtual string AuthenticationType { get; set; }
        // The name of the browser, such as Firefox or Chrome.
        public virtual string BrowserName { get; set; }
        // The version of the browser.
        public virtual string BrowserVersion { get; set; }
        // Is the device managed?
        public virtual bool? IsManagedDevice { get; set; }
        // The full name of the device, such as 'SPFile,SPFolder,SPFolder,SPFolder,SPList'.
        public virtual string DeviceDisplayName { get; set; }

        #endregion

        #region Audit log record type 8, Event 416

        //Asserted identity that is provided by the issuing application
        public virtual Guid? AssertingApplicationId { get; set; }
        //Search Query Terms
        public virtual string SearchQueryText { get; set; }
        #endregion

        #region Temp Fields
        // Extracted from UserAgent
        public virtual string Device { get; set; }
        public virtual string OS { get; set; }
        public virtual string DevicePlatform { get; set; }
        #endregion

        #region Audit record record type 8, Event From SiteCollectionAdded to NewSiteCollectionCreationFromTemplate and SiteCollectionModified

        // New site url
        public virtual string NewSiteUrl { get; set; }
        // Archive event url
        public virtual string ArchiveUrl { get; set; }
        // Latest Maximum size in bytes
        public virtual long StorageMaximumLevel { get; set; }
        // Latest Warning email size in bytes
        public virtual long StorageWarningLevel { get; set; }
        // Latest Maximum level usage in %
        public virtual double UserCodeMaximumLevel { get; set; }
        // Latest Warning email level usage in %
        public virtual double UserCodeWarningLevel { get; set; }
        // Previous Maximum size in bytes
        public virtual long StoragePreviousMaximumLevel { get; set; }
        // Previous Warning email size in bytes
        public virtual long StoragePreviousWarningLevel { get; set; }
        // Storage used
        public virtual long StorageUsed { get; set; }

        #endregion

        #region Audit record record type 8, Event From SiteDeleted and SiteCollectionRestored

        // Site permissions
        public virtual string SitePermissions { get; set; }

        #endregion

        #region BI custom fields

        // GeoLocation from the user domain
        public virtual string GeoLocation { get; set; }
        // Site Type
        public virtual int SiteType { get; set; }
        // Flag for OneDrive owner usage
        public virtual bool IsActivityByOneDriveOwner { get; set; }
        // User visibility
        public virtual int UserVisibility { get; set; }
        // User domain name
        public virtual string UserDomainName { get; set; }
        // Target user Visibility
        public virtual int TargetUserVisibility { get; set; }
        // Target domain name
        public virtual string TargetUserDomainName { get; set; }

        #endregion

        public override bool Equals(object obj)
        {
            // Only an exact SharePoint type counts as equal, so proxies or subclasses never equal
            // a plain instance.
            if (obj == null || obj.GetType() != typeof(SharePoint))
            {
                return false;
            }

            SharePoint t = (SharePoint)obj;
            // Identity is TenantId plus Id, the same pair the table key uses.
            if (t?.TenantId == TenantId && t?.Id == Id)
            {
                return true;
            }
   
            return false;
        }

        public override int GetHashCode()
        {
            // The hash joins the same two fields used by Equals, e.g. "t1|42", so equal records
            // hash alike.
            return String
                .Join("|", new List<object>() { TenantId, Id })
                .GetHashCode();
        }

        /// <summary>
        /// Any exception stops the remaining steps and is logged together with the raw EventData,
        /// so fields after the failure stay at their defaults.
        /// </summary>
        public override void Transform()
        {
            try
            {
                
                // Base fields must be filled first; later steps read OperationId, ObjectId, UserId
                // and Workload.
                base.Transform();

                T_appAccessContext = AppAccessContext?.ToJsonString();
       
                // A null or unknown ItemType leaves ItemTypeCode at its default.
                if (Enum.TryParse(ItemType, out SharePointItemType parsedItemType))
                {
                    ItemTypeCode = (int)parsedItemType;
                }

                if (ModifiedProperties != null)
                {
                    T_ModifiedProperties = ModifiedProperties?.ToJsonString();
                }

                // Events by this fixed account are flagged as system events.
                if (UserId == "app@sharepoint")
                {
                    IsSystemEvents = true;
                }

                #region Atrributes where event data in html tag

                // EventData is treated as a run of tags such as "<A>1</A><B>2</B>" only when it
                // contains '<'; otherwise HtmlData stays null.
                if (EventData != null && EventData.Contains("<") )
                {
                    HtmlData = new Dictionary<string, object>();
                    // Splitting on "><" gives pieces like "<A>1</A" and "B>2</B>"; the trimming
                    // below recovers key "A" and value "1" from each piece.
                    string[] tagValues = EventData.Split(new[] { "><" }, StringSplitOptions.None);
                    foreach (var tagPair in tagValues)
                    {
                        // Each tag is parsed on its own, so one malformed tag is logged and
                        // skipped without losing the others.
                        try
                        {
                            string tagKey = tagPair.ToString().TrimStartEnd(@"<", @">").Split('>')[0].TrimStart('<');
                            string tagValue = tagPair.ToString().TrimStartEnd(@"<", @">").Split('>')[1].Split('<')[0];

                            if (tagKey == "PermissionLevel")
                            {
                                PermissionLevel = tagValue;
                            }

                            if (tagKey == "BasePermissions")
                            {
                                SitePermissions = tagValue;
                                // Each comma-separated permission is parsed in turn and its bits
                                // are combined into the code.
                                foreach (var per in tagValue.Split(','))
                                    BasePermissionsCode |= EnumUtil.longEnumParser(per, SPBasePermissions.EmptyMask);
                            }

                            if (tagKey == "TenantSettings.UseCustomSiteCreationForm")
                            {
                                // Boolean.Parse throws on anything other than true or false, which
                                // sends this tag to the catch and leaves it out of HtmlData.
                                TenantSettingsUseCustomSiteCreationForm = Boolean.Parse(tagValue);
                            }
                            
                            if (tagKey == "ClientType")
                            {
                                ClientType = tagValue;
                            }

                            if (tagKey == "SiteCreationSource")
                            {
                                SiteCreationSource = tagValue;

                                // Unknown source names fall back to SiteCreationSourceEnum.Unknown
                                // instead of throwing.
                                SiteCreationSourceCode = EnumUtil.intEnumParser<SiteCreationSourceEnum>(SiteCreationSource, SiteCreationSourceEnum.Unknown, true);
                            }

                            if (tagKey == "TenantSettings.ShowCreateSiteCommand")
                            {
                                TenantSettingsShowCreateSiteCommand = Boolean.Parse(tagValue);
                            }

                            if (tagKey == "TargetFileUrl")
                            {
                                TargetFileUrl = tagValue;
                            }
                            if (tagKey == "SourceFileGeo")
                            {
                                SourceFileGeo = tagValue;
                            }
                            if (tagKey == "TargetFileGeo")
                            {
                                TargetFileGeo = tagValue;
                            }
                            if (tagKey == "SourceFileUrl")
                            {
                                SourceFileUrl = tagValue;
                            }
                            
                            // Both NewSiteUrl and SourceSiteUrl tags fill NewSiteUrl; if both
                            // appear, the later tag wins.
                            if(tagKey.EqualsAnyOf("NewSiteUrl","SourceSiteUrl")) NewSiteUrl = tagValue;
                            if (tagKey == "ArchiveUrl")
                            {
                                ArchiveUrl = tagValue;
                            }
                            // The storage values are byte counts; a non-numeric value throws and
                            // the tag is skipped.
                            if (tagKey == "STORAGE_MAXIMUM_LEVEL")
                            {
                                StorageMaximumLevel =Convert.ToInt64(tagValue); 
                            }
                            if (tagKey == "STORAGE_WARNING_LEVEL")
                            {
                                StorageWarningLevel = Convert.ToInt64(tagValue);
                            }
                            if (tagKey == "USERCODE_MAXIMUM_LEVEL")
                            {
                                UserCodeMaximumLevel = Convert.ToDouble(tagValue);
                            }
                            if (tagKey == "USERCODE_WARNING_LEVEL")
                            {
                                UserCodeWarningLevel = Convert.ToDouble(tagValue);
                            }
                            if (tagKey == "STORAGE_PREVIOUS_MAXIMUM_LEVEL")
                            {
                                StoragePreviousMaximumLevel = Convert.ToInt64(tagValue);
                            }
                            if (tagKey == "STORAGE_PREVIOUS_WARNING_LEVEL")
                            {
                                StoragePreviousWarningLevel = Convert.ToInt64(tagValue);
                            }
                            if (tagKey == "STORAGE_USED")
                            {
                                StorageUsed = Convert.ToInt64(tagValue);
                            }

                            // Every tag is stored, recognised or not; Dictionary.Add throws on a
                            // repeated key, so a duplicate tag is logged and dropped after its
                            // typed field has already been set.
                            string[] tagNameValue = tagPair.ToString().TrimStartEnd(@"<", @">").Split('>');
                            HtmlData.Add(tagNameValue[0].TrimStart('<'), tagNameValue[1].Split('<')[0]);
                        }
                        catch (Exception e)
                        {
                            Log.Info("Event Data Format is Incorrect : " + tagPair);
                            Log.Exception(e);
                        }
                    }
                    // The dictionary is stored as JSON so it can be saved in one column.
                    T_HtmlData = HtmlData?.ToJsonString();
                }

                #endregion
                
                // Device, OS and platform are parsed only from browser-style strings that contain
                // "Mozilla".
                if(UserAgent != null && UserAgent.Contains("Mozilla"))
                {
                    Dictionary<string,string> extendedProperties = HandleExtendedPropertiesAndUserAgent(UserAgent);

                    if(extendedProperties != null)
                    {
                        // These indexers throw if a key is absent, which ends Transform through
                        // the outer catch.
                        Device = extendedProperties["Device"];
                        OS = extendedProperties["OS"];
                        DevicePlatform = extendedProperties["Platform"];
                    }

                }


                // For these operations the page name is the last path segment of ObjectId, e.g.
                // "/sites/a/Home.aspx" gives "Home.aspx".
                if (OperationId.EqualsAnyOf(1313,1319,1324,1322))
                {
                    PageName = ObjectId.Substring(ObjectId.LastIndexOf("/") + 1);
                }
                
                // This runs last, so it is skipped whenever an earlier step throws.
                updateStat();
                
            }
            catch (Exception e)
            {
                Log.Info("Overall Event Data : " + EventData);
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Fills the reporting fields: site type, user visibility and domain. Failures are logged
        /// and leave the remaining fields unset.
        /// </summary>
        public virtual void updateStat() 
        {
            try {
                // Any workload other than "OneDrive" is treated as a document site; a null
                // Workload throws here.
                SiteType = this.Workload.Equals("OneDrive") ? (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.OneDriveSite: (int)Zalmevan.Office365.SharePoint.PersistentObjects.spoSiteType.SharepointSite;
                IsActivityByOneDriveOwner = false;
                UserVisibility = SpodUtil.ClassifyUser(TenantId, UserId);
                // The domain is looked up only for identities that contain '@'.
                if (UserId.Contains('@'))
                {
                    UserDomainName = SpodUtil.getDomainName(TenantId, UserId);
                }
                
            }
            catch (Exception e) 
            {
                Log.Exception(e);
            }
        }
    }
}
