namespace Zalmevan.ProductCore.Essentials.TeamsBot.Schema.Bot.Messenger
{
    /// <summary>
    /// Where files sent by the bot are stored before they are shared. Off365CloudStoragePlatform is
    /// the Office 365 part's name for ProductLevelSite.
    /// </summary>
    public enum TeamsBotStorageType
    {
        ProductLevelSite,
        SpecificAzureTenantSite,
        TeamsRecipientOneDrive,
        Off365CloudStoragePlatform = ProductLevelSite,
    }
}
