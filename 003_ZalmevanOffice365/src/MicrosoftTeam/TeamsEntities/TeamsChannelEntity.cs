/*
 * Models one monitored Teams channel as a syncable, costable entity. Identity and channel
 * statistics are mapped from source entity fields through MapFromEntity, while the last-message,
 * mention and reaction fields hold the latest channel activity. The delta-link state and
 * messageCollectionStartTime feed the Microsoft Graph delta URLs that the channel message sync
 * follows. SyncNow queues a TeamsChannelMessagesSyncJob limited to this team and channel. Equality
 * and hashing are both keyed on scope, team and channel.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.SyncJob;
using Zalmevan.Office365.Operations.Setup;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Util;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions;
using Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.TeamsEntities
{
    public class TeamsChannelEntity : CostableAndSyncQueueableMonitoringEntity<TeamsChannels>, IGenericLastActivityStats
        , IDeltalink
        , IResilienceChatDataCollection

    {
        /// <summary>
        /// TeamId and ChannelId, together with ScopeId, identify the row for Equals, GetHashCode
        /// and the SyncNow criterion.
        /// </summary>
        [MapFromEntity("TeamsId", true)]
        public virtual Guid TeamId { get; set; }

        [MapFromEntity("id", true)]
        public virtual string ChannelId { get; set; }

        [MapFromEntity("groupName")]
        public virtual string TeamDisplayName { get; set; }

        [MapFromEntity("displayName")]
        public virtual string ChannelDisplayName { get; set; }

        [MapFromEntity("createdDateTime")]
        public virtual DateTime createdDateTime { get; set; }

        [MapFromEntity("membershipTypeCode")] //Membership type.
        public virtual int membershipTypeCode { get; set; }

        [MapFromEntity("tabsCount")]
        public virtual int tabsCount { get; set; }

        [MapFromEntity("totalMemberCount")] 
        public virtual int totalMemberCount { get; set; }

        [MapFromEntity("ownerCount")] 
        public virtual int ownerCount { get; set; }

        [MapFromEntity("memberCount")]
        public virtual int memberCount { get; set; }

        [MapFromEntity("guestCount")]
        public virtual int guestCount { get; set; }

        [MapFromEntity("sharedChannelTypeCode")]
        public virtual int sharedChannelTypeCode { get; set; }

        [MapFromEntity("externalMemberCount")]
        public virtual int externalMemberCount { get; set; }

        public virtual bool isEnabled { get; set; }

        /// <summary>
        /// lastMessageCreatedDateTime also serves as the resume point in
        /// GetResumableLinkWhenNextLinkOnError.
        /// </summary>
        public virtual string lastMessageId { get; set; }
        public virtual DateTime lastMessageCreatedDateTime { get; set; }
        public virtual int lastmessageType { get; set; }
        public virtual string LastMessageEventDetailJson { get; set; }
        public virtual string lastMessage_body_contenttype { get; set; }
        public virtual string lastMessage_body_content { get; set; }
        public virtual string lastMessage_fromEntityid { get; set; }
        public virtual int lastMessage_fromEntityType { get; set; }

        public virtual string lastMentionedEntityId { get; set; }
        public virtual string lastMentionedMessageId { get; set; }
        public virtual int lastMentionedEntityType { get; set; }
        public virtual DateTime lastMentionedCreatedDateTime { get; set; }

        public virtual Guid lastReactedUserGuid { get; set; }
        public virtual DateTime lastReactionCreatedDateTime { get; set; }
        public virtual int lastReactionType { get; set; }
        public virtual string lastReactionMessageId { get; set; }

        public virtual string lastMentionedEntityDisplayName { get; set; }
        public virtual string lastReactedUserDisplayName { get; set; }
        public virtual string lastMessage_fromEntityDisplayName { get; set; }
        public virtual string lastMessage_fromEntityUpn { get; set; }
        public virtual string lastReactedUserUpn { get; set; }
        public virtual string lastMentionedEntityUpn { get; set; }
        

        #region NestedClass Properties

        /// <summary>
        /// Paging state for the message delta query, stored on the entity so that sync can continue
        /// across runs.
        /// </summary>
        public virtual string nextLink { get; set; }
        public virtual bool isDeltaLink { get; set; }
        public virtual string chatId { get; set; }
        public virtual bool IsAggregated { get; set; }
        /// <summary>
        /// DateTime.MinValue means no lower bound, and the generated links then carry no $filter.
        /// </summary>
        public virtual DateTime messageCollectionStartTime { get; set; }
        public virtual DateTime AggregationStartTime { get; set; }
        #endregion

        #region Overrides and interface methods

        /// <summary>
        /// Equal when ScopeType, ScopeId, TeamId and ChannelId all match. A non-null object of
        /// another type makes the direct cast throw instead of returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var tobj = (TeamsChannelEntity)obj;
            if (ScopeType == tobj.ScopeType && ScopeId == tobj.ScopeId && TeamId == tobj.TeamId && ChannelId == tobj.ChannelId)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Leaves ScopeType out but uses the other three Equals fields, so equal objects still hash
        /// alike. Example: scope 3, team g, channel "c" hashes the string "3|g|c".
        /// </summary>
        public override int GetHashCode()
        {
            return $"{ScopeId}|{TeamId}|{ChannelId}".GetHashCode();
        }

        /// <summary>
        /// Marks the entity as aggregated before it is handled.
        /// </summary>
        public override void Prepare()
        {
            IsAggregated = true;
        }

        /// <summary>
        /// The criterion under TeamsChannelMessagesSyncJob.CriterionKey restricts the job to this
        /// TeamId and ChannelId. The task runs in ScopeId on behalf of the current delegation user.
        /// It returns the task's success flag, with a success text or the task's own message.
        /// </summary>
        public override (bool, string) SyncNow()
        {
            var criterions = new Dictionary<string, object>
            {
                { TeamsChannelMessagesSyncJob.CriterionKey, Restrictions.Where<TeamsChannelEntity>(t => t.TeamId == TeamId && t.ChannelId == ChannelId) }
            };

            var res = TaskManager.Run<TeamsChannelMessagesSyncJob>(ScopeId, DelegationContext.GetCurrentContext().user.id, SyncSourceConfig.GetTaskName<TeamsChannelMessagesSyncJob>(false), taskData: criterions);

            return (res.isSuccess, res.isSuccess ? $"Sync started successfully for '{Name}'." : res.message);
        }

        /// <summary>
        /// Always returns false, whatever the entity's state.
        /// </summary>
        public override bool BeforeFullSync()
        {
            return false;
        }

        /// <summary>
        /// Builds the first delta request for the channel: 50 messages per page, with replies
        /// expanded, from messageCollectionStartTime when that is set.
        /// </summary>
        public virtual string GetInitLink()
        {
            string link = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(ScopeId)}teams/{TeamId}/channels/{ChannelId}/messages/delta?$top=50&$expand=replies";
            if (messageCollectionStartTime != DateTime.MinValue)
                link += $"&$filter=lastmodifieddatetime gt ##syncfrom##";
            // Without the filter the placeholder is absent and Replace changes nothing. The "Z" in
            // the format is literal text, so the DateTime is written as it is, with no conversion
            // to UTC.
            link = link.Replace("##syncfrom##", messageCollectionStartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
            return link;
        }

        /// <summary>
        /// Builds a fresh delta request used when a stored next link fails. It restarts after the
        /// newest known message, not from the beginning.
        /// </summary>
        public virtual string GetResumableLinkWhenNextLinkOnError()
        {
            string link = $"{MicrosoftEndpointUtil.GetMicrosoftGraphV10(ScopeId)}teams/{TeamId}/channels/{ChannelId}/messages/delta?$top=50&$expand=replies";
            // Example: with no last message (MinValue) but a start time set, the filter uses the
            // start time. With both at MinValue, the link has no filter.
            DateTime syncFrom = lastMessageCreatedDateTime != DateTime.MinValue ? lastMessageCreatedDateTime : messageCollectionStartTime;
            if(syncFrom != DateTime.MinValue)
                link += $"&$filter=lastmodifieddatetime gt ##syncfrom##";
            link = link.Replace("##syncfrom##", syncFrom.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture));
            return link;
        }

        /// <summary>
        /// Writes the changed properties through DynamicUpdate and always reports true.
        /// </summary>
        public virtual bool Update()
        {
            this.DynamicUpdate();
            return true;
        }

        /// <summary>
        /// Ignores its parameter and shows the team and channel names, for example "Currently
        /// syncing Sales &gt; General Messages".
        /// </summary>
        public override string GetEntitySyncingMessageFormat(string persistentModelInfoSingular)
        {
            return $"Currently syncing {TeamDisplayName} > {ChannelDisplayName} Messages";
        }

        #endregion
    }
}
