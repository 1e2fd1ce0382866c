/*
 * Pairs the delegated user tenant with optional extra user data, which is null when omitted.
 */
namespace Zalmevan.Common.TenantDelegation;

public class TenantDelegationModel
{
    public string UserTenant { get; set; }

    public object UserData { get; set; }

    public TenantDelegationModel(string userTenant, object data = null)
    {
        UserTenant = userTenant;
        UserData = data;
    }
}
