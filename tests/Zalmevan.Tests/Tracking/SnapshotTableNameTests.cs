using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.DynamicTable;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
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

        // A row of the PersistentAttributes sheet of ChangeTrackPersistent.xls is found again for its model, by the
        // model's full name and module, when the model's change-track table is built.
        [Fact]
        public void APersistentAttributeOfTheSheetIsFoundForItsModel()
        {
            var attribute = new Attributes { attributeName = "LastSeenBy", dataType = "String" };
            ChangeTrackPersistent.AddPeristentAttributes(attribute,
                new Dictionary<string, object> { ["persistentModelNameSpace"] = "Zalmevan.Tests.Tracking.TrackedPrinter" }, AuditDataModule.AD);
            Assert.Contains(attribute, ChangeTrackPersistent.GetPersistentAttributes("Zalmevan.Tests.Tracking.TrackedPrinter", AuditDataModule.AD.ToString()));
        }
    }
}
