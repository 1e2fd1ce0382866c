namespace Zalmevan.Office365.MicrosoftTeam.Chat.Data;

/// <summary>
/// How a message was read from Graph, stored as the message's syncType: user chats are read
/// without delta (sync type 1), channel messages through delta links (sync type 2), the numbers
/// that ChatDatCollector.PrepareFullSync and TeamsMessageDataAggregator test.
/// </summary>
public enum GraphSelectMode
{
    NonDelta = 1,
    Delta = 2
}
