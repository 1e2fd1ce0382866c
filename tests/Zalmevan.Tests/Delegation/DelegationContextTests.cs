using Xunit;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.Impersonation;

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

        // An impersonation that names no account (a set of rules only) leaves the delegation to the signed-in
        // user's account, as the account object and product user of the context do.
        [Fact]
        public void ImpersonationWithoutAccountGivesTheUsersAccountId()
        {
            var context = new DelegationContext { user = new Account { id = 7401 }, impersonation = new ImpersonationConfig { isSet = true } };
            Assert.Equal(7401, context.GetImpersonatedOrLoggedInAccountId());
            Assert.Same(context.user, context.GetImpersonatedOrLoggedInAccountObject());
        }

        // Such an impersonation limits the board items (reports, dashboards) to the rules of the signed-in user.
        [Fact]
        public void ImpersonationWithoutAccountLimitsBoardItemsToTheUsersRules()
        {
            var rules = new NHibernate.Criterion.Conjunction();
            using (DelegationContext.Existing(new DelegationContext { userId = 7402, impersonation = new ImpersonationConfig { isSet = true } }))
                BoardItemsByRoles.UpdateRules(rules);
            Assert.Contains("userProfileId = 7402", rules.ToString());
        }
    }
}
