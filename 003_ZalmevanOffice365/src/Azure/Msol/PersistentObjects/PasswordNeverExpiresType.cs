using System;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    /// <summary>
    /// Where MsolUser.PasswordNeverExpiresSource comes from. The bits are those of
    /// Data.MsolPasswordNeverExpiresSource (UserProfile 1, PasswordPolicy 2) that the report reads.
    /// </summary>
    [Flags]
    public enum PasswordNeverExpiresType
    {
        Not_Defined = 0,
        Powershell = 1,
        Policy = 2
    }
}
