/*
 * Lists product families, with Unknown at 0 as the default value.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum ProductFamily
{
    Unknown,
    Teams,
    SkypeForBusiness,
    Lync,
    AzureCommunicationServices
}
