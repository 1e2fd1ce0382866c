using Xunit;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack;

namespace Zalmevan.Tests.Tracking
{
    public class SnapshotTableNameTests
    {
        // The change-track tables of a model whose short name holds "_" (spod_analyticsDriveItemVersion) are
        // found from one another by their suffix; the model part of the name stays as it is.
        [Fact]
        public void AnUnderscoreInTheModelNameOnlyTheSuffixChanges()
        {
            Assert.Equal("DynamicallyCreatedClasses.M365_spod_analyticsDriveItemVersion_ObjectSnapshotSummary",
                SnapshotConfig.GetSnapshotTableBySnapshot("DynamicallyCreatedClasses.M365_spod_analyticsDriveItemVersion_AttributeSnapshotHistory", SnapshotTable.ObjectSummary));
        }
    }
}
