namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot
{
    /// <summary>
    /// Outcome of a bot activity, read off the connector's HTTP status.
    /// </summary>
    public enum TeamsBotActivityStatus
    {
        Success,
        Failure,
    }
}
