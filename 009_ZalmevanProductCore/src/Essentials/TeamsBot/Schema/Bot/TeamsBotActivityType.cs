namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    /// <summary>
    /// What the bot did towards a recipient; stored with each activity audit.
    /// </summary>
    public enum TeamsBotActivityType
    {
        CreateConversation,
        Sent,
        Reply,
        Update,
        Delete,
    }
}
