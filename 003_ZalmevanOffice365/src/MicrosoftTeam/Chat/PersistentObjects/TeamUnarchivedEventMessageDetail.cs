using System;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Message detail for team unarchival event.
    /// </summary>
    public class TeamUnarchivedEventMessageDetail : EventMessageDetail
    {
        /// <summary>
        /// Initiator of the unarchival
        /// </summary>
        public virtual IdentitySet initiator { get; set; }
        /// <summary>
        /// Team ID
        /// </summary>
        public virtual string teamId { get; set; }

        /// <summary>
        /// Records an audit entry for the team unarchival event.
        /// </summary>
        /// <param name="obj">Object carrying the message in its msg member.</param>
        /// <returns>Always false.</returns>
        public virtual bool ChatEnventTrigger(object obj)
        {
            // obj is read dynamically. It must expose a msg member castable to Messages, or the
            // call throws at runtime.
            EventMessageAudit evenetMessageAudit = EventMessageAudit.GetObject(initiator, (Messages)((dynamic)obj).msg);
            evenetMessageAudit.EventType = (int)ChatEventType.TeamUnArchieved;
            evenetMessageAudit.operationDetails = "Team UnArchived";
            // The audit row is inserted immediately, on every call.
            DBService.Insert(evenetMessageAudit);
            return false;
        }
    }

}
