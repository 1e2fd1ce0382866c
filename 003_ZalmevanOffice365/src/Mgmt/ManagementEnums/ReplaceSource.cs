/*
 * Six bit flags with no zero member; all of them together give 63.
 */
using System;

namespace Zalmevan.Office365.Mgmt.ManagementEnums
{
    [Flags]
    public enum ReplaceSource
    {
        DirectReports = 1,
        Teams = 2,
        Groups = 4,
        Mailbox = 8,
        SharePoint = 16,
        ExchangeGroup = 32
    }
}
