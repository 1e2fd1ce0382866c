using Xunit;
using Zalmevan.ProductCore.Essentials.Caching.HybridCache.InMemoryCache;

namespace Zalmevan.Tests.Caching
{
    public class HybridCacheTests
    {
        // A cache made with its defaults keeps what is put in it.
        [Fact]
        public void CacheWithDefaultsKeepsItsEntries()
        {
            var cache = new HybridCache<string, string>();
            cache["tenant"] = "contoso";

            Assert.Equal("contoso", cache["tenant"]);
            Assert.Equal(1, cache.Count);
            Assert.False(cache.TryGetValue("other", out _));
        }
    }
}
