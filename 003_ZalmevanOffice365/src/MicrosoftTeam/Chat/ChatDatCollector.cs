/*
 * Collects Microsoft Teams chat and channel messages for one tenant through Microsoft Graph and
 * stores chats, members, messages and activity stats. A collector is built per user or channel and
 * shares a ChatDatCollectorCache, so a chat seen through one user is not processed again for
 * another. For users, chats are paged from Graph and compared with stored chats; then members and
 * messages are synced and a checkpoint can stop the paging early. Channels resume from a saved
 * next or delta link. Every message path ends in the private Collect, which filters by
 * allowedMessageCollectionStartTime; callers must set that field before calling it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.ProductCore.Entity;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Util;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Common.Utils;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.MicrosoftTeam.Chat
{
    /// <summary>
    /// Each instance is bound to one tenant, and its endpoint properties are built from tenantId
    /// when read. Instance fields such as syncingEntity and allowedMessageCollectionStartTime are
    /// rewritten during a run, so one instance should process one entity at a time.
    /// </summary>
    public class ChatDatCollector
    {

        public int tenantId;
        public Guid tenantGuid;
        /// <summary>
        /// Endpoint templates use {0} for a chat, user or team id and, in the chat-info ones, {1}
        /// for an extra $expand suffix such as ",members"; they are filled with FormatWith.
        /// </summary>
        public string UsageChatMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "chats/{0}/messages?$top=50"; } }

        public string betaChatMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "chats/{0}/messages?$top=50"; } }
        public string UsageChatInfoEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/{0}/chats?$top=50&$expand=lastMessagePreview{1}"; } }
        public string betaChatInfoEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/{0}/chats?$top=50&$expand=lastMessagePreview{1}"; } }
        public string betaChatMemberEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "chats/{0}/members"; } }
        public string UsageChatMemberEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "chats/{0}/members"; } }
        public string UsageChannelMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/{0}/channels/{1}/messages/delta?$top=50&$expand=replies"; } }
        public string betaChannelMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "teams/{0}/channels/{1}/messages/delta?$top=50&$expand=replies"; } }
        public string UsageMailboxTeamsChatMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/{0}/mailFolders/TeamsMessagesData/messages/delta?$expand=mentions,attachments"; } }
        public string betaMailboxTeamsChatMessageEndpoint { get { return MicrosoftEndpointUtil.GetMicrosoftGraphBeta(tenantId) + "users/{0}/mailFolders/TeamsMessagesData/messages/delta?$expand=mentions,attachments"; } }
        /// <summary>
        /// A new dictionary is built on every read, so callers can change it without affecting
        /// other requests.
        /// </summary>
        public static Dictionary<string, string> preferHeader { get => new Dictionary<string, string> { { "Prefer", "include-unknown-enum-members" } }; }
        /// <summary>
        /// Gives DateTime.MinValue (collect everything) in dev mode or when the collect-all config
        /// key exists. Otherwise it gives UTC midnight 90 days back: a read at 14:30 UTC gives
        /// 00:00 on the day 90 days earlier.
        /// </summary>
        public static DateTime dataCollectionStartDate
        {
            get
            {
                if (AppConfig.IsDevMode || AppConfig.HasConfig("teams-deepinsights-chat-collectAll"))
                    return DateTime.MinValue;
                DateTime last90DaysDate = DateTime.UtcNow;
                return last90DaysDate.AddDays(-90).Date;
            }            
        }


        /// <summary>
        /// Fixed once in the constructor from dataCollectionStartDate and used as the default
        /// messageCollectionStartTime for channels, users and chats that have none.
        /// </summary>
        public DateTime last90DaysDate;

        public ChatDatCollectorCache cacheData;
        public TaskInfo taskInfo;
        /// <summary>
        /// Lower bound on a message's creation date for the private Collect. It is set by
        /// CollectChannelMessages and SyncChatInfo before each collection. On the expresso path it
        /// keeps its default DateTime.MinValue, so nothing is filtered there.
        /// </summary>
        public DateTime allowedMessageCollectionStartTime;
        /// <summary>
        /// The user whose chats are being scanned; SyncChatInfo and StartMessageSync read it, so
        /// they rely on CollectUserChatMessages setting it first.
        /// </summary>
        public TeamsUserEntity syncingEntity;

        public ChatDatCollector(int tenantId, ChatDatCollectorCache cache)
        {
            this.tenantId = tenantId;
            // The tenant GUID is resolved once here and compared with each chat's tenantGuid
            // during user scans.
            tenantGuid = ScopeInfoCache<TenantInfo>.Get(tenantId).TenantGuid;
            cacheData = cache;
            taskInfo = TaskContext.GetCurrent();
            // Clears the current task's client detail text while keeping its message.
            taskInfo.UpdateClients(taskInfo.message, "");
            last90DaysDate = dataCollectionStartDate;
        }

        /// <summary>
        /// Entry point for one user; any exception is logged and swallowed, so one failing user
        /// does not stop the caller's loop.
        /// </summary>
        public static void Collect(TeamsUserEntity user, ChatDatCollectorCache cacheData)
        {
            try
            {
                ChatDatCollector dataCollector = new ChatDatCollector(user.ScopeId, cacheData);
                dataCollector.CollectUserChatMessages(user);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        public static void Collect(TeamsChannelEntity channelEntity, ChatDatCollectorCache cacheData)
        {
            try
            {
                ChatDatCollector dataCollector = new ChatDatCollector(channelEntity.ScopeId, cacheData);
                dataCollector.CollectChannelMessages(channelEntity);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        /// <summary>
        /// Resumes from channelEntity.nextLink when one is saved, otherwise starts from
        /// GetInitLink. Because the entity is passed to Collect as info, an IDeltalink entity lets
        /// paging record the next or delta link. Stats are parsed even when no message arrived, in
        /// which case all three tracked messages are null.
        /// </summary>
        public void CollectChannelMessages(TeamsChannelEntity channelEntity)
        {
            try
            {
                Log.Info($"T: {tenantId} Scanning messages of Team :{channelEntity.TeamDisplayName}, Channel : {channelEntity.ChannelDisplayName}");

                // chatId is only derived from the team and channel ids when it has not been stored
                // yet.
                channelEntity.chatId = channelEntity.chatId ?? Messages.GetChatId(channelEntity.TeamId.ToString(), channelEntity.ChannelId); ;
                // A channel with no start time gets the 90-day bound at date precision, and that
                // value is saved on the entity.
                channelEntity.messageCollectionStartTime = channelEntity.messageCollectionStartTime != DateTime.MinValue ? channelEntity.messageCollectionStartTime : last90DaysDate.Date;
                allowedMessageCollectionStartTime = channelEntity.messageCollectionStartTime;
                var nextLinkToUse = channelEntity.nextLink ?? channelEntity.GetInitLink();

                Messages lastMessage = null, lastMention = null, lastReaction = null, firstMessage = null;
                // The before-insert callback accepts every message; the after-insert one keeps the
                // last message seen and the last one that had mentions or reactions for
                // ParseStats, and logs an audit event per message.
                Collect(channelEntity, nextLinkToUse, (Messages msg) =>
                {
                    return true;
                }, (Messages msg) =>
                {
                    lastMessage = msg;
                    if (msg.transformedMentions != null && msg.transformedMentions.Count != 0) lastMention = msg;
                    if (msg.reactions != null && msg.reactions.Count != 0) lastReaction = msg;
                    EventMessageAudit.TraceEvent(null, msg);
                    firstMessage = firstMessage ?? msg;
                    return true;
                });

                // The entity is only flagged for aggregation and saved when at least one message
                // was inserted.
                if (firstMessage != null)
                {
                    MarkAggregationNeeded(channelEntity);
                    channelEntity.Update();
                }
                TeamsMessagesLastActivityStatsParser channelLastActivityStatsParser = new TeamsMessagesLastActivityStatsParser(channelEntity);
                channelLastActivityStatsParser.ParseStats(lastMessage, lastMention, lastReaction);

            }
            catch (Exception ex)
            {
                Log.Error($"verify; Error occurred while channel syc id :{channelEntity.TeamId}; {channelEntity.ChannelId}");
                Log.Exception(ex);
            }
        }

        private static void TryGetForProtectedAccess(int tenantID)
        {
        }
        /// <summary>
        /// For each chat the user's Graph listing returns, newer previews update the user's
        /// recent-chat marker. Chats already handled through the shared cache are then skipped.
        /// Chats not yet stored are transformed and synced as initial; stored ones are synced
        /// against their saved copy. A failure on one chat is logged and the loop goes on to the
        /// next.
        /// </summary>
        public void CollectUserChatMessages(TeamsUserEntity userEntity)
        {
            try
            {
                syncingEntity = userEntity;
                Log.Info($"T: {tenantId} Scanning {userEntity.userPrincipalName}");

                // Stored chats the user belongs to, keyed by chat id and with members attached,
                // act as the previous state for comparison.
                Dictionary<string, ChatWindow> chatWindows = GetAllChatWindowByUser(userEntity.userId.ToString());
                chatWindows = chatWindows ?? new Dictionary<string, ChatWindow>();
                var formattedUri = formatChatWindowUri(userEntity);
                ChatWindow mostLatestChat = null;
                bool checkPointReached = false;
                foreach (ChatWindow chat in GraphClient.GetWithNextLink<ChatWindow>(userEntity.ScopeId, formattedUri, null, preferHeader, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication, true, 5, DelegatedServiceApp.Module.None))
                {
                    try
                    {
                        if (chat.tenantGuid == Guid.Empty) continue;
                        const string sampleInvalidGuidAsStr = "860aa8f1-59ae-4bae-85c6-46702e4106a0";
                        if (tenantGuid == (new Guid(sampleInvalidGuidAsStr)) && chat.id == "19:64a2f8f0-3e1e-40c8-ae77-c08591e5e638_69b4596a-4292-40e9-ada1-32376a8b0ea5@unq.gbl.spaces") continue;
                        // This runs before the distinct-chat check, so the user's newest chat
                        // preview is tracked even for chats another user already processed.
                        if (chat.lastMessagePreview != null && chat.lastMessagePreview.createdDateTime > userEntity.recentChatWindowLastMsgDateTime)
                        {
                            userEntity.recentChatWindowLastMsgDateTime = chat.lastMessagePreview.createdDateTime;
                            // Prefers the stored chat, with its members, over the remote one when
                            // handing the newest chat to Populate.
                            mostLatestChat = chatWindows.ContainsKey(chat.id) ? chatWindows[chat.id] : chat; ;
                        }
                        if (cacheData.distinctChatIds.Contains(chat.id)) continue;
                        // Marked before syncing, so a chat that throws during sync is still not
                        // retried for other users sharing the same cache.
                        cacheData.distinctChatIds.Add(chat.id);
                        if (chatWindows.NotContainsKey(chat.id))
                        {
                            chat.Transform(tenantId);
                            // If the user is not in the chat's member list, a member record
                            // flagged IsRemovedMember is added for them.
                            if (TryIfUserIsRemovedFromChat(userEntity, chat)) { }
                            chat.IsAggregated = true;
                            SyncChatInfo(chat, chat, isInitialSync: true, checkPointReached: ref checkPointReached);
                        }
                        else
                        {
                            SyncChatInfo(chat, chatWindows[chat.id], isInitialSync: false, checkPointReached: ref checkPointReached);
                        }
                        // Set by StartMessageSync when a chat's newest message matches the stored
                        // maximum after initial sync; remaining chats in the listing are then not
                        // visited.
                        if (checkPointReached)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("verify; Error occurred while entity chat sync :" + userEntity.userPrincipalName + " ; chat id :" + chat.id);
                        Log.Exception(ex);
                    }
                }
                // Called even when no chat had a newer preview, in which case mostLatestChat is
                // null.
                userEntity.Populate(mostLatestChat);
            }
            catch (Exception ex)
            {
                Log.Error("verify; Error occurred while entity :" + userEntity.userPrincipalName + " sync");
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// syncType 1 resets every user of the tenant so the next run acts as an initial chat sync,
        /// and also deletes all stored chat windows and members. syncType 2 clears each channel's
        /// saved link and start time. For any syncType, messages, audits, reactions, mentions,
        /// interactions and activity stats are deleted only where their syncType matches, so data
        /// of the other type is kept.
        /// </summary>
        public static void PrepareFullSync(int tenantId, int syncType)
        {
            if (syncType == 1)
            {
                foreach (TeamsUserEntity user in DBService.FetchDatabaseItems<TeamsUserEntity>(Restrictions.Eq("ScopeId", tenantId)))
                {
                    user.recentChatWindowLastMsgDateTime = DateTime.MinValue;
                    user.nextSyncDateTime_exp = DateTime.MinValue;
                    user.isNewToTheTable_byChatSyncContext = true;
                    user.isInitialSyncExecuted = false;
                    DBService.Update(user, true);
                }
            }
            if (syncType == 2)
            {
                foreach (TeamsChannelEntity channel in DBService.FetchDatabaseItems<TeamsChannelEntity>(Restrictions.Eq("ScopeId", tenantId)))
                {
                    channel.nextLink = null;
                    channel.isDeltaLink = false;
                    channel.IsAggregated = true;
                    channel.AggregationStartTime = DateTime.MinValue;
                    channel.messageCollectionStartTime = DateTime.MinValue;
                    DBService.Update(channel, true);
                }
            }
            // Joins the tenant restriction with syncType equality in a single Conjunction.
            // Property names differ in case per entity ("TenantId" or "tenantId") and must match
            // each mapping.
            Func<ICriterion, ICriterion> withSyncType = (ICriterion criterion) =>
            {
                Conjunction conjunction = new Conjunction();
                conjunction.Add(criterion);
                conjunction.Add(Restrictions.Eq("syncType", syncType));
                return conjunction;
            };
            DBService.DeleteDatabaseItems<Messages>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
            if (syncType == 1)
            {
                DBService.DeleteDatabaseItems<ChatWindowMember>(Restrictions.Eq("TenantId", tenantId));
                DBService.DeleteDatabaseItems<ChatWindow>(Restrictions.Eq("TenantId", tenantId));
            }
            DBService.DeleteDatabaseItems<EventMessageAudit>(withSyncType(Restrictions.Eq("tenantId", tenantId)));
            DBService.DeleteDatabaseItems<Reactions>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
            DBService.DeleteDatabaseItems<Mentions>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
            DBService.DeleteDatabaseItems<InteractionsByMentions>(withSyncType(Restrictions.Eq("tenantId", tenantId)));
            DBService.DeleteDatabaseItems<InteractionsByReactions>(withSyncType(Restrictions.Eq("tenantId", tenantId)));
            DBService.DeleteDatabaseItems<UserToChatidActivityStats>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
            DBService.DeleteDatabaseItems<ChatidActivityStats>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
            DBService.DeleteDatabaseItems<UserActivityStats>(withSyncType(Restrictions.Eq("TenantId", tenantId)));
        }

        public static object lockobj = new object();

        /// <summary>
        /// String to format using UserId, ExpandMemberString
        /// ExpandMemberString can be => ",members"
        /// </summary>
        private string formatChatWindowUri(TeamsUserEntity userEntity)
        {
            // Members are expanded only until isInitialSyncExecuted is set; later listings pass an
            // empty suffix.
            if (!userEntity.isInitialSyncExecuted)
            {
                return UsageChatInfoEndpoint.FormatWith(userEntity.userId, ",members"); //Expanding members only for the first time for performance reasons
            }
            return UsageChatInfoEndpoint.FormatWith(userEntity.userId, "");
        }


        /// <summary>
        /// Compares two DateTimes down to the whole second and ignores milliseconds: 12:00:05.100
        /// and 12:00:05.900 are equal, while 12:00:05.900 and 12:00:06.000 are not. Kind is not
        /// compared.
        /// </summary>
        public static bool EqualsUptoSeconds(DateTime dateTime, DateTime dateTimeToCompare)
        {
            if (dateTime.Date != dateTimeToCompare.Date) return false;
            else if (dateTime.Hour != dateTimeToCompare.Hour) return false;
            else if (dateTime.Minute != dateTimeToCompare.Minute) return false;
            else if (dateTime.Second != dateTimeToCompare.Second) return false;//Should not going to compare millisecond differences
            return true;
        }
        /// <summary>
        /// chat => remote Chat, lastSyncChatInfo => From RealTimeDb. Always equals must performed with remoteChat object
        /// </summary>
        private void SyncChatInfo(ChatWindow chat, ChatWindow lastSyncChatInfo, bool isInitialSync, ref bool checkPointReached, bool ConsiderLastModifiedDateTimeOnly = false)
        {
            // Gives the user and the stored chat the 90-day start when they have none, then lets
            // the stored chat's start time bound the message filter in Collect.
            syncingEntity.messageCollectionStartTime = syncingEntity.messageCollectionStartTime != DateTime.MinValue ? syncingEntity.messageCollectionStartTime : last90DaysDate;
            lastSyncChatInfo.messageCollectionStartTime = lastSyncChatInfo.messageCollectionStartTime != DateTime.MinValue ? lastSyncChatInfo.messageCollectionStartTime : last90DaysDate;
            allowedMessageCollectionStartTime = lastSyncChatInfo.messageCollectionStartTime;
            // Members are resynced on the first sync, or when the remote and stored
            // lastUpdatedDateTime differ at second precision.
            if (isInitialSync || !(EqualsUptoSeconds(chat.lastUpdatedDateTime, lastSyncChatInfo.lastUpdatedDateTime)))
                lastSyncChatInfo.StartMemberSync(UsageChatMemberEndpoint.FormatWith(lastSyncChatInfo.id), isInitialSync: isInitialSync); //By default alwasy considering member changes with Id, Others are very less important
            lastSyncChatInfo.populateUserTypesStats();
            // Messages are only collected for chats whose tenant GUID is this tenant's scope GUID;
            // other chats still get member sync and are persisted.
            if (chat.tenantGuid == ScopeInfoCache<TenantInfo>.GetScopeGuid(tenantId))
            {
                StartMessageSync(lastSyncChatInfo, ref checkPointReached);
            }
            // The stored object is persisted using the remote chat as input, so this must run
            // after the member and message updates above.
            lastSyncChatInfo.Persist(chat);
        }

        private bool TryIfUserIsRemovedFromChat(TeamsUserEntity userEntity, ChatWindow chat)
        {
            if (chat.members == null)
            {
                // When members were not expanded in the listing, they are fetched with a separate
                // paged Graph request.
                chat.members = GraphClient.GetWithNextLink<ChatWindowMember>(tenantId, UsageChatMemberEndpoint.FormatWith(chat.id), null, preferHeader, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), null, ServiceApplicationName.ZalmeVanServiceApplication, true, 1, DelegatedServiceApp.Module.None).ToList();
            }
            if (chat.members != null)
            {
                IEnumerable<string> userIds = chat.members.Select(x => x.userId);
                // The match is on userId strings, so the user's Guid is compared in its ToString
                // form.
                if (!userIds.Contains(userEntity.userId.ToString()))
                {
                    ChatWindowMember member = new ChatWindowMember();
                    member.TenantId = chat.TenantId;
                    member.chatId = chat.id;
                    member.chatType = chat.chatTypeInt;
                    member.chatCustomTopic = chat.CustomTopicAlias;
                    member.chatTopic = chat.topic;
                    member.userId = userEntity.userId.ToString();
                    member.userGuid = userEntity.userId;
                    member.displayName = userEntity.userDisplayName;
                    member.memberUpn = userEntity.userPrincipalName;
                    member.IsRemovedMember = true;
                    member.needToPersist = true;
                    if (chat.members == null) chat.members = new List<ChatWindowMember>();
                    chat.members.Add(member);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs three queries: chat ids from the user's membership rows, the ChatWindow rows for
        /// those ids, then every member of those chats. Each member is attached to its chat's
        /// members list. An empty membership gives an empty dictionary; ToDictionary throws if two
        /// stored chats share an id.
        /// </summary>
        private Dictionary<string, ChatWindow> GetAllChatWindowByUser(string userId)
        {
            Func<string, SimpleExpression> GetTenantCriterion = (tenantpropertyName) => Restrictions.Eq(tenantpropertyName, tenantId);
            var chatWindowIds = DBService.FetchDatabaseItemsByProjection<ChatWindowMember>(Restrictions.And(GetTenantCriterion("TenantId"), Restrictions.Eq("userId", userId)), Projections.ProjectionList().Add(Projections.Property("chatId")));
            if (chatWindowIds.Count() == 0) return new Dictionary<string, ChatWindow>();
            var chatWindows = DBService.FetchDatabaseItems<ChatWindow>(Restrictions.And(GetTenantCriterion("TenantId"), Restrictions.In("id", chatWindowIds.ToList()))).ToList();
            var allMembers = DBService.FetchDatabaseItems<ChatWindowMember>(Restrictions.And(GetTenantCriterion("TenantId"), Restrictions.In("chatId", chatWindowIds.ToList())));
            var chatWindowsDict = chatWindows.ToDictionary((ChatWindow chat) => chat.id);
            foreach (var member in allMembers)
            {
                // Members whose chat row was not found are dropped.
                if (chatWindowsDict.NotContainsKey(member.chatId)) continue;
                if (chatWindowsDict[member.chatId].members == null) chatWindowsDict[member.chatId].members = new List<ChatWindowMember>();
                chatWindowsDict[member.chatId].members.Add(member);
            }
            return chatWindowsDict;
        }

        public void MarkAggregationNeeded(IResilienceChatDataCollection chat)
        {
            chat.IsAggregated = false;
        }


        /// <summary>
        /// The stored NextChatSyncLastModifiedMessageDateTime is read as startTime before paging.
        /// The first message seen overwrites it, so the next run starts from this run's first
        /// message time. The comparison inside the callback keeps using the captured startTime, not
        /// the updated value.
        /// </summary>
        private void StartMessageSync(ChatWindow chat, ref bool checkPointReached)
        {
            var startTime = chat.NextChatSyncLastModifiedMessageDateTime; //The startTime is dynamically update as we must update the Next Message
            TeamsMessagesLastActivityStatsParser chatLastActivityStatsParser = new TeamsMessagesLastActivityStatsParser(chat);
            TeamsMessagesLastActivityStatsParser chatMembersLastActivityStatsParser = new TeamsMessagesLastActivityStatsParser(chat.members);
            Messages firstMessage = null;
            Collect(chat, UsageChatMessageEndpoint.FormatWith(chat.id), (Messages msg) =>
            {
                firstMessage = firstMessage ?? msg;
                // The overwrite only happens while the field still equals startTime, so normally
                // only the first message sets it.
                if (chat.NextChatSyncLastModifiedMessageDateTime == startTime) chat.NextChatSyncLastModifiedMessageDateTime = msg.lastModifiedDateTime;
                // Evaluated as (truncated time <= startTime && earlier sync happened) || date
                // before messageCollectionStartTime; in either case the message is refused.
                // Truncation drops milliseconds: 10:15:30.750 becomes 10:15:30.000, so it counts
                // as not newer than a startTime of 10:15:30.
                if (msg.lastModifiedDateTime.AddMilliseconds(-msg.lastModifiedDateTime.Millisecond) <= startTime //Because we must ignore the millisecond difference (We could miss few messages)
                    && chat.isChatMessagesSyncHappened || msg.lastModifiedDateTime.Date < chat.messageCollectionStartTime) return false;
                MarkAggregationNeeded(chat);
                return true;
            }, (Messages msg) =>
            {
                // Every inserted message feeds the audit trace, the chat-level last-activity stats
                // and the per-member stats.
                EventMessageAudit.TraceEvent(chat, msg);
                chatLastActivityStatsParser.ParseStats(msg);
                chatMembersLastActivityStatsParser.ParseMembersStats(msg);
                return true;
            });

            if (firstMessage != null)
            {
                // The checkpoint only applies after the user's initial sync. A first message whose
                // time matches, to the second, the stored maximum from the previous run means the
                // chat has nothing newer.
                if (syncingEntity.isInitialSyncExecuted && EqualsUptoSeconds(firstMessage.lastModifiedDateTime, chat.maxLastModifiedDateTimeInChat))//Because we must ignore the millisecond difference (We could miss few messages)
                {
                    checkPointReached = true;
                }
                // Stored so the next run can detect the checkpoint.
                chat.maxLastModifiedDateTimeInChat = firstMessage.lastModifiedDateTime;
            }
            chat.isChatMessagesSyncHappened = true; /// This shall be the last message sync done for the first time and for subsequent/next sync delta will take place
        }

        /// <summary>
        /// Shared paging loop for all message collection. Each Graph message whose creation date is
        /// on or after allowedMessageCollectionStartTime is handed to Messages.Collect with the
        /// info object and both callbacks. Paging stops as soon as Messages.Collect returns false.
        /// An exception on one message is logged and the loop continues.
        /// </summary>
        private void Collect(object info, string uri, Func<Messages, bool> beforeInsert = null, Func<Messages, bool> afterInsert = null)
        {
            beforeInsert = beforeInsert ?? ((Messages m) => true);
            afterInsert = afterInsert ?? ((Messages m) => true);
            IDeltalink delta = null;
            // When info implements IDeltalink, it is passed to GraphClient so paging can store the
            // link on it.
            if (info is IDeltalink) // To set delta link while paging
                delta = info as IDeltalink;
            foreach (Messages messages in GraphClient.GetWithNextLink<Messages>(tenantId, uri, null, preferHeader, MicrosoftEndpointUtil.GetMicrosoftGraphFullScope(tenantId), delta, ServiceApplicationName.ZalmeVanServiceApplication, true, 5, DelegatedServiceApp.Module.None))
            {
                try
                {
                    if (messages.createdDateTime.Date >= allowedMessageCollectionStartTime)
                    {
                        if (!messages.Collect(tenantId, info, beforeInsert, afterInsert))
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex) { Log.Exception(ex); }
            }
        }

        #region Expresso 


        public string UsageUserGetAllMessage { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "users/{0}/chats/getAllMessages?$top=50"; } }
        public string UsageTeamGetAllMessage { get { return MicrosoftEndpointUtil.GetMicrosoftGraphV10(tenantId) + "teams/{0}/channels/getAllMessages?$top=50"; } }

        /// <summary>
        /// For expresso to get timestamp
        /// </summary>
        public static void Collect_exp(int tenantId, DateTime fetchFrom)
        {
            // Uses a fresh cache and runs the user pass before the team pass;
            // allowedMessageCollectionStartTime is never set here, so all messages pass the date
            // filter.
            ChatDatCollector dataCollector = new ChatDatCollector(tenantId, new ChatDatCollectorCache());
            dataCollector.CollectUserMessages_EXP();
            dataCollector.TeamsMessages_EXP();
        }

        public void CollectUserMessages_EXP()
        {
            // Only users of this tenant whose CostingStatus is Enabled are read.
            foreach (TeamsUserEntity user in DBService.FetchDatabaseItems<TeamsUserEntity>(Restrictions.And(Restrictions.Eq("ScopeId", tenantId), Restrictions.Eq("CostingStatus", (int)ProductCore.Entity.Costing.CostingStatus.Enabled))))
            {
                Collect(user, UsageUserGetAllMessage.FormatWith(user.userId));
            }
        }

        public void TeamsMessages_EXP()
        {
            foreach (var entity in DBService.FetchDatabaseItems<EXP_TeamsEntityObjects>(Restrictions.And(Restrictions.Eq("ScopeId", tenantId), Restrictions.Eq("CostingStatus", (int)ProductCore.Entity.Costing.CostingStatus.Enabled))))
            {
                // Counts replies per parent message id across one team; for replies to A, A and B
                // the result is {A: 2, B: 1}.
                Dictionary<string, int> messageIdReplyMessageCount = new Dictionary<string, int>();
                Collect(entity, UsageTeamGetAllMessage.FormatWith(entity.TeamId), null, new Func<Messages, bool>((msg) =>
                {
                    if (msg.replyToId != null)
                    {
                        if (messageIdReplyMessageCount.NotContainsKey(msg.replyToId)) messageIdReplyMessageCount.Add(msg.replyToId, 0);
                        messageIdReplyMessageCount[msg.replyToId]++;
                    }
                    return true;
                }));
                PersistReplyMessagesStat(entity, messageIdReplyMessageCount);
            }
        }

        /// <summary>
        /// Opens one session per parent message and runs a bulk update limited to this tenant, team
        /// and message id. It sets IsThread, sets ThreadStartedCount to 1 and adds the counted
        /// replies, so {A: 2} raises A's replyMessagesCount by 2.
        /// </summary>
        private void PersistReplyMessagesStat(EXP_TeamsEntityObjects entity, Dictionary<string, int> messageIdReplyMessageCount)
        {
            foreach (KeyValuePair<string, int> pair in messageIdReplyMessageCount)
            {
                using (ISession session = DBService.GetSession())
                {
                    var criteria = session.CreateCriteria<Messages>().Add(Restrictions.Eq(nameof(entity.TenantId), entity.TenantId));
                    criteria.Add(Restrictions.Eq(nameof(Messages.channelIdentity_TeamsId), entity.TeamId));
                    criteria.Add(Restrictions.Eq("id", pair.Key));/* Since messageIdReplyMessageCount has Original id with it*/
                    criteria.Update($"{nameof(Messages.IsThread)}=true,{nameof(Messages.ThreadStartedCount)}=1,{nameof(Messages.replyMessagesCount)}+={pair.Value}");
                }
            }
        }

        #endregion

        /// <summary>
        /// Instances are passed into every collector of a run; distinctChatIds holds the chat ids
        /// already processed. List.Contains checks each entry in turn, so lookups grow with the
        /// number of chats.
        /// </summary>
        public class ChatDatCollectorCache
        {
            public List<string> distinctChatIds = new List<string>();
        }
    }
}
