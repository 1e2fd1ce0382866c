using Zalmevan.Office365.MicrosoftTeam.Call.Data;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// The initiator, participant or member of an event message: the same Graph identity set that
    /// call records carry.
    /// </summary>
    public class IdentitySet : CallRecord1.IdentitySet
    {
    }
}
