using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    /// <summary>
    /// Rows of the usage reporting job (UsageReportingSyncJob) as Graph's reports give them.
    /// </summary>
    [Collection("Product start")]
    public class UsageReportTests
    {
        public UsageReportTests(ProductStart start) { }

        // A SharePoint site row with storage allocated but no used storage reported is kept, without a percentage.
        [Fact]
        public void SiteWithoutUsedStorageIsTransformed()
        {
            var site = new SharePointSiteUsageDetail { siteId = Guid.NewGuid(), storageAllocatedInBytes = 2048, storageUsedInBytes = null };
            site.Transform();
            Assert.Null(site.storagePercent);
        }

        // A secure score control that comes without scoreInPercentage is stored with score over the control's max score.
        [Fact]
        public void ControlWithoutPercentageIsStoredWithItsScoreOverMaxScore()
        {
            var tenantId = Random.Shared.Next(1000, int.MaxValue);
            UsageReportingDataCollector.secureMaxScore[tenantId] = new Dictionary<string, double> { { "MFARegistrationV2", 10 } };
            var snapshot = new TenantSecureScores
            {
                tenantId = tenantId, reportDate = DateTime.Today,
                t_controlScores = @"[ { ""controlCategory"": ""Identity"", ""controlName"": ""MFARegistrationV2"", ""score"": 7 } ]"
            };
            using (DelegationContext.App)
            {
                TenantSecureScoresControlScores.UpdateControlScores(tenantId, snapshot);
                var control = DBService.FetchDatabaseFirstItem<TenantSecureScoresControlScores>(Restrictions.Eq("tenantId", tenantId));
                Assert.Equal(70, control.scorePercent);
            }
        }
    }
}
