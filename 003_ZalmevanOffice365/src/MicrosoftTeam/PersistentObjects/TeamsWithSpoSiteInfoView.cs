/*
 * Holds one row of a reporting table whose name ReportsAPI derives from this type. The row carries
 * a team's settings, member counts and group id together with site fields such as URL, storage
 * used and quota levels, for each tenant and partition. The static constructor registers the type
 * as an alias of SpoSite before first use. Equals and GetHashCode identify a row by tenant,
 * partition and team. GetTableName returns the name that the companion map class computes once.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.Common.Utils;
using NHibernate.Linq;
using Quartz;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.SharePoint.PersistentObjects;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
    public class TeamsWithSpoSiteInfoView : IPartitionRecord
    {
        /// <summary>
        /// A static constructor runs once, before the first instance or static member use.
        /// RegisterAlias links this type to SpoSite in PartitionRecordInfo.
        /// </summary>
        static TeamsWithSpoSiteInfoView()
        {
            PartitionRecordManager.PartitionRecordInfo.RegisterAlias<SpoSite, TeamsWithSpoSiteInfoView>();
        }
        public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }
        public virtual Guid teamsId { get; set; }
        public virtual String teamsDisplayName { get; set; }
        public virtual String teamsDescription { get; set; }
        public virtual int visibilityCode { get; set; }
        public virtual String webUrl { get; set; }
        public virtual bool isArchived { get; set; }
        /// <summary>
        /// Each settings dictionary is paired with a t_ string, and the flat bool fields that
        /// follow repeat single settings. Nothing in this class keeps these copies in step.
        /// </summary>
        public virtual Dictionary<String, String> discoverySettings { get; set; }
        public virtual String t_DiscoverySettings { get; set; }
        public virtual bool showInTeamsSearchAndSuggestions { get; set; }
        public virtual Dictionary<String, String> memberSettings { get; set; }
        public virtual String t_MemberSettings { get; set; }
        public virtual bool allowCreateUpdateChannels { get; set; }
        public virtual bool allowDeleteChannels { get; set; }
        public virtual bool allowAddRemoveApps { get; set; }
        public virtual bool allowCreateUpdateRemoveTabs { get; set; }
        public virtual bool allowCreateUpdateRemoveConnectors { get; set; }
        public virtual Dictionary<String, String> guestSettings { get; set; }
        public virtual String t_GuestSettings { get; set; }
        public virtual bool allowGuestCreateUpdateChannels { get; set; }
        public virtual bool allowGuestDeleteChannels { get; set; }
        public virtual Dictionary<String, String> messagingSettings { get; set; }
        public virtual String t_MessagingSettings { get; set; }
        public virtual bool allowUserEditMessages { get; set; }
        public virtual bool allowUserDeleteMessages { get; set; }
        public virtual bool allowOwnerDeleteMessages { get; set; }
        public virtual bool allowTeamMentions { get; set; }
        public virtual bool allowChannelMentions { get; set; }
        public virtual Dictionary<String, String> funSettings { get; set; }
        public virtual String t_FunSettings { get; set; }
        public virtual bool allowGiphy { get; set; }
        public virtual String giphyContentRating { get; set; }
        public virtual bool allowStickersAndMemes { get; set; }
        public virtual bool allowCustomMemes { get; set; }
        public virtual int ownersCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int externalUsercount { get; set; }
        public virtual int totalMemberCount { get; set; }
        public virtual String SharePointSiteName { get; set; }
        public virtual Guid groupId { get; set; }
        public virtual string primaryUri { get; set; }
        public virtual string url { get; set; }
        /// <summary>
        /// storage and the two level fields are longs, while the percentages are doubles; no
        /// relation between them is computed here.
        /// </summary>
        public virtual long storage { get; set; }
        public virtual double storagePercentageUsed { get; set; }
        public virtual string title { get; set; }
        public virtual long storageWarningLevel { get; set; }
        public virtual long storageMaximumLevel { get; set; }
        public virtual double warningStoragePercentage { get; set; }
        public virtual bool isOverWarningQuota { get; set; }
        public override bool Equals(object obj)
        {
            // The hard cast throws InvalidCastException for a non-null object of another type. A
            // null obj gives null lifted values, which never equal the int tenantId, so the result
            // is false.
            TeamsWithSpoSiteInfoView _obj = (TeamsWithSpoSiteInfoView)obj;
            // Unlike the channel member view, the key includes partitionId and has no channel or
            // member part.
            if (_obj?.tenantId == this.tenantId && _obj?.partitionId == this.partitionId && _obj?.teamsId == this.teamsId)
            {
                return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same three keys joined with '|', as tenant|partition|team, so rows that
            // are equal under Equals hash alike.
            return string.Join("|", new List<Object>() { tenantId,
                                                              partitionId,
                                                              teamsId
                                                        }).GetHashCode();
        }
        /// <summary>
        /// Every instance returns the shared static name from the map class.
        /// </summary>
        public virtual string GetTableName()
        {
            return TeamsWithSpoSiteInfoViewMap.viewName;
        }
    }
    public class TeamsWithSpoSiteInfoViewMap
    {
        /// <summary>
        /// Set once, on first use of the map class, from ReportsAPI.GetTableName for the row type.
        /// </summary>
        public static string viewName = ReportsAPI.GetTableName(typeof(TeamsWithSpoSiteInfoView));

        /// <summary>
        /// Returns true for any partitionId, including the default -1, and has no other effect.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}
