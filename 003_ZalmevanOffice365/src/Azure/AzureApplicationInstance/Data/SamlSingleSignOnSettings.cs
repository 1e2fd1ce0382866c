/*
 * Holds one setting, the relay state string for SAML single sign-on.
 */
namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class SamlSingleSignOnSettings
{
    public string relayState { get; set; }
}
