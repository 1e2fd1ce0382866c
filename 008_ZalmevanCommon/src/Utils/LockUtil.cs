/*
 * Hands out one lock object per string key from a process-wide dictionary, so the same key always
 * maps to the same monitor and code under different keys can run concurrently. LockStatements runs
 * a delegate under a lock on that object, and GetCustomLockObject does the same with a dictionary
 * supplied by the caller. Entries are never removed, so each distinct key keeps its lock object
 * for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Utils;

public static class LockUtil
{
    private static int _totalLocks;

    public static int TotalLocks
    {
        get => _totalLocks;
    }
    /// <summary>
    /// LockInstance has no members and serves only as a distinct monitor target; its constructor
    /// increments the count that TotalLocks reports.
    /// </summary>
    private class LockInstance
    {
        public LockInstance()
        {
            _totalLocks++;
        }
    }
    private static readonly ConcurrentDictionary<string,LockInstance> lockObjectCollection = 
        new ConcurrentDictionary<string, LockInstance>();

    /// <summary>
    /// A null or empty key throws ArgumentNullException.
    /// </summary>
    public static object GetLockObject(string lockKey)
    {
        if (lockKey.IsNullOrEmpty())
        {
            throw new ArgumentNullException(nameof(lockKey));
        }

        return lockObjectCollection.GetOrAdd(lockKey, _ => new LockInstance());
    }

    public static T LockStatements<T>(Func<T> func, string lockKey)
    {
        // Monitor locks are reentrant, so the delegate may call LockStatements again with the same
        // key on the same thread without deadlocking.
        lock (GetLockObject(lockKey))
        {
            return func.Invoke();
        }
    }
    
    public static void LockStatements(Action action, string lockKey)
    {
        lock (GetLockObject(lockKey))
        {
            action.Invoke();
        }
    }
    /// <summary>
    /// The Lazy wrapper creates the object only when .Value is read on the instance the dictionary
    /// stored, so every caller for a key locks the same object.
    /// </summary>
    public static void GetCustomLockObject(Action action,string key ,ConcurrentDictionary<string,Lazy<Object>> collection)
    {
        var lockObject = collection.
            GetOrAdd(key, _ => new (() => new object())).Value;
        lock (lockObject)
        {
            action.Invoke();
        }
    }
}
