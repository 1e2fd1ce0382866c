using System;
using Xunit;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Office365
{
    [Collection("Product start")]
    public class AuditRecordTests
    {
        public AuditRecordTests(ProductStart start) { }

        // The audit statistics recompute (office365/test/AuditStatRecompute) aggregates a tenant's audit rows from the
        // oldest to the latest stored creation time; a tenant without audit rows has no latest time, so that range spans
        // no time.
        [Fact]
        public void TenantWithoutAuditRowsHasNoLatestCreationTime()
        {
            var tenantId = Random.Shared.Next(1000, int.MaxValue);
            using (DelegationContext.App)
                Assert.Equal(DateTime.MinValue, AuditRecord.GetLatestCreationTime(tenantId));
        }
    }
}
