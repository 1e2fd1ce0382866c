using Xunit;
using Zalmevan.ProductCore.Essentials.License;

namespace Zalmevan.Tests
{
    /// <summary>
    /// What an installation may do before any licence, pack or trial is known: the checks refuse.
    /// </summary>
    public class LicenseManagementTests
    {
        [Fact]
        public void WithNoLicenceNoFeatureItemOrCapabilityIsAllowed()
        {
            Assert.False(LicenseManagement.CheckIsFeatureAllowed(FeatureNames.AlertsFeature, "", 1));
            Assert.False(LicenseManagement.CheckIsFeatureCompletelyAllowed(FeatureNames.ScheduleFeature, "", 101));
            Assert.False(LicenseManagement.CheckIsProductItemAllowed(42, 1, 1));
            Assert.Null(LicenseManagement.GetReportItem(1, 42, 1));
            Assert.False(LicenseManagement.IsCapabilityActivated("manage", 1));
            Assert.False(LicenseManagement.IsItemAvailableInActivePack("1/1/42", "O365"));
        }
    }
}
