/*
 * Flags enum of call modalities; Audio | Video gives 0x003, and UnKnown is 0.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

[System.Flags]
public enum Modality
{
    UnKnown = 0x00,
    Audio = 0x001,
    Video = 0x002,
    VideoBasedScreenSharing = 0x004,
    Data = 0x008,
    ScreenSharing = 0x0010,
    Session = 0x0020
}
