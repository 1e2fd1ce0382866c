using System;
using Xunit;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Tracking
{
    [Collection("Product start")]
    public class BatchExecutionTrackerTests
    {
        public BatchExecutionTrackerTests(ProductStart start) { }

        // A plugin's patch of this version whose one module failed, as the patch tracker records it, is not reported as a
        // successful patch (api/settings/profile reads it for isPatchedVersion).
        [Fact]
        public void APatchWhoseModulesFailedIsNotSuccessful()
        {
            var plugin = "plugin" + Guid.NewGuid().ToString("N");
            using (DelegationContext.App)
            {
                var tracker = new BatchExecutionTracker("Patch-" + InstallationConfig.productVersion + "-" + plugin, true);
                Assert.True(tracker.Execute("FailingModule", () => false));
                Assert.False(BatchExecutionTracker.IsPatchSuccessful(plugin));
            }
        }
    }
}
