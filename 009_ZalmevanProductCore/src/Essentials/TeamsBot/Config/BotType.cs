namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    /// <summary>
    /// Which connector a BotConnectorClient talks to: the global Bot Framework connector or the
    /// Teams one.
    /// </summary>
    public enum BotType
    {
        Global,
        Teams,
    }
}
