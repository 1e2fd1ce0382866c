/*
 * Holds one combined row pairing a device with a directory object: device columns sit beside the
 * object's own user-style columns such as names, mail, licences and role flags. Identity rests on
 * exactly three values, tenantId, deviceObjectId and objectId. Equals and GetHashCode use only
 * these, so two rows with the same tenant, device and object count as one entity whatever their
 * other columns hold. GetTableName returns the view name that AADDeviceOwnerViewMap computes from
 * this type.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Configurations;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using NHibernate;
using NHibernate.SqlCommand;
using static Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.DirectoryObject;
using static Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.AADDevices;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// Every property is virtual so that NHibernate can build runtime proxies of the class.
    /// </summary>
    public class AADDeviceOwnerView

    {
        /// <summary>
        /// Device columns take a device prefix where the name would clash with a column of the
        /// paired object, for example deviceEnabled beside accountEnabled and deviceObjectId beside
        /// objectId.
        /// </summary>
        public virtual bool? deviceEnabled { get; set; }
        public virtual DateTime approximateLastSignInDateTime { get; set; }
        public virtual DateTime complianceExpirationDateTime { get; set; }
        public virtual DateTime deviceCreatedDateTime { get; set; }
        public virtual Guid deviceObjectId { get; set; }
        public virtual string deviceCategory { get; set; }
        public virtual Guid deviceId { get; set; }
        /// <summary>
        /// Nullable codes keep a missing value apart from 0. AADDevices has properties with the
        /// same names, which its Transform derives from the matching text fields.
        /// </summary>
        public virtual int? deviceOwnershipTypeCode { get; set; }
        public virtual string deviceName { get; set; }
        public virtual string domainName { get; set; }
        public virtual string enrollmentProfileName { get; set; }
        public virtual string enrollmentType { get; set; }
        public virtual string externalSourceName { get; set; }
        public virtual bool? isCompliant { get; set; }
        public virtual bool? isManaged { get; set; }
        public virtual bool? isRooted { get; set; }
        public virtual int? managementTypeCode { get; set; }
        public virtual string manufacturer { get; set; }
        public virtual Guid mdmAppId { get; set; }
        public virtual string model { get; set; }
        public virtual DateTime onPremisesLastSyncDateTime { get; set; }
        public virtual bool? onPremisesSyncEnabled { get; set; }
        public virtual string operatingSystem { get; set; }
        public virtual string operatingSystemVersion { get; set; }
        public virtual string physicalIds { get; set; }
        public virtual string profileTypeCode { get; set; }
        public virtual DateTime? registrationDateTime { get; set; }
        public virtual string sourceType { get; set; }
        public virtual string systemLabels { get; set; }
        public virtual int? trustTypeCode { get; set; }
        public virtual string extensionAttributes { get; set; }
        /// <summary>
        /// In AADDevices.Transform, the properties with these names hold whole local days since the
        /// last sign-in, or Int32.MaxValue with neverLoggedIn set when no sign-in was recorded.
        /// </summary>
        public virtual int inactiveDays { get; set; }
        public virtual bool neverLoggedIn { get; set; }
        public virtual int registeredUsers { get; set; }
        public virtual int registeredOwners { get; set; }
        public virtual bool isDeletedDevice { get; set; }
        public virtual bool autopilotDevice { get; set; }
        public virtual string deviceOnPremisesSecurityIdentifier { get; set; }
        /// <summary>
        /// tenantId is the first of the three identity values compared in Equals.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual bool accountEnabled { get; set; }
        /// <summary>
        /// objectId identifies the paired directory object and is the third identity value, after
        /// tenantId and deviceObjectId.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string facsimileTelephoneNumber { get; set; }
        public virtual string givenName { get; set; }
        public virtual string immutableId { get; set; }
        public virtual string jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string passwordPolicies { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string provisionedPlans { get; set; }
        public virtual string provisioningErrors { get; set; }
        public virtual string proxyAddresses { get; set; }
        public virtual string sipProxyAddress { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string userType { get; set; }
        /// <summary>
        /// The aad_ prefix keeps these deletion flags and the original user principal name apart
        /// from the plain user columns.
        /// </summary>
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// The licence masks and role flags are held as BitArrayDynamic values parameterised by
        /// LicenseHoldingType and DirectoryRoleTemplatesInfo.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual int objectType { get; set; }
        public override bool Equals(object obj)
        {
            // For a null obj, each ?. comparison sets a lifted null against a value, which is
            // false, so Equals(null) returns false.
            var viewObj = (AADDeviceOwnerView)obj;
            return viewObj?.tenantId == tenantId && viewObj?.deviceObjectId == deviceObjectId && viewObj?.objectId == objectId ;
        }

        public override int GetHashCode()
        {
            // The three identity values are joined with "|" before hashing, for example tenant 7
            // gives "7|" followed by the two GUID texts. Equal rows therefore produce equal
            // hashes.
            return string.Join("|",new List<object>{ tenantId, deviceObjectId, objectId }).GetHashCode();
        }

        public virtual string GetTableName()
        {
            // Returns the static name held by AADDeviceOwnerViewMap, which is computed from
            // typeof(AADDeviceOwnerView).
            return AADDeviceOwnerViewMap.viewName;
        }
    }
}
