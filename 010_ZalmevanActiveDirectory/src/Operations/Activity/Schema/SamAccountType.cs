/*
 * Account-type codes compared as exact values, not flags: variants differ by 1 above a shared
 * base, e.g. SAM_MACHINE_ACCOUNT is SAM_USER_OBJECT + 1.
 */
using System.Data.Common;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public enum SamAccountType
    {
        SAM_DOMAIN_OBJECT = 0x0,
        SAM_GROUP_OBJECT = 0x10000000,
        SAM_NON_SECURITY_GROUP_OBJECT = 0x10000001,
        SAM_ALIAS_OBJECT = 0x20000000,
        SAM_NON_SECURITY_ALIAS_OBJECT = 0x20000001,
        SAM_USER_OBJECT = 0x30000000,
        SAM_MACHINE_ACCOUNT = 0x30000001,
        SAM_TRUST_ACCOUNT = 0x30000002,
        SAM_APP_BASIC_GROUP = 0x40000000,
        SAM_APP_QUERY_GROUP = 0x40000001,
        /// <summary>
        /// 0x7fffffff is int.MaxValue, the largest value this int-backed enum can hold.
        /// </summary>
        SAM_ACCOUNT_TYPE_MAX = 0x7fffffff
    }
}
