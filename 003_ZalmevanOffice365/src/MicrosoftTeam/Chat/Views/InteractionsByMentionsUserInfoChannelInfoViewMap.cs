/*
 * Maps a read-only database view that joins each mention-interaction row with directory data for
 * the mentioning and the mentioned user, and with channel and chat names. It also builds that view
 * in SQL. The entity class identifies a row by the same nine fields that the mapping declares as
 * its composed id. The mapping turns schema actions off, so the view exists only once CreateView
 * has succeeded. GetTableName, the mapping and CreateView all share one view name.
 */
using System;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Views
{
    /// <summary>
    /// One row per mention interaction plus the joined user, channel and chat columns. Properties
    /// are virtual, as NHibernate needs for its proxies.
    /// </summary>
    public class InteractionsByMentionsUserInfoChannelInfoView
    {
        #region generated properties
            public virtual int tenantId { get; set; }
            public virtual int period { get; set; }
            public virtual DateTime date { get; set; }
            public virtual string chatId { get; set; }
            public virtual string TeamName { get; set; }
            public virtual string ChannelName { get; set; }
            public virtual int chatType { get; set; }
            public virtual Guid TeamId { get; set; }
            public virtual string channelId { get; set; }
            public virtual string EntityId { get; set; }
            public virtual Guid userGuid { get; set; }
            public virtual int EntityType { get; set; }
            /// <summary>
            /// EntityId and MentionedEntityId are text. The view matches them against user object
            /// ids cast to varchar.
            /// </summary>
            public virtual string MentionedEntityId { get; set; }
            public virtual int MentionedEntityType { get; set; }
            public virtual long count { get; set; }
            public virtual long message_PositiveScore { get; set; }
            public virtual long message_NegativeScore { get; set; }
            public virtual long message_TotalScore { get; set; }
            public virtual long reaction_PositiveScore { get; set; }
            public virtual long reaction_NegativeScore { get; set; }
            public virtual long reaction_TotalScore { get; set; }
            /// <summary>
            /// teamName1 and ChannelName1 come from the channels table, apart from TeamName and
            /// ChannelName on the interaction row. They are null when the left join finds no
            /// channel.
            /// </summary>
            public virtual string teamName1 { get; set; }
            public virtual string ChannelName1 { get; set; }
            public virtual string chatTopic { get; set; }
            public virtual string chatCustomTopic { get; set; }

            /// <summary>
            /// Filled from the mentioning user's row. The Mentioned* counterparts come from the
            /// second user join, on the mentioned entity.
            /// </summary>
            public virtual string EntityUserPrincipalName { get; set; }
            public virtual string EntityUserDepartment { get; set; }
            public virtual bool EntityUserIsGuestUser { get; set; }
            public virtual string MentionedEntityUserPrincipalName { get; set; }
            public virtual string MentionedEntityUserDepartment { get; set; }
            public virtual bool MentionedEntityUserIsGuestUser { get; set; }
            public virtual bool user_aad_isDeleted { get; set; }
            public virtual bool user_aad_isSoftDeleted { get; set; }
            public virtual bool MentionedUser_aad_isDeleted { get; set; }
            public virtual bool MentionedUser_aad_isSoftDeleted { get; set; }
            public virtual string userPhoto48 { get; set; }
            public virtual string userPhoto96 { get; set; }
            public virtual string MentionedUserPhoto48 { get; set; }
            public virtual string MentionedUserPhoto96 { get; set; }
            public virtual string userDomain { get; set; }
            public virtual string MentionedUserDomain { get; set; }

        #endregion

        /// <summary>
        /// Returns the same name that the mapping and CreateView use.
        /// </summary>
        public virtual string GetTableName()
        {
            return InteractionsByMentionsUserInfoChannelInfoViewMap.viewName;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // Compares exactly the nine composite-id fields. Scores, names and the other joined
            // columns do not affect equality.
            InteractionsByMentionsUserInfoChannelInfoView incoming = (InteractionsByMentionsUserInfoChannelInfoView)obj;
            if (
            this.period == incoming.period &&
            this.date == incoming.date &&
            this.tenantId == incoming.tenantId &&
            this.chatId == incoming.chatId &&
            this.chatType == incoming.chatType &&
            this.EntityId == incoming.EntityId &&
            this.EntityType == incoming.EntityType &&
            this.MentionedEntityId == incoming.MentionedEntityId &&
            this.MentionedEntityType == incoming.MentionedEntityType
            )
                return true;
            else return false;
        }

        public override int GetHashCode()
        {   // important to update this too if composite id is updated
            // Hashes a pipe-separated string of tenant, chat, chat type, TeamId, channelId and
            // both entity ids. Period, date and the two entity types are not part of it.
            return (this.tenantId.ToString() + "|" + this.chatId + "|" + this.chatType.ToString() + "|" + this.TeamId.ToString() + "|" + this.channelId + "|" + this.MentionedEntityId + "|" + this.EntityId).GetHashCode();
        }

        
    }

    public class InteractionsByMentionsUserInfoChannelInfoViewMap : ClassMapping<InteractionsByMentionsUserInfoChannelInfoView>
    {
        /// <summary>
        /// Computed once, and shared by the mapping, GetTableName and every drop and create call in
        /// CreateView, so all of them refer to one database object.
        /// </summary>
        public static string viewName = $"{BaseObject.tablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(InteractionsByMentionsUserInfoChannelInfoView).Name)}";

        public InteractionsByMentionsUserInfoChannelInfoViewMap()
        {
            // SchemaAction.None keeps NHibernate schema tools from creating or altering this
            // object, because the view is built by CreateView instead.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // A composite key of nine columns. Any change here must be matched in Equals and
            // GetHashCode on the entity.
            ComposedId(map =>
            {
                // map each field as a key-property if its a part of composite id
                // else map it using Property() method
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.tenantId);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.EntityId);
                map.Property(x => x.EntityType);
                map.Property(x => x.MentionedEntityId);
                map.Property(x => x.MentionedEntityType);
            });
            // The remaining columns are plain mapped properties. Each needs a matching column in
            // the view query, either from the interaction table's * or from an alias.
            Property(x => x.userGuid);
            Property(x => x.TeamName);
            Property(x => x.ChannelName);
            Property(x => x.TeamId);
            Property(x => x.channelId);
            Property(x => x.count);
            Property(x => x.message_PositiveScore);
            Property(x => x.message_NegativeScore);
            Property(x => x.message_TotalScore);
            Property(x => x.reaction_PositiveScore);
            Property(x => x.reaction_NegativeScore);
            Property(x => x.reaction_TotalScore);
            Property(x => x.EntityUserPrincipalName);
            Property(x => x.EntityUserDepartment);
            Property(x => x.EntityUserIsGuestUser);
            Property(x => x.MentionedEntityUserPrincipalName);
            Property(x => x.MentionedEntityUserDepartment);
            Property(x => x.MentionedEntityUserIsGuestUser);
            Property(x => x.teamName1);
            Property(x => x.ChannelName1);
            Property(x => x.chatTopic);
            Property(x => x.chatCustomTopic);
            Property(x => x.user_aad_isDeleted);
            Property(x => x.user_aad_isSoftDeleted);
            Property(x => x.MentionedUser_aad_isDeleted);
            Property(x => x.MentionedUser_aad_isSoftDeleted);
            Property(x => x.userPhoto48);
            Property(x => x.userPhoto96);
            Property(x => x.MentionedUserPhoto48);
            Property(x => x.MentionedUserPhoto96);
            Property(x => x.userDomain);
            Property(x => x.MentionedUserDomain);

        }
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table bearing the view's name is dropped whenever one exists, regardless of
                // dropViewIfExists. An existing view is dropped only when the flag is true;
                // otherwise CREATE OR REPLACE redefines it.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info($"Creating View '{viewName}'...");
                // The two inner joins to the user table keep only rows where both the entity id
                // and the mentioned entity id match a user of the same tenant, by comparing
                // object_id cast to varchar(255) with the text ids. Channel and chat data come
                // through left joins, so a missing channel or chat leaves those columns null.
                // Channel ids compare case-insensitively through lower().
                var viewQuery = $@"CREATE OR REPLACE VIEW {viewName} 
                      AS SELECT
                      {InteractionsByMentionsMap.tableName}.* ,{UserMap.tableName}.user_principal_name as entity_user_principal_name,{UserMap.tableName}.department as entity_user_department,{UserMap.tableName}.is_guest_user as entity_user_is_guest_user,{TeamsChannelsMap.tableName}.group_name as team_name1,{TeamsChannelsMap.tableName}.display_name as channel_name1,{ChatInfoMap.tableName}.topic as chat_topic,{ChatInfoMap.tableName}.custom_topic_alias as chat_custom_topic,
                      {UserMap.tableName}.aad_is_deleted as user_aad_is_deleted,{UserMap.tableName}.aad_is_soft_deleted as user_aad_is_soft_deleted,{UserMap.tableName}.photo48 as user_photo48,{UserMap.tableName}.photo96 as user_photo96,{UserMap.tableName}.user_domain_part as user_domain,
                      otheruser.aad_is_deleted as Mentioned_user_aad_is_deleted,otheruser.aad_is_soft_deleted as Mentioned_user_aad_is_soft_deleted,otheruser.photo48 as Mentioned_user_photo48,otheruser.photo96 as Mentioned_user_photo96,otheruser.user_domain_part as Mentioned_user_domain,
                      otheruser.user_principal_name as mentioned_entity_user_principal_name,otheruser.department as mentioned_entity_user_department,otheruser.is_guest_user as mentioned_entity_user_is_guest_user
                      from {InteractionsByMentionsMap.tableName} 
                      join {UserMap.tableName} on {UserMap.tableName}.tenant_id = {InteractionsByMentionsMap.tableName}.tenant_id AND CAST({UserMap.tableName}.object_id as varchar(255)) = {InteractionsByMentionsMap.tableName}.entity_id
                      join {UserMap.tableName} otheruser on otheruser.tenant_id = {InteractionsByMentionsMap.tableName}.tenant_id AND CAST(otheruser.object_id as varchar(255)) = {InteractionsByMentionsMap.tableName}.mentioned_entity_id
                      left join {TeamsChannelsMap.tableName} on {TeamsChannelsMap.tableName}.tenant_id = {InteractionsByMentionsMap.tableName}.tenant_id AND {TeamsChannelsMap.tableName}.teams_id = {InteractionsByMentionsMap.tableName}.team_id AND lower({TeamsChannelsMap.tableName}.id) = lower({InteractionsByMentionsMap.tableName}.channel_id)  AND {TeamsChannelsMap.tableName}.partition_id = {PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>(-1)}
                      left join {ChatInfoMap.tableName} on {ChatInfoMap.tableName}.tenant_id = {InteractionsByMentionsMap.tableName}.tenant_id AND {ChatInfoMap.tableName}.id = {InteractionsByMentionsMap.tableName}.chat_id
";
                // The channel partition id is evaluated while the query string is built and is
                // written into the view as a constant. The view therefore keeps that partition
                // until it is created again.
                DBService.CreateView(typeof(InteractionsByMentionsUserInfoChannelInfoView), viewQuery);
            }
            catch (Exception e)
            {
                // Any failure in dropping or creating is logged and returned as false instead of
                // being thrown. True means every step completed.
                Log.Exception(e);
                return false;
            }
            return true;
        }

    }

}
