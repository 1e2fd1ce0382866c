/*
 * Describes one row that pairs a team with one of its members, carrying the team's settings and
 * counts alongside the member's directory profile, licences and roles. Rows are identified by
 * tenantId, partitionId, teamsId and objectId, and both Equals and GetHashCode use exactly these
 * four so that hashed collections treat equal rows alike. The static constructor registers the
 * type with PartitionRecordManager under Teams when the type is first used. GetTableName hands
 * back the view name held by TeamsMembersViewMap.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Configurations;
using LicenseHoldingType = Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT.LicenseHoldingType;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsMembersView : IPartitionRecord
    {
        /// <summary>
        /// These are the first two of the four identity fields. Here tenantId is an int, unlike the
        /// Guid tenantGuid on TeamMembers.
        /// </summary>
        public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }
        
        /// <summary>
        /// The team identity used in Equals. Because objectId is also part of a row's identity, one
        /// team spans several rows, and the team fields below repeat on each of them.
        /// </summary>
        public virtual Guid teamsId { get; set; }
        public virtual string teamsDisplayName { get; set; }
        public virtual string teamsDescription { get; set; }
        public virtual string internalId { get; set; }
        public virtual string classification { get; set; }
        public virtual string specialization { get; set; }
        public virtual int visibilityCode { get; set; }
        public virtual String webUrl { get; set; }
        public virtual bool isArchived { get; set; } = false;
        /// <summary>
        /// Each settings group comes as a dictionary, a t_ text field and then the individual
        /// flags. Nothing in this class fills one from another, so each must be set on its own.
        /// </summary>
        public virtual Dictionary<string,string> discoverySettings { get; set; }
        public virtual string t_DiscoverySettings { get; set; }
        public virtual bool showInTeamsSearchAndSuggestions { get; set; } = false;
        public virtual Dictionary<string,string> memberSettings { get; set; }
        public virtual string t_MemberSettings { get; set; }
        public virtual bool allowCreateUpdateChannels { get; set; } = false;
        public virtual bool allowDeleteChannels { get; set; } = false;
        public virtual bool allowAddRemoveApps { get; set; } = false;
        public virtual bool allowCreateUpdateRemoveTabs { get; set; } = false;
        public virtual bool allowCreateUpdateRemoveConnectors { get; set; } = false;
        public virtual Dictionary<string,string> guestSettings { get; set; }
        public virtual string t_GuestSettings { get; set; }
        public virtual bool allowGuestCreateUpdateChannels { get; set; } = false;
        public virtual bool allowGuestDeleteChannels { get; set; } = false;
        public virtual Dictionary<string,string> messagingSettings { get; set; }
        public virtual string t_MessagingSettings { get; set; }
        public virtual bool allowUserEditMessages { get; set; } = false;
        public virtual bool allowUserDeleteMessages { get; set; } = false;
        public virtual bool allowOwnerDeleteMessages { get; set; } = false;
        public virtual bool allowTeamMentions { get; set; } = false;
        public virtual bool allowChannelMentions { get; set; } = false;
        public virtual Dictionary<string,string> funSettings { get; set; }
        public virtual string t_FunSettings { get; set; }
        public virtual bool allowGiphy { get; set; } = false;
        public virtual string giphyContentRating { get; set; }
        public virtual bool allowStickersAndMemes { get; set; } = false;
        public virtual bool allowCustomMemes { get; set; } = false;
        /// <summary>
        /// The counts are stored as given. This class computes none of them and does not check that
        /// they add up to totalMemberCount.
        /// </summary>
        public virtual int ownersCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int externalUsercount { get; set; }
        public virtual int totalMemberCount { get; set; }

        /// <summary>
        /// From here the fields describe the member's directory account, keyed by objectId. The
        /// bool fields default to false and thumbnailPhoto to null when they are not set.
        /// </summary>
        public virtual bool accountEnabled { get; set; } = false;
        public virtual Guid objectId { get; set; }
        public virtual string assignedLicenses { get; set; }
        public virtual string assignedPlans { get; set; }
        public virtual string city { get; set; }
        public virtual string companyName { get; set; }
        public virtual string country { get; set; }
        public virtual DateTime deletionTimestamp { get; set; }
        public virtual string department { get; set; }
        public virtual bool dirSyncEnabled { get; set; } = false;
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
        public virtual string state  { get; set; }
        public virtual string streetAddress { get; set; }
        public virtual string surname { get; set; }
        public virtual string telephoneNumber { get; set; }
        public virtual string usageLocation { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string userType { get; set; }
        public virtual bool aad_isDeleted { get; set; } = false;
        public virtual bool aad_isSoftDeleted { get; set; } = false;
        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }
        /// <summary>
        /// The licence masks are bit arrays over LicenseHoldingType. licenseCount sits beside them
        /// as a separate value and is not derived from them here.
        /// </summary>
        public virtual BitArrayDynamic<LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; } = false;
        public virtual bool weakPassword { get; set; } = false;
        public virtual String aad_originalUserPrincipalName { get; set; }
        /// <summary>
        /// These directory role bit arrays are over DirectoryRoleTemplatesInfo. This roleFlags is
        /// unrelated to the int roleFlags on TeamMembers.
        /// </summary>
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; } = false;
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; } = null;
        public virtual bool isExternalUser { get; set; } = false;
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; } = false;
        public virtual int objectType { get; set; }
        public virtual string SharePointSiteName { get; set; }

        /// <summary>
        /// A null argument gives false, since every lifted comparison against a null a yields
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var a = (TeamsMembersView)obj;
            if (a?.tenantId == this.tenantId && a?.partitionId == this.partitionId && a?.teamsId == this.teamsId && a?.objectId == this.objectId)
                    return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Joins the four identity values with '|' and hashes that string. For example,
            // tenantId 5 and partitionId 12 give "5|12|<teamsId>|<objectId>", so equal rows build
            // the same string.
            return string.Join("|", new List<object>() { this.tenantId, this.partitionId, this.teamsId, this.objectId }).GetHashCode();
        }

        /// <summary>
        /// Runs once, when the type is first used. Until then the alias linking Teams to this view
        /// is not registered.
        /// </summary>
        static TeamsMembersView()
        {
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<Teams, TeamsMembersView>();
        }

        /// <summary>
        /// Returns the static viewName, which is set when TeamsMembersViewMap is initialized.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsMembersViewMap.viewName;
        }
    }
}
