/*
 * Group traits are bits 1 to 8 in a long; for example, 9 means Unified plus SecurityEnabled.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum GroupTypes : long
    {
        Unknown = 0,
        Unified = 1,
        DynamicMembership = 2,
        MailEnabled = 4,
        SecurityEnabled = 8
    }
}
