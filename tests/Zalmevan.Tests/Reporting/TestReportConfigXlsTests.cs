using System.Collections.Generic;
using Xunit;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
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

        // The group check (LoadReportGroupDetails) meets a view first at the top of a group, where it has no parent
        // report, and then under the admin actions report: the view is recorded there, with that report's model.
        [Fact]
        public void AViewMetFirstAtTheTopOfAGroupIsRecordedUnderItsReport()
        {
            AdminAuditReport.Define();
            const int viewId = 880401, groupId = 880402;
            ReportConfigCache.defaultFilterCache[viewId] = new ReportsFilter { filterName = "Enabled actions" };
            var view = new ReportConfigCache.ReportGroupTab { id = 1, configType = (int)ProfiledAttributesConfigTypes.ChildView, configTypeId = viewId };
            var report = new ReportConfigCache.ReportGroupTab
            {
                id = 2, configType = (int)ProfiledAttributesConfigTypes.ChildReport, configTypeId = AdminAuditReport.ReportId,
                tabs = new Dictionary<int, ReportConfigCache.ReportGroupTab> { { 3, new ReportConfigCache.ReportGroupTab { id = 3, configType = view.configType, configTypeId = viewId } } }
            };
            var views = new Dictionary<int, TestReportConfigXls.ChildViewDetail>();

            TestReportConfigXls.LoadDetailFromGroupConfig(new ReportConfigCache.GroupConfig { groupId = groupId, tabs = new Dictionary<int, ReportConfigCache.ReportGroupTab> { { 1, view }, { 2, report } } },
                new Dictionary<int, TestReportConfigXls.ChildReportDetail>(), views, new Dictionary<string, List<string>>(), new Dictionary<int, Dictionary<string, Dictionary<string, List<dynamic>>>>(),
                new Dictionary<int, Dictionary<int, List<int>>>(), new Dictionary<int, List<string>>(), 880403);
            Assert.Equal(AdminAuditReport.Model, views[viewId].persistentModel);
            Assert.Equal(new[] { $"{groupId}/{AdminAuditReport.ReportId}" }, views[viewId].presentInTheseReportIds);
        }
    }
}
