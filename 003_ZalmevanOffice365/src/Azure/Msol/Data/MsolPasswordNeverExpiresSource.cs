/*
 * Flags for the source of never-expires; No is 0, both sources 3.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum MsolPasswordNeverExpiresSource
    {
        No = 0,
        UserProfile = 1,
        PasswordPolicy =2
    }
}
