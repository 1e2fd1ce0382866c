/*
 * Records members joining a chat by passing the initiator, the member list and the message to
 * EventMessageAudit.PersistMemberOperations, with the MemberJoined type and a " Joined" suffix.
 */
using Zalmevan.ProductCore.Persistence;
using System.Collections.Generic;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class MembersJoinedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual List<TeamworkUserIdentity> members { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {

            Messages msg = obj.msg;
            EventMessageAudit.PersistMemberOperations(initiator, members, msg, ChatEventType.MemberJoined, " Joined");
            return true;
        }
    }
}
