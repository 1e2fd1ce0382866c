/*
 * Holds the error state reported with setup progress, and the exception raised when a setup step
 * fails.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.SetupTools;

public class SetupError
{
    public SetupError(bool isErrorOccured)
    {
        IsErrorOccured = isErrorOccured;
    }
    
    public bool IsErrorOccured { get; set; }
    public string ErrorMessage { get; set; }
    public string ErrorOccurredStep { get; set; } 
}

public class SetupException : Exception
{
    public string Step { get; }
    public string ErrorDetails { get; }

    /// <summary>
    /// The base Exception receives no message, so the failure text is on ErrorDetails and Step, not
    /// on Message.
    /// </summary>
    public SetupException(string step, string errorDetails)
    {
        Step = step;
        ErrorDetails = errorDetails;
    }
}
