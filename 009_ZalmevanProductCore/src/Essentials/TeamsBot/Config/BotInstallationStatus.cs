namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    /// <summary>
    /// Result of installing the bot's Teams app for a recipient. PreInstalled is the Office 365
    /// part's name for AlreadyInstalled.
    /// </summary>
    public enum BotInstallationStatus
    {
        NotFound,
        Installed,
        AlreadyInstalled,
        Failed,
        PreInstalled = AlreadyInstalled,
    }
}
