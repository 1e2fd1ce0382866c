/*
 * Risk level flags; None is a bit (8), not 0, and Unknown is int.MaxValue.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum RiskLevels : int
    {
        Low = 1,    
        Medium = 2,
        High = 4,
        None = 8,
        Unknown = Int32.MaxValue
    }
}
