/*
 * Stores audit rows for Teams chat events in an NHibernate-mapped table. GetObject builds a row
 * from a message and its initiator: it serializes the event detail in the constructor and copies
 * chat fields through Transform. PersistMemberOperations and PersistTeamAppOperation then set the
 * event type, a distinguishing string and operation details, and insert the row through DBService.
 * The composite key spans tenant, chat, chat type, date, message id, event type and
 * tempOpagueUniqueString, so that last field is what keeps several rows from one message event
 * apart. createIndex adds a descending date index under a batch tracker.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.MicrosoftTeam.Chat.Helpers;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.ExchangeAnalytics;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Tracking;

namespace Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects
{
    public class EventMessageAuditMap : ClassMapping<EventMessageAudit>
    {
        /// <summary>
        /// Shared prefix plus the underscore form of the class name; createIndex also derives the
        /// index name from it.
        /// </summary>
        public static string tableName = BaseObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EventMessageAudit).Name);

        public EventMessageAuditMap()
        {
            this.Table(tableName);
            // These seven key columns are the same fields Equals compares, and NHibernate uses
            // that equality to tell composite-keyed rows apart.
            this.ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.ChatId);
                map.Property(x => x.chatType);
                map.Property(x => x.Date);
                map.Property(x => x.messageId);
                map.Property(x => x.EventType);
                map.Property(x => x.tempOpagueUniqueString);
            });
            this.Property(x => x.syncType);
            this.Property(x => x.chatTopic);
            this.Property(x => x.chatCustomTopic);
            this.Property(x => x.memberId);
            this.Property(x => x.InitiatorUserGuid); 
            this.Property(x => x.InitiatorEntityId); 
            this.Property(x => x.InitiatorEntityUpn); 
            this.Property(x => x.InitiatorEntityType); 
            this.Property(x => x.visibleHistoryStartDateTime);
            this.Property(x => x.RenamedDisplayName);            
            this.Property(x => x.eventDetailAsJson, mapping => mapping.Length(4001));
            this.Property(x => x.TeamsName);
            this.Property(x => x.ChannelName);
            this.Property(x => x.TeamId);
            this.Property(x => x.ChannelId);
            this.Property(x => x.operationDetails, mapping => mapping.Length(4001));
        }

        public static bool createIndex()
        {
            bool returnValue = true;
            BatchExecutionTracker tracker = new BatchExecutionTracker("DBIndex_EventMessageAudit");

            // When the tracker reports nothing pending, the method returns true without touching
            // the database.
            if (!tracker.HasAnyPendingTask()) return true;

            // The &= keeps the result false once any tracked task fails. The index covers the
            // underscore form of Date in descending order and is named after the table with a
            // "_date" suffix.
            returnValue &= tracker.Execute(tableName + "_date",
                () => DBService.CreateIndex(tableName, new List<string> { StringUtil.CamelCaseToUnderscroreCase(nameof(EventMessageAudit.Date)) + " desc" }, tableName + "_date", false));

            // Done is called whatever Execute returned.
            tracker.Done();

            return returnValue;
        }
    }

    public class EventMessageAudit
    {
        
        public virtual int tenantId { get; set; }
        public virtual int syncType { get; set; }
        public virtual string ChatId { get; set; }
        public virtual string chatTopic { get; set; }
        public virtual string chatCustomTopic { get; set; }
        public virtual int chatType { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string messageId { get; set; }
        public virtual int EventType { get; set; }
        public virtual Guid memberId { get; set; }
        public virtual string InitiatorEntityId { get; set; }
        public virtual Guid InitiatorUserGuid { get; set; }
        public virtual string InitiatorEntityUpn { get; set; }
        public virtual int InitiatorEntityType { get; set; }        
        public virtual DateTime visibleHistoryStartDateTime { get; set; }
        public virtual string RenamedDisplayName { get; set; }
        public virtual string tempOpagueUniqueString { get; set; } //primary key added at the end for uniquness
        public virtual string eventDetailAsJson { get; set; }
        public virtual string TeamsName { get; set; }
        public virtual string ChannelName { get; set; }
        
        public virtual Guid TeamId { get; set; }
        public virtual string ChannelId { get; set; }
        public virtual string operationDetails { get; set; }

        public EventMessageAudit(EventMessageDetail msg)
        {            
            // A null detail leaves eventDetailAsJson null instead of failing.
            this.eventDetailAsJson = msg != null? msg.ToJsonString() : null;            
            // Starting from an empty string keeps this key column non-null when a caller sets no
            // distinguishing value.
            this.tempOpagueUniqueString = "";
        }

        public EventMessageAudit()
        {
            this.tempOpagueUniqueString = "";
        }
                
        public virtual string GetTableName()
        {
            return EventMessageAuditMap.tableName;
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // The cast throws InvalidCastException for an object of another type.
            EventMessageAudit ahI = ((EventMessageAudit)obj);            

            if (this.tenantId == ahI.tenantId && this.ChatId == ahI.ChatId && this.chatType == ahI.chatType 
                && (this.Date == ahI.Date) && this.messageId == ahI.messageId && this.EventType == ahI.EventType
                && this.tempOpagueUniqueString == ahI.tempOpagueUniqueString)                
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            return (this.ChatId + "|" + this.Date.ToString() + "|" + EventType.ToString() + "|" + memberId.ToString()).GetHashCode();
        }

        /// <summary>
        /// Copies tenant, chat, message, team and channel fields from the message; Date takes the
        /// message's lastModifiedDateTime. EventType, memberId and tempOpagueUniqueString are left
        /// untouched, so callers set them afterwards.
        /// </summary>
        public virtual void Transform(Messages msg)
        {            
            this.tenantId = msg.TenantId;
            this.ChatId = msg.chatId;            
            this.chatTopic = msg.ChatTopic;
            this.chatCustomTopic = msg.chatCustomTopic;
            this.chatType = msg.chatType;
            this.Date = msg.lastModifiedDateTime;
            this.messageId = msg.id;
            this.TeamsName = msg.TeamName;
            this.ChannelName = msg.ChannelName;            
            TeamId = msg.channelIdentity_TeamsId;
            ChannelId = msg.channelIdentity_channelId;            
        }

        public static bool TraceEvent(ChatWindow chat, Messages msg)
        {
            // Returns true whenever the message carries event detail, whatever ChatEnventTrigger
            // returns. The chat and the message are handed over as an anonymous object with
            // members chat and msg.
            if (msg._eventDetail != null)
            {
                msg._eventDetail.ChatEnventTrigger(new { chat  , msg});
                return true;
            }

            return false;
        }

        public static EventMessageAudit GetObject(IdentitySet initiator, Messages msg)
        {
            EventMessageAudit Pto = new EventMessageAudit(msg._eventDetail);

            TeamEntityIdentity initiatorIdentity = Messages.getTeamEntityIdentity(initiator, msg.TenantId);
            // If the initiator cannot be resolved, the initiator fields keep their defaults: null
            // strings, Guid.Empty and 0.
            if (initiatorIdentity != null)
            {
                Pto.InitiatorEntityId = initiatorIdentity.EntityId;
                Pto.InitiatorUserGuid = initiatorIdentity.userGuid;
                Pto.InitiatorEntityUpn = initiatorIdentity.upn;
                Pto.InitiatorEntityType = (int)initiatorIdentity.TeamsEntityType;
            }

            Pto.syncType = msg.syncType;
            // Transform sets tenantId, which GetDisplayableId needs for its lookups later on.
            Pto.Transform(msg);
            return Pto;
        }

        public static void PersistMemberOperations(IdentitySet initiator, List<TeamworkUserIdentity> members, 
            Messages msg, ChatEventType eventType, string suffix)
        {
            EventMessageAudit Pto = GetObject(initiator, msg);
            Pto.EventType = (int)eventType;                        
            // A single object is reused. For each member, memberId, tempOpagueUniqueString and
            // operationDetails are overwritten before the insert. Setting tempOpagueUniqueString
            // to the member id gives each row its own composite key.
            foreach (TeamworkUserIdentity member in members)
            {
                // new Guid throws FormatException when member.id is not in GUID form, which ends
                // the loop for the remaining members.
                Pto.memberId = new Guid(member.id);
                Pto.tempOpagueUniqueString = member.id;
                // The displayable id is followed directly by suffix with no separator added:
                // display name X and suffix " was added" give "X was added".
                Pto.operationDetails = Pto.GetDisplayableId(member) + suffix;
                DBService.Insert(Pto);                
            }
        }
        /// <summary>
        /// Returns the user's display name. When it is missing, the UPN is looked up in the user-id cache,
        /// falling back to the user's id.
        /// </summary>
        public virtual string GetDisplayableId(TeamworkUserIdentity user)
        {
            // The lookup, including parsing the id as a GUID, runs inside ExceptionUtil.JustTry,
            // and a null result falls back to the raw id. It uses this row's tenantId, so the
            // tenant must be set first, as GetObject does.
            if (StringExtensions.IsNullOrEmpty(user.displayName))
                return ExceptionUtil.JustTry(() => UserIdCache.getUpn(tenantId, System.Guid.Parse(user.id))) ?? user.id;

            return user.displayName;
        }

        /// <summary>
        /// Resolves the identity for this row's tenant and prefers its display name, then the UPN,
        /// then EntityId. When no identity resolves, the literal "UnKnown" is returned.
        /// </summary>
        public virtual string GetDisplayableId(IdentitySet user)
        {
            TeamEntityIdentity teamEntity = Messages.getTeamEntityIdentity(user, tenantId);            

            if (teamEntity != null)
            {
                if (StringExtensions.IsNullOrEmpty(teamEntity.displayName))
                {
                    // Priority Order - UPN, ObjectID
                    return teamEntity.upn ?? teamEntity.EntityId;
                }
                    return teamEntity.displayName;
            }

            return "UnKnown";
        }

        public static void PersistTeamAppOperation(IdentitySet initiator, Messages msg, ChatEventType eventType, string teamsAppId, string teamsAppDisplayName, string operationDetails)
        {
            EventMessageAudit Pto = GetObject(initiator, msg);

            Pto.EventType = (int)eventType;
            // Joining chat id and app id without a separator keeps rows for different apps on the
            // same message event apart: chat "c1" and app "a9" give "c1a9".
            Pto.tempOpagueUniqueString = msg.chatId + teamsAppId;

            // operationDetails is stored as passed, and memberId stays Guid.Empty for app
            // operations.
            Pto.operationDetails = operationDetails;

            DBService.Insert(Pto);
        }
    }
}
