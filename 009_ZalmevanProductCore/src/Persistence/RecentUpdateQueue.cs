using System.Collections.Concurrent;

namespace Zalmevan.ProductCore.Persistence
{
    /// <summary>
    /// Names of persistent models mapped since the session factory was last built, in the order
    /// they were queued.
    /// </summary>
    public class RecentUpdateQueue<T> : ConcurrentQueue<T>
    {
    }
}
