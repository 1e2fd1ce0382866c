using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.ProductCore.Essentials.Caching;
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

        // A day's Outlook version counts and OS summary are crunched for the report screens, each under its own key:
        // crunching the Outlook counts after the OS summary leaves the OS summary in place.
        [Fact]
        public void CrunchedOutlookVersionsLeaveTheOsSummaryInPlace()
        {
            var tenantId = Random.Shared.Next(1000, int.MaxValue);
            var date = DateTime.Today.AddDays(-1);
            using (DelegationContext.App)
            {
                Assert.True(DBService.Insert(new ClientSoftwareOSSummary { TenantId = tenantId, Date = date, Category = "SUMMARY", Name = "Windows", Version = "10", Count = 4 }));
                Assert.True(DBService.Insert(new EmailAppUsageVersionsUserCounts
                {
                    tenantId = tenantId, reportRefreshDate = date, reportDate = date,
                    outlook2016 = 3, outlook2013 = 0, outlook2010 = 0, outlook2007 = 0, outlookM365 = 0, outlook2019 = 0, undetermined = 0
                }));

                var cruncher = new DataCruncher(tenantId);
                cruncher.CrunchOsUsage(date);
                cruncher.CrunchOutlookUsage(date);

                var os = JObject.FromObject(CacheManager.Get<Dictionary<string, object>>($"{tenantId}-o365-report-db-exch-{nameof(ClientSoftwareOSSummary)}")["data"]);
                Assert.Equal(4, (long?)os["Windows"]?["SUMMARY"]);
            }
        }

        // A tenant's client OS scorecard for a day holds one row for each operating system.
        [Fact]
        public void ScorecardKeepsEveryOperatingSystemOfADay()
        {
            var tenantId = Random.Shared.Next(1000, int.MaxValue);
            using (DelegationContext.App)
            {
                foreach (var name in new[] { "Windows", "macOS" })
                    Assert.True(DBService.Insert(new ScorecardClientOS { TenantId = tenantId, Date = DateTime.Today, Name = name, UserCount = 2 }));
                Assert.Equal(2, DBService.FetchDatabaseItems<ScorecardClientOS>(Restrictions.Eq("TenantId", tenantId)).Count());
            }
        }
    }
}
