namespace Zalmevan.Office365.Util;

/// <summary>
/// Thrown to mark a failure as transient, so the retry operation reschedules it instead of giving
/// up.
/// </summary>
public class RetryableException : Exception
{
    /// <summary>
    /// Exception that can be caught and rescheduled by the retry operation
    /// </summary>
    public RetryableException(string exception) : base(exception)
    {
    
    }
}
