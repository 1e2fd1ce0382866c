/*
 * Turns a "channel set as favorite by default" chat event into one audit row, built from the
 * initiator and the source message, and stores it.
 */
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChannelSetAsFavoriteByDefaultEventMessageDetail : EventMessageDetail
    {
        public virtual string channelId { get; set; }
        public virtual IdentitySet initiator { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            // The dynamic argument must expose a msg member that converts to Messages at run time,
            // and the method always returns true.
            Messages msg = obj.msg;
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            audit.operationDetails = "Added as Favorite by default";
            audit.EventType = (int)ChatEventType.SetFavouritedByDefault;
            DBService.Insert(audit);
            return true;
        }
    }
}
