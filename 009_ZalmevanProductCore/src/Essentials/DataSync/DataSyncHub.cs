/*
 * Serves as the SignalR endpoint for an in-memory data sync cache, and as the entry point other
 * server code calls to change that cache. Browsers call Pull with the store versions they hold.
 * They get back either every object they may see or only the changes since those versions. Server
 * code calls Push or Delete, which write through DataSyncManager. After a non-initialization Push,
 * the changed object goes to an Akka router actor, which fans it out to connected users on a
 * worker. Users' connections live in the shared static _connections map: filled on connect,
 * emptied on disconnect or RemoveUser, and read by Send and the push actor.
 */
using Zalmevan.Common.CoreHttpContext;
using Zalmevan.Common.Extensions;
using Akka.Actor;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Persistence;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Zalmevan.ProductCore.Essentials.DataSync {
    public class DataSyncHub : Hub {
        /// <summary>
        /// Set by every hub constructor, so it holds the most recently created hub. ExecuteAsync
        /// calls Send through it, which needs at least one hub to have been built.
        /// </summary>
        public static DataSyncHub Instance;
        private static ActorSystem _actorSystem;
        private static IActorRef _pushRouter;
        private const int TimeoutMaxWait = 5000;

        /// <summary>
        /// Static so that the static Push path, ExecuteAsync and DataSyncPushActor can reach
        /// clients outside a hub method call.
        /// </summary>
        public static IHubContext<DataSyncHub> HubContext { get; set; }

        public DataSyncHub(IHubContext<DataSyncHub> hubContext) {
            HubContext = hubContext;
            Instance = this;
            InitializeActorSystemIfNot();
        }

        /// <summary>
        /// Maps a user id to that user's open connection ids. DataSyncPushActor reads it to choose
        /// recipients.
        /// </summary>
        internal static readonly ConnectionMapping<long> _connections = new ConnectionMapping<long>();
        private static object pushLock = new object();

        /// <summary>
        /// Creates the actor system and its push-router only when none exists yet. It runs from the
        /// constructor and again from Push, because the static Push can be reached before any hub
        /// has been constructed.
        /// </summary>
        private static void InitializeActorSystemIfNot() {
            if (_actorSystem == null) {
                _actorSystem = ActorSystem.Create("DataSyncActorSystem");
                _pushRouter = _actorSystem.ActorOf(Props.Create(() => new DataSyncPushRouterActor()), "push-router");
            }
        }

        /// <summary>
        /// clientVersionIds is a JSON object of store id to the version the client holds, such as
        /// {"3":12}. A full sync returns every object the caller may see in the listed stores;
        /// otherwise only the changes after each given version come back. Any exception is logged
        /// and the client receives null.
        /// </summary>
        public object Pull(string clientVersionIds, bool fullSync) {
            HttpContext curr = HttpContextAccessorProxy.GetCurrentContext();
            HttpContextAccessorProxy httpContextAccessorProxy = null;
            Stopwatch stopwatch = Stopwatch.StartNew();
            try {
                // When the accessor proxy has no current context, a proxy is constructed around
                // the SignalR connection's HTTP context before the store is read.
                if (curr == null) {
                    HttpContext hubContext = Context.GetHttpContext();
                    if (hubContext != null) {
                        new HttpContextAccessorProxy
                        {
                            HttpContext = hubContext
                        };
                    }
                }

                if (fullSync) {
                    return DataSyncManager.syncStore(GetTenantId(), parse(clientVersionIds));
                }
                else {
                    return DataSyncManager.getDiff(GetTenantId(), parse(clientVersionIds));
                }
            } catch (Exception ex) {
                Log.Exception(ex);
            }
            finally {
                if (httpContextAccessorProxy != null) {
                    httpContextAccessorProxy.HttpContext = null;
                }
                
                // The elapsed time is logged whether the pull returned a result or threw.
                stopwatch.Stop();
                Log.Info($"Time took to complete the pull operation: {stopwatch.Elapsed.FormatElapsedTime()},  isFullSync : {fullSync}");
            }
            
            return null;
        }

        /// <summary>
        /// Writes the object into the store and returns the version id from DataSyncManager.update,
        /// which is -1 when the store is unknown or the update failed. Initialization writes return
        /// straight after the store update and reach no browser. Every other write queues a push of
        /// that single object and returns without waiting for delivery.
        /// </summary>
        public static long Push(int storeType, IDataSyncObject value, bool isInitialization = false,
            long profileId = -1L) {
            long versionId = DataSyncManager.update(GetTenantId(), storeType, value, isInitialization, profileId);

            if (isInitialization) {
                return versionId;
            }

            Dictionary<long, Dictionary<string, SyncObject>> diff = ProcessBrowserPush(storeType, value.id);
            DataSyncPushMessage message = new DataSyncPushMessage(storeType, diff, isInitialization, value.id);

            InitializeActorSystemIfNot();
            // Tell does not wait, so delivery and any send errors happen later on the push worker,
            // not in this call.
            _pushRouter?.Tell(message);
            
            return versionId;
        }

        /// <summary>
        /// Builds a one-entry diff holding the object as it is now stored, read back after the
        /// update. For store 3 and object "a" it yields {3: {"a": object}}, the same shape
        /// syncStore returns.
        /// </summary>
        private static Dictionary<long, Dictionary<string, SyncObject>> ProcessBrowserPush(int storeType, string objectId)
        {
            Dictionary<long, Dictionary<string, SyncObject>> diff = new Dictionary<long, Dictionary<string, SyncObject>>();
            diff[storeType] = new Dictionary<string, SyncObject>();
            diff[storeType][objectId] = DataSyncManager.get(GetTenantId(), storeType, objectId);
            return diff;
        }

        /// <summary>
        /// Removes the object from the store only; no message is sent to browsers.
        /// </summary>
        public static bool Delete(int storeType, string objectId) {
            return DataSyncManager.remove(GetTenantId(), storeType, objectId);
        }

        // For simple requests that does not involve daemon process or time catching
        public async Task Send(string contextId, object data, long userId) {
            try {
                // Each connection has its own try, so one failed send is logged and the user's
                // remaining connections still receive the "Callback" message.
                foreach (var connectionId in _connections.GetConnections(userId)) {
                    try {
                        var connection = HubContext.Clients.Client(connectionId);
                        await connection
                            .SendAsync("Callback", contextId, data)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) {

                        Log.Exception(ex);
                    }
                }
            }
            catch (Exception ex) {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Experimental, to run specific task under background thread
        /// </summary>
        public static object ExecuteAsync(Func<object> task, long initiator, int taskId) {
            // Returns at once with the caller's taskId and a fresh contextId. The task runs on the
            // thread pool, and its result is later sent through Send to every connection of
            // initiator, tagged with that contextId so the client can match it. If the task
            // throws, the exception is logged and no callback is sent.
            String uniqueId = RandomUtil.GuidAsString();
            try {
                var backgroundTask = new Task(async () => {
                    try {
                        var result = task.Invoke();
                        await Instance.Send(uniqueId, result, initiator);
                    }
                    catch (Exception ex) {

                        Log.Exception(ex);
                    }
                });
                backgroundTask.Start();
            }
            catch (Exception ex) {

                Log.Exception(ex);
            }

            object returnValue = new Dictionary<string, object>() {
                { "taskId", taskId },
                { "contextId", uniqueId }
            };
            return returnValue;
        }

        /// <summary>
        /// Always returns "0", so every store read and write made from this hub uses one shared
        /// container id.
        /// </summary>
        private static string GetTenantId() {
            return "0";
        }

        /// <summary>
        /// Malformed JSON is logged and yields an empty map, so Pull then returns an empty result
        /// rather than failing.
        /// </summary>
        private static Dictionary<int, long> parse(string clientVersionIds) {
            try {
                return JsonConvert.DeserializeObject<Dictionary<int, long>>(clientVersionIds);
            }
            catch (Exception ex) {
                Log.Exception(ex);
                return new Dictionary<int, long>();
            }
        }

        /// <summary>
        /// Reads key from the JSON in the caller's user-data claim and converts it to T with
        /// Convert.ChangeType. A missing hub context, claim, key or value, or any parse or
        /// conversion error, yields default(T). As a result, GetLoggedInUserId returns 0 for a
        /// caller it cannot identify.
        /// </summary>
        private static T GetValueFromCookie<T>(string key, Hub hub) {
            object value = null;
            try {
                if (hub.Context == null) {
                    return default;
                }
                var claims = hub.Context.User.Claims;
                if (claims == null) {
                    Log.Error("Not an authenticated session");
                    return default;
                }

                var UserData = claims?.FirstOrDefault(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/userdata");
                if (UserData == null) {
                    Log.Error("Not an authenticated session");
                    return default;
                }

                var UserValueObj = JsonConvert.DeserializeObject<Dictionary<string, Object>>(UserData.Value);
                if (UserValueObj != null) {
                    if (UserValueObj.NotContainsKey(key))
                        Log.Error(key + " not found!");
                    else
                        value = UserValueObj[key];
                } else {
                    Log.Warn("Error while parsing auth cookie");
                }

                // For example, a stored value 42 read as int returns 42, while a missing key
                // leaves value null and returns 0.
                return value == null ? default : (T)Convert.ChangeType(value, typeof(T));
            } catch (Exception ex) {
                Log.Exception(ex, key);
                return default;
            }
        }

        public static int GetLoggedInUserId(Hub hub)
        {
            return GetValueFromCookie<int>("id", hub);
        }

        /// <summary>
        /// The user id comes from AppAuthenticator first, and from the connection's claims when
        /// that gives 0. A connection is registered only if UserScopeCache has a profile for the
        /// user. Connections of users without a profile therefore never receive pushes or
        /// callbacks.
        /// </summary>
        public override Task OnConnectedAsync()
        {
            var userId = AppAuthenticator.GetLoggedInUserId();
            
            if (userId == 0)
                userId = GetLoggedInUserId(this);
            
            if (UserScopeCache.HasProfile(userId))
            {
                _connections.Add(userId, Context.ConnectionId);
            }
            return base.OnConnectedAsync();
        }

        /// <summary>
        /// Resolves the user the same way as OnConnectedAsync and removes just this connection id,
        /// leaving the user's other connections registered.
        /// </summary>
        public override Task OnDisconnectedAsync(Exception exception)
        {
            var userId = AppAuthenticator.GetLoggedInUserId();
            if (userId == 0)
                userId = GetLoggedInUserId(this);

            if (_connections.Contains(userId))
                _connections.Remove(userId, Context.ConnectionId);

            return base.OnDisconnectedAsync(exception);
        }

        /// <summary>
        /// Drops every connection of the user at once, unlike OnDisconnectedAsync, which removes
        /// one.
        /// </summary>
        public static void RemoveUser(long userId)
        {
            if (_connections.Contains(userId))
            {
                Log.Info($"Removing User: {userId}");
                _connections.Remove(userId);
            }
        }

        /// <summary>
        /// Each id must parse as a Guid. Its cancel flag is set before the sessions registered
        /// under it are cancelled and disconnected. A failure in one session is logged and the next
        /// session is still tried. An id that is not a Guid throws out of the loop, and the ids
        /// after it are not processed.
        /// </summary>
        public void ReciveRequestIdToCancelQueries(List<string> ids) {
            try {
                if (ids != null) {
                    for (int i = 0; i < ids.Count; i++) {
                        CancelQueryDictionary.setFlag(Guid.Parse(ids[i]));
                        var sessionList = CancelQueryDictionary.GetSessionList(Guid.Parse(ids[i]));
                        int count = sessionList.Count;
                        for (int j = 0; j < count; j++) {
                            var session = (CustomISessionImpl)sessionList[j];
                            try {
                                session.CheckAndCancel();
                                session.CheckAndDisConnect(ids[i]);
                            }
                            catch (Exception ex) {
                                Log.Exception(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                Log.Exception(ex);
            }
        }
    }
}
