/*
 * Models one Teams chat or channel message as Microsoft Graph returns it, and also as one row of
 * an NHibernate table keyed by tenant, chat id and message id. Transform binds the message to its
 * container: it sets the tenant, topic, chat type, local creation time and chat window, and
 * PopulateData reads those values later. PopulateData flattens the Graph objects into JSON columns
 * and counters, and writes daily per-user activity rows for calls, writing time and reading time
 * through DBService. StartTeamsMessageFlow fetches any further replies and passes each reply, then
 * the parent, to StatsUpdater; Collect wraps that flow between two caller callbacks.
 * ShouldEncryptMessage uses the chat members' visibility settings to decide whether the text
 * columns are masked, and MaskMessageContent and UnMaskMessageContent apply and undo that mask on
 * the same five fields.
 */
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using NHibernate.Id.Insert;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using System.Net;
using Zalmevan.Office365.Operations.Graph;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using Zalmevan.Common.Utils;
using HtmlAgilityPack;
using Polly;
using Polly.Retry;
using Zalmevan.Common.Constants;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Extensions;
using Microsoft.Identity.Client;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Essentials;
using Newtonsoft.Json.Serialization;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Zalmevan.ProductCore.Essentials.Caching;
using Microsoft.Graph;
using ChatMessagePolicyViolation = Microsoft.Graph.Models.ChatMessagePolicyViolation;
using Zalmevan.ProductCore.Persistence;
using System.Runtime.InteropServices;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.Office365.MicrosoftTeam.Chat.Data;
using Zalmevan.Office365.Operations.Sync;
using NHibernate;
using Zalmevan.Office365.Operations.Auth;
using Zalmevan.Office365.Operations.Setup.Tenant;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class Messages : IToUserInfo, IChatInfo
    {
        /// <summary>
        /// Words-per-minute rates used by CalculateReadingTime and CalculateWritingTime. Their
        /// integer ratio, 200 / 40 = 5, is the divisor in CalculateReadingTimeByWritingTime, so
        /// changing either rate changes that conversion too.
        /// </summary>
        public static readonly int readingTimeWPM = 200;
        public static readonly int writingTimeWPM = 40;

        /// <summary>
        /// NHibernate by-code mapping for the message table. Only flattened scalar members are
        /// mapped; the Graph object members such as from, body, attachments, mentions and
        /// policyViolation reach the table only through the string columns PopulateData derives
        /// from them.
        /// </summary>
        public class BaseTableAllMessagesMap : ClassMapping<Messages>
        {
            

            public BaseTableAllMessagesMap()
            {

                Table(Messages.BaseTableAllMessagesMap.tableName);
                // The composite key of tenant, chat id and message id is the same triple that
                // Equals and GetHashCode compare, so in-memory identity and row identity agree.
                ComposedId(map =>
                {
                    map.Property(x => x.TenantId);
                    map.Property(x => x.chatId);
                    map.Property(x => x.id);
                });
                
                                  
                Property(x => x.syncType);
                Property(x => x.ChatTopic);
                Property(x => x.chatCustomTopic);
                Property(x => x.TeamName);
                Property(x => x.ChannelName);
                Property(x => x.createdDateTime);
                Property(x => x.createdLocalDateTime);
                Property(x => x.chatType);
                Property(x => x.channelIdentity_channelId);
                Property(x => x.channelIdentity_TeamsId);
                Property(x => x.replyToId);
                // A length above 4000 lets NHibernate pick a large-text column type rather than a
                // bounded string column, since serialized JSON and HTML bodies can exceed that
                // size.
                Property(x => x.fromJson, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.fromUserGuid);
                Property(x => x.fromEntityId);
                Property(x => x.fromEntityType);
                Property(x => x.fromEntityUpn);
                Property(x => x.fromEntityDisplayName);
                Property(x => x.fromEntityidentityType);
                Property(x => x.fromUsermailId);
                Property(x => x.isFromUserIsExternal);
                Property(x => x.isFromUserIsGuest);
                Property(x => x.isExternalUserPresentInaChat);
                Property(x => x.isGuestUserPresentInaChat);
                Property(x => x.messageTypeInt);
                Property(x => x.lastModifiedDateTime);
                Property(x => x.lastEditedDateTime);
                Property(x => x.deletedDateTime);
                Property(x => x.subject, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.body_content, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.readable_body_content, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.body_contentType);
                Property(x => x.summary, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.hasAttachments);
                Property(x => x.attachmentsJson, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.mentionsJson, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.mentionsCount);
                Property(x => x.mentionedUsersCount);
                Property(x => x.HasInfluentialMentions);
                Property(x => x.isApplicationMentioned);
                Property(x => x.ApplicationMentionedCount);
                Property(x => x.InfluentialMentionsCount);
                Property(x => x.TeamMentionedCount);
                Property(x => x.ChannelMentionedCount);
                Property(x => x.tagMentionedCount);
                Property(x => x.importance);
                Property(x => x.HighImportantMessage);
                Property(x => x.urgentImportantanceMessage);
                Property(x => x.reactionsJson, mapping =>
                {
                    mapping.Length(4001);
                });                
                Property(x => x.reactionCount);
                Property(x => x.HeartreactionCount);
                Property(x => x.LikereactionCount);
                Property(x => x.surprisedreactionCount);
                Property(x => x.sadreactionCount);
                Property(x => x.laughreactionCount);
                Property(x => x.AngryreactionCount);
                Property(x => x.otherReactionCount);
                Property(x => x.locale);
                Property(x => x.policyViolationJson, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.IspolicyViolation);
                Property(x => x.webUrl, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.eventDetailJson, mapping =>
                {
                    mapping.Length(4001);
                });
                Property(x => x.replyMessagesCount);
                Property(x => x.hasHyperLink);
                Property(x => x.isCopyPastedMessage);
                Property(x => x.WordCount);
                Property(x => x.LetterCount);
                Property(x => x.attachmentsCount);
                Property(x => x.linkSharedCount);
                Property(x => x.ThreadStartedCount);
                Property(x => x.IsThread);
                Property(x => x.isReplyMessage);
                Property(x => x.toUserId);
                Property(x => x.toUserUpn);
                Property(x => x.toUserTenantGuid);
                Property(x => x.isToUserIsExternal);
                Property(x => x.isToUserIsGuest);
                
                // The three total-score properties are computed getters with empty setters, so the
                // mapping writes the derived sums and any value read back from the table is
                // ignored.
                Property(x => x.body_content_PositiveScore);
                Property(x => x.body_content_NegativeScore);
                Property(x => x.body_content_TotalScore);

                Property(x => x.reactions_PositiveScore);
                Property(x => x.reactions_NegativeScore);
                Property(x => x.reactions_TotalScore);
                Property(x => x.message_totalScore);
                Property(x => x.isPostMessage);
                Property(x => x.engagedUserCount);
                Property(x => x.writingTime);
                Property(x => x.referenceAttachmentCount);
                Property(x => x.hasAttachments);
                Property(x => x.isAnnouncement);
                Property(x => x.isDeletedMessage);
                Property(x => x.hasReferenceAttachment);
            }

            /// <summary>
            /// The table name combines the shared table prefix with "Base_Table_All_" and the class
            /// name run through the underscore conversion; GetTableName and createIndex both depend
            /// on this one value.
            /// </summary>
            public static string tableName = BaseObject.tablePrefix + "Base_Table_All_" + typeof(Messages).Name.CamelCaseToUnderscroreCase();

            /// <summary>
            /// Creates the descending index on the creation time through a BatchExecutionTracker,
            /// so the work is skipped once the tracker reports nothing pending. The return value is
            /// true only if every executed step succeeded.
            /// </summary>
            public static bool createIndex()
            {
                bool success = true;
                var task = new BatchExecutionTracker("DBIndex_Messages");

                // When the tracker has no pending task, the index work is treated as done and true
                // is returned without touching the database.
                if (!task.HasAnyPendingTask())
                    return true;

                // The column name is derived from the property name by the same underscore
                // conversion, and "desc" orders the index newest first. The result is ANDed into
                // success so that one failed step makes the method return false.
                success &= task.Execute(tableName + "_createdDateTime", () =>
                    DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(createdDateTime)) + " desc" }, tableName + "_createdDateTime"), 0);

                task.Done();
                return success;
            }
        }

        /// <summary>
        /// Maps a simple type name to a Type from the assembly that defines EventMessageDetail. It
        /// stays null until PopulateData first meets an event detail, and is then built once by
        /// InitializeTypeCollectionData.
        /// </summary>
        public static Dictionary<string, Type> typeNameAndTypePair = null;       

        public virtual int TenantId { get; set; }
        public virtual string id { get; set; }
        public virtual string replyToId { get; set; }
        /// <summary>
        /// Sender identity as delivered by Graph. PopulateData serializes it to fromJson and
        /// resolves it into the from* entity columns.
        /// </summary>
        public virtual IdentitySet from { get; set; }
        public virtual string etag { get; set; }
        public virtual string messageType { get; set; }
        public virtual int messageTypeInt { get; set; }
        public virtual int syncType { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        /// <summary>
        /// Filled only in Transform(object), as the machine-local form of createdDateTime; the
        /// daily activity rows written by PopulateData are keyed on this value.
        /// </summary>
        public virtual DateTime createdLocalDateTime { get; set; }
        public virtual DateTime lastModifiedDateTime { get; set; }
        public virtual DateTime lastEditedDateTime { get; set; }
        /// <summary>
        /// DateTime.MinValue, the default, means the message is not deleted; PopulateData derives
        /// isDeletedMessage from exactly that comparison.
        /// </summary>
        public virtual DateTime deletedDateTime { get; set; }
        public virtual bool isDeletedMessage { get; set; }
        public virtual string subject { get; set; }
        public virtual ItemBody body { get; set; }
        public virtual string summary { get; set; }
        public virtual List<ChatMessageAttachment> attachments { get; set; }
        public virtual List<ChatMessageMention> mentions { get; set; }
        public virtual List<Mentions> transformedMentions { get; set; }
        public virtual string importance { get; set; }
        public virtual long HighImportantMessage { get; set; }
        public virtual long urgentImportantanceMessage { get; set; }        
        public virtual List<ChatMessageReaction> reactions { get; set; }
        public virtual string locale { get; set; }
        public virtual ChatMessagePolicyViolation policyViolation { get; set; }
        public virtual string chatId { get; set; }
        public virtual string ChatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string ChannelName { get; set; }

        public virtual ChannelIdentity channelIdentity { get; set; }
        public virtual string webUrl { get; set; }
        [JsonProperty("eventDetail")]
        public virtual JObject eventDetailAsJObject { get; set; }
        public virtual EventMessageDetail _eventDetail { get; set; }
        public virtual List<Messages> replies { get; set; }
        /// <summary>
        /// Graph paging link for replies beyond the first page; StartTeamsMessageFlow follows it
        /// before processing replies.
        /// </summary>
        [JsonProperty("replies@odata.nextLink")]
        public virtual string repliesNextLink { get; set; }

        public virtual string fromJson { get; set; }

        public virtual string fromEntityId { get; set; }
        public virtual Guid fromUserGuid { get; set; }
        public virtual int fromEntityType { get; set; }
        public virtual string fromEntityDisplayName { get; set; }
        public virtual string fromEntityUpn { get; set; }
        public virtual string fromEntityidentityType { get; set; }
        public virtual string fromUsermailId { get; set; }
        public virtual bool isFromUserIsExternal { get; set; }
        public virtual bool isFromUserIsGuest { get; set; }
        public virtual bool isExternalUserPresentInaChat { get; set; }
        public virtual bool isGuestUserPresentInaChat { get; set; }
       
        public virtual string body_content { get; set; }
        public virtual string readable_body_content { get; set; }
        public virtual string body_contentType { get; set; }
        public virtual bool hasAttachments { get; set; }
        public virtual string attachmentsJson { get; set; }
        public virtual string mentionsJson { get; set; }
       
        public virtual long mentionedUsersCount { get; set; }
        public virtual int mentionsCount { get; set; }
        public virtual bool HasInfluentialMentions { get; set; }
        public virtual long InfluentialMentionsCount { get; set; }
        public virtual bool isApplicationMentioned { get; set; }
        public virtual long ApplicationMentionedCount { get; set; }
        public virtual long TeamMentionedCount { get; set; }
        public virtual long ChannelMentionedCount { get; set; }
        public virtual long tagMentionedCount { get; set; }
        [Obsolete("Why this column is needed. need to remove this column")]
        public virtual string reactionsJson { get; set; }
        public virtual long reactionCount { get; set; }
        public virtual long HeartreactionCount { get; set; }
        public virtual long LikereactionCount { get; set; }
        public virtual long surprisedreactionCount { get; set; }
        public virtual long sadreactionCount { get; set; }
        public virtual long laughreactionCount { get; set; }
        public virtual long AngryreactionCount { get; set; }
        public virtual long otherReactionCount { get; set; }
        public virtual string policyViolationJson { get; set; }
        public virtual bool IspolicyViolation { get; set; }
        public virtual string channelIdentity_channelId { get; set; }
        /// <summary>
        /// Parsed from channelIdentity.teamId in PopulateData; it stays Guid.Empty for non-channel
        /// chats.
        /// </summary>
        public virtual Guid channelIdentity_TeamsId { get; set; }
        
        public virtual string eventDetailJson { get; set; }
        public virtual long replyMessagesCount { get; set; }
        public virtual bool hasHyperLink { get; set; }
        public virtual bool isCopyPastedMessage { get; set; }
        public virtual int chatType { get; set; }
        public virtual long WordCount { get; set; }
        public virtual long LetterCount { get; set; }
        public virtual long attachmentsCount { get; set; }
        public virtual long linkSharedCount { get; set; }

        public virtual long ThreadStartedCount { get; set; }
        public virtual bool IsThread { get; set; }
       
        public virtual string toUserId { get; set; }
        public virtual Guid toUserTenantGuid { get; set; }
        public virtual string toUserUpn { get; set; }
        public virtual bool isToUserIsExternal { get; set; }
        public virtual bool isToUserIsGuest { get; set; }
        public virtual bool isReplyMessage { get; set; }
        /// <summary>
        /// Set to 1 by PopulateData for a top-level channel post, otherwise it stays 0. It is an
        /// int so that it can be summed as a count.
        /// </summary>
        public virtual int isPostMessage { get; set; }
        

        /// <summary>
        /// Container chat set by Transform(ChatWindow). PopulateData uses it for the sender e-mail
        /// fallback and the per-member reading time, and ShouldEncryptMessage uses it for
        /// visibility settings.
        /// </summary>
        public virtual ChatWindow chatWindow { get; set; }


        public virtual long body_content_PositiveScore { get; set; }
        public virtual long body_content_NegativeScore { get; set; }
        /// <summary>
        /// Total is positive plus negative score; for example, 3 and 2 give 5. The empty setter
        /// lets NHibernate assign the column without changing the computed value.
        /// </summary>
        public virtual long body_content_TotalScore { get { return body_content_PositiveScore + body_content_NegativeScore; } set { } }

        public virtual long reactions_PositiveScore { get; set; }
        public virtual long reactions_NegativeScore { get; set; }
        public virtual long reactions_TotalScore { get { return  reactions_PositiveScore + reactions_NegativeScore; } set { } }
        /// <summary>
        /// Sum of the body and reaction totals; with a body total of 5 and a reaction total of 2,
        /// this is 7.
        /// </summary>
        public virtual long message_totalScore { get { return body_content_TotalScore + reactions_TotalScore; } set { } }
        public virtual int engagedUserCount { get; set; }
        public virtual long writingTime { get; set; }

        /// <summary>
        /// Creates engagedUsersDistinct up front so that StartTeamsMessageFlow can add reply
        /// senders without a null check.
        /// </summary>
        public Messages()
        {
            this.engagedUsersDistinct = new HashSet<IdentitySet>();
        }

        public virtual long referenceAttachmentCount { get; set; }
        public virtual bool hasReferenceAttachment { get; set; }
        public virtual bool isAnnouncement { get; set; }
        public virtual string GetTableName() { return Messages.BaseTableAllMessagesMap.tableName; }
        /// <summary>
        /// Two messages are equal when tenant, chat id and message id all match, the same triple as
        /// the composite key. A null argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            Messages temp = (Messages)obj;
            if (this.TenantId == temp.TenantId && this.chatId == temp.chatId && this.id == temp.id)
                return true;

            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the key triple joined by "|", for example id "m1", chat "c1", tenant 7 gives
            // the hash of "m1|c1|7", which keeps it consistent with Equals.
            return (id + "|" + chatId + "|" + TenantId.ToString()).GetHashCode();
        }

        /// <summary>
        /// Builds the name-to-type lookup from every type in the assembly that holds
        /// EventMessageDetail. When two types share a simple name, the first one enumerated is kept
        /// and later ones are skipped.
        /// </summary>
        public static void InitializeTypeCollectionData()
        {
            typeNameAndTypePair = new Dictionary<string, Type>();
            foreach (Type t in Assembly.GetAssembly(typeof(EventMessageDetail)).GetTypes())
                if (typeNameAndTypePair.NotContainsKey(t.Name))
                    typeNameAndTypePair.Add(t.Name, t);
        }

        /// <summary>
        /// Copies tenant, chat type and both topics from the chat window and keeps a reference to
        /// it for later steps in PopulateData and ShouldEncryptMessage.
        /// </summary>
        public virtual void Transform(ChatWindow chat)
        {
            TenantId = chat.TenantId;
            chatType = chat.chatTypeInt;
           
            ChatTopic = chat.topic;
            chatCustomTopic = chat.CustomTopicAlias;
            
            chatWindow = chat;
        }
        /// <summary>
        /// Dispatches on the runtime type of the container. The local creation time is set first,
        /// whatever the type, so it is filled even when info matches none of the branches.
        /// </summary>
        public virtual void Transform(object info)
        {
            this.createdLocalDateTime = this.createdDateTime.ToLocalTime();
            // ChatWindow and EXP_TeamsEntityObjects are matched by exact type, while
            // TeamsChannelEntity also matches derived types through IsAssignableTo.
            if (info.GetType() == typeof(ChatWindow))
            {
                Transform((ChatWindow)info);
            }
            else if (info.GetType().IsAssignableTo(typeof(TeamsChannelEntity)) || info.GetType() == typeof(TeamsChannelEntity))
            {
                TeamsChannelEntity channel = (TeamsChannelEntity)info;
                // Channel messages get a topic built as team name, " > ", then channel name, for
                // example "Sales > General", in both topic fields. The tenant comes from the
                // channel's ScopeId.
                ChatTopic = channel.TeamDisplayName + " > " + channel.ChannelDisplayName;
                chatCustomTopic = channel.TeamDisplayName + " > " + channel.ChannelDisplayName;
                TeamName = channel.TeamDisplayName;
                ChannelName = channel.ChannelDisplayName;
                TenantId = channel.ScopeId;
            }
            else if (info.GetType() == typeof(EXP_TeamsEntityObjects))
            {
                Transform((EXP_TeamsEntityObjects)info);
            }

        }

        /// <summary>
        /// Team-level entities set only the team display name as topic and the tenant; chat type
        /// and chat window are left unchanged.
        /// </summary>
        public virtual void Transform(EXP_TeamsEntityObjects entity)
        {
            ChatTopic = entity.TeamDisplayName;

            TenantId = entity.TenantId;
        }

        
        /// <summary>
        /// Derives every stored column from the Graph objects and writes daily activity rows. It
        /// reads TenantId, createdLocalDateTime and chatWindow, so the values Transform sets must
        /// already be in place. Failures in the first block are logged and processing continues
        /// with the sender, body and counter steps, which are outside that try.
        /// </summary>
        public virtual void PopulateData()
        {
            


            try
            {
                // Parses the Graph message type name into the ChatMessageType enum, falling back
                // to UnknownFutureValue.
                messageTypeInt = messageType.intEnumParser<ChatMessageType>(ChatMessageType.UnknownFutureValue, true);

                // A channelIdentity marks a channel message: the chat type is forced to channel
                // and chatId becomes "teamId;channelId" through GetChatId. new Guid throws if
                // teamId is not a GUID, and that exception lands in the catch below, skipping the
                // event-detail step.
                if (channelIdentity != null)
                {
                    this.chatType = (int)ChatType.channel;
                    channelIdentity_channelId = this.channelIdentity.channelId;
                    channelIdentity_TeamsId = new Guid(this.channelIdentity.teamId);
                    this.chatId = GetChatId(this.channelIdentity.teamId, this.channelIdentity.channelId);
                }

                // Channel messages are tagged as Delta sync and all others as NonDelta.
                // ShouldEncryptMessage only masks NonDelta messages.
                if (chatType == (int)ChatType.channel)
                    syncType = (int)GraphSelectMode.Delta;
                else
                    syncType = (int)GraphSelectMode.NonDelta;

                isDeletedMessage = this.deletedDateTime != DateTime.MinValue;

                if (this.eventDetailAsJObject != null)
                {
                    if (typeNameAndTypePair == null)
                        InitializeTypeCollectionData();

                    // The raw event JSON is stored first, so that it is still kept when the
                    // subtype lookup below fails.
                    this.eventDetailJson = JsonConvert.SerializeObject(this.eventDetailAsJObject);

                    // Takes the type after the last dot of "@odata.type" and uppercases the first
                    // letter, so "#microsoft.graph.callEndedEventMessageDetail" becomes
                    // "CallEndedEventMessageDetail", which must equal a class name in the lookup.
                    string typeName = this.eventDetailAsJObject["@odata.type"]?.ToString() ?? "";

                    string pName = typeName.Substring(typeName.LastIndexOf(".") + 1).FirstCharacterToUpper();
                    // Unknown event types are only logged; _eventDetail stays null and
                    // eventDetailJson keeps the raw JSON.
                    if (typeNameAndTypePair.NotContainsKey(pName))
                        Log.Info("System event with type : " + pName + " not found");
                    else
                    {
                        
                        // Deserializes into the concrete subtype found by name, records the short
                        // type name, and replaces eventDetailJson with the typed serialization.
                        this._eventDetail = (EventMessageDetail)JsonConvert.DeserializeObject(this.eventDetailAsJObject.ToString(), typeNameAndTypePair[pName]);
                        this._eventDetail.type = pName;
                        this.eventDetailJson = JsonConvert.SerializeObject(this._eventDetail);

                        // For an ended call with a known initiator, one CallStarted daily row is
                        // written for the initiator, carrying the call duration in seconds.
                        if (this._eventDetail is CallEndedEventMessageDetail)
                        {
                            if (((CallEndedEventMessageDetail)this._eventDetail)?.initiator != null)
                            {
                                var item = (CallEndedEventMessageDetail)this._eventDetail;

                                var member = getTeamEntityIdentity(item?.initiator, this.TenantId);
                                var act = UserToChatidActivityStats.Create(this.TenantId, this.createdLocalDateTime, PeriodType.Daily, TeamsActivityType.CallStarted, this.chatId, this.chatType, this.channelIdentity_TeamsId, this.channelIdentity_channelId, member.EntityId, member.userGuid, member.TeamsEntityType);
                                act.callStarted = 1;
                                act.callTime = item._callDuration.TimeSpan.TotalSeconds;
                               
                                DBService.TryInsertOrUpdate(act);

                                // Each listed participant gets its own CallParticipated row with a
                                // count of 1 for this chat and day.
                                if (item.callParticipants != null)
                                {
                                    foreach (var callparticipant in item.callParticipants)
                                    {
                                         member = getTeamEntityIdentity(callparticipant.participant, this.TenantId);
                                         var participatedAct = UserToChatidActivityStats.Create(this.TenantId, this.createdLocalDateTime, PeriodType.Daily, TeamsActivityType.CallParticipated, this.chatId, this.chatType, this.channelIdentity_TeamsId, this.channelIdentity_channelId, member.EntityId, member.userGuid, member.TeamsEntityType);
                                         participatedAct.callParticipated = 1;                                            
                                        DBService.TryInsertOrUpdate(participatedAct);
                                    }
                                }

                            }

                        }

                    }
                }

                
            }
            catch (Exception ex)
            {
                // Any exception in the parsing and call-stats block is logged and swallowed, so
                // the remaining columns are still derived.
                Log.Exception(ex);
            }

            //from
            {
                if (this.from != null)
                {
                    // Stores the raw sender as JSON and resolves it to one entity. This block is
                    // outside the try, so its exceptions reach the caller.
                    this.fromJson = JsonConvert.SerializeObject(this.from);
                    var fromUser = getTeamEntityIdentity(this.from, this.TenantId);

                    if (fromUser != null)
                    {
                        this.fromEntityId = fromUser.EntityId;
                        this.fromUserGuid = fromUser.userGuid;
                        // When Graph gives no UPN, the sender's e-mail is looked up among the chat
                        // window's members.
                        this.fromEntityUpn = fromUser.upn ?? chatWindow?.GetMemberEmail(fromUser.EntityId);
                        this.fromEntityType = (int)fromUser.TeamsEntityType;
                        this.fromEntityDisplayName = fromUser.displayName;
                        this.fromEntityidentityType = fromUser.identityType;

                        // A sender is marked external when the tenant id on the sender differs
                        // from the GUID cached for this message's tenant. Senders without a tenant
                        // id keep the default false.
                        if (from?.user?.tenantId != null && from.user.tenantId.IsNullOrEmpty() == false)
                            this.isFromUserIsExternal = ScopeInfoCache<TenantInfo>.GetScopeGuid(this.TenantId) != new Guid(from.user.tenantId);

                        // "#EXT#" in a UPN is the Microsoft Entra marker for a guest account,
                        // compared here without regard to case.
                        if (this.fromEntityUpn?.Contains("#EXT#",StringComparison.OrdinalIgnoreCase) == true)
                            this.isFromUserIsGuest = true;

                    }
                }
            }

            //body
            if (body != null)
            {
                body_content = body.content;
                body_contentType = body.contentType;
                readable_body_content = body_content;

                // HTML bodies are flattened to text through ConvertTeamsMessageHTMLToText. If the
                // wrapped conversion gives null, the raw content is kept as the readable text.
                if (!body_content.IsNullOrEmpty() && body_contentType.ToLower() == "html")
                    readable_body_content = ExceptionUtil.Try(()=> ConvertTeamsMessageHTMLToText(body_content)) ?? body_content;

            }
            // Empty system events and empty deleted messages get a bracketed placeholder, so they
            // still carry readable text. The system-event check runs first, so it wins when both
            // apply.
            if (readable_body_content.IsNullOrEmpty() && messageTypeInt == (int)ChatMessageType.SystemEventMessage)
                readable_body_content = "[SystemEventMessage]";

            if (readable_body_content.IsNullOrEmpty() && isDeletedMessage)
                readable_body_content = "[DeletedMessage]";


            // Attachment content types that mark a channel announcement card or banner.
            List<string> announcementContentTypes = new()
            {
                "application/vnd.microsoft.card.announcement",
                    "application/vnd.microsoft.teams.messaging-announcementBanner"
            };

            //attachments
            if (attachments != null && attachments.Count > 0)
            {
                this.hasAttachments = true;
                this.attachmentsCount = attachments.Count;
                this.attachmentsJson = JsonConvert.SerializeObject(this.attachments);
                // Counts only "reference" attachments that have a content URL; for example, three
                // attachments with two such references give 2 and set hasReferenceAttachment.
                this.referenceAttachmentCount = attachments.Where(x => x.contentType == "reference" && x.contentUrl != null).Count();
                hasReferenceAttachment = this.referenceAttachmentCount > 0;

                // The announcement check runs only for channel messages; in other chats
                // isAnnouncement stays false.
                if (chatType == (int)ChatType.channel)
                {
                    isAnnouncement = attachments.Any(x => announcementContentTypes.Contains(x.contentType));
                }
            }

            //mentions
            if (mentions != null && mentions.Count > 0)
            {
                // Mentions are stored as JSON with their count; the other mention counters are not
                // set in this method.
                mentionsJson = JsonConvert.SerializeObject(mentions);
                mentionsCount = mentions.Count;
                
            }

            //policy violation
            if (policyViolation != null)
            {
                // Any policy violation object marks the message and stores the violation as JSON.
                this.IspolicyViolation = true;
                this.policyViolationJson = JsonConvert.SerializeObject(this.policyViolation);
            }

            //body


            if (readable_body_content != null)
            {
                if (!readable_body_content.IsNullOrEmpty())
                {
                    // "&nbsp;" is replaced first so that it splits like a space. Words are runs
                    // between spaces, tabs and line breaks, for example "Hi  there\n" gives 2
                    // words and 7 letters.
                    readable_body_content = readable_body_content.Replace("&nbsp;", " ");
                    string[] words = readable_body_content.Split(new char[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    this.WordCount = words.Length;
                    this.LetterCount = words.Sum(x => x.Length);

                    // Writing time is derived from WordCount, so it must be computed after the
                    // split above.
                    this.writingTime = CalculateWritingTime();

                    // The sender gets a daily writeTime row, but only when the sender resolved to
                    // an entity id.
                    if (fromEntityId != null)
                    {
                        var act = UserToChatidActivityStats.Create(TenantId, createdLocalDateTime, PeriodType.Daily, TeamsActivityType.writeTime, chatId, chatType, channelIdentity_TeamsId, channelIdentity_channelId, fromEntityId, fromUserGuid, (TeamsEntityType)fromEntityType);
                        act.writingTime = writingTime;
                        act.totalTime = writingTime;
                        DBService.TryInsertOrUpdate(act);
                    }

                    // Every chat member, including the sender, gets a readingTime row with the
                    // same reading time. A member id that does not parse as a GUID is still
                    // recorded by its string id.
                    if (fromEntityId != null && chatWindow?.members != null)
                    {
                        foreach (var member in chatWindow.members)
                        {
                            var userId = ExceptionUtil.Try(() =>new Guid(member.userId));
                            var act = UserToChatidActivityStats.Create(TenantId, createdLocalDateTime, PeriodType.Daily, TeamsActivityType.readingTime, chatId, chatType, channelIdentity_TeamsId, channelIdentity_channelId, member.userId, userId, TeamsEntityType.user);
                            act.readingTime = CalculateReadingTime();
                            act.totalTime = act.readingTime;
                            DBService.TryInsertOrUpdate(act);
                        }
                    }
                }

            }

          

            // The importance counters are incremented rather than assigned, so on a fresh instance
            // they go from 0 to 1; each further run of this method on the same instance adds
            // another 1.
            if (importance == "high") { HighImportantMessage++; }
            if (importance == "urgent") { urgentImportantanceMessage++; }

            if (replyToId != null)
                this.isReplyMessage = true;

            // A channel message that is not a reply counts as a post. isReplyMessage must be set
            // just before this check for that to work.
            if(chatType == (int)ChatType.channel && !isReplyMessage)
            {
                this.isPostMessage = 1;
            }


        }

        /// <summary>
        /// Flattens Teams message HTML to plain text. Null or empty input is returned unchanged;
        /// otherwise, if no node yields text, the result is an empty string.
        /// </summary>
        public static string ConvertTeamsMessageHTMLToText(string htmlString)
        {
            if (string.IsNullOrEmpty(htmlString))
                return htmlString;
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(htmlString);
            // Walks every descendant node in document order. Text nodes give their text,
            // attachment elements give "[attachment]", emoji and img elements give their alt text
            // or a placeholder, and fluid-embed spans give "[sticker]". All other nodes give ""
            // and are filtered out.
            var x = doc.DocumentNode.DescendantNodes().Select(x =>
            {
                if (x.NodeType == HtmlNodeType.Text)
                    return x.InnerText;
                else if (new String[] { "attachment" }.Contains(x.Name))
                    return "[" + x.Name + "]";
                else if (x.Name == "emoji")
                    return x.GetAttributeValue("alt", "[emoji]") ?? "";
                else if (x.Name == "img")
                    return x.GetAttributeValue("alt", "[img]") ?? "";
                else if (x.Name == "span" && x.GetAttributeValue("itemtype", "") == "http://schema.skype.com/FluidEmbedCard")
                    return "[sticker]";
                else
                    return "";
            }).Where(x => !string.IsNullOrEmpty(x));

            if (x.Any())
            {
                // Pieces are joined with single spaces and then HTML-decoded, so "<p>Hi <emoji
                // alt=\"smile\"></emoji></p>" gives "Hi  smile", with a double space from the text
                // node's trailing space.
                var message = WebUtility.HtmlDecode(string.Join(" ", x).Replace("&nbsp;", " "));
                return message;
            }
                
            return "";
        }


        /// <summary>
        /// Recursively extracts text from the listed formatting tags. Each matched element's inner
        /// content is processed first and prepended, and whatever remains after removing the
        /// matched elements is appended. So "x&lt;p&gt;a&lt;/p&gt;" gives "a x".
        /// </summary>
        public static string GetAllTextContent(string htmlContent)
        {

            string inner = "";
            string[] tagnames = new string[] { "p", "b", "strong", "i", "em", "u", "br", "a", "blockquote", "code", "pre", "h1", "h2", "h3", "h4", "h5", "h6" };
            // The backreference \1 makes the closing tag match the opening tag, and the lazy (.*?)
            // takes the shortest body. Singleline lets that body span line breaks.
            string pattern = "<(" + string.Join("|", tagnames) + ")\\b[^>]*>(.*?)<\\/\\1>";

            var matches = Regex.Matches(htmlContent, pattern, RegexOptions.Singleline);
            List<string> array = new  List<string>();
            foreach (Match item in matches)
            {
                inner +=  GetAllTextContent(item.Groups[2].Value);
                array.Add(item.Value);
            }
            // Text with no matching tags is returned with one trailing space, which separates the
            // pieces when the recursive results are concatenated.
            if (matches.Count == 0)
                return htmlContent + " ";

            array.ForEach(x => { htmlContent = htmlContent.Replace(x, ""); });
            return inner + htmlContent;
        }


        public static string RemoveHtmlTags(string input)
        {
            // Removes anything from "<" to the next ">" and then decodes HTML entities, so "<b>a
            // &amp; b</b>" becomes "a & b".
            return WebUtility.HtmlDecode(new Regex(@"<[^>]*>").Replace(input, ""));

        }

        /// <summary>
        /// Resolves a mention target with a fixed precedence: conversation, then tag, then the
        /// user, application and device checks of the IdentitySet overload. Null input gives null.
        /// </summary>
        public static TeamEntityIdentity getTeamEntityIdentity(MentionsIdentitySet obj, int tenantId)
        {
            if (obj == null)
                return null;
            else if (obj.conversation != null)
            {
                TeamsEntityType convId = TeamsEntityType.UnKnown;

                // The conversation's identity type chooses team or channel, and any other value
                // stays UnKnown.
                if (obj.conversation.conversationIdentityType == TeamworkConversationIdentityType.Team)
                    convId = TeamsEntityType.team;
                if (obj.conversation.conversationIdentityType == TeamworkConversationIdentityType.Channel)
                    convId = TeamsEntityType.channel;

                // A conversation named "Everyone" is classified as everyone whatever its identity
                // type, because this check runs last.
                if (obj.conversation.displayName == "Everyone")
                    convId = TeamsEntityType.everyone;

                return new TeamEntityIdentity(obj.conversation.id, convId, obj.conversation.displayName, obj.conversation.conversationIdentityType.ToString(), tenantId);
            }
            else if (obj.tag != null)
            {
                return new TeamEntityIdentity(obj.tag.id, TeamsEntityType.tag, obj.tag.displayName, "", tenantId);
            }

            return getTeamEntityIdentity((IdentitySet)obj, tenantId);
        }


       

        /// <summary>
        /// Maps a Graph identity to one entity in a fixed order, user, then application, then
        /// device, so only the first non-null part is used. It returns null when the set is null or
        /// all three are missing.
        /// </summary>
        public static TeamEntityIdentity getTeamEntityIdentity(IdentitySet obj, int tenantId)
        {
            if (obj == null)
                return null;
            else if (obj.user != null)
            {
                return new TeamEntityIdentity(obj.user.id, TeamsEntityType.user, obj.user.displayName, obj.user.UserIdentityType, tenantId);
            }
            else if (obj.application != null)
            {
                return new TeamEntityIdentity(obj.application.id, TeamsEntityType.app, obj.application.displayName, obj.application.applicationIdentityType, tenantId);
            }
            else if (obj.device != null)
            {
                return new TeamEntityIdentity(obj.device.id, TeamsEntityType.device, obj.device.displayName, "", tenantId);
            }
            return null;
        }

        //runtime info
        public virtual HashSet<IdentitySet> engagedUsersDistinct { get; set; }

        /// <summary>
        /// Completes the replies, processes each reply through StatsUpdater with the same container
        /// info, and processes the parent last. This order means the parent's reply count and
        /// thread flags are set before the parent itself is processed.
        /// </summary>
        public virtual void StartTeamsMessageFlow(object info, int tenantId)
        {
            //reply
            if (replies != null && replies.Count > 0)
            {

                // Replies after the first page are fetched through the next link and appended
                // before the loop, so they are processed too.
                if (repliesNextLink != null)
                    replies.AddRange(GraphClient.GetWithNextLink<Messages>(tenantId, repliesNextLink, preferHeader: ChatDatCollector.preferHeader));


                foreach (Messages reply in replies)
                {
                    StatsUpdater.ProcessData(reply, info);

                    // Senders of replies are gathered into the engagedUsersDistinct set; replies
                    // without a sender are skipped.
                    if (reply.from != null)
                        this.engagedUsersDistinct.Add(reply.from);
                }

                // Counts replies that are not system events. It reads each reply's messageTypeInt
                // after the loop above has processed every reply. The count is added to any value
                // already held.
                replyMessagesCount += replies.Where(x => x.messageTypeInt != (int)ChatMessageType.SystemEventMessage).Count();

                // A message with at least one non-system reply becomes a thread start with a count
                // of 1.
                if (replyMessagesCount > 0)
                {
                    this.ThreadStartedCount = 1;
                    this.IsThread = true;
                }
            }

            StatsUpdater.ProcessData(this, info);
        }

        /// <summary>
        /// Runs the message flow only when beforeInsert accepts the message and returns
        /// afterInsert's result. A rejection returns false with nothing processed.
        /// </summary>
        public virtual bool Collect(int tenantId, object info, Func<Messages, bool> beforeInsert, Func<Messages, bool> AfterInsert)
        {
            if (!beforeInsert(this))
                return false;

            StartTeamsMessageFlow(info, tenantId);

            return AfterInsert(this);
        }
         
        public virtual long CalculateReadingTime()
        {
            // Reading time in seconds: words / 200 * 60, rounded up, plus 5. For example, 20 words
            // give 6 + 5 = 11.
            return (long)Math.Ceiling(((float)WordCount / (float)Messages.readingTimeWPM) * 60) + 5;
        }

        public virtual long CalculateWritingTime()
        {
            // Writing time in seconds: words / 40 * 60, rounded up, plus 10. For example, 20 words
            // give 30 + 10 = 40, and 0 words give 10.
            return (long)Math.Ceiling(((float)WordCount / (float)Messages.writingTimeWPM) * 60) + 10;
        }

        internal static long CalculateReadingTimeByWritingTime(long writingTime)
        {
            // Integer division by 200 / 40 = 5, so a writing time of 70 gives 14 and a writing
            // time of 4 gives 0.
            return writingTime / (Messages.readingTimeWPM / Messages.writingTimeWPM);
        }

        /// <summary>
        /// The synthetic chat id for a channel is "teamId;channelId"; PopulateData sets chatId from
        /// it, and it forms part of the composite key.
        /// </summary>
        internal static string GetChatId(string teamId, string channelId)
        {
            return teamId + ";" + channelId;
        }

        /// <summary>
        /// Decides whether a message must be masked and sets the display text when it must. Only
        /// NonDelta (non-channel) messages with a chat window, that are not system events and come
        /// from a user with a known GUID, are considered; every other message returns false and the
        /// display text is left unchanged.
        /// </summary>
        public virtual bool ShouldEncryptMessage(ref string displayTextIfEncrypted)
        {
            if (this.syncType != (int)GraphSelectMode.NonDelta)
                return false;


            if (chatWindow != null)
            {
                if (this.messageTypeInt != (int)ChatMessageType.SystemEventMessage)
                {
                    if (fromEntityType == (int)TeamsEntityType.user && fromUserGuid != Guid.Empty)
                    {
                        // A sender's stored visibility value of Visible leaves the message
                        // readable, Hidden masks it with a settings-enforced marker, and Untracked
                        // masks it with an untracked marker.
                        if (chatWindow.messageVisibilitySettingsByMembers.ContainsKey(this.fromUserGuid))
                        {
                            if(chatWindow.messageVisibilitySettingsByMembers[fromUserGuid] == (int)MessageVisibilityType.Visible)
                            {
                                return false;
                                //for visible there is no need to unmask
                            }

                            if (chatWindow.messageVisibilitySettingsByMembers[fromUserGuid] == (int)MessageVisibilityType.Hidden)
                            {
                                displayTextIfEncrypted = "#Forbidden-SettingsEnforced#";
                                return true;                            
                            }
                            
                            if (chatWindow.messageVisibilitySettingsByMembers[fromUserGuid] == (int)MessageVisibilityType.Untracked)
                            {
                                displayTextIfEncrypted = "#Forbidden-Untracked#";
                                return true;
                            }
                        }

                        //if activity user is not connected with from user
                        displayTextIfEncrypted = "#Forbidden-Untracked#";
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Passes the same five text fields through the mask encoder with one flag and display
        /// text; UnMaskMessageContent has to handle these same fields for the pair to stay
        /// consistent.
        /// </summary>
        public virtual void MaskMessageContent(bool shouldEncrypt, string displayText)
        {
            this.body_content = SecurityCryptoMask.GetEncodedText(body_content, shouldEncrypt, displayText);
            this.subject = SecurityCryptoMask.GetEncodedText(this.subject, shouldEncrypt, displayText);
            this.summary = SecurityCryptoMask.GetEncodedText(this.summary, shouldEncrypt, displayText);
            this.readable_body_content = SecurityCryptoMask.GetEncodedText(this.readable_body_content, shouldEncrypt, displayText);
            this.attachmentsJson = SecurityCryptoMask.GetEncodedText(this.attachmentsJson, shouldEncrypt, displayText);
        }

        /// <summary>
        /// Decodes the same five fields that MaskMessageContent encodes, using the mask's own
        /// decode routine.
        /// </summary>
        public virtual void UnMaskMessageContent()
        {
            this.body_content = SecurityCryptoMask.DecodeMaskValue(this.body_content);
            this.subject = SecurityCryptoMask.DecodeMaskValue(this.subject);
            this.summary = SecurityCryptoMask.DecodeMaskValue(this.summary);
            this.readable_body_content = SecurityCryptoMask.DecodeMaskValue(this.readable_body_content);
            this.attachmentsJson = SecurityCryptoMask.DecodeMaskValue(this.attachmentsJson);
        }
    }
}
