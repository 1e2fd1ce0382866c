/*
 * Records a change to a conversation member's roles as one audit row. Its description names the
 * member and the new roles, and falls back to a dash when no roles are given.
 */
using Zalmevan.ProductCore.Persistence;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class ConversationMemberRoleUpdatedEventMessageDetail : EventMessageDetail
    {
        public virtual List<string> conversationMemberRoles { get; set; }
        public virtual TeamworkUserIdentity conversationMemberUser { get; set; }
        public virtual IdentitySet initiator { get; set; }
        public override bool ChatEnventTrigger(dynamic obj)
        {

            Messages msg = obj.msg;
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            string changedRoles = "-";
            if (conversationMemberRoles != null && conversationMemberRoles.Count > 0)
                changedRoles = conversationMemberRoles.Aggregate((x, y) => x + y);
            audit.operationDetails = audit.GetDisplayableId(conversationMemberUser) + " Role Changed to " + changedRoles;
            audit.EventType = (int)ChatEventType.MemberRoleChanged;
            DBService.Insert(audit);

            return true;
        }
    }
}
