/*
 * Pushes key/value entries into one DataStore created when the class is first used, wrapping each
 * in DataFormat, whose CanPush decides which profiles may receive it.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.DataSync;

namespace Zalmevan.ProductCore.Essentials.DataSync.DefaultStores
{
    public class KeyValueStore
    {
        public struct DataFormat : IDataSyncObject
        {
            public string? id { get; set; }
            public long userId { get; set; }
            public object value;
            public string schema;
            public HashSet<long> userIds { get; set; }

            public DataFormat(string id, object value, long userId, HashSet<long> userIds)
            {
                this.id = id;
                this.value = value;
                this.userId = userId;
                // value must be non-null, since the short name of its runtime type becomes schema.
                schema = value.GetType().Name;
                this.userIds = userIds;
            }

            /// <summary>
            /// userId 0 means no single owner: a non-empty userIds admits only those profiles and
            /// an empty or null one admits everyone; a nonzero userId admits only that profile and
            /// ignores userIds. With userId 0 and userIds {5, 7}, profile 5 passes and profile 9
            /// does not.
            /// </summary>
            public bool CanPush(long profileId)
            {
                if (userId == 0)
                {
                    if (userIds is { Count: > 0 })
                    {
                        return userIds.Contains(profileId);
                    }
                    else
                    {
                        return true;
                    }
                }
                else if (userId == profileId) return true;

                return false;
            }

            public IDataSyncObject Normalize(long profileId, out bool isNormalized)
            {
                isNormalized = false;
                return this;
            }
        }

        static DataStore keyValueStore = DataStore.Initialize(99, "keyValueStore", default);

        public static void Add(string key, object value, long userId = 0, HashSet<long> userIds = null, bool isInitialization = false)
        {
            // A null set becomes empty, so with the default userId of 0 the entry goes to every
            // profile.
            userIds ??= new HashSet<long>();
            keyValueStore.Push(new DataFormat(key, value, userId, userIds), isInitialization);
        }
    }
}
