/*
 * Lists the audio codecs a call media stream may report, with implicit values counting up from
 * zero.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum AudioCodec
{
    Unknown,
    Invalid,
    Cn,
    Pcma,
    Pcmu,
    AmrWide,
    G722,
    G7221,
    G7221c,
    G729,
    MultiChannelAudio,
    Muchv2,
    Opus,
    Satin,
    SatinFullband,
    RtAudio8,
    RtAudio16,
    Silk,
    SilkNarrow,
    SilkWide,
    Siren
}
