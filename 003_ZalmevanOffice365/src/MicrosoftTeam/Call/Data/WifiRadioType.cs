/*
 * Flags enum of Wi-Fi radio standards, one bit each; Wifi80211n | Wifi80211ac gives 0x0018.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

[System.Flags]
public enum WifiRadioType
{
    Unknown = 0x00,
    Wifi80211a = 0x001,
    Wifi80211b = 0x002,
    Wifi80211g = 0x004,
    Wifi80211n = 0x008,
    Wifi80211ac = 0x0010,
    Wifi80211ax = 0x0020
}
