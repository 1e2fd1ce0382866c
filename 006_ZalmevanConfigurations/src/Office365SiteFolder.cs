/*
 * Builds site paths under one folder prefix. Download is a constant and the other four are static
 * fields; for example, Support is office365-reporter/support.
 */
namespace Zalmevan.Configurations
{
    public class Office365SiteFolder
    {
        public const string FolderName = "office365-reporter";
        public const string Download = FolderName + "/free-download";
        public static string Features = $"{FolderName}/reporting-features";
        public static string Support = $"{FolderName}/support";
        public static string UninstallFeedback = $"{FolderName}/uninstall-feedback";
        public static string FeatureRequest = $"{FolderName}/feature-request";
    }
}
