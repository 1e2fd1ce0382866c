/*
 * Models a directory device and derives its stored codes and flags during sync. Transform turns
 * text fields into enum codes, inactivity figures, an OS code and version number, an autopilot
 * flag and a regrouped physicalIds JSON, and stops at the first exception, which it logs.
 * HandleDirObjProperties first runs the base handling. It then turns the registeredUsers and
 * registeredOwners delta lists into DirectoryLink records through HandleDeviceUser and
 * AzureSync.HandleDirectoryLink, marks the links of a newly deleted device as deleted, and finally
 * triggers change tracking. countOwner and countUser each open their own session to count link
 * rows that have no reason.
 */
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Constants;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using static Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject;
using StringExtensions = Zalmevan.Common.Extensions.StringExtensions;
using Zalmevan.Office365.Operations.Statistics;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AADDevices: DirectoryObject
    {
        public virtual DateTime deletedDateTime { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual DateTime approximateLastSignInDateTime { get; set; }
        public virtual DateTime complianceExpirationDateTime { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string deviceCategory { get; set; }
        public virtual Guid deviceId { get; set; }
        public virtual string deviceMetadata { get; set; }
        public virtual string deviceOwnership { get; set; }
        /// <summary>
        /// Transform derives each *Code property from the text property just before it.
        /// </summary>
        public virtual int? deviceOwnershipTypeCode { get; set; }
        public virtual long? deviceVersion { get; set; }
        public virtual string displayName { get; set; }
        public virtual string domainName { get; set; }
        public virtual string enrollmentProfileName { get; set; }
        public virtual string enrollmentType { get; set; }
        public virtual int enrollmentTypeCode { get; set; }
        public virtual string externalSourceName { get; set; }
        public virtual bool? isCompliant { get; set; }
        public virtual bool? isManaged { get; set; }
        public virtual bool? isRooted { get; set; }
        public virtual string managementType { get; set; }
        public virtual int? managementTypeCode { get; set; }
        public virtual string manufacturer { get; set; }
        public virtual Guid? mdmAppId { get; set; }
        public virtual string mdmAppName { get; set; }
        public virtual string model { get; set; }
        public virtual DateTime onPremisesLastSyncDateTime { get; set; }
        public virtual bool onPremisesSyncEnabled { get; set; }
        public virtual string operatingSystem { get; set; }
        public virtual int? osCode { get; set; }
        public virtual string operatingSystemVersion { get; set; }
        /// <summary>
        /// A double, so that Windows 10 versions keep their minor part, such as 10.0. Android
        /// versions and other Windows versions hold whole numbers.
        /// </summary>
        public virtual double? osVersionCode { get; set; }
        public virtual string physicalIds { get; set; }
        public virtual string profileType { get; set; }
        public virtual int profileTypeCode { get; set; }
        public virtual DateTime? registrationDateTime { get; set; }
        public virtual string sourceType { get; set; }
        public virtual string systemLabels { get; set; }
        public virtual string trustType { get; set; }
        public virtual int? trustTypeCode { get; set; }
        public virtual string extensionAttributes { get; set; }
        public virtual string alternativeSecurityIds { get; set; }
        /// <summary>
        /// Transform sets this only for non-deleted devices: whole local calendar days since the
        /// last sign-in, or Int32.MaxValue when none is recorded.
        /// </summary>
        public virtual int inactiveDays { get; set; }
        public virtual bool neverLoggedIn { get; set; }
        public virtual bool autopilotDevice { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual int memberOf { get; set; }
        public virtual int registeredUsers { get; set; }
        public virtual int ownersCount { get; set; }
        public override void Transform() {
            //to avoid default value for the given enum type
            try {
                // Each parse stores the integer of the parsed member. The explicit fallbacks are
                // NotAvailable, Unknown, unknown, None and unknown, in that order, for the five
                // fields.
                trustTypeCode = EnumUtil.intEnumParser<DeviceJoinType>(trustType, DeviceJoinType.NotAvailable);
                deviceOwnershipTypeCode =
                    EnumUtil.intEnumParser<DeviceOwnershipType>(deviceOwnership, DeviceOwnershipType.Unknown);
                managementTypeCode = EnumUtil.intEnumParser<DeviceManagementChannel>(managementType,
                    DeviceManagementChannel.unknown);
                profileTypeCode = EnumUtil.intEnumParser<DeviceProfileType>(profileType, DeviceProfileType.None);
                enrollmentTypeCode =
                    EnumUtil.intEnumParser<AADDeviceEnrollmentType>(enrollmentType,
                        AADDeviceEnrollmentType.unknown);
                // Deleted devices skip this block, so inactiveDays and neverLoggedIn keep whatever
                // values they already had.
                if (!aad_isDeleted) {
                    // ValueTransformer.DefaultDate marks a device with no recorded sign-in. Both
                    // dates are cut to calendar days first, so a sign-in at any hour three local
                    // days before today gives 3.
                    if (approximateLastSignInDateTime != ValueTransformer.DefaultDate) {
                        //convert server time to local (db) time
                        inactiveDays = (DateTime.Now.Date - approximateLastSignInDateTime.ToLocalTime().Date).Days;
                    } else {
                        // Int32.MaxValue places a device that never signed in above any day-based
                        // inactivity threshold.
                        inactiveDays = Int32.MaxValue;
                        neverLoggedIn = true;
                    }
                }
                if (operatingSystem != null) {
                    // The StartsWith test is case-sensitive and also catches names that add text
                    // after "Windows Server". Those names get the WindowsServer code through a
                    // case-insensitive Enum.Parse; every other name goes through intEnumParser
                    // with unknown as the fallback.
                    if (operatingSystem.StartsWith("Windows Server")) //both "windowsserver" and "Windows Server" should be treated as "windows server"
                        osCode = (int)Enum.Parse(typeof(OperatingSystemType), "WindowsServer",true);
                    else
                        osCode = EnumUtil.intEnumParser<OperatingSystemType>(operatingSystem,
                            OperatingSystemType.unknown);
                    // A version code is attempted only for the Android and windows codes and only
                    // when version text exists. A failed parse leaves osVersionCode unchanged.
                    if (!operatingSystemVersion.IsNullOrEmpty()){
                        if (osCode == (int)OperatingSystemType.Android) {
                            // Android keeps only the major version from the first two characters.
                            // For example, "12.1" gives "12" and then 12.
                            if (double.TryParse(operatingSystemVersion.Substring(0, Math.Min(2, operatingSystemVersion.Length)),
                                        out double version)) {
                                osVersionCode = Convert.ToInt32(version);
                            }
                        } else if (osCode == (int)OperatingSystemType.windows) {
                            // Windows versions that do not start with "10" also parse their first
                            // two characters as a whole number.
                            var versionStr = operatingSystemVersion.Substring(0, Math.Min(2, operatingSystemVersion.Length));
                            if (versionStr != "10") {
                                if (double.TryParse(versionStr, out double version)) {
                                    osVersionCode = Convert.ToInt32(version);
                                }
                            } else {
                                // Windows 10 text keeps up to five characters so that the minor
                                // part is included; "10.0.19045" gives "10.0." with two dots.
                                var versionStrNew = operatingSystemVersion.Substring(0, Math.Min(5, operatingSystemVersion.Length));
                                int versions = versionStrNew.Count(f => f == '.');

                                // Two dots and at least four characters means the text runs past
                                // the minor part, so only the first four characters are parsed.
                                // "10.0." becomes 10.0 under a culture that uses '.' as the
                                // decimal separator.
                                if ((versions == 2) && (!(versionStrNew.Length < 4))) {
                                    if (double.TryParse(versionStrNew.Substring(0, Math.Min(4, versionStrNew.Length)), out double version)) {
                                        osVersionCode = Convert.ToDouble(version);
                                    }
                                } else if(double.TryParse(versionStrNew,out double version)) {
                                    // Text with fewer dots, such as "10" or "10.0", is parsed
                                    // whole.
                                    osVersionCode = Convert.ToDouble(version);
                                }
                            }
                            //for windows 10, version code = major_version_code.minor_version_code(BUILD VERSION), for other windows os, it is os_version_code(BUILD VERSION)
                        }
                    }
                }
                if (physicalIds != null) {
                    // The autopilot flag is set from the raw text before the entries are
                    // regrouped.
                    if (physicalIds.Contains("[ZTDID]:")) {
                        autopilotDevice = true;
                    }
                    Dictionary<string, string> filteredPhysicalIds = new Dictionary<string, string>();
                    // physicalIds must arrive as a JSON array of strings. Any other text throws
                    // here and ends Transform through the catch.
                    var phyIdPairs= JsonConvert.DeserializeObject<List<string>>(physicalIds);
                    // Key is the text before the first colon with brackets trimmed; the value
                    // rejoins the remaining parts so colons inside it survive, and an entry with
                    // no colon gets "-". Values sharing a repeated key are joined with commas.
                    filteredPhysicalIds = phyIdPairs
                        .GroupBy(
                            item => item.Split(':')[0].Trim(new char[] { '[', ']' }),
                            item => { var keyValue = item.Split(':');
                                return keyValue.Length > 1 ? String.Join(":",keyValue.Skip(1)) : "-"; }
                        )
                        .ToDictionary(g => g.Key, g => String.Join(",", g));
                    
                    // For example, ["[A]:1","[A]:2","[B]"] becomes {"A":"1,2","B":"-"} written
                    // indented. physicalIds thus changes from an array to an object, and Transform
                    // expects the array form on entry.
                    physicalIds = JsonConvert.SerializeObject(filteredPhysicalIds,Formatting.Indented);
                }
                // mdmAppName is looked up only when an MDM application id is present.
                if(mdmAppId!=null)
                mdmAppName = ApplicationNameCollection.Get((Guid)mdmAppId);

            } catch (Exception e) {
                // Any failure is logged and the remaining steps are skipped, but fields assigned
                // before the failure keep their new values.
                Log.Exception(e);
            }
        }
        //Count related to Obj operators
        public virtual int countOwner(Guid Id)
        {
            // Counts AADDeviceOwner rows in this instance's tenant whose deviceObjectId equals Id
            // and whose reason is null. The count uses a single-column projection in a session
            // opened and disposed here.
            try {
                using (var session = DBService.GetSession(false))  {
                    ICriteria ownerCriteria = session.CreateCriteria<AADDeviceOwner>();
                    ownerCriteria.Add(Restrictions.Eq("TenantId", tenantId));
                    ownerCriteria.Add(Restrictions.IsNull("reason"));
                    ownerCriteria.Add(Restrictions.Eq("deviceObjectId", Id));
                    var members = Projections.ProjectionList();
                    members.Add(Projections.Count(nameof(id)));
                    ownerCriteria.SetProjection(members);
                    // A count projection returns one row, so element 0 is the whole result. Any
                    // query error is logged and the method then returns 0.
                    int ownersCount = (int)ownerCriteria.List<object>()[0];
                    return ownersCount;
                } 
            } catch (Exception e) {
                Log.Exception(e);
            }
            return 0;
        }
        public virtual int countUser(Guid Id)
        {
            // Runs the same query as countOwner over AADDeviceUser rows. It also returns 0 on
            // error, so a failure looks the same as a device with no users.
            try {
                using (var session = DBService.GetSession(false)) {
                    ICriteria userCriteria = session.CreateCriteria<AADDeviceUser>();
                    userCriteria.Add(Restrictions.Eq("TenantId", tenantId));
                    userCriteria.Add(Restrictions.IsNull("reason"));
                    userCriteria.Add(Restrictions.Eq("deviceObjectId", Id));
                    var members = Projections.ProjectionList();
                    members.Add(Projections.Count(nameof(id)));
                    userCriteria.SetProjection(members);
                    int usersCount = (int)userCriteria.List<object>()[0];
                    return usersCount;
                }
            } catch (Exception e) {
                Log.Exception(e);
            }
            return 0;
        }
        public override void HandleDirObjProperties(Dictionary<string, object> changes, DirectoryObject oldDirectoryObject, 
            DirectoryObject newDirectoryObject, DirectoryObjectType objectType, bool isInitialSync, params object[] extraProps)
        {
            // The base handling runs first and outside this try, so its exceptions reach the
            // caller, while those raised below are only logged.
            base.HandleDirObjProperties(changes, oldDirectoryObject, newDirectoryObject, objectType, isInitialSync, extraProps);
            try {
                
                //handling device user, users device.
                if (changes.ContainsKey("registeredUsers@delta")) {
                    // The delta value is re-serialized to JSON and read back as one dictionary per
                    // linked object. This device's id becomes the link source. HandleDeviceUser
                    // catches its own errors, so one bad entry does not stop the others.
                    var reguUsers = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                        changes["registeredUsers@delta"].ToJsonString());
                    foreach (var userInfo in reguUsers) {
                        HandleDeviceUser(userInfo, id, tenantId, isInitialSync, (int)DirectoryLinkType.AssociationType.registeredUsers);
                    }

                }

                //handling device owner, owned devices.
                if (changes.ContainsKey("registeredOwners@delta")) {
                    // Owner entries take the same path and differ only in the owner association
                    // type stored on each link.
                    var regOwners = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                        changes["registeredOwners@delta"].ToJsonString());
                    foreach (var userInfo in regOwners) {
                        HandleDeviceUser(userInfo, id, tenantId, isInitialSync, (int)DirectoryLinkType.AssociationType.owner);
                    }
                }
                
                //handling devices that has been hard deleted
                if (oldDirectoryObject != null) {
                    // Only an update of an existing record whose new copy has aad_isDeleted set
                    // reaches this step.
                    if (newDirectoryObject.aad_isDeleted) {
                        // Matches links in this tenant where the device is either source or
                        // target, so links in both directions are marked.
                        var criteriaForLinks = NHibernate.Criterion.Restrictions.And(Restrictions.Eq("tenantId", tenantId),
                            Restrictions.Or(Restrictions.Eq("targetObjectId", newDirectoryObject.objectId),
                                Restrictions.Eq("sourceObjectId", newDirectoryObject.objectId)));
                        foreach (var link in DBService.FetchDatabaseItems<DirectoryLink>(criteriaForLinks)) {
                            link.aad_isDeleted = newDirectoryObject.aad_isDeleted;
                            // Each link is handled again as a non-initial sync, with the device's
                            // deleted flag copied onto it.
                            AzureSync.HandleDirectoryLink(link, false);
                        }
                        // Administrative unit memberships of the device are handled after its
                        // links.
                        AdministrativeUnitMember.HandleMemberDeletion(tenantId, newDirectoryObject.objectId);
                    }
                }

                // Change tracking runs last and inside the same try, so an exception in the link
                // or deletion handling above skips it.
                ChangeTrackPuRule.TriggerChangeTrackForDeltaPersistent(changes, oldDirectoryObject, newDirectoryObject,
                    typeof(AADDevices), AuditDataModule.AADDevice);
                
                
            } catch (Exception e) {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Builds one DirectoryLink from the device to the object named by the entry's id, carrying
        /// the entry's object type and removal state, and hands it to
        /// AzureSync.HandleDirectoryLink.
        /// </summary>
        private void HandleDeviceUser(Dictionary<string, object> userInfo, Guid deviceId, int tenantId, bool isInitialSync, int associationType)
        {
            try {
                // An entry without "id" or "@odata.type", or whose id is not a GUID, throws and is
                // only logged, so no link is written for it.
                var objId = new Guid(userInfo["id"].ToString());
                var type = userInfo["@odata.type"].ToString();
                //check and update the associated device for a user
                var trimmedType = type.TrimStart("#microsoft.graph.");
                var isDeleted = false;
                // The presence of a "@removed" key, whatever its value, marks the link as deleted.
                if (userInfo.ContainsKey("@removed"))
                    isDeleted = true;

                // targetObjectType comes from a case-sensitive Enum.Parse of the trimmed type
                // name. A name that matches no TargetObjectType member throws before the link is
                // handed on.
                DirectoryLink link = new DirectoryLink()
                {
                    tenantId = tenantId,
                    associationType = associationType,
                    sourceObjectId = deviceId,
                    targetObjectId = objId,
                    sourceObjectType = DirectoryObjectType.AADDevices.id,
                    targetObjectType =
                        (int)Enum.Parse(typeof(TargetObjectType), trimmedType),
                    aad_isDeleted = isDeleted
                };
                AzureSync.HandleDirectoryLink(link, isInitialSync);
            } catch (Exception e) {
                Log.Exception(e);
            }
            
        }
        #region handlers
        [directoryObjectAttribute("AADDevices")]
        public static void  HandleObjectBasedMethods(int tenantId,
            InitialSyncStatCalculator objectSyncInfo,bool isInitialSync, HashSet<Guid> groupId,int changeCount)
        {
            if (changeCount > 0) {}
        }

        #endregion
        public override bool Equals(object obj)
        {
            // Only an object whose runtime type is exactly AADDevices can compare equal; a derived
            // type returns false even when its ids match.
            if (obj == null || obj.GetType() != typeof(AADDevices)) {
                return false;
            }
            AADDevices aadUserObj = (AADDevices)obj;
            // A match depends on tenantId and objectId alone; every other property is ignored.
            if (tenantId == aadUserObj.tenantId && objectId == aadUserObj.objectId) {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // The two values are concatenated with no separator and hashed as one string, for
            // example tenant 12 gives "12" followed by the GUID text. Equal objects therefore get
            // equal hashes.
            return (tenantId.ToString() + objectId.ToString()).GetHashCode();
        }

        public virtual string GetTableName()
        {
            // Returns the table name held by AADDeviceDetailMap.
            return AADDeviceDetailMap.tableName;
        }
    }
}
