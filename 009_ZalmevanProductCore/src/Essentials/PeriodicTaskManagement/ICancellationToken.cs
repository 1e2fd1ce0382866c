namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement
{
    /// <summary>
    /// Token that exposes whether cancellation was requested and why.
    /// </summary>
    public interface ICancellationToken
    {
        bool IsCancellationRequested { get; }

        string ReasonForCancellation { get; }
    }
}
