using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.DataSync
{
    /// <summary>
    /// The open SignalR connections of each user: one user can hold several (one per browser tab).
    /// </summary>
    public class ConnectionMapping<T>
    {
        private readonly Dictionary<T, HashSet<string>> _connections = new Dictionary<T, HashSet<string>>();

        public void Add(T key, string connectionId)
        {
            lock (_connections)
            {
                if (!_connections.TryGetValue(key, out var connections))
                {
                    connections = new HashSet<string>();
                    _connections.Add(key, connections);
                }
                connections.Add(connectionId);
            }
        }

        public bool Contains(T key)
        {
            lock (_connections)
            {
                return _connections.ContainsKey(key);
            }
        }

        /// <summary>
        /// A copy, so the caller may send while connections come and go; empty for an unknown user.
        /// </summary>
        public IEnumerable<string> GetConnections(T key)
        {
            lock (_connections)
            {
                return _connections.TryGetValue(key, out var connections) ? connections.ToList() : new List<string>();
            }
        }

        public IEnumerable<T> GetConnectedUsers()
        {
            lock (_connections)
            {
                return _connections.Keys.ToList();
            }
        }

        /// <summary>
        /// Removes one connection; the user goes with the last one.
        /// </summary>
        public void Remove(T key, string connectionId)
        {
            lock (_connections)
            {
                if (!_connections.TryGetValue(key, out var connections)) return;
                connections.Remove(connectionId);
                if (connections.Count == 0) _connections.Remove(key);
            }
        }

        /// <summary>
        /// Removes the user with all of its connections.
        /// </summary>
        public void Remove(T key)
        {
            lock (_connections)
            {
                _connections.Remove(key);
            }
        }
    }
}
