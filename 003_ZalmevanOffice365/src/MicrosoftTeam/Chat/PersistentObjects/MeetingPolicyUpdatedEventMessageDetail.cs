/*
 * Records a meeting chat policy update as one stored audit row whose description carries the new
 * meeting-chat-enabled flag.
 */
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class MeetingPolicyUpdatedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual bool meetingChatEnabled { get; set; }
        public virtual string meetingChatId { get; set; }
        public override bool ChatEnventTrigger(dynamic obj)
        {
            Messages msg = obj.msg;
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            // The bool is appended in its string form, which gives for example "Policy Updated -
            // Meeting Chat Enabled:True".
            audit.operationDetails = "Policy Updated - Meeting Chat Enabled:" + meetingChatEnabled;
            audit.EventType = (int)ChatEventType._meetingChatEnabled;
            DBService.Insert(audit);

            return true;
        }
    }
}
