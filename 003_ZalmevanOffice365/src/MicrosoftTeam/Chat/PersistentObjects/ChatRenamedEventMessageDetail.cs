/*
 * Records a chat rename as one audit row that holds the new display name, a description naming it
 * and a combined id-and-name string, then stores the row.
 */
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ChatRenamedEventMessageDetail : EventMessageDetail
    {
        public virtual string chatDisplayName { get; set; }
        public virtual string chatId { get; set; }
        public virtual IdentitySet initiator { get; set; }
        public override bool ChatEnventTrigger(dynamic obj)
        {
            Messages msg = obj.msg;
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            audit.RenamedDisplayName = chatDisplayName;
            // Joins the id and the name with a pipe, so chat id A1 renamed to Sales gives
            // "A1|Sales".
            audit.tempOpagueUniqueString = chatId + "|" + chatDisplayName;
            audit.EventType = (int)ChatEventType.NameChange;
            audit.operationDetails = "Chat Name Changed to " + chatDisplayName;
            DBService.Insert(audit);
            return true;
        }
    }
}
