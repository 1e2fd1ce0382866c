/*
 * Distinguishes application-level from delegated authentication context for the Azure app.
 */
namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Auth
{
    public enum AuthContext
    {
        Application,
        Delegated
    }
}
