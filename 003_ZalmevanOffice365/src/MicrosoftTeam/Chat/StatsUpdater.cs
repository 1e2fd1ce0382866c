/*
 * Turns each synced Teams chat message into stored per-message statistics, and rolls stored rows
 * up into per-user, per-chat daily activity rows. ProcessData handles one message at a time. It
 * fills the message and derives link, copy-paste, reaction and mention figures, writing Reactions
 * and Mentions rows along the way; it then adds reading-time rows for channel messages, copies
 * sender and one-on-one recipient details from the chat window, masks the content and saves the
 * message. FirstLevelAggreationForScopedUserActivityTable is the batch path: three collectors
 * query Messages, InteractionsByMentions and InteractionsByReactions from a stored lower bound
 * onward, group them by chat, entity and day, and write UserToChatidActivityStats rows. That bound
 * lives in a FirstLevelAggreationForBaseTableScopedUserActivityInfo kept per tenant and sync type,
 * and every collector raises its nextAggregationDateTime to the newest day it wrote.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Chat.Data;
using Zalmevan.Office365.MicrosoftTeam.Chat.Helpers;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.Operations.Sync;
using NHibernate.Criterion;
using NHibernate.Linq;
using Projections = NHibernate.Criterion.Projections;
using PivotEntity = Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.Messages;
using PivotStat = Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.UserToChatidActivityStats;

namespace Zalmevan.Office365.MicrosoftTeam.Chat
{
    /// <summary>
    /// Keeps no state of its own; what the steps share lives on the Messages object passed in, or
    /// on the aggregation info object that ProfileTypeTenantManager stores between runs.
    /// </summary>
    public static class StatsUpdater
    {
        /// <summary>
        /// Order matters here. Transform and PopulateData run before every step that reads the
        /// message's fields. Every statistic and reading-time row is computed before
        /// MaskMessageContent acts on the content. The message is saved last, so the stored row
        /// carries the counts set by updateStats and the fields copied by
        /// PatchToUserInfoIfoneToOne.
        /// </summary>
        public static void ProcessData(
            PersistentObjects.Messages msg, object info)
        {
            msg.Transform(info);
            msg.PopulateData();
            updateStats(msg);

            PatchToUserInfoIfoneToOne(msg.chatWindow, msg);

            //Initialize engageduser count
            msg.engagedUserCount = msg.engagedUsersDistinct.Count;
            // The sender is not counted as engaged. With engagedUsersDistinct holding three
            // identities, one of them equal to msg.from, engagedUserCount ends at 2. With a null
            // sender, or a sender absent from the set, it stays at 3.
            if (msg.from != null && msg.engagedUsersDistinct.Contains(msg.from))
                msg.engagedUserCount--;

            //Update reading time for channel chat type
            UpdateChatTimeForChannelMessages(msg);

            //Initialize content visibility
            msg.chatWindow?.InitializeMessageVisibilitySettings();

            //Mask message content
            string originalMsg = "";
            // originalMsg has to be assigned before the call because C# requires an assigned
            // variable for a ref argument. ShouldEncryptMessage's result and whatever it leaves in
            // originalMsg are both handed to MaskMessageContent.
            msg.MaskMessageContent(msg.ShouldEncryptMessage(ref originalMsg), originalMsg);

            // Saved only after masking, so the stored row holds the content as MaskMessageContent
            // leaves it, together with all counts and flags set above.
            DBService.TryInsertOrUpdate(msg);

        }

        /// <summary>
        /// Writes one day-period readingTime row per engaged user of a channel message; other chat
        /// types return at once. The whole body sits inside a try/catch that logs and swallows any
        /// exception, so a failure here never stops ProcessData from masking and saving the
        /// message. Rows written before a failure stay written.
        /// </summary>
        private static void UpdateChatTimeForChannelMessages(Messages msg)
        {
            try
            {
                if (msg.chatType != (int)ChatType.channel)
                    return;

                // The set starts from the distinct engaged users and adds each reacting user. An
                // identity present in both sources is added once when IdentitySet equality matches
                // the two.
                var engaged = new HashSet<IdentitySet>(msg.engagedUsersDistinct);
                if (msg.reactions != null)
                {
                    foreach (var reaction in msg.reactions)
                    {
                        // The property pattern matches only when reaction, reaction.user and
                        // reaction.user.user are all non-null, so reactions without a user
                        // identity are skipped.
                        if (reaction is {user: {user: { }}})
                            engaged.Add(reaction.user);
                    }
                }

                foreach (var user in engaged)
                {
                    var identity = Messages.getTeamEntityIdentity(user, msg.TenantId);
                    // An identity that resolves to null, or to any entity type other than user,
                    // gets no reading-time row.
                    if (identity is not {TeamsEntityType: TeamsEntityType.user})
                        continue;

                    // Each row is created for the tenant, the message's local creation time, the
                    // chat, team, channel and user. Both readingTime and totalTime get this one
                    // message's reading time, so every engaged user of the message receives the
                    // same figure.
                    var readingTimePivot = UserToChatidActivityStats.Create(msg.TenantId
                        , msg.createdLocalDateTime, PeriodType.Day, TeamsActivityType.readingTime
                        , msg.chatId, msg.chatType, msg.channelIdentity_TeamsId, msg.channelIdentity_channelId
                        , identity.EntityId, identity.userGuid, identity.TeamsEntityType);
                    readingTimePivot.readingTime = msg.CalculateReadingTime();
                    readingTimePivot.totalTime = readingTimePivot.readingTime;
                    DBService.TryInsertOrUpdate(readingTimePivot);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Copies chat-window facts onto the message. With no chat window nothing is copied; with
        /// no member list only the external and guest presence flags are copied.
        /// </summary>
        private static void PatchToUserInfoIfoneToOne(ChatWindow source, Messages target)
        {
            if (source is null)
                return;

            target.isExternalUserPresentInaChat = source.isExternalUserPresentInaChat;
            target.isGuestUserPresentInaChat = source.isGuestUserPresentInaChat;

            if (source.members is null)
                return;

            foreach (ChatWindowMember member in source.members)
            {
                // The member whose userId equals the sender's entity id supplies the sender's mail
                // id and external and guest flags. It supplies fromEntityUpn only when that is
                // still null.
                if (member.userId == target.fromEntityId)
                {
                    target.fromUsermailId = member.memberUpn;
                    target.fromEntityUpn ??= member.memberUpn;
                    target.isFromUserIsExternal = member.isExternalUser;
                    target.isFromUserIsGuest = member.IsGuestUser;
                }
                else if (source.chatTypeInt == (int) ChatType.oneOnOne)
                {
                    // In a one-on-one chat every member other than the sender is written into the
                    // recipient fields through IToUserInfo. If several such members were listed,
                    // the last one in member order would remain; if the sender is not in the list,
                    // the recipient fields are still filled.
                    IToUserInfo toUserInfo = target;
                    toUserInfo.toUserId = member.userId;
                    toUserInfo.toUserUpn = member.memberUpn;
                    toUserInfo.toUserTenantGuid = member.tenantIdGuid;
                    toUserInfo.isToUserIsExternal = member.isExternalUser;
                    toUserInfo.isToUserIsGuest = member.IsGuestUser;
                }
            }
        }
        
        /// <summary>
        /// ExtractStats needs only the body, so it runs for every message. Reaction and mention
        /// rows are tied to a sender, so a null msg.from stops after ExtractStats and leaves the
        /// reaction and mention counts untouched.
        /// </summary>
        private static void updateStats(PersistentObjects.Messages msg)
        {
            ExtractStats(msg);
            if (msg.from == null)
                return;

            ReactionsStat(msg); 
            MentionsStat(msg);
        }

        /// <summary>
        /// All three checks need a non-empty body whose content type reads html in any letter case.
        /// hasHyperLink is set when a closing anchor tag appears, and linkSharedCount takes
        /// CheckOccurrences of that tag in the body.
        /// </summary>
        private static void ExtractStats(Messages msg)
        {
            if (!msg.body_content.IsNullOrEmpty() && msg.body_contentType.ToLower() == "html" &&
                msg.body_content.Contains("</a>"))
            {
                msg.hasHyperLink = true;
                msg.linkSharedCount = msg.body_content.CheckOccurrences("</a>");
            }

            if (!msg.body_content.IsNullOrEmpty() && msg.body_contentType.ToLower() == "html" &&
                msg.body_content.Contains("<div itemprop=\"copy-paste-block\">"))
            {
                // A copy-paste-block div marker anywhere in the html body is enough to flag the
                // whole message as copy-pasted.
                msg.isCopyPastedMessage = true;
            }

            if (!msg.body_content.IsNullOrEmpty() && msg.body_contentType.ToLower() == "html")
            {
                // The message-level emoji sentiment scoring runs here through
                // ExceptionUtil.JustTry, ahead of MentionsStat, which copies msg's body and
                // reaction score fields into each mention row.
                ExceptionUtil.JustTry(() => TeamsReactionsHelper.ParseEmojiSentimentScore(msg));
            }
        }

        /// <summary>
        /// Called for every mention, including those whose mentioned identity is null, since the
        /// caller passes mention.mentioned?.application; a null application writes nothing.
        /// Otherwise a TeamApp built from the application's id, display name and identity type goes
        /// to DBService.TryInsertOrUpdate, so an app mentioned several times is submitted once per
        /// mention.
        /// </summary>
        private static void UpdateApplicationInfo(ApplicationIdentitySet application)
        {
            if (application is null)
                return;
            var teamsApp = new TeamApp();
            teamsApp.id = application.id;
            teamsApp.displayName = application.displayName;
            teamsApp.applicationIdentityType = application.applicationIdentityType;
            DBService.TryInsertOrUpdate(teamsApp);
        }

        /// <summary>
        /// Writes one Reactions row per reaction that carries a user identity, and adds to the
        /// message's per-type reaction counters. Both the sender's id and the reacting user's id
        /// are parsed with new Guid, which throws FormatException on a non-GUID string. Nothing
        /// here catches that, so it ends ProcessData before the message is saved.
        /// </summary>
        private static void ReactionsStat(Messages msg)
        {
            if (msg.reactions == null || msg.from.user == null)
                return;

            // reactionCount is taken from this set rather than from msg.reactions, so reactions
            // skipped for a missing user are left out of it.
            var reactionStats = new HashSet<Reactions>();
            foreach (ChatMessageReaction reaction in msg.reactions)
            {
                if (reaction.user is null || reaction.user.user is null)
                    continue;
                
                var stat = new Reactions();
                stat.chatId = msg.chatId;
                stat.chatCustomTopic = msg.chatCustomTopic;
                stat.chatTopic = msg.ChatTopic;
                stat.chatType = msg.chatType;
                stat.syncType = msg.syncType;
                stat.TeamName = msg.TeamName;
                stat.ChannelName = msg.ChannelName;
                stat.TeamId = msg.channelIdentity_TeamsId;
                stat.ChannelId = msg.channelIdentity_channelId;
                stat.TenantId = msg.TenantId;
                stat.messageId = msg.id;

                stat.userId = new Guid(msg.from.user.id);
                // The UPN comes from UserIdCache first. It falls back to the chat window's member
                // email only when the cache returns null, and stays null when there is no chat
                // window.
                stat.userUpn = UserIdCache.getUpn(msg.TenantId, stat.userId, null) ??
                               msg.chatWindow?.GetMemberEmail(msg.from.user.id);
                stat.reactedUserId = new Guid(reaction.user.user.id);
                stat.reactedUserUpn = UserIdCache.getUpn(msg.TenantId, stat.reactedUserId, null) ?? 
                                      msg.chatWindow?.GetMemberEmail(reaction.user.user.id);
                stat.reactionType = reaction.reactionTypeInt;
                stat.basicReactionType = reaction.GetOnlyBasicReactionType();
                stat.reactionTypeString = reaction.reactionType;
                stat.reactionName = reaction.reactionName;
                stat.date = reaction.createdDateTime;
                // localDate is the reaction's creation time passed through DateTime.ToLocalTime,
                // so it depends on the server's time zone and on the Kind of createdDateTime.
                stat.localDate = stat.date.ToLocalTime();
                stat.messageLastModifiedDateTime = msg.lastModifiedDateTime;
                stat.reactionContentUrl = reaction.reactionContentUrl;

                // Per-reaction scoring runs before the row is saved, so the saved row includes
                // whatever scores it sets on stat.
                ExceptionUtil.JustTry(() => TeamsReactionsHelper.ParseEmojiSentimentScore(msg, stat));

                DBService.TryInsertOrUpdate(stat);

                // The reaction type codes map as 1 like, 2 angry, 3 sad, 4 laugh, 5 heart, 6
                // surprised and 7 other. Any other code adds to no per-type counter but is still
                // added to reactionStats below. Example: codes 1, 1 and 9 add 2 to
                // LikereactionCount and nothing to the other counters.
                switch (reaction.reactionTypeInt)
                {
                    case 1:
                        msg.LikereactionCount++;
                        break;
                    case 5:
                        msg.HeartreactionCount++;
                        break;
                    case 4:
                        msg.laughreactionCount++;
                        break;
                    case 2:
                        msg.AngryreactionCount++;
                        break;
                    case 3:
                        msg.sadreactionCount++;
                        break;
                    case 6:
                        msg.surprisedreactionCount++;
                        break;
                    case 7:
                        msg.otherReactionCount++;
                        break;
                }

                reactionStats.Add(stat);
            }

            msg.reactionCount = reactionStats.Count();
        }

        /// <summary>
        /// Builds at most one Mentions row per distinct mentioned entity id, collecting every
        /// distinct mention text for that id. Nothing is counted when mentions is null or when the
        /// sender resolves to no identity. Mentions whose target is missing or unresolvable are
        /// skipped, after their application, if any, is recorded. Rows are saved only after the
        /// loop, because the display name depends on texts from later mentions of the same entity.
        /// </summary>
        static
        void MentionsStat(Messages msg)
        {
            if (msg.mentions == null)
                return;

            Dictionary<string, List<string>> entityToMentions = new();
            var fromUser = Messages.getTeamEntityIdentity(msg.from, msg.TenantId);
            if (fromUser == null)
                return;

            List<Mentions> cachedEntities = new();
            foreach (ChatMessageMention mention in msg.mentions)
            {
                UpdateApplicationInfo(mention.mentioned?.application);

                if (mention.mentioned == null)
                    continue;

                var mentionedEntityIdentity = Messages.getTeamEntityIdentity(mention.mentioned, msg.TenantId);
                if (mentionedEntityIdentity == null)
                    continue;

                // A repeat mention of an entity already seen only adds its text, and only if that
                // text is new; flags and counters are not applied again. Example: mentions of one
                // user with texts x, y and x give one row, texts [x, y], and a single increment of
                // mentionedUsersCount.
                if (entityToMentions.ContainsKey(mentionedEntityIdentity.EntityId))
                {
                    if (!entityToMentions[mentionedEntityIdentity.EntityId].Contains(mention.mentionText))
                        entityToMentions[mentionedEntityIdentity.EntityId].Add(mention.mentionText);
                }
                else
                {
                    entityToMentions.Add(mentionedEntityIdentity.EntityId, new List<string> {mention.mentionText});
                    var mentionedStat = new Mentions();
                    mentionedStat.TenantId = msg.TenantId;
                    mentionedStat.messageId = msg.id;
                    mentionedStat.chatId = msg.chatId;
                    mentionedStat.chatTopic = msg.ChatTopic;
                    mentionedStat.chatCustomTopic = msg.chatCustomTopic;
                    mentionedStat.syncType = msg.syncType;
                    mentionedStat.TeamName = msg.TeamName;
                    mentionedStat.ChannelName = msg.ChannelName;
                    mentionedStat.chatType = msg.chatType;
                    mentionedStat.TeamId = msg.channelIdentity_TeamsId;
                    mentionedStat.ChannelId = msg.channelIdentity_channelId;
                    mentionedStat.mentionedEntityId = mentionedEntityIdentity.EntityId;
                    mentionedStat.mentionedUserUpn = mentionedEntityIdentity.upn ??
                                                     msg.chatWindow?.GetMemberEmail(mentionedEntityIdentity.EntityId);
                    mentionedStat.MentionedTeamsEntityType = (int) mentionedEntityIdentity.TeamsEntityType;
                    mentionedStat.MentionedEntityDisplayName = mentionedEntityIdentity.displayName;

                    // ApplicationMentionedCount is assigned 1 rather than incremented, so it stays
                    // at 1 however many distinct apps one message mentions.
                    if (mentionedEntityIdentity.TeamsEntityType == TeamsEntityType.app)
                    {
                        msg.isApplicationMentioned = true;
                        msg.ApplicationMentionedCount = 1;
                    }

                    // A mention counts as influential when its target carries a conversation or a
                    // tag. This is independent of the entity-type branch below, so a tag mention
                    // raises both InfluentialMentionsCount and tagMentionedCount.
                    if (mention.mentioned.conversation != null 
                        || mention.mentioned.tag != null)
                    {
                        msg.HasInfluentialMentions = true;
                        msg.InfluentialMentionsCount++;
                    }

                    // At most one of these four per-type counters grows per distinct entity; an
                    // app, or any other type, adds to none of them.
                    if (mentionedEntityIdentity.TeamsEntityType == TeamsEntityType.tag)
                        msg.tagMentionedCount++;
                    else if (mentionedEntityIdentity.TeamsEntityType == TeamsEntityType.team)
                        msg.TeamMentionedCount++;
                    else if (mentionedEntityIdentity.TeamsEntityType == TeamsEntityType.channel)
                        msg.ChannelMentionedCount++;
                    else if (mentionedEntityIdentity.TeamsEntityType == TeamsEntityType.user)
                        msg.mentionedUsersCount++;

                    //from user info: mentioner info
                    mentionedStat.EntityId = fromUser.EntityId;
                    // The mentioner fields come from the sender identity resolved once before the
                    // loop, so every mention row of this message shares them.
                    mentionedStat.userGuid = fromUser.userGuid;
                    mentionedStat.EntityUpn = fromUser.upn;
                    mentionedStat.teamsEntityType = (int) fromUser.TeamsEntityType;
                    mentionedStat.EntityDisplayName = fromUser.displayName;

                    // The row is dated at the last edit when one is recorded, with
                    // DateTime.MinValue meaning none; otherwise it is dated at creation.
                    mentionedStat.date = (msg.lastEditedDateTime != DateTime.MinValue) ? msg.lastEditedDateTime : msg.createdDateTime;
                    mentionedStat.localDate = mentionedStat.date.ToLocalTime();

                    // These copies read msg after ExtractStats and ReactionsStat have run in
                    // updateStats, so they carry whatever those steps set.
                    mentionedStat.importance = msg.importance;
                    mentionedStat.message_PositiveScore = msg.body_content_PositiveScore;
                    mentionedStat.message_NegativeScore = msg.body_content_NegativeScore;
                    mentionedStat.reaction_PositiveScore = msg.reactions_PositiveScore;
                    mentionedStat.reaction_NegativeScore = msg.reactions_NegativeScore;
                    mentionedStat.messageLastModifiedDateTime = msg.lastModifiedDateTime;
                    cachedEntities.Add(mentionedStat);
                }
            }

            // mentionsCount counts distinct mentioned entities, not mention entries: three
            // mentions of two users give 2.
            msg.mentionsCount = entityToMentions.Count;

            foreach (Mentions stat in cachedEntities)
            {
                // Every cached row's id was added to entityToMentions when the row was made. Each
                // display name therefore becomes its mention texts joined by spaces, replacing the
                // identity's display name; texts x and y give "x y".
                stat.MentionedEntityDisplayName = entityToMentions.ContainsKey(stat.mentionedEntityId)
                    ? String.Join(" ", entityToMentions[stat.mentionedEntityId])
                    : stat.MentionedEntityDisplayName;
                DBService.TryInsertOrUpdate(stat);
            }

            // The row objects saved above are also kept on the message itself.
            msg.transformedMentions = cachedEntities;
        }

        /// <summary>
        /// Carries the aggregation window for one tenant. previousAggregationDateTime is the lower
        /// bound the collectors query from, and nextAggregationDateTime is raised by each collector
        /// to the newest grouped day it writes. A fresh instance has both at DateTime.MinValue, so
        /// its first run reads every matching row.
        /// </summary>
        public class FirstLevelAggreationForBaseTableScopedUserActivityInfo
        {
            public DateTime previousAggregationDateTime;
            public DateTime nextAggregationDateTime;
            public int tenantId;

            /// <summary>
            /// When set, this criterion is added to all three collector queries; null leaves them
            /// bounded only by tenant, sync type and date.
            /// </summary>
            public ICriterion scopedChatWindowCriterion = null;

            public FirstLevelAggreationForBaseTableScopedUserActivityInfo(int tenantId)
            {
                this.tenantId = tenantId;
            }

            /// <summary>
            /// Starts the run with next equal to previous, so a run that finds no rows leaves the
            /// window where it was.
            /// </summary>
            public void beforeAggregation()
            {
                this.nextAggregationDateTime = this.previousAggregationDateTime;
            }

            /// <summary>
            /// Moves the lower bound to the newest day seen. The collectors filter with
            /// greater-or-equal, so that day is read and written again on the next run: if the
            /// newest grouped day was D, the next run queries from D onward.
            /// </summary>
            public void AfterAggregation()
            {
                this.previousAggregationDateTime = this.nextAggregationDateTime;
            }

            /// <summary>
            /// Keys depend only on syncType; syncType 3 gives the class name followed by ";3".
            /// Tenant and module are passed separately to ProfileTypeTenantManager.
            /// </summary>
            public static string getKey(int syncType)
            {
                return cacheNamePrefix + $";{syncType}";
            }

            const string cacheNamePrefix = nameof(FirstLevelAggreationForBaseTableScopedUserActivityInfo);

            /// <summary>
            /// Returns null when nothing is stored under the key for this tenant in the Teams
            /// module, which lets the caller create a fresh instance.
            /// </summary>
            internal static FirstLevelAggreationForBaseTableScopedUserActivityInfo Get(int tenantId, int syncType)
            {
                string key = getKey(syncType);

                if (!ProfileTypeTenantManager.HasKey(key, ModulesEnum.Teams, tenantId))
                    return null;
                return ProfileTypeTenantManager.Get<FirstLevelAggreationForBaseTableScopedUserActivityInfo>(
                    getKey(syncType), ModulesEnum.Teams, tenantId);
            }

            /// <summary>
            /// Stores the object under the sync-type key. The caller passes the info after
            /// AfterAggregation, so the advanced bound is what Get returns next time.
            /// </summary>
            public static void Put(int tenantId, int syncType, object data)
            {
                ProfileTypeTenantManager.Put(getKey(syncType), ModulesEnum.Teams, data, tenantId, true);
            }
        }

        /// <summary>
        /// Runs the message, mention and reaction roll-ups in that order against one shared info
        /// object; callers passing customScope need to call beforeAggregation first and
        /// AfterAggregation after, since the collectors only raise nextAggregationDateTime. With a
        /// null customScope the stored info for the tenant and sync type is loaded or created, and
        /// it is advanced and stored again after the run.
        /// </summary>
        public static void FirstLevelAggreationForScopedUserActivityTable(int tenantId, int syncType,
            FirstLevelAggreationForBaseTableScopedUserActivityInfo customScope = null)
        {
            // With a caller-supplied scope the stored window is neither read nor written; the
            // caller owns that object's bounds.
            var info = customScope;
            if (customScope is null)
            {
                info = FirstLevelAggreationForBaseTableScopedUserActivityInfo.Get(tenantId, syncType)
                       ?? new FirstLevelAggreationForBaseTableScopedUserActivityInfo(tenantId);
                // beforeAggregation runs only on the loaded or newly created info; a custom scope
                // is used exactly as it arrives.
                info.beforeAggregation();
            }

            // InfoActivity
            // Only for message
            // consider reply, copy paste, attachments, shared link count
            CollectAllMessageActivity(info, syncType);

            // InfluenceActivity
            // only for mentions
            CollectAllMentionsActivity(info, syncType);

            // CollaborationActivity
            // Only for reaction (even message)
            CollectAllReactionsActivity(info, syncType);

            // Only the stored info is advanced and saved. An exception part way through skips
            // this, so the stored lower bound stays where it was.
            if (customScope is null)
            {
                info.AfterAggregation();
                FirstLevelAggreationForBaseTableScopedUserActivityInfo.Put(tenantId, syncType, info);
            }
        }

        /// <summary>
        /// Rolls InteractionsByReactions rows into day-period UserToChatidActivityStats twice. The
        /// first pass groups by reactedUserId and fills the sent-reaction fields; the second groups
        /// by userId and fills the received-reaction fields.
        /// </summary>
        private static void CollectAllReactionsActivity(FirstLevelAggreationForBaseTableScopedUserActivityInfo info,
            int syncType)
        {
            // Builds the projection around the user column passed in. The row reader below indexes
            // values in the order these projections are added, so adding, removing or moving a
            // projection needs the reads changed to match.
            Func<System.Linq.Expressions.Expression<Func<InteractionsByReactions, object>>, IProjection>
                getReactionProjection = userid =>
                {
                    var properties = Projections.ProjectionList();
                    properties.AddManyGroupProperty<InteractionsByReactions>(
                        x => x.chatId,
                        x => x.chatType,
                        userid,
                        x => x.TeamId,
                        x => x.channelId);

                    properties.Add(Projections.Max<InteractionsByReactions>(x => x.TeamName));
                    properties.Add(Projections.Max<InteractionsByReactions>(x => x.ChannelName));
                    // Rows are grouped per day using the expression getDateTructFilter builds over
                    // the date column.
                    properties.Add(Projections.GroupProperty(
                        PeriodicDataCruncher<string, string>.getDateTructFilter(
                            "day",
                                "date",
                            false)));

                    // basicReactionType is part of the grouping, so each result row holds a single
                    // reaction type and its sums.
                    properties.Add(Projections.GroupProperty("basicReactionType"));

                    properties.Add(Projections.Sum("count"));
                    properties.Add(Projections.Sum("positiveScore"));
                    properties.Add(Projections.Sum("negativeScore"));
                    properties.Add(Projections.Sum("totalScore"));

                    return properties;
                };

            Action<bool> interactionsByReactions2UserToChatidActivityStats =
                isSentReactionAggregation =>
                {
                    IProjection projections = null;
                    if (isSentReactionAggregation)
                        projections = getReactionProjection(x => x.reactedUserId);
                    else
                        projections = getReactionProjection(x => x.userId);
                    // messageLevel
                    {
                        using var session = DBService.GetSession(false);
                        // Reads only rows of this tenant and sync type with period equal to 2 and
                        // a date at or after previousAggregationDateTime.
                        var criteria = session.CreateCriteria<InteractionsByReactions>()
                            .Add(Restrictions.Eq("tenantId", info.tenantId))
                            .Add(Restrictions.Ge("date", info.previousAggregationDateTime))
                            .Add(Restrictions.Eq("period", 2))
                            .Add(Restrictions.Eq("syncType", syncType))
                            .SetProjection(projections);
                        if (info.scopedChatWindowCriterion is not null)
                            criteria.Add(info.scopedChatWindowCriterion);

                        var results = criteria.List<object>();

                        foreach (object result in results)
                        {
                            var values = (object[]) result;
                            var reactions = new UserToChatidActivityStats();
                            reactions.syncType = syncType;
                            reactions.TenantId = info.tenantId;
                            reactions.period = (int) PeriodType.Day;

                            // Reads follow the projection order: chatId, chatType, user, TeamId,
                            // channelId, max TeamName, max ChannelName, day, basic type, then the
                            // count and three score sums.
                            int i = 0;
                            reactions.chatId = values[i++]?.ToString();
                            reactions.chatType = Convert.ToInt32(values[i++]);
                            reactions.EntityId = values[i++]?.ToString();
                            reactions.EntityType = (int) TeamsEntityType.user;
                            // TeamId must be a non-null GUID string. Otherwise ToString or new
                            // Guid throws, and the rest of the aggregation run stops.
                            reactions.TeamId = new Guid(values[i++].ToString());
                            reactions.ChannelId = values[i++]?.ToString();
                            reactions.TeamName = values[i++]?.ToString();
                            reactions.ChannelName = values[i++]?.ToString();
                            reactions.date = Convert.ToDateTime(values[i++]);

                            // The basic type picks both activityType and the per-type field that
                            // receives the summed count. Values outside the named types fall into
                            // the other-reactions fields.
                            TeamsChatReactions basicReaction = (TeamsChatReactions) Convert.ToInt32(values[i++]);
                            switch (basicReaction)
                            {
                                case TeamsChatReactions.like:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentLikeReactions;
                                        reactions.sentLikeCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedLikeReactions;
                                        reactions.receivedLikeReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.heart:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentHeartReactions;
                                        reactions.sentHeartCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedHeartReactions;
                                        reactions.receivedHeartReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.laugh:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentLaughReactions;
                                        reactions.sentLaughCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedLaughReactions;
                                        reactions.receivedLaughReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.angry:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentAngryReactions;
                                        reactions.sentAngryCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedAngryReactions;
                                        reactions.receivedAngryReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.sad:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentSadReactions;
                                        reactions.sentSadCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedSadReactions;
                                        reactions.receivedSadReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.surprised:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentSurprisedReactions;
                                        reactions.sentSurprisedCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int) TeamsActivityType.receivedSurprisedReactions;
                                        reactions.receivedSurprisedReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    break;
                                case TeamsChatReactions.other:
                                default:
                                    if (isSentReactionAggregation)
                                    {
                                        reactions.activityType = (int) TeamsActivityType.sentOtherReactions;
                                        reactions.sentOtherReactionsCount = Convert.ToInt64(values[i++]);
                                    }
                                    else
                                    {
                                        reactions.activityType = (int)
                                            TeamsActivityType.receivedOtherReactions;
                                        reactions.receivedOtherReactionsCount = Convert.ToInt64(values[i++]);
                                    }

                                    break;
                            }

                            if (isSentReactionAggregation)
                            {
                                // values[i - 1] re-reads the count the switch just consumed, so
                                // the overall sent or received count equals this row's per-type
                                // count. The three score sums follow it.
                                reactions.sentReactionsCount = Convert.ToInt64(values[i - 1]);
                                reactions.sentReaction_positiveScore = Convert.ToInt64(values[i++]);
                                reactions.sentReaction_negativeScore = Convert.ToInt64(values[i++]);
                                reactions.sentReaction_totalScore = Convert.ToInt64(values[i++]);
                            }
                            else
                            {
                                reactions.receivedReactionsCount = Convert.ToInt64(values[i - 1]);
                                reactions.receivedReaction_positiveScore = Convert.ToInt64(values[i++]);
                                reactions.receivedReaction_negativeScore = Convert.ToInt64(values[i++]);
                                reactions.receivedReaction_totalScore = Convert.ToInt64(values[i++]);
                            }

                            // The window's upper mark is shared with the other two collectors, so
                            // after a run it is the latest day written from any of the three
                            // sources.
                            if (info.nextAggregationDateTime < reactions.date)
                                info.nextAggregationDateTime = reactions.date;
                            DBService.TryInsertOrUpdate(reactions);
                        }

                    }
                };

            // Sent reactions are written before received ones; both passes use the same window and
            // the same scope criterion.
            interactionsByReactions2UserToChatidActivityStats(true);
            interactionsByReactions2UserToChatidActivityStats(false);
        }


        /// <summary>
        /// Writes one mentionCount row per chat, mentioned entity, team, channel and day. Each row
        /// holds how often the entity was mentioned and the summed message and reaction scores of
        /// those mentions.
        /// </summary>
        private static void CollectAllMentionsActivity(
            FirstLevelAggreationForBaseTableScopedUserActivityInfo info, int syncType)
        {
            var properties = Projections.ProjectionList();
            properties.AddManyGroupProperty<InteractionsByMentions>(
                x => x.chatId,
                x => x.chatType,

                x => x.MentionedEntityId,
                x => x.MentionedEntityType,
                x => x.TeamId,
                x => x.channelId);

            properties.Add(Projections.Max<InteractionsByMentions>(x => x.TeamName));
            properties.Add(Projections.Max<InteractionsByMentions>(x => x.ChannelName));

            properties.Add(Projections.GroupProperty(
                PeriodicDataCruncher<string, string>.getDateTructFilter(
                    "day", 
                        "date",
                    false)));

            properties.Add(Projections.Sum("count"));
            properties.Add(Projections.Sum("message_PositiveScore"));
            properties.Add(Projections.Sum("message_NegativeScore"));
            properties.Add(Projections.Sum("message_TotalScore"));
            properties.Add(Projections.Sum("reaction_PositiveScore"));
            properties.Add(Projections.Sum("reaction_NegativeScore"));
            properties.Add(Projections.Sum("reaction_TotalScore"));

            using var session = DBService.GetSession(false);
            // Uses the same window as the reaction collector: tenant, sync type, period 2, and a
            // date at or after the stored lower bound.
            var mentions = session.CreateCriteria<InteractionsByMentions>()
                .Add(Restrictions.Eq("tenantId", info.tenantId))
                .Add(Restrictions.Ge("date", info.previousAggregationDateTime))
                .Add(Restrictions.Eq("period", 2))
                .Add(Restrictions.Eq("syncType", syncType))
                .SetProjection(properties);
            if (info.scopedChatWindowCriterion is not null)
                mentions.Add(info.scopedChatWindowCriterion);

            var results = mentions.List<object>();

            foreach (object result in results)
            {
                var values = (object[])result;
                var activity = new UserToChatidActivityStats();
                activity.syncType = syncType;
                activity.TenantId = info.tenantId;
                activity.period = (int)PeriodType.Day;
                activity.activityType = (int)TeamsActivityType.mentionCount;

                // Reads follow the projection order: six grouped columns, two max names, the day,
                // then the count and six score sums. Unlike the reaction rows, EntityType comes
                // from the data here.
                int i = 0;
                activity.chatId = values[i++]?.ToString();
                activity.chatType = Convert.ToInt32(values[i++]);
                activity.EntityId = values[i++]?.ToString();
                activity.EntityType = Convert.ToInt32(values[i++]);
                activity.TeamId = new Guid(values[i++].ToString());
                activity.ChannelId = values[i++]?.ToString();
                activity.TeamName = values[i++]?.ToString();
                activity.ChannelName = values[i++]?.ToString();
                activity.date = Convert.ToDateTime(values[i++]);

                // The entity on this row is the one mentioned, so the figures go into the
                // AsMentionee fields.
                activity.AsMentioneeCount = Convert.ToInt64(values[i++]);
                activity.AsMentionee_mention_PositiveScore = Convert.ToInt64(values[i++]);
                activity.AsMentionee_mention_NegativeScore = Convert.ToInt64(values[i++]);
                activity.AsMentionee_mention_TotalScore = Convert.ToInt64(values[i++]);
                activity.AsMentionee_reaction_PositiveScore = Convert.ToInt64(values[i++]);
                activity.AsMentionee_reaction_NegativeScore = Convert.ToInt64(values[i++]);
                activity.AsMentionee_reaction_TotalScore = Convert.ToInt64(values[i++]);

                if (info.nextAggregationDateTime < activity.date)
                    info.nextAggregationDateTime = activity.date;
                DBService.TryInsertOrUpdate(activity);
            }
        }

        /// <summary>
        /// Writes one sentMessageCount row per chat, sender entity, team, channel, recipient and
        /// day. For one-on-one chats it also writes a matching receivedMessageCount row for the
        /// recipient. Messages whose sender type is UnKnown are left out; the window uses
        /// createdLocalDateTime and has no period filter.
        /// </summary>
        private static void CollectAllMessageActivity(
            FirstLevelAggreationForBaseTableScopedUserActivityInfo info, int syncType)
        {
            var properties = Projections.ProjectionList();
            // toUserId is grouped so that one-on-one messages split by recipient. It is read into
            // a local variable and never stored on the sender's row.
            properties.AddManyGroupProperty<Messages>(
                x => x.chatId,
                x => x.chatType,
                x => x.fromEntityId,
                x => x.fromEntityType,
                x => x.channelIdentity_TeamsId,
                x => x.channelIdentity_channelId,
                x => x.toUserId);

            properties.Add(Projections.Max<Messages>(x => x.TeamName));
            properties.Add(Projections.Max<Messages>(x => x.ChannelName));

            // Messages are bucketed per day over createdLocalDateTime, the same column the window
            // filter uses.
            properties.Add(Projections.GroupProperty(
                PeriodicDataCruncher<string, string>.getDateTructFilter(
                    "day",
                    "createdLocalDateTime",
                    false)));

            // RowCountInt64 gives the number of messages in the group. The plain sums that follow
            // add stored per-message values, for example WordCount over all of that sender's
            // messages for the day.
            properties.Add(Projections.RowCountInt64());
            properties.AddManySumProperty<Messages>(
                x => x.isPostMessage,
                x => x.WordCount,
                x => x.LetterCount,
                x => x.linkSharedCount);

            // Each conditional sum adds 1 per matching message and 0 otherwise, so three replies
            // in a group give a reply count of 3.
            properties = properties.AddconditionalSum<Messages>(
                obj => obj.replyToId != null, 1L, 0L);
            properties = properties.AddconditionalSum<Messages>(
                obj => obj.isCopyPastedMessage == true, 1L, 0L);

            properties.AddManySumProperty<Messages>(
                x => x.mentionsCount,
                x => x.mentionedUsersCount,
                x => x.ApplicationMentionedCount,
                x => x.TeamMentionedCount,
                x => x.ChannelMentionedCount,
                x => x.tagMentionedCount,
                x => x.InfluentialMentionsCount,
                x => x.attachmentsCount,
                x => x.ThreadStartedCount,
                x => x.HighImportantMessage,
                x => x.urgentImportantanceMessage,
                x => x.body_content_PositiveScore,
                x => x.body_content_NegativeScore,
                x => x.body_content_TotalScore,
                x => x.referenceAttachmentCount
            );

            using var session = DBService.GetSession(false);
            var messages = session.CreateCriteria<PivotEntity>()
                .Add(Restrictions.Eq("TenantId", info.tenantId))
                .Add(Restrictions.Not(Restrictions.Eq("fromEntityType",
                    (int) TeamsEntityType.UnKnown)))
                .Add(Restrictions.Ge("createdLocalDateTime", info.previousAggregationDateTime))
                .Add(Restrictions.Eq("syncType", syncType))
                .SetProjection(properties);
            if (info.scopedChatWindowCriterion is not null)
                messages.Add(info.scopedChatWindowCriterion);

            var results = messages.List<object>();
            foreach (object result in results)
            {
                var values = (object[]) result;
                var pivot = new UserToChatidActivityStats();
                pivot.syncType = syncType;
                pivot.TenantId = info.tenantId;
                pivot.period = (int) PeriodType.Day;
                pivot.activityType = (int) TeamsActivityType.sentMessageCount;

                // Reads follow the projection order: seven grouped columns, two max names, the
                // day, the row count, four sums, two conditional sums, then fifteen more sums.
                int i = 0;
                pivot.chatId = values[i++]?.ToString();
                pivot.chatType = Convert.ToInt32(values[i++]);
                pivot.EntityId = values[i++]?.ToString();
                pivot.EntityType = Convert.ToInt32(values[i++]);
                pivot.TeamId = new Guid(values[i++].ToString());
                pivot.ChannelId = values[i++]?.ToString();
                string? toUserId = values[i++]?.ToString();
                pivot.TeamName = values[i++]?.ToString();
                pivot.ChannelName = values[i++]?.ToString();
                pivot.date = Convert.ToDateTime(values[i++]);
                
                pivot.MessageCount = Convert.ToInt64(values[i++]);
                // For one-on-one chats the sender's total equals its sent count; other chat types
                // leave oneToOneTotalMessageCount unset.
                if (pivot.chatType == (int)ChatType.oneOnOne)
                    pivot.oneToOneTotalMessageCount = pivot.MessageCount;

                // Example: a sender who sent four one-on-one messages to one recipient on a day
                // gets MessageCount 4 and oneToOneTotalMessageCount 4. The recipient gets a row
                // with oneToOnereceivedMessageCount 4 and oneToOneTotalMessageCount 4.
                if (!toUserId.IsNullOrEmpty() && pivot.chatType == (int)ChatType.oneOnOne)
                {
                    // A recipient id that is not a GUID gives Guid.Empty instead of throwing. The
                    // recipient row is created with Guid.Empty as team and a null channel.
                    var toUserGuid = ExceptionUtil.Try(() => new Guid(toUserId), Guid.Empty);
                    var toUserPivot = UserToChatidActivityStats.Create(info.tenantId, pivot.date, PeriodType.Day,
                        TeamsActivityType.receivedMessageCount, pivot.chatId, pivot.chatType,
                        Guid.Empty, null, toUserId, toUserGuid, TeamsEntityType.user);
                    toUserPivot.oneToOnereceivedMessageCount = pivot.MessageCount;
                    toUserPivot.oneToOneTotalMessageCount = pivot.MessageCount;
                    DBService.TryInsertOrUpdate(toUserPivot);
                }

                // The index resumes right after the row count, since creating the recipient row
                // above consumed no values.
                pivot.PostMessageCount = Convert.ToInt64(values[i++]);
                pivot.SentWordCount = Convert.ToInt64(values[i++]);
                pivot.SentLetterCount = Convert.ToInt64(values[i++]);
                pivot.TotalLinkSent = Convert.ToInt64(values[i++]);
                pivot.ReplyMessageCount = Convert.ToInt64(values[i++]);
                pivot.CopyPasteMessageCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToUsersCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToAppCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToTeamCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToChannelCount = Convert.ToInt64(values[i++]);
                pivot.mentionedToTagsCount = Convert.ToInt64(values[i++]);
                pivot.InfluencedmentionedToCount = Convert.ToInt64(values[i++]);
                pivot.attachmentsSentCount = Convert.ToInt64(values[i++]);
                pivot.StartedThreadCount = Convert.ToInt64(values[i++]);
                pivot.sentHighImportanceMessagesCount = Convert.ToInt64(values[i++]);
                pivot.sentUrgentImportanceMessagesCount = Convert.ToInt64(values[i++]);
                pivot.message_PositiveScore = Convert.ToInt64(values[i++]);
                pivot.message_NegativeScore = Convert.ToInt64(values[i++]);
                pivot.message_TotalScore = Convert.ToInt64(values[i++]);
                pivot.referenceAttachmentCount = Convert.ToInt64(values[i++]);
                // Advances the shared upper mark by local creation day, the same way the other
                // collectors advance it by their date column.
                if (info.nextAggregationDateTime < pivot.date)
                    info.nextAggregationDateTime = pivot.date;
                DBService.TryInsertOrUpdate(pivot);
            }
        }
    }
}
