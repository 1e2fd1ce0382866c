/*
 * Flags enum where each platform is a separate bit, so Windows | Web equals 0x0011.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

[System.Flags]
public enum ClientPlatform
{
    Unknown = 0x000,
    Windows = 0x0001,
    MacOS = 0x0002,
    IOS = 0x0004,
    Android = 0x0008,
    Web = 0x0010,
    IpPhone = 0x0020,
    RoomSystem = 0x0040,
    SurfaceHub = 0x0080,
    HoloLens = 0x0100
}
