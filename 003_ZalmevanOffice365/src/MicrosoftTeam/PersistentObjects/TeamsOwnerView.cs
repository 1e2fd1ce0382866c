/*
 * Describes one row per team and directory user within a tenant. Each row carries the team's
 * settings, counts and archive state next to that user's directory record: licenses, roles,
 * contact details and photos. The static constructor registers the type with the partition manager
 * as an alias of Teams. GetTableName hands the partition machinery the view name that
 * TeamsOwnerViewMap derives from the type. TeamsOwnerViewMap.CreateView does no database work of
 * its own and reports success.
 */
using System;
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore.Persistence;
using CustomUserTypes = Zalmevan.ProductCore.Essentials.CustomUserTypes;


namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    /// <summary>
    /// Implements IPartitionRecord, so each row carries a partitionId and names its storage through
    /// GetTableName rather than through a mapping class in this file.
    /// </summary>
    public class TeamsOwnerView : IPartitionRecord
    {
        public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual string teamsDisplayName { get; set; }
        public virtual string teamsDescription { get; set; }
        public virtual string internalId { get; set; }
        public virtual string classification { get; set; }
        public virtual string specialization { get; set; }
        public virtual int visibilityCode { get; set; }
        public virtual string webUrl { get; set; }
        public virtual bool isArchived { get; set; }

        /// <summary>
        /// Each settings group appears twice, as a Dictionary of strings and as a string property
        /// of the same name prefixed with t_. Nothing in this class keeps the two in step, so code
        /// that sets one must set the other itself.
        /// </summary>
        public virtual Dictionary<string, string> discoverySettings { get; set; }
        public virtual string t_DiscoverySettings { get; set; }

        public virtual bool showInTeamsSearchAndSuggestions { get; set; }
        public virtual Dictionary<string, string> memberSettings { get; set; }
        public virtual string t_MemberSettings { get; set; }

        public virtual bool allowCreateUpdateChannels { get; set; }
        public virtual bool allowDeleteChannels { get; set; }
        public virtual bool allowAddRemoveApps { get; set; }
        public  virtual bool allowCreateUpdateRemoveTabs { get; set; }
        public virtual bool allowCreateUpdateRemoveConnectors { get; set; }

        public virtual Dictionary<string, string> guestSettings { get; set; }
        public virtual string t_GuestSettings { get; set; }

        public virtual bool allowGuestCreateUpdateChannels { get; set; }
        public virtual bool allowGuestDeleteChannels { get; set; }

        public virtual Dictionary<string, string> messagingSettings { get; set; }
        public virtual string t_MessagingSettings { get; set; }

        public virtual bool allowUserEditMessages { get; set; }
        public virtual bool allowUserDeleteMessages { get; set; }
        public virtual bool allowOwnerDeleteMessages { get; set; }
        public virtual bool allowTeamMentions { get; set; }
        public virtual bool allowChannelMentions { get; set; }

        public virtual Dictionary<string, string> funSettings { get; set; }
        public virtual string t_FunSettings { get; set; }
        public virtual bool allowGiphy { get; set; }
        public virtual string giphyContentRating { get; set; }
        public virtual bool allowStickersAndMemes { get; set; }
        public virtual bool allowCustomMemes { get; set; }

        public virtual int ownersCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int externalUsercount { get; set; }
        public virtual int totalMemberCount { get; set; }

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
        public virtual bool aad_isDeleted { get; set; }
        public virtual bool aad_isSoftDeleted { get; set; }

        public virtual int manager { get; set; }
        public virtual int directReports { get; set; }
        public virtual int members { get; set; }
        public virtual int memberOf { get; set; }

        /// <summary>
        /// The generic argument fixes which catalogue a mask's bit positions refer to:
        /// LicenseHoldingType here, DirectoryRoleTemplatesInfo for the role flags below. What each
        /// bit means comes from those types, not from this class.
        /// </summary>
        public virtual BitArrayDynamic<CustomUserTypes.GenericT.LicenseHoldingType> licenseMask { get; set; }
        public virtual BitArrayDynamic<CustomUserTypes.GenericT.LicenseHoldingType> disabledLicenseMask { get; set; }
        public virtual BitArrayDynamic<CustomUserTypes.GenericT.LicenseHoldingType> suspendedLicenseMask { get; set; }
        public virtual int licenseCount { get; set; }
        public virtual bool noPasswordExpiry { get; set; }
        public virtual bool weakPassword { get; set; }
        public virtual string aad_originalUserPrincipalName { get; set; }
        public virtual BitArrayDynamic<Configurations.DirectoryRoleTemplatesInfo> roleFlags { get; set; }
        public virtual BitArrayDynamic<Configurations.DirectoryRoleTemplatesInfo> managementRoleFlags { get; set; }
        public virtual BitArrayDynamic<Configurations.DirectoryRoleTemplatesInfo> nonManagementRoleFlags { get; set; }
        public virtual bool isLicensed { get; set; }
        public virtual bool hasPhoto { get; set; }
        public virtual string photo48 { get; set; }
        public virtual string photo96 { get; set; }
        public virtual string thumbnailPhoto { get; set; }
        public virtual bool isExternalUser { get; set; }
        public virtual string externalDomain { get; set; }
        public virtual bool isGuestUser { get; set; }
        public virtual int objectType { get; set; }
        public virtual string SharePointSiteName { get; set; }

        /// <summary>
        /// A static constructor runs once, before the first instance is created or any static
        /// member is used. The Teams alias is therefore registered only when this type is first
        /// touched, not at program start.
        /// </summary>
        static TeamsOwnerView()
        {
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<Teams, TeamsOwnerView>();
        }

        /// <summary>
        /// Identity is tenant, team and user objectId only, so two rows that differ in partitionId
        /// or any other field compare equal. The cast is direct: a null obj yields a null item,
        /// every null-conditional comparison is false, and the result is false. An object of any
        /// other type throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            var item = (TeamsOwnerView)obj;

            if (item?.tenantId == this.tenantId &&
                item?.teamsId == teamsId && item?.objectId == objectId )
                return true;
            
            return false;
        }

        /// <summary>
        /// Hashes the same three values Equals compares, so equal rows land in the same bucket. For
        /// example, tenant 7 hashes the text "7|" followed by teamsId, "|" and objectId.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { tenantId, teamsId, objectId }).GetHashCode();
        }
        /// <summary>
        /// Returns the name computed once in TeamsOwnerViewMap, so every instance reports the same
        /// table no matter what its fields hold.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsOwnerViewMap.viewName;
        }



    }
    public class TeamsOwnerViewMap
    {
        /// <summary>
        /// ReportsAPI.GetTableName derives the name from the type. The field initializer runs
        /// before TeamsOwnerViewMap is first used, and the public static field can be reassigned
        /// afterwards.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsOwnerView));


        /// <summary>
        /// Creates nothing and always returns true, so a caller that checks the result as a success
        /// flag never sees a failure from this call.
        /// </summary>
        public static bool CreateView()
        {
            return true;
        }


       
    }
}
