/*
 * License assignment bits: Direct 1, Inherited 2, and 3 for both.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum LicenseAssigningType
    {
        None,
        Direct,
        Inherited
    }
}
