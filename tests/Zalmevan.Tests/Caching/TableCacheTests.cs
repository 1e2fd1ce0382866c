using System;
using Xunit;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.Caching
{
    [Collection("Product start")]
    public class TableCacheTests
    {
        public TableCacheTests(ProductStart start) { }

        // Put stores the row (its mapped id given by the database) and caches a copy under that id; a
        // Put of a known id updates the row; a cleared type is loaded from the table on the next read.
        [Fact]
        public void PutStoresTheRowAndCachesACopyUnderItsMappedId()
        {
            using (DelegationContext.App)
            {
                var name = "cache-" + Guid.NewGuid().ToString("N") + ".example.com";
                var domain = new ADDomains { DomainName = name, UserName = "svc-reader" };

                Assert.True(TableCache.Put(domain));
                var key = ((ITableCache)domain).id;
                Assert.NotEqual("0", key);

                // The cache holds a copy: a later edit of the caller's object does not reach it.
                domain.UserName = "edited";
                Assert.Equal("svc-reader", TableCache.Get<ADDomains>(key).UserName);

                // A second Put of a cached id updates that row; dropping the type makes the next read
                // load it from the table again.
                Assert.True(TableCache.Put(domain));
                Assert.Equal(key, ((ITableCache)domain).id);
                TableCache.ClearType<ADDomains>();
                Assert.False(TableCache.HasType(typeof(ADDomains)));
                var stored = TableCache.Get<ADDomains>(key);
                Assert.Equal(name, stored.DomainName);
                Assert.Equal("edited", stored.UserName);
            }
        }

        // InitializeForType loads a type known only at run time from its table, as a tenant's setup does.
        [Fact]
        public void InitializeForTypeLoadsTheTypeFromItsTable()
        {
            using (DelegationContext.App)
            {
                var domain = new ADDomains { DomainName = "init-" + Guid.NewGuid().ToString("N") + ".example.com" };
                Assert.True(TableCache.Put(domain));
                var key = ((ITableCache)domain).id;
                TableCache.ClearType<ADDomains>();

                TableCache.InitializeForType(typeof(ADDomains));

                Assert.True(TableCache.HasType(typeof(ADDomains)));
                Assert.Equal(domain.DomainName, TableCache.Get<ADDomains>(key).DomainName);
            }
        }
    }
}
