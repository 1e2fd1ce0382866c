namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    /// <summary>
    /// How a Teams notification is delivered; held by the notify info as MessageType.
    /// </summary>
    public enum TeamsMessageType
    {
        DirectMessage,
        Reply,
    }
}
