/*
 * Delivers one changed object to browsers. For each connected user with a profile, it runs the
 * object's InvokeCanPush check inside that user's delegation context. When allowed, it sends the
 * whole diff to each of the user's connections as "AutoUpdateReceiver". Because the handler is
 * registered with ReceiveAsync, the actor finishes one message before taking the next.
 */
using Akka.Actor;
using Microsoft.AspNetCore.SignalR;
using System.Threading.Tasks;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;


namespace Zalmevan.ProductCore.Essentials.DataSync {
    public class DataSyncPushActor : ReceiveActor {
        public DataSyncPushActor() {
            ReceiveAsync<DataSyncPushMessage>(async (message) => {
                await PushToBrowserAsync(message.Diff, message.StoreType, message.Id);
            });
        }

        private async Task PushToBrowserAsync(Dictionary<long, Dictionary<string, SyncObject>> diff, int storeType, string objectId) {
            try {
                // The user list is read when the message is handled, so users who connected after
                // the push was queued are included.
                var users = DataSyncHub._connections.GetConnectedUsers();
                foreach (var userId in users) {
                    if (!UserScopeCache.HasProfile(userId)) continue;
                    
                    using (DelegationContext.User(userId)) {
                        // diff[storeType][objectId] is the entry ProcessBrowserPush built for this
                        // message.
                        if (diff[storeType][objectId].InvokeCanPush(userId))
                        {
                            foreach (var connectionId in DataSyncHub._connections.GetConnections(userId))
                            {
                                // A failed send is logged and the user's other connections still
                                // get the update.
                                try
                                {
                                    var connection = DataSyncHub.HubContext.Clients.Client(connectionId);
                                    await connection
                                        .SendAsync("AutoUpdateReceiver", diff)
                                        .ConfigureAwait(false);
                                }
                                catch (System.Exception ex)
                                {

                                    Log.Exception(ex);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex) {

                Log.Exception(ex);
            }
        }

        private static string GetTenantId() {
            return "0";
        }

    }
}
