using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xunit;
using Zalmevan.Office365.Controllers;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Controllers;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ReportColumnsTests
    {
        public ReportColumnsTests(ProductStart start) { }

        // A signed-in admin saves their own column layout of a report through api/reports/update/columns (the
        // body as the JSON formatter reads it) and reads it back through get/columns: only the chosen columns,
        // in the chosen order, with the width the admin set.
        [Fact]
        public void SignedInAdminSavesTheColumnsOfAReport()
        {
            AdminAuditReport.Define();
            var admin = new Account
            {
                id = 7252, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Columns Admin", loginName = "columns.admin@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(admin));

            using (new SignedInRequest(admin.id))
            {
                var body = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                    $"[{{\"attributeId\":{AdminAuditReport.TargetName},\"priority\":1,\"sortBy\":0,\"width\":320}},{{\"attributeId\":{AdminAuditReport.ActionName},\"priority\":2,\"sortBy\":0,\"width\":0}}]");
                var controller = new ReportsController();
                Assert.Equal((int)ProfiledAttributesConfigTypes.Report, controller.updateReportColumns((int)ProfiledAttributesConfigTypes.Report,
                    AdminAuditReport.ReportId, AdminAuditReport.ReportId, body));

                var columns = (List<Dictionary<string, dynamic>>)controller.getReportColumns(admin.id, AdminAuditReport.ReportId);
                Assert.Equal(new long[] { AdminAuditReport.TargetName, AdminAuditReport.ActionName }, columns.Select(c => (long)c["attributeId"]));
                Assert.Equal(320, (int)columns[0]["width"]);
            }
        }

        // A user who sorted a report by a column of their own layout resets only the sorting: their own sort is
        // cleared, and the report's default sort (profile 0), which every other user sees, stays.
        [Fact]
        public void ResettingTheSortingClearsTheUsersOwnSortAlone()
        {
            const int reportId = 880151, userId = 7253;
            using (DelegationContext.App)
            {
                foreach (var profileId in new[] { 0, userId })
                    ProfiledReportAttributesCache.Put(new ProfiledReportAttributes(profileId, 1, ProfiledAttributesConfigTypes.Report,
                        new ReportsAttributes { configTypeId = reportId, attributeId = AdminAuditReport.TargetName, priority = 1, sortby = 1, sortByPriority = 1 }));

                Assert.True(ProfiledReportAttributesCache.ResetUserPreference(userId, 1, ProfiledAttributesConfigTypes.Report, reportId, true));
                Assert.Equal(0, ProfiledReportAttributesCache.TryGetProfileIdBasedReportAttributes(userId, 1, (int)ProfiledAttributesConfigTypes.Report, reportId, AdminAuditReport.TargetName, false).sortBy);
                Assert.Equal(1, ProfiledReportAttributesCache.TryGetProfileIdBasedReportAttributes(0, 1, (int)ProfiledAttributesConfigTypes.Report, reportId, AdminAuditReport.TargetName, false).sortBy);
            }
        }

        // The columns of a report's page (office365/o365/attributes/idCollection) are those of the report id it names
        // when its browser tab holds no report details, or details without a report id.
        [Fact]
        public void ColumnsOfAReportComeByItsIdWhenTheTabHasNoDetailsOfIt()
        {
            AdminAuditReport.Define();
            var tabWithDetails = Guid.NewGuid().ToString();
            BrowserTabCache.Put(tabWithDetails, "ReportDetails", new ReportDetails());
            using (DelegationContext.App)
                foreach (var tab in new[] { Guid.NewGuid().ToString(), tabWithDetails })
                {
                    var columns = (List<object>)new O365Controller().getO365AttributesIdCollection(AdminAuditReport.ReportId, tab);
                    Assert.Equal("targetName", ((Dictionary<long, Attributes>)columns[0])[AdminAuditReport.TargetName].attributeName);
                }
        }

        // The selected columns of a report (api/reports/getSelectedColumnsList) take the report's configuration from
        // ReportConfigLoader; when that can't be built (here a report defined without a model) the columns already
        // gathered come back as they are.
        [Fact]
        public void ColumnsStayWhenTheReportsConfigurationCannotBeBuilt()
        {
            const int reportId = 880152;
            ReportConfigCache.reportsById[0][reportId] = new ReportConfig { reportId = reportId, reportName = "Without a model" };
            var columns = new Dictionary<string, object> { { "persistentModel", null } };
            using (DelegationContext.App)
                ReportConfigLoader.LoadForSelectedColumnList(columns, reportId);
            ReportConfigCache.reportsById[0].Remove(reportId);
            Assert.Equal(new[] { "persistentModel" }, columns.Keys);
        }
    }
}
