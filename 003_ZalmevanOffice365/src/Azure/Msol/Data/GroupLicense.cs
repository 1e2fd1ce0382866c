/*
 * Flags for how a license is held: Direct 1, Inherited 2, both 3.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum GroupLicense
    {
        Direct =1,
        Inherited =2
    }
}
