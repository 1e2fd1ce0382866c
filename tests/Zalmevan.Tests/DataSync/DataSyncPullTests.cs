using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.DataSync;
using Zalmevan.ProductCore.Essentials.DataSync.Controllers;
using Zalmevan.ProductCore.Essentials.DataSync.DefaultStores;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.Tests.Start;

namespace Zalmevan.Tests.DataSync
{
    [Collection("Product start")]
    public class DataSyncPullTests
    {
        public DataSyncPullTests(ProductStart start) { }

        // A value pushed into the key-value data sync store for one account (store 99) reaches that account's
        // browser through api/dataSync/pull from the version the browser last held; another account's pull of
        // the same range gets no object, only the new version.
        [Fact]
        public void PulledDiffHoldsTheObjectPushedForTheAccountOnly()
        {
            const int store = 99;
            var owner = new Account { id = 7401, objectId = Guid.NewGuid(), displayName = "Sync Owner", loginName = "sync.owner@example.com", addedOn = DateTime.UtcNow };
            var other = new Account { id = 7402, objectId = Guid.NewGuid(), displayName = "Sync Other", loginName = "sync.other@example.com", addedOn = DateTime.UtcNow };
            using (DelegationContext.App)
            {
                Assert.True(AccountManager.UpdateTechnician(owner));
                Assert.True(AccountManager.UpdateTechnician(other));
            }
            var key = "sync-" + Guid.NewGuid().ToString("N");
            var before = DataSyncManager.getVersionId("0", store);
            KeyValueStore.Add(key, "tour-finished", owner.id);
            var query = "{\"" + store + "\":" + before + "}";

            // The route runs inside its HTTP request, its controller built with the hub context that AddSignalR gives.
            var hub = new ServiceCollection().AddLogging().AddSignalR().Services.BuildServiceProvider().GetRequiredService<IHubContext<DataSyncHub>>();
            var proxy = new HttpContextAccessorProxy { HttpContext = new DefaultHttpContext() };
            try
            {
                using (DelegationContext.User(owner.id))
                {
                    var diff = (Dictionary<int, Dictionary<string, object>>)new DataSyncController(hub).Pull(query, false);
                    var pushed = (SyncObject)diff[store][key];
                    Assert.Equal("tour-finished", ((KeyValueStore.DataFormat)pushed.data).value);
                }
                using (DelegationContext.User(other.id))
                {
                    var diff = (Dictionary<int, Dictionary<string, object>>)new DataSyncController(hub).Pull(query, false);
                    Assert.False(diff[store].ContainsKey(key));
                }
            }
            finally { proxy.HttpContext = null; }
        }
    }
}
