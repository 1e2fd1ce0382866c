/*
 * A SignalR hub for shared rooms. Each construction scans every loaded assembly for concrete
 * ICollabServer types, creates each one with its parameterless constructor, and registers the
 * methods it reports by key, together with the instance keyed by its type name. InvokeCollabMethod
 * runs a registered method on the server and then relays the key and arguments to the room's
 * group. Rooms live in a static dictionary shared by all hub instances and are guarded by locking
 * on that dictionary.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Zalmevan.ProductCore.Essentials.CollabServer
{
    public class CollabServer : Hub
    {
        private readonly IHubContext<CollabServer> _hubContext;
        /// <summary>
        /// A later feature reporting the same key overwrites the earlier entry.
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _methodRegistry = new Dictionary<string, MethodInfo>();
        private readonly Dictionary<string, object> _featureInstances = new Dictionary<string, object>();
        public CollabServer(IServiceProvider serviceProvider, IHubContext<CollabServer> hubContext)
        {
            _hubContext = hubContext;
            var featureTypes = AppDomain.CurrentDomain.GetAssemblies()
                                        .SelectMany(a => a.GetTypes())
                                        .Where(t => typeof(ICollabServer).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);

            foreach (var featureType in featureTypes)
            {
                var service = Activator.CreateInstance(featureType) as ICollabServer;
                if (service == null) continue;

                var methods = service.GetCollabMethods();
                foreach (var method in methods)
                {
                    _methodRegistry[method.Key] = method.Value;
                    // A feature type is stored only if it reports at least one method.
                    _featureInstances[featureType.Name] = service;
                }
            }

        }

        public async Task InvokeCollabMethod(string roomId, string user, string methodKey, params object[] args)
        {
            if (_methodRegistry.TryGetValue(methodKey, out var method))
            {
                // The lookup uses the method's declaring type name, so the method must be declared
                // on the registered feature type itself.
                var instance = _featureInstances[method.DeclaringType.Name];
                method.Invoke(instance, args);
            }

            // The relay runs even when methodKey is not registered, so clients still receive
            // unknown keys.
            await Clients.Group(roomId).SendAsync("ClientCaller", methodKey, args);
        }

        public async Task CreateRoom()
        {
            var roomId = Guid.NewGuid().ToString();
            bool created = false;
            lock (Rooms)
            {
                if (!Rooms.ContainsKey(roomId))
                {
                    Rooms[roomId] = new List<string>();
                    created = true;
                }
            }
            // C# forbids await inside a lock, so the reply is sent after the lock is released.
            if (created)
            {
                await Clients.Caller.SendAsync("RoomCreated", roomId);
            }
        }

        private static readonly Dictionary<string, List<string>> Rooms = new Dictionary<string, List<string>>();

        public async Task JoinRoom(string roomId)
        {
            bool exists;
            lock (Rooms)
            {
                exists = Rooms.TryGetValue(roomId, out var members);
                if (exists)
                {
                    // The member list is changed under the same lock that CreateRoom uses, because
                    // the static dictionary is shared across connections.
                    members.Add(Context.ConnectionId);
                }
            }
            if (exists)
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, roomId);
                await Clients.Group(roomId).SendAsync("UserJoined", Context.ConnectionId);
            }
            else
            {
                // An unknown roomId adds nothing and notifies only the caller.
                await Clients.Caller.SendAsync("NoRoomWithId", Context.ConnectionId);
            }
        }

        public async Task SendCollabUpdate(string methodKey, object[] args)
        {
            // This sends to every connected client rather than to one room, and methodKey is used
            // as the client method name.
            await Clients.All.SendAsync(methodKey, args);
        }

        public async Task UpdateCursor(string roomId, string user, double x, double y)
        {
            await Clients.Group(roomId).SendAsync("ReceiveCursorUpdate", user, x, y);
        }
    }
}
