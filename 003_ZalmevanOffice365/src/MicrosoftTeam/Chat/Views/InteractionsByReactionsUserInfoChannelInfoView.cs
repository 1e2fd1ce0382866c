/*
 * Exposes reaction interactions enriched with user, channel and chat details as a database view
 * that NHibernate reads into InteractionsByReactionsUserInfoChannelInfoView rows. CreateView
 * builds the view's SQL by filling table names and a partition id into a template. The template
 * joins each reaction row to the user table twice, once for the reacting user and once for the
 * reacted user, and optionally to channel and chat records. The mapping class points the entity at
 * the same static viewName and tells NHibernate not to manage that object, so CreateView has to
 * run before the entity is queried. Row identity is the set of eight fields shared by ComposedId
 * and Equals.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using Utils = Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.Views
{
    /// <summary>
    /// Row shape of the view, with virtual properties so NHibernate can proxy the class. Columns
    /// without an alias in the SQL come in through {1}.* from the reactions table, and the rest
    /// come from the aliased joined columns.
    /// </summary>
    public class InteractionsByReactionsUserInfoChannelInfoView
    {
        public virtual int period { get; set; }
        public virtual int tenantId { get; set; }
        public virtual DateTime date { get; set; }
        public virtual string chatId { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual int chatType { get; set; }
        public virtual Guid TeamId { get; set; }
        public virtual string channelId { get; set; }
        public virtual Guid userId { get; set; }
        public virtual Guid reactedUserId { get; set; }
        public virtual int reactionType { get; set; }
        public virtual string reactionName { get; set; }
        public virtual Int64 count { get; set; }
        public virtual Int64 positiveScore { get; set; }
        public virtual Int64 negativeScore { get; set; }
        public virtual Int64 totalScore { get; set; }
        /// <summary>
        /// teamName1 and ChannelName1 come from the channel join (group_name and display_name).
        /// TeamName and ChannelName have no alias in the SQL, so they come from the reactions table
        /// itself.
        /// </summary>
        public virtual string teamName1 { get; set; }
        public virtual string ChannelName1 { get; set; }
        /// <summary>
        /// Filled from the left join on the chat table, so both are null when no chat record
        /// matches chat_id.
        /// </summary>
        public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string userDepartment { get; set; }
        public virtual bool userIsGuestUser { get; set; }
        public virtual string reactedUserPrincipalName { get; set; }
        public virtual string reactedUserDepartment { get; set; }
        public virtual bool reactedUserIsGuestUser { get; set; }
        /// <summary>
        /// Directory deletion flags, photos and domain are read separately for each side: user_*
        /// from the first user join and reactedUser_* from the otheruser join.
        /// </summary>
        public virtual bool user_aad_isDeleted { get; set; }
        public virtual bool user_aad_isSoftDeleted { get; set; }
        public virtual bool reactedUser_aad_isDeleted { get; set; }
        public virtual bool reactedUser_aad_isSoftDeleted { get; set; }
        public virtual string userPhoto48 { get; set; }
        public virtual string userPhoto96 { get; set; }
        public virtual string reactedUserPhoto48 { get; set; }
        public virtual string reactedUserPhoto96 { get; set; }
        public virtual string userDomain { get; set; }
        public virtual string reactedUserDomain { get; set; }

        public virtual string GetTableName()
        {
            // Returns the static view name, so callers get the same name the mapping and
            // CreateView use.
            return InteractionsByReactionsUserInfoChannelInfoViewMap.viewName;
        }

        /// <summary>
        /// Compares only the eight composite-key fields and returns false for null. Score, name and
        /// profile columns do not affect equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            InteractionsByReactionsUserInfoChannelInfoView info = (InteractionsByReactionsUserInfoChannelInfoView)obj;

            if (period == info.period && date == info.date && tenantId == info.tenantId && chatId == info.chatId && chatType == info.chatType && userId == info.userId && reactedUserId == info.reactedUserId && reactionType == info.reactionType) return true;

            else return false;
        }

        public override int GetHashCode()
        {
            // Joins tenant, team, chat, chat type, channel, user, reaction type and reacted user
            // with '|' separators and hashes the result. For example, tenant 3 and reaction type 2
            // contribute "3|" and "|2|" around the other parts.
            string value = tenantId.ToString() + "|" + TeamId.ToString() + "|" + chatId + "|" + chatType.ToString() + "|" +
                        channelId + "|" + userId.ToString() + "|" + reactionType.ToString() + "|" + reactedUserId.ToString();
            return value.GetHashCode();
        }
    }

    public class InteractionsByReactionsUserInfoChannelInfoViewMap : ClassMapping<InteractionsByReactionsUserInfoChannelInfoView>
    {
        /// <summary>
        /// Computed once at type initialisation from the table prefix plus the underscore form of
        /// the entity class name. Table() and CreateView both read it, so the mapping and the
        /// created view always agree on the name.
        /// </summary>
        public static string viewName = PersistentObjects.BaseObject.tablePrefix + Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(InteractionsByReactionsUserInfoChannelInfoView).Name);

        /// <summary>
        /// Returns true once the view is created, or false after logging any exception thrown along
        /// the way. The dropviewIfExists parameter defaults to true.
        /// </summary>
        public static bool CreateView(bool dropviewIfExists = true)
        {
            try
            {
                // A table holding the view's name is dropped whatever the flag says, so the name
                // is free for the view.
                if (DBService.CheckTableExists(viewName)) DBService.DropTable(viewName);
                // When the flag is false, an existing view is kept and the CREATE OR REPLACE
                // statement below redefines it.
                if (dropviewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);

                Utils.Log.Info("Creating View '{0}'...", viewName);

                // The placeholders are: {0} view, {1} reactions table, {2} user table, {3} channel
                // table, {4} chat table and {5} partition id. Both user joins are inner joins, so
                // a reaction whose user or reacted user has no row in the user table is left out.
                // The otheruser alias lets the user table be joined a second time, and its columns
                // are aliased so they do not collide with the first join's columns. The channel
                // and chat joins are left joins and keep unmatched rows. Channel ids are compared
                // case-insensitively through lower().
                String stm = @"CREATE OR REPLACE VIEW {0} 
                      AS SELECT
                    {1}.* ,{2}.user_principal_name,{2}.department as user_department,{2}.is_guest_user as user_is_guest_user,{3}.group_name as team_name1,{3}.display_name as channel_name1,{4}.topic as chat_topic,{4}.custom_topic_alias as chat_custom_topic,
                    {2}.aad_is_deleted as user_aad_is_deleted,{2}.aad_is_soft_deleted as user_aad_is_soft_deleted,{2}.photo48 as user_photo48,{2}.photo96 as user_photo96,{2}.user_domain_part as user_domain,
                    otheruser.aad_is_deleted as reacted_user_aad_is_deleted,otheruser.aad_is_soft_deleted as reacted_user_aad_is_soft_deleted,otheruser.photo48 as reacted_user_photo48,otheruser.photo96 as reacted_user_photo96,otheruser.user_domain_part as reacted_user_domain,
                    otheruser.user_principal_name as reacted_user_principal_name,otheruser.department as reacted_user_department,otheruser.is_guest_user as reacted_user_is_guest_user
                    from {1} 
                    join {2} on {2}.tenant_id = {1}.tenant_id AND {2}.object_id = {1}.user_id
                    join {2} otheruser on otheruser.tenant_id = {1}.tenant_id AND otheruser.object_id = {1}.reacted_user_id
                    left join {3} on {3}.tenant_id = {1}.tenant_id AND {3}.teams_id = {1}.team_id AND lower({3}.id) = lower({1}.channel_id) AND {3}.partition_id = {5}
                    left join {4} on {4}.tenant_id = {1}.tenant_id AND {4}.id = {1}.chat_id
";

                // FormatWith fills the placeholders in argument order. The partition id returned
                // for TeamsChannels limits the channel join to that single partition.
                stm = stm.FormatWith(viewName, InteractionsByReactionsMap.tableName, UserMap.tableName, TeamsChannelsMap.tableName, ChatInfoMap.tableName, PartitionRecordManager.GetUpdatedPartitionId<TeamsChannels>(-1));

                // The entity type is passed along with the statement, so the view is registered
                // against this class.
                DBService.CreateView(typeof(InteractionsByReactionsUserInfoChannelInfoView), stm);
            }
            catch (Exception ex)
            {
                Utils.Log.Exception(ex);
                return false;
            }
            return true;
        }

        public InteractionsByReactionsUserInfoChannelInfoViewMap()
        {
            // SchemaAction.None keeps NHibernate's schema tools from creating or altering this
            // object, because CreateView owns it.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            this.Table(viewName);
            // These eight fields form the row key and must stay in step with the fields compared
            // in Equals.
            this.ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.date);
                map.Property(x => x.tenantId);
                map.Property(x => x.chatId);
                map.Property(x => x.chatType);
                map.Property(x => x.userId);
                map.Property(x => x.reactedUserId);
                map.Property(x => x.reactionType);
            });

            // All remaining columns are mapped as plain, non-key properties.
            this.Property(x => x.reactionName);
            this.Property(x => x.TeamName);
            this.Property(x => x.ChannelName);
            this.Property(x => x.TeamId);
            this.Property(x => x.channelId);
            this.Property(x => x.count);
            this.Property(x => x.positiveScore);
            this.Property(x => x.negativeScore);
            this.Property(x => x.totalScore);
            this.Property(x => x.userPrincipalName);
            this.Property(x => x.userDepartment);
            this.Property(x => x.userIsGuestUser);
            this.Property(x => x.reactedUserPrincipalName);
            this.Property(x => x.reactedUserDepartment);
            this.Property(x => x.reactedUserIsGuestUser);
            this.Property(x => x.teamName1);
            this.Property(x => x.ChannelName1);
            this.Property(x => x.chatTopic);
            this.Property(x => x.chatCustomTopic);
            this.Property(x => x.user_aad_isDeleted);
            this.Property(x => x.user_aad_isSoftDeleted);
            this.Property(x => x.reactedUser_aad_isDeleted);
            this.Property(x => x.reactedUser_aad_isSoftDeleted);
            this.Property(x => x.userPhoto48);
            this.Property(x => x.userPhoto96);
            this.Property(x => x.reactedUserPhoto48);
            this.Property(x => x.reactedUserPhoto96);
            this.Property(x => x.userDomain);
            this.Property(x => x.reactedUserDomain);
        }
    }
}
