/*
 * Holds the Teams bot's fixed settings: file locations under the product config root, branding
 * strings, and the name, description and links shown for the bot. The connector URI and file paths
 * are static readonly fields, computed once when the class is first used. The expression-bodied
 * properties re-evaluate the white-label flag on every access, so Name, Website and everything
 * built from them follow the current configuration value.
 */
namespace Zalmevan.ProductCore.Essentials.TeamsBot.Config
{
    public class BotConfiguration
    {
        /// <summary>
        /// Read once at type initialization; if the BotConnectorClientUri key is absent, the
        /// hard-coded regional endpoint is used.
        /// </summary>
        public static readonly string BotDefaultConnectorClientUri = AppEnvironment.AppConfig.HasConfig("BotConnectorClientUri") ? AppEnvironment.AppConfig.ReadConfig<string>("BotConnectorClientUri") : "https://smba.trafficmanager.net/emea/";
        /// <summary>
        /// The directory path ends with a backslash so the file names below can be appended
        /// directly; the Branding entries then mix forward slashes into that path.
        /// </summary>
        public static readonly string TeamsBotConfigDirectory = Zalmevan.Configurations.ProductFolder.configRoot + "\\office365\\lib\\TeamsBot\\";
        public static readonly string BotConfigFileLocation = TeamsBotConfigDirectory + "botconfigdetails.config";
        public static readonly string BotColorIconLocation = TeamsBotConfigDirectory + "Branding/color-icon.png";
        public static readonly string BotOutlineIconLocation = TeamsBotConfigDirectory + "Branding/outline-icon.png";

        /// <summary>
        /// BotConversationInfoMap builds its table name from this prefix, so changing it points the
        /// mapping at a different table.
        /// </summary>
        public const string TablePrefix = "productcore_teamsbot_";
        public const string CompanyName = "ZalmeVan";
        public const string DefaultBotName = "ZalmeVan Agent";
        public const string DefaultWebsiteLink = "https://vendor.example";
        public const string BotOneDriveFolderName = "ZalmeVan Agent Data Store";
        public const string BotAzureAppName = "ZalmeVan Teams Agent";

        /// <summary>
        /// Defaults to false when the key is missing, so the bot shows the default name and website
        /// unless white-labelling is turned on.
        /// </summary>
        public static bool UseWhiteLabelInfoOnTeamsBot => AppEnvironment.AppConfig.HasConfig("UseWhiteLabelInfoOnTeamsBot") ? AppEnvironment.AppConfig.ReadConfig<bool>("UseWhiteLabelInfoOnTeamsBot") : false;
        public static string Name => UseWhiteLabelInfoOnTeamsBot ? AppEnvironment.ProductConfig.companyName + " Agent" : DefaultBotName;
        public static string FullName => UseWhiteLabelInfoOnTeamsBot ? AppEnvironment.ProductConfig.companyName + " Agent" : DefaultBotName;
        /// <summary>
        /// The package path follows Name, so with white-labelling on, the zip file name becomes the
        /// product company name plus " Agent".
        /// </summary>
        public static string AppLocation => TeamsBotConfigDirectory + Name + ".zip";
        /// <summary>
        /// Returns the constant keyword and so ignores the white-label switch, unlike
        /// LongDescription, which embeds Name.
        /// </summary>
        public static string ShortDescription => ShortDescriptionKeyword;
        public static string LongDescription => Name + " offers a smart assistant that delivers scheduled reports, timely reminders, and approval requests directly to your Teams chats. This automated delivery mechanism empowers administrators with real-time insights into user activities, license usage, security, and compliance metrics. It is designed to support Microsoft 365 and Active Directory, enabling better governance across these environments.";
        public const string ShortDescriptionKeyword = "A smart assistant that delivers scheduled reports and reminders to Teams chats.";
        public static string Website => UseWhiteLabelInfoOnTeamsBot ? AppEnvironment.ProductConfig.websiteLink : DefaultWebsiteLink;
        /// <summary>
        /// Both links are appended to Website and so follow the white-label switch; a Website of
        /// "x" gives "x/privacy".
        /// </summary>
        public static string PrivacyPolicy => Website + "/privacy";
        public static string TermsOfUse => Website + "/resources/pdf/trust-policies/end-user-license-agreement.pdf";
    }
}
