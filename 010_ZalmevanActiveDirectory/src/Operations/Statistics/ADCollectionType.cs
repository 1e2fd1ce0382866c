/*
 * Collection kinds numbered from organizationalUnit = 0 through trustedDomain = 7; inserting a
 * member shifts every later value.
 */
using System.Data.Common;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ActiveDirectory.Operations.Statistics
{
    public enum ADCollectionType
    {
        organizationalUnit = 0,
        user,
        computer,
        group,
        msfve_recoveryinformation,
        contact,
        printQueue,
        trustedDomain
    }
}
