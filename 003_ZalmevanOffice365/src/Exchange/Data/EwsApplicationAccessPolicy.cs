/*
 * EWS access policy mode: allow list enforced (0) or block list enforced (1).
 */
namespace Zalmevan.Office365.Exchange.Data
{
    public enum EwsApplicationAccessPolicy
    {
        EnforceAllowList,
        EnforceBlockList
    }
}
