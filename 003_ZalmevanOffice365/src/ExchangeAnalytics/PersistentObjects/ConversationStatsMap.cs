/*
 * Maps ConversationStats to its database table with NHibernate's by-code ClassMapping. The table
 * name is computed once in a static field and applied in the constructor. The composite id uses
 * the same three fields that ConversationStats compares in Equals and GetHashCode, which
 * NHibernate relies on to match rows to instances. Every other property becomes an ordinary
 * column, and text columns get a length of 4001.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
	public class ConversationStatsMap : ClassMapping<ConversationStats>
	{
		/// <summary>
		/// Evaluated once, when the type is first used: the class name is passed through
		/// StringUtil.CamelCaseToUnderscroreCase and prefixed with "Email_". It is public and
		/// static, so it can be read without a mapping instance.
		/// </summary>
		public static string tableName = ("Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ConversationStats).Name));
		public ConversationStatsMap()
		{
        
            Table(tableName);
		    
			// The key is tenantId, mailboxId and conversationId. A change here must be matched in
			// ConversationStats.Equals and GetHashCode, or NHibernate's identity handling will
			// disagree with the object's own.
			ComposedId(map =>
			{
				map.Property(x => x.tenantId);
				map.Property(x => x.mailboxId);
				map.Property(x => x.conversationId);
			});

			Property(x => x.Guid);
			// 4001 is one above 4000, the length past which NHibernate commonly maps a string to
			// an unbounded text column instead of a sized one. The same value is used for each
			// text column below.
			Property(x => x.subject, mapping => { mapping.Length(4001); });
			Property(x => x.bodyPreview, mapping => { mapping.Length(4001); });
			Property(x => x.convoTotalItems);
			Property(x => x.convoSentItems);
			Property(x => x.convoReceItems);
			Property(x => x.convoTotalAutoResponses);
			Property(x => x.convoSentAutoResponses);
			Property(x => x.convoReceAutoResponses);
			Property(x => x.convoTotalResponses);
			Property(x => x.convoSentResponse);
			Property(x => x.convoReceResponse);
			Property(x => x.convoFollowOnMailsSent);
			Property(x => x.convoFollowOnMailsReceived);
			Property(x => x.convoUsersInteracted, mapping => { mapping.Length(4001); });
            Property(x => x.convoDomainsInteracted, mapping => { mapping.Length(4001); });
            Property(x => x.convoSentMailSenders, mapping => { mapping.Length(4001); });
			Property(x => x.convoReceMailSenders, mapping => { mapping.Length(4001); });
			Property(x => x.convoDuration);
			Property(x => x.convoSentReceRatio, mapping => { mapping.Length(4001); });
			Property(x => x.convoAvgSentResponseTime);
			Property(x => x.convoAvgReceResponseTime);
			Property(x => x.convoFirstMailDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoLastMailDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoFirstMailSender, mapping => { mapping.Length(4001); });
			Property(x => x.convoLastMailSender, mapping => { mapping.Length(4001); });
			Property(x => x.convoInititatedByThisMailboxUser);
			Property(x => x.convoFirstSentResponseDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoLastSentResponseDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoFirstSentResponseTimeSpan);
			Property(x => x.convoLastSentResponseTimeSpan);
			Property(x => x.convoShortestSentResponseTime);
			Property(x => x.convoLongestSentResponseTime);
			Property(x => x.convoLongestSentResponseTime);
			Property(x => x.convoFirstReceivedResponseDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoLastReceivedResponseDateTime, mapping => { mapping.Length(4001); });
			Property(x => x.convoFirstReceivedResponseTimeSpan);
			Property(x => x.convoLastReceivedResponseTimeSpan);
			Property(x => x.convoShortestReceivedResponseTime);
			Property(x => x.convoLongestReceivedResponseTime);
			Property(x => x.convoLongestReceivedResponseTime);
			Property(x => x.convoThreadTopic, mapping => { mapping.Length(4001); });
		}
	}
}
