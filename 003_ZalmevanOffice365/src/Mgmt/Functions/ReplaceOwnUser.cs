using System;
using Zalmevan.Office365.Mgmt.ManagementEnums;

namespace Zalmevan.Office365.Mgmt.Functions
{
    /// <summary>
    /// What UserOwnership.ReplaceOwnership moves from the old owner to the new one, by the names
    /// that it checks. The bits are those of ReplaceSource, which the replaceSource value carries.
    /// </summary>
    [Flags]
    public enum ReplaceOwnUser : long
    {
        DirectReports = ReplaceSource.DirectReports,
        OwnedTeams = ReplaceSource.Teams,
        GroupOwned = ReplaceSource.Groups,
        UserMailboxAccess = ReplaceSource.Mailbox,
        UserManagedSite = ReplaceSource.SharePoint,
        DistributionGroup = ReplaceSource.ExchangeGroup
    }
}
