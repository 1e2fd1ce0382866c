/*
 * Two exception types: InternalServerError carries the caller's message, UnAuthorizedAccessError
 * always uses one fixed message, and DebuggerDisplay sets the text the debugger shows for each.
 */
using System.Diagnostics;

namespace Zalmevan.Common.ExceptionModels;

[DebuggerDisplay("internal server error thrown")]
public class InternalServerError : Exception
{
    public InternalServerError(string msg) : base(msg)
    {

    }
}

[DebuggerDisplay("unauthorized access exception thrown")]
public class UnAuthorizedAccessError : Exception
{
    public UnAuthorizedAccessError() : base($"unauthorized access exception thrown, check whether access token expired or malformed check client id and secret expiration also")
    {

    }
}
