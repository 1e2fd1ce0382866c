using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;
using Xunit;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.Operations.Reporting;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class SubscribedSkuReporterTests
    {
        public SubscribedSkuReporterTests(ProductStart start) { }

        // The directory reporter's full load of the tenant's licences (AzureSync.Collect<SubscribedSku>, not delta) makes
        // a row of each subscribedSku object of the Graph page and inserts it into the tenant's new partition; the type's
        // post-collection hook then stores the day's SUMMARY row: the units summed over the licences with enabled units.
        // A licence whose units are all in warning is stored as Warning and left out of the summary.
        [Fact]
        public void LicencesFromGraphAreStoredWithTheDaysSummary()
        {
            using (DelegationContext.App)
            {
                // A tenant of its own each run: the partition bookkeeping lives in memory, so rows of an earlier run stay.
                var tenantId = Random.Shared.Next(1000, int.MaxValue);
                var page = (@"{ ""value"": [
                    { ""accountName"": ""contoso"", ""accountId"": ""1c9b2e4a-1d0c-4f1e-9d2b-6f7e0f3a4b51"", ""appliesTo"": ""User"",
                      ""capabilityStatus"": ""Enabled"", ""consumedUnits"": 12, ""id"": ""1c9b2e4a_c42b9cae-ea4f-4ab7-9717-81576235ccac"",
                      ""skuId"": ""c42b9cae-ea4f-4ab7-9717-81576235ccac"", ""skuPartNumber"": ""DEVELOPERPACK_E5"",
                      ""subscriptionIds"": [ ""8f3a2b1c-0d4e-4f5a-9b6c-7d8e9f0a1b2c"" ],
                      ""prepaidUnits"": { ""enabled"": 10, ""suspended"": 0, ""warning"": 5, ""lockedOut"": 0 },
                      ""servicePlans"": [ { ""servicePlanId"": ""9f431833-0334-42de-a7dc-70aa40db46db"", ""servicePlanName"": ""LOCKBOX_ENTERPRISE"", ""provisioningStatus"": ""Success"", ""appliesTo"": ""User"" } ] },
                    { ""accountName"": ""contoso"", ""accountId"": ""1c9b2e4a-1d0c-4f1e-9d2b-6f7e0f3a4b51"", ""appliesTo"": ""User"",
                      ""capabilityStatus"": ""Enabled"", ""consumedUnits"": 3, ""id"": ""1c9b2e4a_f30db892-07e9-47e9-837c-80727f46fd3d"",
                      ""skuId"": ""f30db892-07e9-47e9-837c-80727f46fd3d"", ""skuPartNumber"": ""FLOW_FREE"",
                      ""subscriptionIds"": [ ""2a3b4c5d-6e7f-4a8b-9c0d-1e2f3a4b5c6d"" ],
                      ""prepaidUnits"": { ""enabled"": 10000, ""suspended"": 0, ""warning"": 0, ""lockedOut"": 0 }, ""servicePlans"": [] },
                    { ""accountName"": ""contoso"", ""accountId"": ""1c9b2e4a-1d0c-4f1e-9d2b-6f7e0f3a4b51"", ""appliesTo"": ""User"",
                      ""capabilityStatus"": ""Enabled"", ""consumedUnits"": 4, ""id"": ""1c9b2e4a_6fd2c87f-b296-42f0-b197-1e91e994b900"",
                      ""skuId"": ""6fd2c87f-b296-42f0-b197-1e91e994b900"", ""skuPartNumber"": ""ENTERPRISEPACK"",
                      ""subscriptionIds"": [ ""3b4c5d6e-7f8a-4b9c-8d0e-2f3a4b5c6d7e"" ],
                      ""prepaidUnits"": { ""enabled"": 0, ""suspended"": 0, ""warning"": 5, ""lockedOut"": 0 }, ""servicePlans"": [] }
                ] }").DeserializeFromJson<GraphResponse<Dictionary<string, dynamic>>>();

                MultiTenantTableManager.CreateNewPartitionForType(typeof(SubscribedSku), tenantId);
                foreach (var sku in page.value)
                    Assert.True(MultiTenantTableManager.Insert((IPartitionRecord)Activator.CreateInstance(typeof(SubscribedSku), tenantId, sku)));
                MultiTenantTableManager.DeleteOldPartitionForType(typeof(SubscribedSku), tenantId);
                SubscribedSku.HandleObjectBasedMethods(tenantId, null, false, new HashSet<Guid>(), page.value.Count);

                var rows = DBService.FetchDatabaseItems<SubscribedSku>(Restrictions.And(Restrictions.Eq("tenantId", tenantId), Restrictions.Eq("date", DateTime.Now.Date)))
                    .ToDictionary(row => row.SkuPartNumber);
                Assert.Equal(new[] { "DEVELOPERPACK_E5", "ENTERPRISEPACK", "FLOW_FREE", "SUMMARY" }, rows.Keys.OrderBy(key => key));

                var e5 = rows["DEVELOPERPACK_E5"];
                Assert.Equal(new Guid("8f3a2b1c-0d4e-4f5a-9b6c-7d8e9f0a1b2c"), e5.subscriptionId);
                Assert.Equal("contoso:DEVELOPERPACK_E5", e5.AccountSkuId);
                Assert.Equal(15, e5.TotalLicenses);
                Assert.Equal(0, e5.UnusedUnits);
                Assert.Equal(80, e5.UsedPercent);
                Assert.Equal((int)Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data.SubscriptionStatus.Warning, rows["ENTERPRISEPACK"].SubscriptionStatus);

                var summary = rows["SUMMARY"];
                Assert.True(summary.isSummaryValue);
                Assert.Equal(10010, summary.ActiveUnits);
                Assert.Equal(15, summary.ConsumedUnits);
                Assert.Equal(5, summary.WarningUnits);
            }
        }
    }
}
