/*
 * Receives push messages from DataSyncHub and forwards each one to a child pool of
 * DataSyncPushActor workers.
 */
using Akka.Actor;
using Akka.Routing;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    public class DataSyncPushRouterActor : ReceiveActor
    {
        private IActorRef PushWorker { get; set; }
        public DataSyncPushRouterActor() {
            // With one routee, all pushes go to a single worker and are handled in the order
            // received.
            const int poolSize = 1;
            var props = new RoundRobinPool(poolSize).Props(Props.Create(() => new DataSyncPushActor()));
            PushWorker = Context.ActorOf(props, "datasync-push-worker");

            Receive<DataSyncPushMessage>(message =>
            {
                Log.Enabled($"firing data sync object push");
                PushWorker?.Tell(message);
            });
        }   
    }
}
