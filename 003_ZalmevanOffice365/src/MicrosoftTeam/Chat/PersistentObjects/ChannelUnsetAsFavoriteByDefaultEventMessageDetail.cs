/*
 * Turns a "channel removed from favorite by default" chat event into one stored audit row, built
 * from the initiator and the message in the dynamic argument.
 */
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChannelUnsetAsFavoriteByDefaultEventMessageDetail : EventMessageDetail
    {
        public virtual string channelId { get; set; }
        public virtual IdentitySet initiator { get; set; }
        public override bool ChatEnventTrigger(dynamic obj)
        {
            Messages msg = obj.msg;
            // GetObject seeds the audit from the initiator and the message, and this method only
            // adds the description and the event type.
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            audit.operationDetails = "Removed from Favorite by default";
            audit.EventType = (int)ChatEventType.ChangeFavouritedByDefault;
            DBService.Insert(audit);

            return true;
        }
    }
}
