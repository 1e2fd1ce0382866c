/*
 * Holds the Microsoft Teams fields of an audit record and prepares them for storage. Transform
 * runs the base record's Transform first, writes the collection properties as JSON strings into
 * their matching T_ fields, and then fills flat fields from those collections based on
 * OperationId. Those flat fields cover member names, role, communication type code, organizer and
 * attendee details, the external-user flag and joined message URLs. Equality and hashing use only
 * TenantId and Id. The static UpdateTeamsCommunictionTypeCode sets the code on stored rows with
 * raw SQL updates that follow the same ChannelGuid rule Transform uses in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Zalmevan;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftTeams : AuditRecord
	{
        /*The below property is to store details for messages in Microsoft Teams*/ 
        public virtual String MessageId { get; set; }
        public virtual string MeetupId { get; set; }
        /// <summary>
        /// Members is also read back inside Transform: it is serialized and parsed again as a list
        /// of dictionaries to fill memberList and RoleChangedTo.
        /// </summary>
        public virtual List<MicrosoftTeamsMember> Members { get; set; }
        /// <summary>
        /// Each T_ string property holds the JSON form of the collection of the same name and is
        /// filled only by Transform, so it is stale until Transform has run.
        /// </summary>
        public virtual String T_Members { get; set; }
        public virtual List<object> ExtraProperties { get; set; }
        public virtual String T_ExtraProperties { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string TeamGuid { get; set; }
        public virtual string ChannelName { get; set; }
        public virtual string ChannelGuid { get; set; }
        public virtual string ItemName { get; set; }
        public virtual string CommunicationType { get; set; }
        /// <summary>
        /// Set by Transform: 2 for a null CommunicationType with a ChannelGuid on operations
        /// 25001–25003, 0 for any other null or unparseable value, otherwise the CommunicationType
        /// enum value parsed from the text.
        /// </summary>
        public virtual int CommunicationTypeCode { get; set; }
        public virtual Guid AADGroupId { get; set; }
        /* The below property is to store details for memberadded/removed in teams*/
        public virtual string Name { get; set; }
        public virtual string NewValue { get; set; }
        public virtual string OldValue { get; set; }
        public virtual int AddOnType { get; set; }
        public virtual string AddonName { get; set; }
        public virtual string AddOnGuid { get; set; }
        public virtual string TabType { get; set; }
        /// <summary>
        /// Taken from the "Role" entry of the first element of Members only, even when several
        /// members are listed.
        /// </summary>
        public virtual int RoleChangedTo { get; set; }
        public virtual string ChannelType { get; set; }
        /*The below property is to store Member details for add/remove member on team*/
        public virtual List<String> memberList { get; set; }
        public virtual String T_memberList { get; set; }

        public virtual String Invitee { get; set; }
        public virtual String InviteeTeamName { get; set; }
        /*The below property is to store details under Messages in Teams*/
        public virtual List<String> MessageURLs { get; set; }
        public virtual String T_MessageURLs { get; set; }
        public virtual string MessageReactionType { get; set; }
        public virtual string MessageVersion { get; set; }

        /*Below properties are to store Meeting Information*/
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
        public virtual String MeetingURL { get; set; }
        public virtual List<object> Attendees { get; set; }
        public virtual String T_Attendees { get; set; }
        public virtual DateTime JoinTime { get; set; }
        public virtual DateTime LeaveTime { get; set; }
        public virtual string MeetingDetailId { get; set; }
        public virtual Dictionary<string, Object> Organizer { get; set; }
        public virtual String T_Organizer { get; set; }

        /** Added below properties For Call Information**/
        public virtual String ChatThreadId { get; set; }
        public virtual String Modalities { get; set; }
        public virtual String ProviderTypes { get; set; }
        public virtual bool IsJoinedFromLobby { get; set; }
        public virtual String DeviceInformation { get; set; }
        public virtual String DeviceId { get; set; }
        public virtual String ICalUid { get; set; }
        public virtual String ExchangeId { get; set; }
        /// <summary>
        /// These single Attendee fields are overwritten for each attendee in turn, so with several
        /// attendees they end up holding values from the last attendee that carried each key.
        /// </summary>
        public virtual String AttendeeUserId { get; set; }
        public virtual String AttendeeDisplayName { get; set; }
        public virtual Guid AttendeeUserObjectId { get; set; }
        public virtual String AttendeeRecipientType { get; set; }
        public virtual Guid AttendeeOrganizationId { get; set; }
        public virtual int AttendeeRole { get; set; }
        public virtual Guid UserObjectId { get; set; }
        public virtual String RecipientType { get; set; }
        public virtual Dictionary<string, Object> ParticipantInfo { get; set; }
        public virtual String T_ParticipantInfo { get; set; }
        public virtual Guid CallId { get; set; }

        /** Added below properties for Communication Content, Reports for Messages Under teams**/
        public virtual bool IsAADGuest { get; set; }
        public virtual bool IsOrganizer { get; set; }
        public virtual bool isExternalUser { get; set; }
        /// <summary>
        /// For operations 22005 and 22007, Transform appends MessageURLs to this value, joined by "
        /// , ".
        /// </summary>
        public virtual String MessageURL { get; set; }

        /* Added below properties for admin Content*/
        public virtual String T_appAccessContext { get; set; }
        public virtual int? OperationScope { get; set; }
        public virtual DateTime? MessageVisibilityTime { get; set; }
        public virtual ArrayList AssociatedAdminUnits { get; set; }
        public virtual String T_associatedAdminUnits { get; set; }

        public virtual String ParentMessageId { get; set; }
        public virtual string Action { get; set; }
        public virtual string AddOnUrl { get; set; }
        public virtual string AppDistributionMode { get; set; }
        public virtual Guid? AzureADAppId { get; set; }
        public virtual Guid? TargetUserId { get; set; }
        public virtual bool IsCopilotMentioned { get; set; }
        public virtual List<object> Messages { get; set; }
        public virtual String T_messages { get; set; }
        public virtual Guid? ResourceTenantId { get; set; }




        /// <summary>
        /// Two records are equal when both TenantId and Id match; no other field is compared.
        /// </summary>
        public override Boolean Equals(Object obj)
        {
            if (obj is MicrosoftTeams)
            {
                MicrosoftTeams compareObj = (MicrosoftTeams)obj;
                // obj has already passed the type check, so it cannot be null here and the
                // null-conditional never short-circuits.
                if (compareObj?.TenantId == TenantId && compareObj.Id == Id)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the text "TenantId|Id", for example "5|42", so it stays consistent with
            // Equals, which compares only those two values.
            return string.Join("|", new List<object> { TenantId, Id }).GetHashCode();
        }
        public override void Transform()
		{
            // An exception at any step below is logged by the outer catch and the remaining steps
            // are skipped, leaving later T_ and derived fields unset.
            try
            {
                // The base Transform runs before anything else, so base fields such as OperationId
                // and UserId are in their transformed state for the checks that follow.
                base.Transform();
                T_Members = Members.ToJsonString();
                T_ExtraProperties = ExtraProperties.ToJsonString();
                T_MessageURLs = MessageURLs.ToJsonString();
                T_Attendees = Attendees.ToJsonString();
                T_Organizer = Organizer.ToJsonString();
                T_ParticipantInfo = ParticipantInfo.ToJsonString();
                T_appAccessContext = AppAccessContext?.ToJsonString();
                T_associatedAdminUnits = AssociatedAdminUnits.ToJsonString();
                T_messages = Messages.ToJsonString();

                // memberList is reset before the operation check, so T_memberList is written as an
                // empty JSON list for every other operation.
                memberList = new List<string>();
                if (OperationId == 25001 || OperationId == 25002 || OperationId == 25003)
                {
                    try
                    {
                        // The JSON round trip turns Members into plain dictionaries so its entries
                        // can be read by key. An empty list makes memberInfo[0] throw, and that is
                        // caught below with memberList left empty.
                        List<Dictionary<object, object>> memberInfo = Members.ToJsonString().Trim().DeserializeFromJson<List<Dictionary<object, object>>>();
                        RoleChangedTo = Convert.ToInt32(memberInfo[0]["Role"]);
                        foreach (var member in memberInfo)
                        {
                            // The member indexer throws when a key is missing entirely. The catch
                            // then stops the loop, so only the names added before that member are
                            // kept.
                            if (member["DisplayName"] != null)
                            {
                                memberList.Add(member["DisplayName"].ToString());
                            }
                            else
                            {
                                memberList.Add(member["UPN"].ToString());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Exception Occured in Microsoft Teams Auditing");
                        Log.Warn($"Exception Occured : {ex.GetBaseException()}");
                    }
                }
                // This runs outside the inner try, so it serializes whatever names were collected,
                // even after a parse failure.
                T_memberList = memberList.ToJsonString();

                try
                {
                    // The null check must come before Enum.Parse, which throws on null. For
                    // example, CommunicationType null with ChannelGuid "abc" and OperationId 25002
                    // gives 2.
                    if (CommunicationType == null && ChannelGuid != null && (OperationId == 25001 || OperationId == 25002 || OperationId == 25003))
                        CommunicationTypeCode = 2;
                    else if (CommunicationType == null)
                        CommunicationTypeCode = 0;
                    else
                        CommunicationTypeCode = (int)Enum.Parse(typeof(CommunicationType), CommunicationType.ToUpperInvariant(), true);
                }
                catch (Exception ex)
                {
                    Log.Info(" Exception Occured in Teams CommunictionType : " + CommunicationType);
                    Log.Warn($"Exception Occured : {ex.GetBaseException()}");
                    // An unparseable value falls back to 0, the same code used for a null
                    // CommunicationType.
                    CommunicationTypeCode = 0;
                }

                if (OperationId == 26000 && Organizer != null)
                {
                    // Organizer is normalized to a string-keyed dictionary through JSON, so each
                    // key is checked with ContainsKey before it is read.
                    var organizer = Organizer.ToJsonString().DeserializeFromJson<Dictionary<string, object>>();

                    if (organizer.ContainsKey("RecipientType"))
                        RecipientType = Convert.ToString(organizer["RecipientType"]);

                    if (organizer.ContainsKey("UserObjectId"))
                        UserObjectId = ExceptionUtil.JustTry<Guid>(() => new Guid(organizer["UserObjectId"].ToString()));
                }

                if ((OperationId == 26001 || OperationId == 26002) && Attendees != null && Attendees.Count > 0)
                {
                    // Attendees is only walked when it is non-null and non-empty. Each entry is
                    // normalized to a string-keyed dictionary first.
                    var attendeesValue = Attendees.ToJsonString().DeserializeFromJson<List<Dictionary<string, object>>>();
                    foreach (var attendee in attendeesValue)
                    {
                        if (attendee.ContainsKey("OrganizationId"))
                            AttendeeOrganizationId = ExceptionUtil.JustTry<Guid>(() => new Guid(attendee["OrganizationId"].ToString()));

                        if (attendee.ContainsKey("UserObjectId"))
                            AttendeeUserObjectId = ExceptionUtil.JustTry<Guid>(() => new Guid(attendee["UserObjectId"].ToString()));

                        if (attendee.ContainsKey("RecipientType"))
                            AttendeeRecipientType = Convert.ToString(attendee["RecipientType"]);

                        if (attendee.ContainsKey("Role"))
                            AttendeeRole = Convert.ToInt32(attendee["Role"]);

                        if (attendee.ContainsKey("UPN"))
                            AttendeeUserId = Convert.ToString(attendee["UPN"]);

                        if (attendee.ContainsKey("DisplayName"))
                            AttendeeDisplayName = Convert.ToString(attendee["DisplayName"]);

                        if (attendee.ContainsKey("IsAADGuest"))
                            IsAADGuest = Convert.ToBoolean(attendee["IsAADGuest"]);

                        if (attendee.ContainsKey("IsOrganizer"))
                            IsOrganizer = Convert.ToBoolean(attendee["IsOrganizer"]);
                    }
                }

                // A null UserId makes Contains throw, and the outer catch then leaves
                // isExternalUser and MessageURL untouched.
                if (UserId.Contains("#EXT#"))
                    isExternalUser = true;
                else
                    isExternalUser = false;

                if (OperationId.EqualsAnyOf(22005, 22007))
                {
                    // Iterating a null MessageURLs throws here. For ["a","b"] on an initially null
                    // MessageURL the result is "a , b".
                    foreach (var messageUrl in MessageURLs)
                    {
                        if (MessageURL == null)
                            MessageURL = messageUrl;
                        else
                            MessageURL = MessageURL + " , " + messageUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
                
        }

        /// <summary>
        /// Runs two raw SQL updates in one session and returns the total number of rows changed.
        /// When timeSpan is false, only records created after a cutoff one month before the current
        /// UTC time are touched; when it is true, no time limit is applied.
        /// </summary>
        public static int UpdateTeamsCommunictionTypeCode(bool timeSpan = false)
        {
            string timerange = "";
            // The cutoff is written into the SQL text as a quoted string in MM/dd/yyyy HH:mm:ss
            // form.
            if (!timeSpan)
                timerange = " and o365audit_audit_record.creation_time > '" + DateTime.UtcNow.AddMonths(-1).ToString("MM/dd/yyyy HH:mm:ss") + "'";
            Log.Info("Updating for the TimeSpan : " + timerange);
            using (ISession session = DBService.GetSession(false))
            {
                // The first update gives code 1 to rows for operations 25001–25003 that have a
                // non-empty TeamGuid and a null ChannelGuid.
                string selectQuery = "update " + MicrosoftTeamsMap.tableName + " set " + StringUtil.CamelCaseToUnderscroreCase("CommunicationTypeCode") + " = 1"
                    + " from " + AuditRecordMap.tableName + "  where "
                    + "o365audit_audit_record.id = o365audit_microsoft_teams.tenantid"
                    + " and o365audit_audit_record.tenant_id = 1"
                    + " and o365audit_audit_record.operation_id in (25001,25002,25003) " + timerange
                    + " and " + StringUtil.CamelCaseToUnderscroreCase("TeamGuid") + " != ''"
                    + " and " + StringUtil.CamelCaseToUnderscroreCase("ChannelGuid") + " is null";
                ISQLQuery query = session.CreateSQLQuery(selectQuery);
                int edited = query.ExecuteUpdate();

                // The second update gives code 2 wherever ChannelGuid is not empty. In SQL a null
                // ChannelGuid does not satisfy != '', so rows set to 1 above are not overwritten.
                selectQuery = "update " + MicrosoftTeamsMap.tableName + " set " + StringUtil.CamelCaseToUnderscroreCase("CommunicationTypeCode") + " = 2"
                    + " from " + AuditRecordMap.tableName + " where "
                    + "o365audit_audit_record.id = o365audit_microsoft_teams.tenantid"
                    + " and o365audit_audit_record.tenant_id = 1"
                    + " and o365audit_audit_record.operation_id in (25001,25002,25003) " + timerange
                    + " and " + StringUtil.CamelCaseToUnderscroreCase("ChannelGuid") + " !=''";
                query = session.CreateSQLQuery(selectQuery);
                // The affected-row counts of both updates are added, so the return value is the
                // total rows changed across the two statements.
                edited += query.ExecuteUpdate();
                return edited;
            }
        }
	}
}
