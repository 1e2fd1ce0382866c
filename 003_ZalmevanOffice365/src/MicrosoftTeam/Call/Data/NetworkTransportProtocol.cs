/*
 * Names the transport protocol of a stream; Unknown is 0, the default.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum NetworkTransportProtocol
{
    Unknown,
    Udp,
    Tcp
}
