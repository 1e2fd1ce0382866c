/*
 * Holds one row of a reporting table whose name ReportsAPI derives from this type. The row
 * combines a private Teams channel, its team, and a member's directory and licensing fields, for
 * each tenant and partition. The static constructor registers the type as an alias of
 * TeamsChannels before first use. Equality and hashing use only tenant, team, channel and member
 * objectId, and GetTableName reads the name that the companion map class computes once.
 */
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.Office365.Configurations;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsPrivateChannelMemberView : IPartitionRecord
    {
        /// <summary>
        /// A static constructor runs once, before the first instance or static member use.
        /// RegisterAlias links this type to TeamsChannels in PartitionRecordInfo.
        /// </summary>
        static TeamsPrivateChannelMemberView()
        {
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<TeamsChannels, TeamsPrivateChannelMemberView>();
        }
        public virtual Int32 tenantId { get; set; }
        public virtual Int64 partitionId { get; set; }
        public virtual String groupName { get; set; }
        public virtual String channelDisplayName { get; set; }
        public virtual String description { get; set; }
        public virtual String email { get; set; }
        public virtual String webUrl { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual String teamsInternalId { get; set; }
        public virtual Int32 membershipTypeCode { get; set; }
        public virtual bool? isFavoriteByDefault { get; set; }
        public virtual String channelId { get; set; }
        public virtual bool? accountEnabled { get; set; }
        public virtual String assignedLicenses { get; set; }
        public virtual String assignedPlans { get; set; }
        public virtual String city { get; set; }
        public virtual String companyName { get; set; }
        public virtual String country { get; set; }
        public virtual DateTime? deletionTimestamp { get; set; }
        public virtual String department { get; set; }
        public virtual bool? dirSyncEnabled { get; set; }
        public virtual String facsimileTelephoneNumber { get; set; }
        public virtual String givenName { get; set; }
        public virtual String immutableId { get; set; }
        public virtual String jobTitle { get; set; }
        public virtual DateTime? lastDirSyncTime { get; set; }
        public virtual String mail { get; set; }
        public virtual String mailNickname { get; set; }
        public virtual String mobile { get; set; }
        public virtual String onPremisesSecurityIdentifier { get; set; }
        public virtual String otherMails { get; set; }
        public virtual String passwordPolicies { get; set; }
        public virtual String physicalDeliveryOfficeName { get; set; }
        public virtual String postalCode { get; set; }
        public virtual String preferredLanguage { get; set; }
        public virtual String provisionedPlans { get; set; }
        public virtual String provisioningErrors { get; set; }
        public virtual String proxyAddresses { get; set; }
        public virtual String sipProxyAddress { get; set; }
        public virtual String state { get; set; }
        public virtual String streetAddress { get; set; }
        public virtual String surname { get; set; }
        public virtual String telephoneNumber { get; set; }
        public virtual String usageLocation { get; set; }
        public virtual String userPrincipalName { get; set; }
        public virtual String userType { get; set; }
        public virtual int? manager { get; set; }
        public virtual int? directReports { get; set; }
        public virtual int? members { get; set; }
        public virtual int? memberOf { get; set; }
        /// <summary>
        /// The three license masks are stored as BitArrayDynamic over LicenseHoldingType, and the
        /// role flags further down are stored over DirectoryRoleTemplatesInfo.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int? licenseCount { get; set; }
        public virtual bool? noPasswordExpiry { get; set; }
        public virtual bool? weakPassword { get; set; }
        public virtual String aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool? isLicensed { get; set; }
        public virtual bool? hasPhoto { get; set; }
        public virtual String photo48 { get; set; }
        public virtual String photo96 { get; set; }
        public virtual String thumbnailPhoto { get; set; }
        public virtual bool? isExternalUser { get; set; }
        public virtual String externalDomain { get; set; }
        public virtual bool? isGuestUser { get; set; }
        public virtual String userChannelId { get; set; }
        public virtual Int32 channelRoleFlags { get; set; }
        public virtual Guid tenantGuid { get; set; }
        public virtual bool isExternalMember { get; set; }
        public virtual String memberEmail { get; set; }
        public virtual String domainName { get; set; }
        public virtual String displayName { get; set; }
        public virtual String memberId { get; set; }
        /// <summary>
        /// objectId, not memberId, is the member part of the identity used by Equals and
        /// GetHashCode.
        /// </summary>
        public virtual Guid objectId { get; set; }
        public override bool Equals(object obj)
        {
            // The hard cast throws InvalidCastException for a non-null object of another type. A
            // null obj gives null lifted values, which never equal this row's int tenantId, so
            // Equals(null) is false.
            TeamsPrivateChannelMemberView _obj = (TeamsPrivateChannelMemberView)obj;
            // Only these four key fields decide equality. channelId is compared as a string value
            // and the Guids are compared by value.
            if (_obj?.tenantId == this.tenantId
                && _obj?.teamsId == this.teamsId
                && _obj?.channelId == this.channelId
                && _obj?.objectId == this.objectId
            )
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the same four keys with '|', as tenant|team|channel|object, and hashes the
            // resulting string, so rows that are equal under Equals hash alike. A null channelId
            // joins as an empty segment.
            return string.Join("|", new List<Object>() { tenantId,
                                                              teamsId,
                                                              channelId,
                                                              objectId
                                                        }).GetHashCode();
        }
        /// <summary>
        /// Every instance returns the same static name from the map class.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsPrivateChannelMemberViewMap.viewName;
        }
    }
    public class TeamsPrivateChannelMemberViewMap
    {
        /// <summary>
        /// Computed once, when the map class is first used, from the row type through
        /// ReportsAPI.GetTableName.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsPrivateChannelMemberView));

        /// <summary>
        /// Returns true for any partitionId, including the default -1, and has no other effect.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}
