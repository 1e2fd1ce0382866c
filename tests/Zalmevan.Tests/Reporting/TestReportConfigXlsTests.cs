using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class TestReportConfigXlsTests
    {
        public TestReportConfigXlsTests(ProductStart start) { }

        // The configuration check (office365/test/testReportXlsData) walks each attribute's interlinks: an attribute whose two
        // links both name columns of the admin actions report passes, and its links stay as they were.
        [Fact]
        public void AnAttributeWhoseLinksNameColumnsOfTheirReportPasses()
        {
            AdminAuditReport.Define();
            var attribute = new Attributes
            {
                attributeId = AdminAuditReport.TargetName, persistentModel = AdminAuditReport.Model, attributeName = "targetName",
                interLinks = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { { AdminAuditReport.ReportId.ToString(), new Dictionary<string, object> { { AdminAuditReport.TargetName.ToString(), AdminAuditReport.TargetName } } } },
                    new Dictionary<string, object> { { AdminAuditReport.ReportId.ToString(), new Dictionary<string, object> { { AdminAuditReport.ActionName.ToString(), AdminAuditReport.ActionName } } } }
                }
            };
            var reports = new Dictionary<int, ReportConfig> { { AdminAuditReport.ReportId, ReportConfigCache.reportsById[0][AdminAuditReport.ReportId] } };

            Assert.True(TestReportConfigXls.CheckAttributesInterLinks(new KeyValuePair<long, Attributes>(attribute.attributeId, attribute), reports, "AttributeInterLinks"));
            Assert.Equal(2, attribute.interLinks.Count);
        }
    }
}
