/*
 * Records, for a chat or other Teams entity and optionally for each of its members, the latest
 * message, mention and reaction seen while messages are fed in one at a time. Each parser wraps
 * one IGenericLastActivityStats object and three flags. ParseStats fills the wrapped object. A
 * parser built from a member list keeps one child parser per member, and ParseMembersStats routes
 * each message's author, mentions and reacting users to those children. A flag turns true the
 * first time its category is actually offered. A stored value is overwritten only when the offered
 * date is not older than the one already held.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.Operations.Sync;
using System.Linq.Expressions;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Extensions;
using System.Text.Json;
using Task = System.Threading.Tasks.Task;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Configurations;
using TeamsChannels = Zalmevan.Office365.MicrosoftTeam.PersistentObjects.TeamsChannels;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Microsoft.Graph;

namespace Zalmevan.Office365.MicrosoftTeam.Chat
{
    public class TeamsMessagesLastActivityStatsParser
    {
        /// <summary>
        /// Each flag is set by the first Dump call for its category even when the stored stat is
        /// newer and stays unchanged; after that the category ignores all further input.
        /// </summary>
        public bool isLastMessageStatsCollected = false;
        public bool isLastMentionStatsCollected = false;
        public bool isLastReactionStatsCollected = false;
        // we neee to parse stats for itself
        public IGenericLastActivityStats stat = null;
        
        // to collect stats of its member
        public Dictionary<string, TeamsMessagesLastActivityStatsParser> members = null;

        /// <summary>
        /// We can set it for chat and entities as a child-entity of chat
        /// But we will only get correct value for chat
        /// </summary>
        public bool isAllStatsParsed
        {
            // True only after all three categories have been offered once; the setter discards any
            // value assigned.
            get => isLastMessageStatsCollected && isLastMentionStatsCollected && isLastReactionStatsCollected;
            set { }
        }
        // IF we are parsing stat of chat
        // OR
        // If we are parsing stat of any other teams entity like channel or planner
        public TeamsMessagesLastActivityStatsParser(IGenericLastActivityStats chat)
        {
            stat = chat;
        }

        /// <summary>
        /// Use this constructor when we are parsing chat and wanna collect stats of other member like user,bot
        /// </summary>
        /// <param name="members"></param>
        public TeamsMessagesLastActivityStatsParser(List<ChatWindowMember> members)
        {
            // Each kept member gets a child parser that writes straight into that
            // ChatWindowMember. A repeated userId is logged, and if the later entry passes the
            // filter its parser replaces the earlier one. Stale or removed members get no parser,
            // so their stats are never touched.
            this.members = new Dictionary<string, TeamsMessagesLastActivityStatsParser>();
            if(members != null)
            {
                foreach (var member in members)
                {
                    if (this.members.ContainsKey(member.userId))
                        Log.Error($"Verify this; data :{member.userId} ; {member.chatId} ; {member.chatTopic}; {member.chatCustomTopic}");
                    if (!member.isStaleStat && !member.IsRemovedMember)
                        this.members[member.userId] = new TeamsMessagesLastActivityStatsParser(member);
                }
            }
        }
        public void ParseMembersStats(Messages msg)
        {
            // Returns at once when every member is finished or none were added.
            if (members.Count == 0)
                return;
            // The author is credited only when fromEntityType is 1. Every mentioned member and
            // every reacting user present in the dictionary gets its own dump. Each call may
            // remove a member that has just completed all three stats.
            if (msg.fromEntityType == 1 && members.ContainsKey(msg.fromEntityId))
            {
                DoAction(delegate { members[msg.fromEntityId].DumpMessageStat(msg); }, msg.fromEntityId);
            }
            if (msg.transformedMentions != null)
                foreach (var mention in msg.transformedMentions)
                {
                    if (members.ContainsKey(mention.mentionedEntityId))
                    {
                        DoAction(delegate { members[mention.mentionedEntityId].DumpMentionStat(mention, msg); }, mention.mentionedEntityId);
                    }
                }
            if (msg.reactions != null)
                foreach (var reaction in msg.reactions)
                {
                    if (reaction.user != null && reaction.user.user != null && members.ContainsKey(reaction.user.user.id))
                    {
                        DoAction(delegate { members[reaction.user.user.id].DumpReactionStat(reaction, msg); }, reaction.user.user.id);
                    }
                }

        }
        public void DoAction(Action dump, string memberid)
        {
            // The dump runs before the check so that a member finishing its last category is
            // removed in the same call. The key must still be present, which callers ensure with
            // ContainsKey.
            dump();
            if (members[memberid].isAllStatsParsed)
                members.Remove(memberid);
        }

        /// <summary>
        /// Applies the same removal rule as DoAction without running a dump. An unknown key throws
        /// KeyNotFoundException.
        /// </summary>
        public void RemoveIfAllStatCollected(string key)
        {
            if (members[key].isAllStatsParsed)
                members.Remove(key);
        }
        public void ParseStats(Messages msg)
        {
            // The message flag is set by the first non-null message. The mention and reaction
            // flags stay false until a message actually carries a mention or a reaction with a
            // user, so later messages keep being searched for those.
            if (isAllStatsParsed) return;

            if(!isLastMessageStatsCollected)
                ParseLastMessageStat(msg);
            if (!isLastMentionStatsCollected)
                ParseLastMentionStat(msg);
            if (!isLastReactionStatsCollected)
                ParseLastReactionStat(msg);
        }

        public void ParseLastReactionStat(Messages msg)
        {
            if (msg == null || msg.reactions == null || msg.reactions.Count == 0)
                return;

            // Only the final entry of the reactions list is considered. A reaction without a user
            // leaves the flag unset, so a later message can still supply one.
            var lastReaction = msg.reactions[msg.reactions.Count-1];

            if (lastReaction.user == null || lastReaction.user.user == null)
                return;

            DumpReactionStat(lastReaction, msg);
        }

        private void DumpReactionStat(ChatMessageReaction reaction, Messages msg)
        {
            if (isLastReactionStatsCollected) return;
            isLastReactionStatsCollected = true;
            // Example: with 10:00 stored and a reaction at 09:00, the stat stays as it is while
            // the flag still turns true. A reaction at 10:00 or later replaces every field.
            if (stat.lastReactionCreatedDateTime <= reaction.createdDateTime)
            {
                stat.lastReactedUserGuid = new Guid(reaction.user.user.id);
                stat.lastReactedUserDisplayName = reaction.user.user.displayName;
                ExceptionUtil.JustTry(delegate
                {
                    stat.lastReactedUserUpn = UserIdCache.getUpn(msg.TenantId, stat.lastReactedUserGuid);
                });
                stat.lastReactionCreatedDateTime = reaction.createdDateTime;
                stat.lastReactionType = reaction.reactionTypeInt;
                stat.lastReactionMessageId = msg.id;
            }
        }

        public void ParseLastMentionStat(Messages msg)
        {
            if (msg == null || msg.transformedMentions == null || msg.transformedMentions.Count == 0)
                return;

            var mention = msg.transformedMentions[msg.transformedMentions.Count - 1];

            DumpMentionStat(mention, msg);

        }

        private void DumpMentionStat(Mentions mention, Messages msg)
        {
            if (isLastMentionStatsCollected) return;
            isLastMentionStatsCollected = true;
            // An edited message counts by its edit time. DateTime.MinValue marks a message that
            // was never edited, and then creation time is used.
            DateTime cDate = msg.lastEditedDateTime != DateTime.MinValue ? msg.lastEditedDateTime : msg.createdDateTime;
            if (stat.lastMentionedCreatedDateTime <= cDate)
            {
                stat.lastMentionedEntityId = mention.mentionedEntityId;
                stat.lastMentionedEntityDisplayName = mention.MentionedEntityDisplayName;
                // The UPN is looked up only for user mentions, with the mentioned id parsed as a
                // Guid.
                if (mention.MentionedTeamsEntityType == (int)TeamsEntityType.user)
                    stat.lastMentionedEntityUpn = UserIdCache.getUpn(msg.TenantId, new Guid(stat.lastMentionedEntityId));
                stat.lastMentionedMessageId = msg.id;
                stat.lastMentionedEntityType = mention.MentionedTeamsEntityType;
                stat.lastMentionedCreatedDateTime = cDate;
            }
        }

        public void ParseLastMessageStat(Messages msg)
        {
            if (msg == null) return;
            DumpMessageStat(msg);
        }

        /// <summary>
        /// Takes the latest message, mention and reaction from three separate messages. Any of them
        /// may be null, which leaves that category's flag unset.
        /// </summary>
        public void ParseStats(Messages msg, Messages lastMention, Messages lastReaction)
        {
            ParseLastMessageStat(msg);
            ParseLastMentionStat(lastMention);
            ParseLastReactionStat(lastReaction);
        }

        void DumpMessageStat(Messages msg)
        {
            if (isLastMessageStatsCollected) return;
            isLastMessageStatsCollected = true;
            // Compared by creation time only, unlike mentions, which use the edit time when
            // present.
            if (stat.lastMessageCreatedDateTime <= msg.createdDateTime)
            {
                stat.lastMessageId = msg.id;
                stat.lastMessageCreatedDateTime = msg.createdDateTime;
                stat.lastmessageType = msg.messageTypeInt;
                stat.LastMessageEventDetailJson = msg.eventDetailJson;
                stat.lastMessage_body_contenttype = msg.body_contentType;
                stat.lastMessage_body_content = msg.readable_body_content;
                stat.lastMessage_fromEntityid = msg.fromEntityId;
                stat.lastMessage_fromEntityDisplayName = msg.fromEntityDisplayName;
                ExceptionUtil.JustTry(delegate
                {
                    stat.lastMessage_fromEntityUpn = UserIdCache.getUpn(msg.TenantId, new Guid(stat.lastMessage_fromEntityid));
                });
                stat.lastMessage_fromEntityType = msg.fromEntityType;
            }
        }
    }
}
