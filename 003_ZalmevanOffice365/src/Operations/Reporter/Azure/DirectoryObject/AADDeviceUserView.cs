using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Microsoft.IdentityModel.Tokens;
using NHibernate;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One row of the combined device-and-user view: device fields first, then the linked user's
    /// fields. A row is identified by tenant, device object and user object.
    /// </summary>
    public class AADDeviceUserView
    {
        /// <summary>
        /// Nullable because the device's enabled flag can be absent for users with no matching
        /// value.
        /// </summary>
        public virtual bool? deviceEnabled{ get; set; }
        public virtual DateTime approximateLastSignInDateTime { get; set; }
        public virtual DateTime complianceExpirationDateTime { get; set; }
        public virtual DateTime deviceCreatedDateTime { get; set; }
        public virtual Guid deviceObjectId { get; set; }
        public virtual string deviceCategory { get; set; }
        public virtual Guid deviceId { get; set; }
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
        public virtual DateTime onPremisesLastSyncDateTime{ get; set; }
        public virtual bool? onPremisesSyncEnabled { get; set; }
        public virtual string operatingSystem { get; set; }
        public virtual string operatingSystemVersion { get; set; }
        public virtual string physicalIds { get; set; }
        public virtual string profileTypeCode { get; set; }
        /// <summary>
        /// Nullable, unlike the other device dates, so a missing registration time reads as null
        /// rather than DateTime.MinValue.
        /// </summary>
        public virtual DateTime? registrationDateTime { get; set; }
        public virtual string sourceType { get; set; }
        public virtual string systemLabels { get; set; }
        public virtual int? trustTypeCode { get; set; }
        public virtual string extensionAttributes { get; set; }
        public virtual int inactiveDays { get; set; }
        public virtual bool neverLoggedIn { get; set; }
        public virtual int registeredOwners { get; set; }
        public virtual int registeredUsers { get; set; }
        public virtual bool isDeletedDevice{ get; set; }
        public virtual bool autopilotDevice { get; set; }
        public virtual string deviceOnPremisesSecurityIdentifier { get; set; }

        // User details
        public virtual int tenantId { get; set; }
        public virtual bool accountEnabled { get; set; }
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
        /// These user deletion flags are separate from isDeletedDevice, which applies to the device
        /// side.
        /// </summary>
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// Bit masks over LicenseHoldingType, one bit per license kind, for held, disabled and
        /// suspended licenses.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// Bit masks over DirectoryRoleTemplatesInfo, one bit per role template. Management and
        /// non-management roles are kept in separate masks.
        /// </summary>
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

        /// <summary>
        /// A non-null argument of another type makes the cast throw InvalidCastException. A null
        /// argument gives false, because each ?. comparison against a non-null value is false.
        /// </summary>
        public override bool Equals(object obj)
        {
            AADDeviceUserView deviceUser = (AADDeviceUserView)obj;

            // The identity is tenant, device object and user object, the same three fields that
            // GetHashCode joins.
            if (deviceUser?.tenantId == this.tenantId && deviceUser?.deviceObjectId == this.deviceObjectId && deviceUser?.objectId == this.objectId)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // For example, tenant 5 joins to "5|<device guid>|<user guid>". The "|" separator
            // keeps two different field sets from running together into the same text.
            return string.Join("|", new List<object>() { this.tenantId, this.deviceObjectId, this.objectId }).GetHashCode();
        }

        /// <summary>
        /// Reads the view name, not a table name, because the data comes from a view.
        /// </summary>
        public virtual string GetTableName()
        {
            return AADDeviceUserViewMap.viewName;
        }
    }
}
