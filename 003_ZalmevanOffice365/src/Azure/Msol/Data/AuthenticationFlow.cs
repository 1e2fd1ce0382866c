/*
 * Authentication flow flags; Unknown is int.MaxValue, so it contains both other bits.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum AuthenticationFlow
    {
        deviceCodeFlow = 1,
        authenticationTransfer = 2,
        Unknown = int.MaxValue
    }
}
