using System;
using System.Linq;
using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ProductSearch.Controllers;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Tests.Reporting;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Search
{
    [Collection("Product start")]
    public class UniqueValueSearchTests
    {
        public UniqueValueSearchTests(ProductStart start) { }

        // api/search/uniqueValueInColumn as a super admin calls it for a report's easy filter: the distinct values
        // of one column among the stored rows whose value matches the search pattern case-insensitively (ILIKE),
        // each value once.
        [Fact]
        public void UniqueValuesOfAColumnMatchTheSearchTextOnce()
        {
            AdminAuditReport.Define();
            var tag = "sv" + Guid.NewGuid().ToString("N").Substring(0, 10);
            var admin = new Account
            {
                id = 7201, objectId = Guid.NewGuid(), displayName = "Search Admin", loginName = "search.admin@example.com",
                isSuperAdmin = true, addedOn = DateTime.UtcNow, lastLoginTime = DateTime.UtcNow
            };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(admin));
                foreach (var target in new[] { tag + "-alpha", tag + "-alpha", tag + "-beta", "other-" + tag.ToUpperInvariant() + "-GAMMA", "unrelated" })
                    Assert.True(DBService.Insert(new AccountAudit { actionName = "Enable", targetName = target, whatTime = DateTime.UtcNow }));
            }

            using (DelegationContext.User(admin.id))
            {
                dynamic page = new CommonSearchController().columnsList(AdminAuditReport.TargetName, 1, "%" + tag + "%", AdminAuditReport.ReportId);
                var values = ((System.Collections.Generic.List<object>)page.Items).Select(v => v.ToString()).OrderBy(v => v, StringComparer.Ordinal).ToList();
                Assert.Equal(new[] { tag + "-alpha", tag + "-beta", "other-" + tag.ToUpperInvariant() + "-GAMMA" }.OrderBy(v => v, StringComparer.Ordinal), values);
            }
        }
    }
}
