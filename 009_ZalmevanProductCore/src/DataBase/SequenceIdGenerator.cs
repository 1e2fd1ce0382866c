/*
 * Assigns increasing numeric ids per type, or per type plus a custom sequence name. The static
 * methods forward to the instance set through RegisterSequenceIdGenerator, so that call must come
 * before any of them. The instance methods share the static Items dictionary and one lock. Each
 * one loads Items lazily if it is still null, throws if the cache is not ready, changes one key
 * and writes the whole dictionary back to the cache.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;

using ZalmeVan.Essentials.Core.DI;

namespace Zalmevan.ProductCore.DataBase
{
    /// <summary>
    /// Hands out per-type counters held in a dictionary that is written back to the persistent cache
    /// after each change, so Initialize finds them again after a restart. Keys are the type's full name, or "FullName_customSequence".
    /// </summary>
    public class SequenceIdGenerator : ISequenceIdGenerator
    {
        /// <summary>
        /// Cache key under which the whole counter dictionary is stored.
        /// </summary>
        private const string Key = "SequenceIdGenerator";
        private static Dictionary<string, long> Items;
        /// <summary>
        /// One lock guards Items and every cache write. Initialize takes it again from inside
        /// locked methods, which a C# lock allows on the same thread.
        /// </summary>
        private static object lockObject;

        /// <summary>
        /// Stays null until RegisterSequenceIdGenerator is called. Every static forwarding method
        /// dereferences it.
        /// </summary>
        private static ISequenceIdGenerator IdGenerator { get; set; }
        public static void RegisterSequenceIdGenerator(ISequenceIdGenerator sequenceIdGenerator) => IdGenerator = sequenceIdGenerator;
        /// <summary>
        /// The lock is created before Initialize because Initialize locks on it. If the cache is
        /// not ready yet, Items stays null and later calls retry.
        /// </summary>
        static SequenceIdGenerator()
        {
            lockObject = new object();
            Initialize();
        }

        public static bool Initialize()
        {
            lock (lockObject)
            {
                Log.Info("Initializing...");
                // Loads only when the cache reports itself initialized, and returns false
                // otherwise so callers can throw.
                if (CacheManager.GetInitializationStatus())
                {
                    Items = CacheManager.Get<Dictionary<string, long>>(Key);

                    if (Items == null)
                        Items = new Dictionary<string, long>();

                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Ids below it are temporary task ids (TaskInfo.CreateTempTask counts down from -1).
        /// </summary>
        public const int SPECIAL_IDENTIFIER = 0;

        /// <summary>
        /// Calling these before registration throws a NullReferenceException on IdGenerator.
        /// </summary>
        public static long GetNext<T>(string customSequence = null) => IdGenerator.GetNextByService<T>(customSequence);
        public static int GetNextInt<T>(string customSequence = null) => IdGenerator.GetNextIntByService<T>(customSequence);
        public static bool PatchKey<OldType, NewType>() => IdGenerator.PatchKeyByService<OldType, NewType>();
        public static bool PatchKey(string oldTypeName, string newTypeName) => IdGenerator.PatchKeyByService(oldTypeName, newTypeName);
        public static long SetPrevious<T>(string customSequence = null) => IdGenerator.SetPreviousByService<T>(customSequence);
        public static void SetCustom<T>(long customValue, string customSequence = null) => IdGenerator.SetCustomByService<T>(customValue, customSequence);
        public static void Reset<T>(string customSequence = null) => IdGenerator.ResetByService<T>(customSequence);

        public long GetNextByService<T>(string customSequence = null)
        {
            lock (lockObject)
            {
                if (Items == null)
                    if (!Initialize())
                        throw new Exception("Unable to Initialize");

                long id = 0;
                // A type with full name "Sample.Order" and customSequence "inv" gives the key
                // "Sample.Order_inv". A null customSequence uses the full name alone.
                string key = typeof(T).FullName;
                if (customSequence != null)
                    key = string.Format("{0}_{1}", key, customSequence);

                if (Items.ContainsKey(key))
                    id = Items[key];

                // Pre-increment: a missing key starts at 0, so the first id is 1, and a stored 41
                // becomes 42, which is saved and returned.
                Items[key] = ++id;

                CacheManager.Put(Key, Items, true);

                return id;
            }
        }

        public int GetNextIntByService<T>(string customSequence = null)
        {
            // Goes through the static GetNext and so through IdGenerator. The cast keeps only the
            // low 32 bits in the default unchecked context.
            return (int)GetNext<T>(customSequence);
        }

        public bool PatchKeyByService<OldType, NewType>()
        {
            try
            {
                string oldType = typeof(OldType).FullName;
                string newType = typeof(NewType).FullName;

                // Goes through the static PatchKey, and so through the registered instance.
                return PatchKey(oldType, newType);
            }
            catch (Exception e)
            {
                Log.Exception(e, typeof(OldType).FullName + " | " + typeof(NewType).FullName);
                return false;
            }
        }

        public bool PatchKeyByService(string oldTypeName, string newTypeName)
        {
            try
            {
                lock (lockObject)
                {
                    if (Items == null)
                        if (!Initialize())
                            throw new Exception("Unable to Initialize");

                    // Moves the counter to the new name. If the old name is missing, nothing
                    // changes and false is returned. If the new name already exists, its value is
                    // overwritten by the old one.
                    if (Items.ContainsKey(oldTypeName))
                    {
                        var id = Items[oldTypeName];

                        Items[newTypeName] = id;

                        Log.Info($"Replacing {oldTypeName} with {newTypeName} : {id}");

                        Items.Remove(oldTypeName);

                        CacheManager.Put(Key, Items, true);

                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e, oldTypeName + " | " + newTypeName);
                return false;
            }
        }

        public long SetPreviousByService<T>(string customSequence = null)
        {
            lock (lockObject)
            {
                if (Items == null)
                    if (!Initialize())
                        throw new Exception("Unable to Initialize");

                long id = 0;
                string key = typeof(T).FullName;
                if (customSequence != null)
                    key = string.Format("{0}_{1}", key, customSequence);

                if (Items.ContainsKey(key))
                    id = Items[key];

                // Pre-decrement: a stored 42 becomes 41 and is returned, and a missing key becomes
                // -1.
                Items[key] = --id;

                CacheManager.Put(Key, Items, true);

                return id;
            }
        }

        public void SetCustomByService<T>(long customValue, string customSequence = null)
        {
            lock (lockObject)
            {
                if (Items == null)
                    if (!Initialize())
                        throw new Exception("Unable to Initialize");

                string key = typeof(T).FullName;
                if (customSequence != null)
                    key = string.Format("{0}_{1}", key, customSequence);

                // Sets the exact value, so after setting 100 the next GetNext returns 101.
                Items[key] = customValue;

                CacheManager.Put(Key, Items, true);
            }
        }

        public void ResetByService<T>(string customSequence = null)
        {
            lock (lockObject)
            {
                if (Items == null)
                    if (!Initialize())
                        throw new Exception("Unable to Initialize");

                string key = typeof(T).FullName;
                if (customSequence != null)
                    key = string.Format("{0}_{1}", key, customSequence);

                // After a reset the next GetNext returns 1.
                Items[key] = 0;

                CacheManager.Put(Key, Items, true);
            }
        }
    }
}
