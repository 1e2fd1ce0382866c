using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Configurations = Zalmevan.Office365.Configurations;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.NetworkInformation;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Web;
using Npgsql;

namespace Zalmevan.Office365.MicrosoftTeam.PersistentObjects
{
#if OLDER_TEAMSCHANNELS_ENTITY // An older copy of the entity: TeamsChannels.cs holds the one that is built; this file adds its Map and TreeView.
    public class TeamsChannels
    {
        public virtual int TenantId { get; set; }
        public virtual Guid TeamsId { get; set; }
        public virtual string id { get; set; }
        public virtual string teamsInternalId { get; set; }
        public virtual string groupName { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual string email { get; set; }
        public virtual string webUrl { get; set; }
        public virtual bool? isFavoriteByDefault { get; set; }
        public virtual bool isArchived { get; set; }
        public virtual int tabsCount { get; set; }
        public virtual int totalMemberCount { get; set; }
        public virtual int ownerCount { get; set; }
        public virtual int memberCount { get; set; }
        public virtual int guestCount { get; set; }
        public virtual int membershipTypeCode { get; set; }
        public virtual bool isnonOwnerPrivateChannel { get; set; }
        public virtual bool isnonOwnerSharedChannel { get; set; }
        public virtual int userNewMessageRestriction { get; set; }
        public virtual int replyRestriction { get; set; }
        public virtual bool allowNewMessageFromBots { get; set; }
        public virtual bool allowNewMessageFromConnectors { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual string filesFolderWebUrl { get; set; }
        public virtual string channelSiteUri { get; set; }
        public virtual int sharedChannelTypeCode { get; set; }
        public virtual int externalMemberCount { get; set; }
        public virtual bool isDeleted { get; set; }
        public virtual long partitionId { get; set; }
        public virtual Guid HostTeamId { get; set; }
        public virtual Guid tenantGuid { get; set; }
        public virtual bool IsExternalChannel { get; set; }
        public virtual int InternalTeamCount { get; set; }
        public virtual int ExternalTeamCount { get; set; }
    }
#endif

    public class TeamsChannelsMap : ClassMapping<TeamsChannels>
    {
        public static string tableName = ReportsAPI.tablePrefix + typeof(TeamsChannels).Name.CamelCaseToUnderscroreCase();
        public TeamsChannelsMap()
        {
            Table(TeamsChannelsMap.tableName);
            // A row is identified by partition, tenant, team and channel id together, so the same
            // channel id may appear once per team and once per partition snapshot; dropping
            // partitionId from the key would make snapshots collide.
            ComposedId(map => { map.Property(x => x.partitionId); map.Property(x => x.TenantId); map.Property(x => x.TeamsId); map.Property(x => x.id); });
            Property(x => x.teamsInternalId);
            Property(x => x.groupName);
            Property(x => x.displayName);
            // Long text columns are mapped with length 4001 so they are not held to the default
            // string length; description, webUrl, filesFolderWebUrl and channelSiteUri share this.
            Property(x => x.description, mapping => mapping.Length(4001));
            Property(x => x.email);
            Property(x => x.webUrl, mapping => mapping.Length(4001));
            Property(x => x.isFavoriteByDefault);
            Property(x => x.isArchived);
            Property(x => x.tabsCount);
            Property(x => x.totalMemberCount);
            Property(x => x.ownerCount);
            Property(x => x.memberCount);
            Property(x => x.guestCount);
            Property(x => x.membershipTypeCode);
            Property(x => x.isnonOwnerPrivateChannel);
            Property(x => x.isnonOwnerSharedChannel);
            Property(x => x.userNewMessageRestriction);
            Property(x => x.replyRestriction);
            Property(x => x.allowNewMessageFromBots);
            Property(x => x.allowNewMessageFromConnectors);
            Property(x => x.createdDateTime);
            Property(x => x.filesFolderWebUrl, mapping => mapping.Length(4001));
            Property(x => x.channelSiteUri, mapping => mapping.Length(4001));
            Property(x => x.sharedChannelTypeCode);
            Property(x => x.externalMemberCount);
            Property(x => x.isDeleted);
            Property(x => x.HostTeamId);
            Property(x => x.tenantGuid);
            Property(x => x.IsExternalChannel);
            Property(x => x.InternalTeamCount);
            Property(x => x.ExternalTeamCount);
        }

        /// <summary>
        /// Builds the lower-cased display name index once; returns true when nothing is pending or
        /// every pending step succeeded, and false if the index step failed.
        /// </summary>
        public static bool createIndex()
        {
            bool retVal = true;

            var batchTracker = new BatchExecutionTracker("DBIndex_TeamsChannels", false);
            // The tracker records finished steps, so on later runs with no pending task the index
            // is not rebuilt.
            if (!batchTracker.HasAnyPendingTask())
                return retVal;

            // Indexing lower(display_name) lets case-insensitive name searches use a BTree lookup;
            // the column name is derived from the property, e.g. displayName becomes display_name.
            retVal &= batchTracker.Execute(TeamsChannelsMap.tableName + "_lower_display_name", () => DBService.CreateIndex(TeamsChannelsMap.tableName, new List<string>() { "lower(" + nameof(TeamsChannels.displayName).CamelCaseToUnderscroreCase() + ")" }, TeamsChannelsMap.tableName + "_lower_display_name", false, null, "BTree", false), 0);
            batchTracker.Done(false, false);

            return retVal;
        }
    }


    /// <summary>
    /// One row of the team/channel tree: a team row has isTeam true and no channelId, a channel row
    /// carries its team in teamId and teamName.
    /// </summary>
    public class TeamsChannelsTreeView
    {
        public virtual int TenantId { get; set; }
        public virtual string uniqueId { get; set; }
        public virtual Guid teamId { get; set; }
        public virtual string channelId { get; set; }
        public virtual string displayName { get; set; }
        public virtual string description { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        public virtual bool isTeam { get; set; }
        public virtual int channelCount { get; set; }
        public virtual int teamsVisibilityCode { get; set; }
        public virtual long teamResourceBehaviorOptionsFlag { get; set; }
        public virtual long groupTypesFlag { get; set; }
        public virtual int channelMembershipTypeCode { get; set; }
        public virtual string path { get; set; }
        public virtual string teamName { get; set; }

        /// <summary>
        /// Identity is tenant plus uniqueId only, matching the composed id of the view mapping; a
        /// null obj throws here because GetType is called before any null check.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj.GetType() == typeof(TeamsChannelsTreeView))
            {
                var item = (TeamsChannelsTreeView)obj;

                if(item?.TenantId == this.TenantId && item?.uniqueId == this.uniqueId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Hashes the same two values Equals compares, so equal rows land in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object> { TenantId, uniqueId }).GetHashCode();
        }
    }

    public class TeamsChannelsTreeViewMap : ClassMapping<TeamsChannelsTreeView>
    {
        public static string viewName = ReportsAPI.tablePrefix + typeof(TeamsChannelsTreeView).Name.CamelCaseToUnderscroreCase();
        public TeamsChannelsTreeViewMap()
        {
            // The view is created by CreateView, so NHibernate schema export must not create or
            // alter it.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            Table(viewName);
            // uniqueId is unique per tenant across both halves of the union: a team uses its id as
            // text, a channel uses "teamId;channelId".
            ComposedId(map => { map.Property(x => x.TenantId); map.Property(x => x.uniqueId); });
            Property(x => x.teamId);
            Property(x => x.channelId);
            Property(x => x.displayName);
            Property(x => x.description);
            Property(x => x.createdDateTime);
            Property(x => x.path);
            Property(x => x.isTeam);
            Property(x => x.channelCount);
            Property(x => x.teamsVisibilityCode);
            Property(x => x.teamResourceBehaviorOptionsFlag);
            Property(x => x.groupTypesFlag);
            Property(x => x.channelMembershipTypeCode);
            Property(x => x.teamName);
        }

        /// <summary>
        /// Rebuilds the tree view; returns false and logs instead of throwing when any step fails.
        /// </summary>
        public static bool CreateView(bool dropViewIfExist = true)
        {
            try
            {
                /* For old user, 'teamsChannelsTreeView' view had been created as table so dropping the table then create view */
                if (DBService.CheckTableExists(TeamsChannelsTreeViewMap.viewName))
                    DBService.DropTable(TeamsChannelsTreeViewMap.viewName);

                // With dropViewIfExist false the existing view is left in place and CREATE OR
                // REPLACE still redefines it, which requires the new column list to stay
                // compatible with the old one.
                if(dropViewIfExist && DBService.CheckViewExists(TeamsChannelsTreeViewMap.viewName))
                    DBService.DropView(TeamsChannelsTreeViewMap.viewName);

                Log.Info("Creating View '" + TeamsChannelsTreeViewMap.viewName + "'...");

                using (var session = DBService.GetSession(false))
                {
                    // The team half fills channel-only columns with null or 0 and the channel half
                    // fills team-only columns with 0, so both selects keep the same column count
                    // and order; changing one select means changing the other. path is
                    // "teamName/channelName" for a channel and just the team name for a team.
                    var qry = @"
                    CREATE OR REPLACE VIEW {0} AS
select  tenant_id,CAST(id as text) as unique_id, id as team_Id,null as channel_id,display_name,description,created_date_time,true as is_team,channel_count,visibility_code as teams_visibility_code,resource_behavior_options_flag as team_resource_behavior_options_flag,  group_types_flag,0 as channel_membership_type_code,display_name as path,display_name as team_name from {1} where partition_id ={3}  union ALL
select tenant_id,(teams_id || ';' || id) as unique_id, teams_Id, id as channel_id,display_name,description,created_date_time,false as is_team ,0,0,0,0,membership_type_code,(group_name || '/' || display_name) as path,group_name as team_name from {2} where partition_id = {4};
".FormatWith(viewName, TeamsMap.tableName, TeamsChannelsMap.tableName, PartitionRecordManager.GetUpdatedPartitionId<Teams>(-1), PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>(-1));

                    // Partition ids are read when the view is built and written into the SQL as
                    // literals, so the view keeps showing those partitions until it is created
                    // again.
                    session.CreateSQLQuery(qry)
                        .ExecuteUpdate();
                }

                return true;
                    
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
    }

}
