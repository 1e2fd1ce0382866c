/*
 * Flags enum of connection kinds; Wired | Wifi combine to 0x003.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

[System.Flags]
public enum NetworkConnectionType
{
    Unknown = 0x00,
    Wired = 0x001,
    Wifi = 0x002,
    Mobile = 0x004,
    Tunnel = 0x008
}
