using Xunit;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.Tests.Mgmt
{
    public class PuRuleContextTests
    {
        // A sync job's context whose entity has no id yet (a null trend key value) is still the context the
        // rules see, with its tenant.
        [Fact]
        public void AContextWithANullTrendKeyValueIsStored()
        {
            var context = new DataAnalyticsContext { tenantId = 7, trendEntityKeyProperties = { ["o365.tenant:id"] = "7", ["Id"] = null } };
            using (DataAnalyticsContext.SetTaskContext(context))
                Assert.Same(context, DataAnalyticsContext.GetCurrent());
        }
    }
}
