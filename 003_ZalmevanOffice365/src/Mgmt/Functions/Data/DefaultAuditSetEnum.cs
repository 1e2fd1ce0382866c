/*
 * Flags Admin = 1, Delegate = 2, Owner = 4; all three together give 7.
 */
using System;

namespace Zalmevan.Office365.Mgmt.Functions.Data
{
    [Flags]
    public enum DefaultAuditSetEnum: long
    {
        Admin = 1,
        Delegate = 2,
        Owner = 4
    }
}
