/*
 * Declares a contract for any type that exposes a settable tenant id string.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.CallDataFramework;

public interface ITenantIdString
{
    public string tenantIdString { get; set; }
}
