/*
 * Bit flags; setting both disable options gives 3, and None = 0 sets neither.
 */
using System;

namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    [Flags]
    public enum PasswordPolicy: long
    {
        None = 0,
        DisablePasswordExpiration = 1,
        DisableStrongPassword = 2
    }
}
