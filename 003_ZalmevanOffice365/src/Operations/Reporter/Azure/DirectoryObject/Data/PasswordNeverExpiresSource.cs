/*
 * Source bits: UserProfile 1, PasswordPolicy 2, and 3 for both; No is 0.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum PasswordNeverExpiresSource
    {
        No,
        UserProfile,
        PasswordPolicy
    }
}
