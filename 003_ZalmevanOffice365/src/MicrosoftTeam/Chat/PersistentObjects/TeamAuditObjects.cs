/*
 * Turns Teams event-message details into audit records. Each subclass of EventMessageDetail holds
 * the fields of one event kind and overrides ChatEnventTrigger. That override reads a msg member
 * off its dynamic argument, converts it to Messages and writes one audit entry. App install,
 * upgrade and remove events pass everything to EventMessageAudit.PersistTeamAppOperation with a
 * ChatEventType and a text. Team and tab events take an object from EventMessageAudit.GetObject,
 * set its EventType and operationDetails, then insert it through DBService. Every override returns
 * true once the write call finishes.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using Zalmevan.Common;
using NHibernate.Linq;   

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    /// <summary>
    /// Teams app upgraded audit.
    /// </summary>
    public class TeamsAppUpgradedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual String teamsAppDisplayName { get; set; }
        public virtual String teamsAppId { get; set; }

        /// <summary>
        /// There is no try/catch here, so a failing persist throws out of this method instead of
        /// returning false; true only means the write call completed.
        /// </summary>
        public override bool ChatEnventTrigger(dynamic obj)
        {
            // Because obj is dynamic, the member lookup is resolved at run time and fails there if
            // the argument has no msg member.
            var eventMsg = obj.msg;
            // Assigning the dynamic value to a Messages variable makes the runtime check the
            // conversion, so a msg of another type throws here instead of reaching the audit code.
            Messages msg = eventMsg;
            // C# concatenation treats a null display name as empty, so a missing name yields "
            // Upgraded", while "Planner" yields "Planner Upgraded".
            EventMessageAudit.PersistTeamAppOperation(initiator, msg, ChatEventType.TeamAppUpgaded, teamsAppId, teamsAppDisplayName, teamsAppDisplayName + " Upgraded");
            return true;
        }
    }
    /// <summary>
    /// Teams app removed audit.
    /// </summary>
    public class TeamsAppRemovedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual String teamsAppDisplayName { get; set; }
        public virtual String teamsAppId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            // The text for removals ends with a period, unlike the installed and upgraded texts,
            // so "Planner" becomes "Planner Removed.".
            EventMessageAudit.PersistTeamAppOperation(initiator, msg, ChatEventType.TeamAppRemoved, teamsAppId, teamsAppDisplayName, teamsAppDisplayName + " Removed.");
            return true;
        }
    }
    /// <summary>
    /// Teams app installed audit.
    /// </summary>
    public class TeamsAppInstalledEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual String teamsAppDisplayName { get; set; }
        public virtual String teamsAppId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            // Apart from the event type and the suffix, this call is built the same way as in the
            // upgraded and removed handlers.
            EventMessageAudit.PersistTeamAppOperation(initiator, msg, ChatEventType.TeamAppInstalled, teamsAppId, teamsAppDisplayName, teamsAppDisplayName + " Installed");

            return true;
        }
    }
    /// <summary>
    /// Team renamed audit.
    /// </summary>
    public class TeamRenamedEventMessageDetail: EventMessageDetail
    {        
        public virtual IdentitySet initiator { get; set; }
        public virtual String teamDisplayName { get; set; }
        public virtual String teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            // GetObject builds the audit record from the initiator and the message; the fields set
            // below must be assigned before the insert, or the row is stored without them.
            var auditObj = EventMessageAudit.GetObject(initiator, msg);
             

            // Team events, like app events, are stored as ChatEventType values.
            // The enum is cast to int because the column holds the numeric value.
            auditObj.EventType = (int)ChatEventType.TeamRenamed;
            // Only the new name is recorded, so a rename to "Sales" is stored as "Renamed To
            // Sales" and the old name does not appear in the text.
            auditObj.operationDetails = "Renamed To " + teamDisplayName;
            DBService.Insert(auditObj);
             
            return true;
        }
    }
    /// <summary>
    /// Team joining enabled audit.
    /// </summary>
    public class TeamJoiningEnabledEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg); 


            auditObj.EventType = (int)ChatEventType.TeamJoiningEnabled;
            // The actor is written into the text through GetDisplayableId on the audit object,
            // rather than by reading the IdentitySet directly.
            auditObj.operationDetails = "Teams joining enabled by " + auditObj.GetDisplayableId(initiator);
            DBService.Insert(auditObj);
            
            return true;
        }
    }
    /// <summary>
    /// Team joining disabled audit.
    /// </summary>
    public class TeamJoiningDisabledEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg);  
            auditObj.EventType = (int)ChatEventType.TeamJoiningDisabled;
            // This mirrors the enabled handler and differs only in the event type and the verb in
            // the text.
            auditObj.operationDetails = "Teams joining disabled by " + auditObj.GetDisplayableId(initiator);
            DBService.Insert(auditObj);

            return true;
        }
    }
    /// <summary>
    /// Team description updated audit.
    /// </summary>
    public class TeamDescriptionUpdatedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string teamDescription { get; set; }
        public virtual string teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg);
            

            // A null description concatenates as empty, giving "Description changed to ".
            auditObj.operationDetails = "Description changed to " + teamDescription;
            auditObj.EventType = (int)ChatEventType.TeamDescriptionUpdated;

            DBService.Insert(auditObj);
            
            return true;
        }
    }
    /// <summary>
    /// Team created audit.
    /// </summary>
    public class TeamCreatedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string teamDescription { get; set; }
        public virtual string teamDisplayName { get; set; }
        public virtual string teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg);
            
            // Name and description go into one string with semicolon separators, e.g. name "Sales"
            // and description "Q3" give "Team created; Team name:Sales;Description:Q3".
            auditObj.operationDetails = "Team created; Team name:" + teamDisplayName + ";Description:" + teamDescription;
            auditObj.EventType = (int)ChatEventType.TeamCreated;
            DBService.Insert(auditObj);
            
            return true;
        }
    }
    /// <summary>
    /// Team archived audit.
    /// </summary>
    public class TeamArchivedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string teamId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg);
            
            // Archiving carries no payload besides the initiator, so the details text is fixed.
            auditObj.operationDetails = "Team Archived";
            auditObj.EventType = (int)ChatEventType.TeamArchived;
            DBService.Insert(auditObj);
             
            return true;
        }
        
    } 
    /// <summary>
    /// Tab updated audit.
    /// </summary>
    public class TabUpdatedEventMessageDetail : EventMessageDetail
    {
        public virtual IdentitySet initiator { get; set; }
        public virtual string tabId { get; set; }

        public override bool ChatEnventTrigger(dynamic obj)
        {
            var eventMsg = obj.msg;
            Messages msg = eventMsg;
            var auditObj = EventMessageAudit.GetObject(initiator, msg);
             
            auditObj.EventType = (int)ChatEventType.TabUpdated;
            // The chat id and tab id are joined with no separator, so chat "c1" and tab "t9" give
            // "c1t9"; of the handlers shown, only this one sets this field.
            auditObj.tempOpagueUniqueString = msg.chatId + tabId;
            // The tab id is embedded in the text, e.g. "Tab:t9 Updated".
            auditObj.operationDetails = "Tab:" + tabId + " Updated";
            DBService.Insert(auditObj);
             
            return true;
        }
    }
}
