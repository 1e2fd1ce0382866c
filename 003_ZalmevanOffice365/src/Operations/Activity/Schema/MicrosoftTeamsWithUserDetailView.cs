/*
 * Carries one flat row that joins a Microsoft Teams audit event with directory details of the user
 * involved: audit columns first, then transformed Teams fields, then user profile, license, role,
 * photo and status fields. The class holds data only; its one behaviour is identity, where Equals
 * and GetHashCode both look at TenantId and Id alone, so rows for the same event compare equal and
 * hash alike even when their user columns differ.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Zalmevan.Office365;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.Office365.Configurations;
using System.Linq;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftTeamsWithUserDetailView
    {
        /// <summary>
        /// TenantId and Id together form the row's identity in Equals and GetHashCode; changing
        /// either after the row is used as a hash set entry or dictionary key leaves it in the
        /// wrong bucket.
        /// </summary>
        public virtual int TenantId { get; set; }
        public virtual Guid Id { get; set; }
        public virtual Guid UserGuid { get; set; }
        public virtual int RecordType { get; set; }
        public virtual int WorkloadId { get; set; }
        public virtual int CategoryId { get; set; }
        public virtual int OperationId { get; set; }
        public virtual DateTime CreationTime { get; set; }
        public virtual DateTime LocalTime { get; set; }
        public virtual string Operation { get; set; }
        public virtual Guid OrganizationId { get; set; }
        public virtual int UserType { get; set; }
        public virtual string UserKey { get; set; }
        public virtual string Workload { get; set; }
        public virtual string ResultStatus { get; set; }
        public virtual int ResultStatusId { get; set; }
        public virtual string TargetId { get; set; }
        public virtual string UserId { get; set; }
        public virtual string ClientIp { get; set; }
        public virtual string Details { get; set; }
        public virtual int Version { get; set; }
        public virtual bool IsTruncated { get; set; }
        public virtual string MessageId { get; set; }
        public virtual string MeetupId { get; set; }
        /// <summary>
        /// Members keeps the member list as objects, while string fields that follow, such as
        /// T_Members and T_memberList, hold text forms that are filled in elsewhere, since nothing
        /// in this class sets them.
        /// </summary>
        public virtual List<MicrosoftTeamsMember> Members { get; set; }
        //Post Transformation Fields
        public virtual string T_Members { get; set; }
        public virtual string T_ExtraProperties { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string TeamGuid { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual string ChannelGuid { get; set; }
        public virtual string ItemName { get; set; }
        public virtual string CommunicationType { get; set; }
        public virtual int CommunicationTypeCode { get; set; }
        public virtual Guid AADGroupId { get; set; }
        public virtual string Name { get; set; }
        public virtual string NewValue { get; set; }
        public virtual string OldValue { get; set; }
        public virtual int AddOnType { get; set; }
        public virtual string AddonName { get; set; }
        public virtual string AddOnGuid { get; set; }
        public virtual string TabType { get; set; }
        public virtual int RoleChangedTo { get; set; }
        public virtual string ChannelType { get; set; }
        public virtual string T_memberList { get; set; }

        /// <summary>
        /// From here on the fields describe the user rather than the audit event, and they are
        /// named in lower camel case, unlike the audit fields above.
        /// </summary>
        public virtual bool accountEnabled { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        /// <summary>
        /// deletionTimestamp and lastDirSyncTime are non-nullable, so a row with no value holds
        /// DateTime.MinValue instead of null.
        /// </summary>
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; }
        public virtual string displayName { get; set; }
        public virtual string givenName { get; set; } // First Name
        public virtual string jobTitle { get; set; }
        public virtual DateTime lastDirSyncTime { get; set; }
        public virtual string mail { get; set; }
        public virtual string mailNickname { get; set; }
        public virtual string mobile { get; set; }
        public virtual string onPremisesSecurityIdentifier { get; set; }
        public virtual string otherMails { get; set; }
        public virtual string physicalDeliveryOfficeName { get; set; }
        public virtual string postalCode { get; set; }
        public virtual string preferredLanguage { get; set; }
        public virtual string state { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; } // Last Name
        public virtual string telephoneNumber { get; set; } // Business Phone
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string objectType { get; set; }

        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// licenseMask and roleFlags are bit arrays typed by LicenseHoldingType and
        /// DirectoryRoleTemplatesInfo, while licenseCount and isLicensed are kept as separate plain
        /// columns beside them.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        /// <summary>
        /// This field exists in AADUserDetails but is missing from AADUserDetailsMap
        /// We'll need this for removing the domain name from the UPN to report the original UPN
        /// </summary>
        public virtual string aad_originalUserPrincipalName { get; set; }

        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }

        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }

        public virtual bool isGuestUser { get; set; }

        /// <summary>
        /// Nothing here ties aad_isDeleted and aad_isSoftDeleted together; each flag is set on its
        /// own.
        /// </summary>
        public virtual bool aad_isDeleted { get; set; }
        // Pending for Soft delete call. Active means the user is soft deleted and yet to get hard deleted
        public virtual bool aad_isSoftDeleted { get; set; }



        /// <summary>
        /// The as cast yields null for a null argument or another type; temp?.TenantId is then a
        /// null int? that never equals this.TenantId, so the &amp;&amp; stops before temp.Id is
        /// read and the method returns false rather than throwing. Example: two rows with TenantId
        /// 7 and the same Id are equal even if their UserGuid values differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var temp = obj as MicrosoftTeamsWithUserDetailView;
            if (temp?.TenantId == this.TenantId && this.Id == temp.Id)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Builds a key string such as "7|&lt;Id&gt;" from the same two fields Equals compares and
        /// returns that string's hash, so rows that are equal always produce equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>
                {
                    this.TenantId,
                this.Id
            }).GetHashCode();
        }
    }
}
