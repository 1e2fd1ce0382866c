/*
 * Device-state flags; Unknown is 0, the value with no flag set.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ConditionalAccessPoliciesDeviceStates
    {
        Unknown = 0,
        Compliant = 1,
        DomainJoined = 2,
        All = 4
    }

}
