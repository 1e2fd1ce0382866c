using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;
using Zalmevan.ProductCore.Essentials.Delegation;

namespace Zalmevan.Tests.Delegation
{
    public class DelegatedItemCacheTests
    {
        // Requests that check reports for the same user at the same time each add their decision to the user's
        // cached entries; every decision is kept.
        [Fact]
        public void AccessEntriesAddedAtTheSameTimeAreAllKept()
        {
            var cache = typeof(DelegationContext).Assembly.GetType("Zalmevan.ProductCore.Essentials.Delegation.DelegatedItemCache");
            var add = cache.GetMethod("AddAccessEntry");
            const long userId = 7411;

            Parallel.For(0, 20000, reportId => add.Invoke(null, new object[] { true, userId, 1, reportId }));

            var allowed = (HashSet<dynamic>)cache.GetMethod("GetAllowedItems").Invoke(null, new object[] { userId, 1 });
            Assert.Equal(20000, allowed.Count);
        }
    }
}
