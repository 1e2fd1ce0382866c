/*
 * Keeps one lock that works with async code per key, created on demand and removed once nobody
 * holds or waits for it. LockAsync and Lock both call AcquireEntry, which gets or creates the
 * key's entry under _cleanupLock and raises its RefCount. They then wait on the entry's one-slot
 * semaphore and return a LockReleaser. Disposing that releaser calls ReleaseEntry, which frees the
 * semaphore and then, under _cleanupLock, lowers RefCount and removes the entry once it reaches
 * zero.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
namespace Zalmevan.Common.Utils;

/// <summary>
/// Semantic keyed lock — same key = blocked, different key = concurrent.
/// Async/await compatible.
/// </summary>
public sealed class KeyedLocker<TKey> : IDisposable
{
    /// <summary>
    /// RefCount counts the holders plus the waiters for a key. It is read and changed only inside
    /// _cleanupLock, so a plain int is enough.
    /// </summary>
    private class LockEntry
    {
        public SemaphoreSlim Semaphore { get; } = new SemaphoreSlim(1, 1);
        public int RefCount { get; set; }
    }

    private readonly ConcurrentDictionary<TKey, LockEntry> _locks =
        new ConcurrentDictionary<TKey, LockEntry>();

    // Guards dictionary + RefCount together as a single atomic unit
    private readonly object _cleanupLock = new object();

    /// <summary>
    /// Marked volatile so a Dispose on one thread is seen by LockAsync and Lock calls on other
    /// threads.
    /// </summary>
    private volatile bool _disposed = false;

    public async Task<IDisposable> LockAsync(TKey key, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(KeyedLocker<TKey>));

        LockEntry entry = AcquireEntry(key);

        await entry.Semaphore.WaitAsync(cancellationToken);

        return new LockReleaser(this, key, entry);
    }

    public IDisposable Lock(TKey key, CancellationToken cancellationToken = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(KeyedLocker<TKey>));

        LockEntry entry = AcquireEntry(key);

        entry.Semaphore.Wait(cancellationToken);

        return new LockReleaser(this, key, entry);
    }

    private LockEntry AcquireEntry(TKey key)
    {
        lock (_cleanupLock)
        {
            // GetOrAdd and the increment run under the same lock as removal. Otherwise a key could
            // be removed between another caller fetching its entry and counting itself in.
            LockEntry entry = _locks.GetOrAdd(key, (TKey _) => new LockEntry());
            entry.RefCount++;
            return entry;
        }
    }

    private void ReleaseEntry(TKey key, LockEntry entry)
    {
        // Release the semaphore lock first — do NOT hold cleanup lock while blocked
        entry.Semaphore.Release();

        // Now safely decrement and remove if no one is waiting
        lock (_cleanupLock)
        {
            // With two callers on key "a", RefCount goes to 1 and then 2. The first release leaves
            // 1 and keeps the entry for the waiter; the second drops it to 0 and removes it.
            entry.RefCount--;
            if (entry.RefCount == 0)
            {
                _locks.TryRemove(key, out _);
                entry.Semaphore.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        lock (_cleanupLock)
        {
            foreach (LockEntry entry in _locks.Values)
                entry.Semaphore.Dispose();
            _locks.Clear();
        }
    }

    // Returned to callers — releases the lock when disposed
    private class LockReleaser : IDisposable
    {
        private readonly KeyedLocker<TKey> _locker;
        private readonly TKey _key;
        private readonly LockEntry _entry;
        private bool _disposed = false;

        public LockReleaser(KeyedLocker<TKey> locker, TKey key, LockEntry entry)
        {
            _locker = locker;
            _key = key;
            _entry = entry;
        }

        /// <summary>
        /// The _disposed flag makes a second Dispose do nothing, so each acquisition releases the
        /// semaphore and lowers RefCount at most once.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _locker.ReleaseEntry(_key, _entry);
            }
        }
    }
}
