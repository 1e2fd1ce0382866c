using System;
using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Reporting
{
    [Collection("Product start")]
    public class ReportConfigCacheTests
    {
        public ReportConfigCacheTests(ProductStart start) { }

        // A report read from the database (LoadFromTable) goes into the report cache through CommonPart with no
        // loading assembly to resolve its model from; a model whose type is not cached yet still lets it in.
        [Fact]
        public void AStoredReportWhoseModelTypeIsNotCachedIsCached()
        {
            new ReportConfigCache().CommonPart(new ReportConfig { reportId = 880201, reportName = "Stored report", persistentModel = "StoredReportModel" });
            Assert.Equal("Stored report", ReportConfigCache.reportsById[0][880201].reportName);
        }

        // A signed-in user's own model for a report (UpdatePersistentModel), once products were loaded, is theirs alone:
        // no product's report list (reportsByAppName) takes their copy.
        [Fact]
        public void AUsersOwnModelOfAReportStaysOutOfTheProductsReports()
        {
            AdminAuditReport.Define();
            var user = new Account
            {
                id = 7291, objectId = Guid.NewGuid(), sourceObjectId = Guid.NewGuid(), dataSourceType = 1, dataSourceTypeId = 1,
                displayName = "Model User", loginName = "model.user@example.com", isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
                Assert.True(AccountManager.UpdateTechnician(user));

            Assert.NotNull(ReportConfigCache.ProductName);
            using (new SignedInRequest(user.id))
                ReportConfigCache.UpdatePersistentModel(AdminAuditReport.ReportId, "Zalmevan.Tests.OwnModel");
            Assert.Equal("Zalmevan.Tests.OwnModel", ReportConfigCache.reportsById[user.id][AdminAuditReport.ReportId].persistentModel);
            Assert.DoesNotContain(ReportConfigCache.reportsByAppName.Values, reports => reports.TryGetValue(AdminAuditReport.ReportId, out var report) && report.profileId == user.id);
        }
    }
}
