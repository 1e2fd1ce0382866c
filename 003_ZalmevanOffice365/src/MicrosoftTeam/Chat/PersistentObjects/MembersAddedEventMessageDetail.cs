/*
 * Records members added to a chat and inserts one audit row for each added member. It reads both
 * the chat window and the message from the dynamic argument. Each member's id is compared with the
 * ids the chat marks as removed members, which labels the insert as a re-add or a fresh add. The
 * visible history start time is set on the audit before the loop.
 */
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class MembersAddedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual List<TeamworkUserIdentity> members { get; set; }
        public virtual DateTime visibleHistoryStartDateTime { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            ChatWindow chat = obj.chat;
            Messages msg = obj.msg;
            EventMessageAudit audit = EventMessageAudit.GetObject(initiator, msg);
            audit.visibleHistoryStartDateTime = visibleHistoryStartDateTime;
            audit.EventType = (int)ChatEventType.MemberJoined;

            // When chat is null, memberIds stays null, so the check below is never true and every
            // member is logged as a fresh add.
            IEnumerable<string> memberIds = chat?.members.Where(x => x.IsRemovedMember).Select(x => x.userId);

            foreach (TeamworkUserIdentity member in members)
            {
                // Handling if previously the member was removed and then re-added as a member.
                if (memberIds?.Contains(member.id) == true)
                {
                    audit.EventType = (int)ChatEventType.MemberAdded;
                    audit.operationDetails = audit.GetDisplayableId(member) + " ReAdded";
                }
                else
                {
                    audit.EventType = (int)ChatEventType.MemberJoined;
                    audit.operationDetails = audit.GetDisplayableId(member) + " added";
                }

                // member.id must be GUID text, or the Guid constructor throws FormatException.
                audit.memberId = new Guid(member.id);
                audit.tempOpagueUniqueString = member.id; // Temporarily storing user's Id. Will be used for updating memebrName.
                DBService.Insert(audit);
            }

            return true;
        }
    }
}
