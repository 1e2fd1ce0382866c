/*
 * Platform flags on bits 0-6; Unknown is the empty value 0, and All, int.MaxValue, contains every
 * platform bit.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ConditionalAccessPoliciesPlatforms
    {
        Unknown = 0,
        AnyDevice = 1,
        Android = 2,
        iOS = 4,
        WindowsPhone = 8,
        Windows = 16,
        MacOS = 32,
        Linux = 64,
        All = int.MaxValue
    }
}
