/*
 * Classifies a call; Unknown, being 0, is the default value.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Call.Data;

public enum CallType
{
    Unknown,
    GroupCall,
    PeerToPeer,
    Meeting1,
    ChannelMeeting1,
    ONE_TO_ONE,
}
