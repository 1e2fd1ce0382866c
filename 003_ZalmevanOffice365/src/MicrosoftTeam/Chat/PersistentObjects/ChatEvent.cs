/*
 * Declares the enums and interfaces that describe Teams chats, messages, entities, events and
 * per-chat activity statistics. Enums assign fixed integer codes to Teams categories such as chat
 * kinds, sender entity kinds, membership actions and system events. IGenericLastActivityStats
 * records the latest message, mention and reaction seen for a chat, and IToUserInfo identifies the
 * recipient. The file holds no logic: every member is either a constant or an interface property.
 */
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using System;
using System.Collections.Concurrent;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Because unKnown is 0, a field of this type that is never assigned reads as unKnown.
    /// </summary>
    public enum ChatType
    {
        unKnown = 0,
        oneOnOne = 1,
        group = 2,
        meeting = 3,
        channel = 4
    }

    /// <summary>
    /// UnknownFutureValue is 0, so it is also the default value of an unassigned ChatMessageType.
    /// </summary>
    public enum ChatMessageType
    {
        UnknownFutureValue = 0,
        Message = 1,
        SystemEventMessage = 2
    }

    /// <summary>
    /// UnKnown is 0 and is the default; the other entity kinds are numbered 1 to 7.
    /// </summary>
    public enum TeamsEntityType
    {
        UnKnown = 0,
        user = 1,
        app = 2,
        device = 3,
        channel = 4,
        team = 5,
        tag = 6,
        everyone = 7
    }

    /// <summary>
    /// The default value 0 maps to unKnown, so a membership change with no action set is not read
    /// as added.
    /// </summary>
    public enum ActionTypeToChatWindow
    {
        unKnown = 0,
        added = 1,
        readded = 2,
        removed = 3
    }

    /// <summary>
    /// AadUser is 0, so an unassigned identity type reads as AadUser rather than as unknown.
    /// EmailUser, at 8, comes after UnknownFutureValue at 7.
    /// </summary>
    public enum TeamworkUserIdentityType
    {
        AadUser = 0,
        OnPremiseAadUser = 1,
        AnonymousGuest = 2,
        FederatedUser = 3,
        PersonalMicrosoftAccountUser = 4,
        SkypeUser = 5,
        PhoneUser = 6,
        UnknownFutureValue = 7,
        EmailUser = 8
    }

    /// <summary>
    /// Team is 0 and therefore the default value of this type.
    /// </summary>
    public enum TeamworkConversationIdentityType
    {
        Team = 0,
        Channel = 1,
        Chat = 2,
        UnknownFutureValue = 3
    }

    /// <summary>
    /// Members start at 1, so default(TeamsActivityType), which is 0, matches no named member.
    /// </summary>
    public enum TeamsActivityType
    {
        Message = 1,
        AsMentionee = 2,
        sentLikeCount = 3,
        sentSadCount = 4,
        sentSurprisedCount = 5,
        sentLaughCount = 6,
        sentHeartCount = 7,
        sentAngryCount = 8,
        sentOtherReaction = 9,
        receivedLikeCount = 10,
        receivedSadCount = 11,
        receivedSurprisedCount = 12,
        receivedLaughCount = 13,
        receivedHeartCount = 14,
        receivedAngryCount = 15,
        receivedOtherReaction = 16,
        Conversation = 17,
        receivedMessageCount = 18,
        CallStarted = 19,
        CallParticipated = 20,
        readingTime = 21,
        writeTime = 22,
        mentionCount = 23,
        receivedAngryReactions = 24,
        receivedHeartReactions = 25,
        receivedLaughReactions = 26,
        receivedLikeReactions = 27,
        receivedOtherReactions = 28,
        receivedSadReactions = 29,
        receivedSurprisedReactions = 30,
        sentAngryReactions = 31,
        sentHeartReactions = 32,
        sentLaughReactions = 33,
        sentLikeReactions = 34,
        sentMessageCount = 35,
        sentOtherReactions = 36,
        sentSadReactions = 37,
        sentSurprisedReactions = 38,
    }

    /// <summary>
    /// Numbering starts at 1, so a zero value matches no named event.
    /// </summary>
    public enum ChatEventType
    {
        MemberAdded = 1,
        MemberRemoved = 2,
        MemberReAdded = 3,
        chatRenamed = 4,
        callStarted = 5,
        callEnded = 6,
        callRecording = 7,
        CallTranscript = 8,
        MembersLeft = 9,
        MemberJoined = 10,
        MemberDeleted = 11,
        TeamAppInstalled = 12,
        TeamAppRemoved = 13,
        TeamAppUpgaded = 14,
        TabUpdated = 15,
        MessagePinned = 16,
        MessageUnpinned = 17,
        TeamUnArchieved = 18,
        TeamRenamed = 19,
        TeamJoiningEnabled = 20,
        TeamJoiningDisabled = 21,
        TeamDescriptionUpdated = 22,
        TeamCreated = 23,
        TeamArchived = 24,
        MeetingPolicyUpdated = 25,
        ConversationMemberRoleUpdated = 26,
        ChannelUnsetAsFavoriteByDefault = 27,
        ChannelsetAsFavoriteByDefault = 28,
        ChannelRenamed = 29,
        ChannelDescriptionUpdated = 30,
        ChannelDeleted = 31,
        ChannelAdded = 32,
        CallEnded = 33,
        CallRecordingAvailable = 34,
        CallStarted = 35,
        CallTranscriptAvailable = 36,
        ChangeFavouritedByDefault = 37,
        MemberRoleChanged = 38,
        NameChange = 39,
        SetFavouritedByDefault = 40,
        _meetingChatEnabled = 41,
    }

    /// <summary>
    /// Holds the latest message, mention and reaction for one chat. Each group has its own id,
    /// display name, principal name, timestamp and type fields, so the three groups can be updated
    /// independently.
    /// </summary>
    public interface IGenericLastActivityStats
    {
        public string lastMessageId { get; set; }

        public DateTime lastMessageCreatedDateTime { get; set; }

        /// <summary>
        /// Stored as a plain int, so any integer is accepted, including values outside
        /// ChatMessageType.
        /// </summary>
        public int lastmessageType { get; set; }

        /// <summary>
        /// Holds event details as JSON text in a string, kept alongside the parsed scalar fields.
        /// </summary>
        public string LastMessageEventDetailJson { get; set; }

		public string lastMessage_body_contenttype { get; set; }

		public string lastMessage_body_content { get; set; }

		public string lastMessage_fromEntityid { get; set; }

		public string lastMessage_fromEntityDisplayName { get; set; }

		public string lastMessage_fromEntityUpn { get; set; }

		public int lastMessage_fromEntityType { get; set; }

		public string lastMentionedEntityId { get; set; }

		public string lastMentionedEntityDisplayName { get; set; }

		public string lastMentionedEntityUpn { get; set; }

		public string lastMentionedMessageId { get; set; }

		public int lastMentionedEntityType { get; set; }

		public DateTime lastMentionedCreatedDateTime { get; set; }

		/// <summary>
		/// The reacting user is keyed by a Guid, whereas the message sender and the mentioned
		/// entity are keyed by string ids.
		/// </summary>
		public Guid lastReactedUserGuid { get; set; }

		public string lastReactedUserDisplayName { get; set; }

		public string lastReactedUserUpn { get; set; }

		public DateTime lastReactionCreatedDateTime { get; set; }

		public int lastReactionType { get; set; }

		public string lastReactionMessageId { get; set; }
	}

	/// <summary>
	/// Identifies the recipient by id, tenant Guid and principal name, with two separate flags for
	/// external and guest status.
	/// </summary>
	public interface IToUserInfo
    {
		string toUserId { get; set; }

		Guid toUserTenantGuid { get; set; }

		string toUserUpn { get; set; }

		bool isToUserIsExternal { get; set; }

		bool isToUserIsGuest { get; set; }
	}
}
