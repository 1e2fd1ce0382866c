/*
 * Flags enum of Wi-Fi bands; each band is its own bit, so bands combine.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;
[System.Flags]
public enum WifiBand
{
    Unknown = 0x00,
    Frequency24GHz = 0x001,
    Frequency50GHz = 0x002,
    Frequency60GHz = 0x004
}
