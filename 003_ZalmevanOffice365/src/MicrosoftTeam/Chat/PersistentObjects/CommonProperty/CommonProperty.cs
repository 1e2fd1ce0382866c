/*
 * Declares two small interfaces: one gives a chat's id and numeric type, and the other gives
 * aggregation state and start time.
 */
using System;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects.CommonProperty
{
    public interface IChatInfo
    {
		string chatId { get; set; }

		/// <summary>
		/// Stored as an int rather than as the ChatType enum.
		/// </summary>
		int chatType { get; set; }

	}

	public interface IResilienceChatDataCollection
    {
		bool IsAggregated { get; set; }

		DateTime AggregationStartTime { get; set; }

	}
}
