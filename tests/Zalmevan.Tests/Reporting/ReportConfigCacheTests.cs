using Xunit;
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
    }
}
