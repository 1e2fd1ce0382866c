/*
 * Holds per-conversation email statistics for one mailbox in one tenant. Every property is virtual
 * so NHibernate proxies can override them when the class is loaded through ConversationStatsMap.
 * Identity is the triple tenantId, mailboxId and conversationId: Equals, GetHashCode and the
 * mapped composite id all use exactly these three. Two instances with the same triple therefore
 * count as the same row even when their counters differ. The MailboxMessages constructor seeds a
 * new record from one message with every counter at zero.
 */
using System;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
	public class ConversationStats
	{
		public virtual int tenantId { get; set; }
		public virtual Guid mailboxId { get; set; }
		public virtual Guid Guid { get; set; }
		public virtual string conversationId { get; set; }
		public virtual string subject { get; set; }
		public virtual string bodyPreview { get; set; }
		public virtual int convoTotalItems { get; set; }
		public virtual int convoSentItems { get; set; }
		public virtual int convoReceItems { get; set; }
		public virtual int convoTotalAutoResponses { get; set; }
		public virtual int convoSentAutoResponses { get; set; }
		public virtual int convoReceAutoResponses { get; set; }
		public virtual int convoTotalResponses { get; set; }
		public virtual int convoSentResponse { get; set; }
		public virtual int convoReceResponse { get; set; }
		public virtual int convoFollowOnMailsSent { get; set; }
		public virtual int convoFollowOnMailsReceived { get; set; }
		public virtual string convoUsersInteracted { get; set; }
        public virtual string convoDomainsInteracted { get; set; }
		public virtual string convoSentMailSenders { get; set; }
		public virtual string convoReceMailSenders { get; set; }
		public virtual long? convoDuration { get; set; }
		public virtual string convoSentReceRatio { get; set; }
		public virtual long? convoAvgSentResponseTime { get; set; }
		public virtual long? convoAvgReceResponseTime { get; set; }
		public virtual DateTime? convoFirstMailDateTime { get; set; }
		public virtual DateTime? convoLastMailDateTime { get; set; }
		public virtual string convoFirstMailSender { get; set; }
		public virtual string convoLastMailSender { get; set; }
		public virtual bool convoInititatedByThisMailboxUser { get; set; }
		public virtual DateTime? convoFirstSentResponseDateTime { get; set; }
		public virtual DateTime? convoLastSentResponseDateTime { get; set; }
		public virtual long? convoFirstSentResponseTimeSpan { get; set; }
		public virtual long? convoLastSentResponseTimeSpan { get; set; }
		public virtual long? convoShortestSentResponseTime { get; set; }
		public virtual long? convoLongestSentResponseTime { get; set; }
		public virtual DateTime? convoFirstReceivedResponseDateTime { get; set; }
		public virtual DateTime? convoLastReceivedResponseDateTime { get; set; }
		public virtual long? convoFirstReceivedResponseTimeSpan { get; set; }
		public virtual long? convoLastReceivedResponseTimeSpan { get; set; }
		public virtual long? convoShortestReceivedResponseTime { get; set; }
		public virtual long? convoLongestReceivedResponseTime { get; set; }
		public virtual string ResponseCount { get; set; }

		public virtual string convoThreadTopic { get; set; }

		/// <summary>
		/// Compares only the three key fields. A null argument yields false: the lifted comparison
		/// of a null int? with tenantId is false, so the &amp;&amp; stops before mailboxId is read.
		/// </summary>
		public override bool Equals(object obj)
		{
			var conversationStats = (ConversationStats)obj;
			if ((conversationStats?.tenantId == tenantId) && conversationStats.mailboxId == mailboxId && conversationStats?.conversationId == conversationId)
				return true;
			return false;
		}

		public override int GetHashCode()
		{
			// Hashes the same three fields joined by '|', so objects equal under Equals hash
			// alike. For example, tenant 7 and conversation "abc" give "7|<mailboxId>|abc", and a
			// null conversationId adds an empty final segment.
			return (tenantId + "|" + mailboxId + "|" + conversationId).GetHashCode();
		}

        public ConversationStats()
        {
        }

        /// <summary>
        /// Copies the key fields, Guid, subject and preview from the message and sets each count to
        /// zero. The duration, time, ratio and sender fields stay null, and
        /// convoInititatedByThisMailboxUser stays false.
        /// </summary>
        public ConversationStats(MailboxMessages mailboxMessages)
        {
            tenantId = mailboxMessages.tenantId;
            mailboxId = mailboxMessages.mailboxId;
            Guid = mailboxMessages.Guid;
            conversationId = mailboxMessages.conversationId;
            subject = mailboxMessages.subject;
            bodyPreview = mailboxMessages.bodyPreview;
            convoTotalItems =
            convoSentItems = convoReceItems = 0;
            convoTotalAutoResponses =
                convoSentAutoResponses =
            convoReceAutoResponses = 0;
            convoTotalResponses =
            convoSentResponse =
            convoReceResponse = 0;

            convoFollowOnMailsSent = convoFollowOnMailsReceived = 0;
        }

    }
}
