/*
 * Holds five URL strings for an application's logo, marketing, privacy statement, support and
 * terms of service.
 */
namespace Zalmevan.Office365.Azure.AzureApplicationInstance.Data;

public class InformationalUrl
{
    public string logoUrl { get; set; }
    public string marketingUrl { get; set; }
    public string privacyStatementUrl { get; set; }
    public string supportUrl { get; set; }
    public string termsOfServiceUrl { get; set; }
}
