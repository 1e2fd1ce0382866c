namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

/// <summary>
/// Media codec used for transmitting video in audio, video, screen sharing and video based screen sharing streams.
/// </summary>
public enum VideoCodec
{
    /// <summary>
    /// Unknown video codec type. Indicates no video codec information is available
    /// </summary>
    Unknown,

    /// <summary>
    /// Invalid video codec type.
    /// </summary>
    Invalid,

    /// <summary>
    /// AV1 codec.
    /// </summary>
    Av1,

    /// <summary>
    /// H263 codec.
    /// </summary>
    H263,

    /// <summary>
    /// H264 codec.
    /// </summary>
    H264,

    /// <summary>
    /// H264 SVC codec.
    /// </summary>
    H264s,

    /// <summary>
    /// H264UC codec.
    /// </summary>
    H264uc,

    /// <summary>
    /// H265 codec.
    /// </summary>
    H265,

    /// <summary>
    /// RTVC1 codec.
    /// </summary>
    Rtvc1,

    /// <summary>
    /// RTVP7 codec.
    /// </summary>
    RtVideo,

    /// <summary>
    /// XRTVC1 codec.
    /// </summary>
    Xrtvc1
}
