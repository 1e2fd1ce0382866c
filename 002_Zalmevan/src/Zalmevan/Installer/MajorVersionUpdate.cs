/*
 * Holds six flags, each false by default, that record which steps of a major version update have
 * completed.
 */
namespace Zalmevan.Installer
{
    public class MajorVersionUpdate
    {
        public bool NetCoreInstallationStatus { get; set; } = false;

        public bool IISFeatureEnablingStatus { get; set; } = false;

        public bool SiteConfigStatus { get; set; } = false;

        public bool StaticFilesInstallationStatus { get; set; } = false;

        public bool AutoStartRemovalStatus { get; set; } = false;

        public bool VcRedistInstallationStatus { get; set; } = false;
    }
}
