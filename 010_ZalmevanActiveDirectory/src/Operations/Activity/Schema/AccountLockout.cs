/*
 * Declares an audit record type that adds no members to Logon.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class AccountLockout:Logon
    {
    }
}
