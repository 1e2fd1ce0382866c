/*
 * Returns an auth token string for a tenant and scope; forceNewToken defaults to false.
 */
namespace Zalmevan.Office365
{
    public interface ITokenProvider
    {
        string GetAuthToken(int tenantId, string scope, bool forceNewToken = false);
    }
}
