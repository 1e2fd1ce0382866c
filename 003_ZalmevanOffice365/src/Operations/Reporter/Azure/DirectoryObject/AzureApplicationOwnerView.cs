/*
 * Defines the row shape for a view of Azure application owners. Each row carries an application's
 * identity and descriptive fields together with the profile of one owner object, including licence
 * and role flag sets held as BitArrayDynamic values. Two rows count as the same when tenant,
 * application object id and owner id match, and GetHashCode hashes exactly those three values. The
 * view name comes from AzureApplicationOwnerViewMap, so the type and its map are tied to one name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json.Serialization;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    /// <summary>
    /// One application and owner pair. Application fields carry an app prefix, and several owner
    /// fields that could clash with them carry an owner prefix, such as ownerDisplayName and
    /// ownerMail.
    /// </summary>
    public class AzureApplicationOwnerView
    {
        public virtual int tenantId { get; set; }
        public virtual Guid appObjectId { get; set; }
        public virtual string appId { get; set; }
        public virtual string appName { get; set; }
        public virtual string appDescription { get; set; }
        public virtual DateTime appCreatedDateTime { get; set; }
        public virtual bool availableToOtherTenants { get; set; }
        public virtual int supportedAccountTypes { get; set; }
        public virtual string applicationTemplateId { get; set; }
        public virtual string replyUrls { get; set; }
        public virtual string verifiedPublisherName { get; set; } 
        public virtual string verifiedPublisherId { get; set; }
        public virtual DateTime verifiedPublisherAddedDateTime { get; set; }
        public virtual string tags { get; set; }
        public virtual string notes { get; set; }
        public virtual string homePageUrl { get; set; }
        public virtual string logoutUrl { get; set; }
        public virtual string logoUrl { get; set; }
        public virtual string marketingUrl { get; set; }
        public virtual string privacyStatementUrl { get; set; }
        public virtual string supportUrl { get; set; }
        public virtual string termsOfServiceUrl { get; set; }
        public virtual string errorUrl { get; set; }
        public virtual int ownerType { get; set; }
        public virtual int objectType { get; set; }
        public virtual int servicePrinicpalClassification { get; set; }
        /// <summary>
        /// The third key, so an application with three owners yields three rows that share tenantId
        /// and appObjectId and differ only here.
        /// </summary>
        public virtual Guid ownerId { get; set; }
        public virtual bool accountEnabled { get; set; }
        public virtual String assignedLicenses { get; set; }
        public virtual String assignedPlans { get; set; }
        public virtual string? city { get; set; }
        public virtual string? companyName { get; set; }
        public virtual string? country { get; set; }
        public virtual DateTime ownerDeletionTimestamp { get; set; }
        public virtual string? department { get; set; }
        public virtual bool ownerDirSyncEnabled { get; set; }
        public virtual string ownerDisplayName { get; set; }
        public virtual string? facsimileTelephoneNumber { get; set; }
        public virtual string? givenName { get; set; }
        public virtual string? immutableId { get; set; }
        public virtual string? jobTitle { get; set; }
        public virtual DateTime ownerLastDirSyncTime { get; set; }
        public virtual string? ownerMail { get; set; }
        public virtual string? ownerMailNickName { get; set; }
        public virtual string? mobile { get; set; }
        public virtual string? ownerOnPremisesSecurityIdentifier { get; set; }
        public virtual string? otherMails { get; set; }
        public virtual string? passwordPolicies { get; set; }
        public virtual string? physicalDeliveryOfficeName { get; set; }
        public virtual string? postalCode { get; set; }
        public virtual string? preferredLanguage { get; set; }
        public virtual string? provisionedPlans { get; set; }
        public virtual string? ownerProvisioningErrors { get; set; }
        public virtual string? ownerProxyAddresses { get; set; }
        public virtual string? sipProxyAddress { get; set; }
        public virtual string? state { get; set; }
        public virtual string? streetAddress { get; set; }
        public virtual string? surname { get; set; }
        public virtual string? telephoneNumber { get; set; }
        public virtual string? usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual int userType { get; set; }
        public virtual int ownerManager { get; set; }
        public virtual int ownerDirectReports { get; set; }
        public virtual int ownerMembers { get; set; }
        public virtual int ownerMemberOf { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string? aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual Boolean isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string? photo48 { get; set; }
        public virtual string? photo96 { get; set; }
        public virtual string? thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string? externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        /// <summary>
        /// Equality rests only on tenant, application object id and owner id. Owner profile or
        /// licence fields that change between reads do not make two rows unequal.
        /// </summary>
        public override bool Equals(object? obj)
        {
            // A null argument casts to null, so each ?. comparison is false and the method returns
            // false.
            AzureApplicationOwnerView app= (AzureApplicationOwnerView)obj;
            if (app?.tenantId == tenantId && app?.appObjectId == appObjectId && app?.ownerId == ownerId)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Hashes the bar-joined text of the three keys that Equals compares. For example, tenant
        /// 5, application Guid a and owner Guid o hash the string "5|a|o".
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, appObjectId, ownerId }).GetHashCode();
        }
        /// <summary>
        /// Reads the static name kept by AzureApplicationOwnerViewMap instead of deriving its own.
        /// </summary>
        public virtual String GetTableName()
        {
            return AzureApplicationOwnerViewMap.viewName;
        }
    }
}
