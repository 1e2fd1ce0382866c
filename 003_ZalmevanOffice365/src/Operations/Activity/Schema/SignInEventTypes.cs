/*
 * Sign-in kinds are bits 1 to 8 and combine by OR; UnknownFutureValue has all 31 low bits set.
 */
using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    [Flags]
    public enum SignInEventTypes
    {
        InteractiveUser = 1,
        NonInteractiveUser = 2,
        ServicePrincipal = 4,
        ManagedIdentity = 8,
        UnknownFutureValue = int.MaxValue
    }
}
