using Xunit;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.Tests.Delegation
{
    public class DelegationContextTests
    {
        [Fact]
        public void NestedScopeGivesBackTheOuterScopeWhenDisposed()
        {
            var outer = DelegationContext.App;
            Assert.True(outer.isSystemScope);
            Assert.False(outer.isUserScope);
            using (var inner = DelegationContext.App)
            {
                Assert.Same(inner, DelegationContext.GetCurrentContext());
            }
            Assert.Same(outer, DelegationContext.GetCurrentContext());
            outer.Dispose();
            Assert.Null(DelegationContext.LogicalGetData());
        }
    }
}
