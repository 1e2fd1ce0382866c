/*
 * Maps the MicrosoftTeams audit record onto its own table with NHibernate's by-code API, as a
 * joined subclass whose rows sit beside the base record's row. The table name is built once,
 * statically, from a fixed prefix and the entity's type name run through
 * StringUtil.CamelCaseToUnderscroreCase, and the constructor reads it when NHibernate builds its
 * mappings. Rows link to the base table through a composite key of TenantId and Id, so both tables
 * hold that pair for each record. Most text properties get length 4001; the rest use NHibernate's
 * default column for their property type.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Activity.Schema;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftTeamsMap : JoinedSubclassMapping<MicrosoftTeams>
    {
        /// <summary>
        /// Static, so it is evaluated once when the type is initialized, before any constructor
        /// runs; being public, other code can read the same name without building a mapping.
        /// </summary>
        public static string tableName = "O365Audit_" + StringUtil.CamelCaseToUnderscroreCase(typeof(MicrosoftTeams).Name);
        public MicrosoftTeamsMap()
        {
            // Overrides the table name NHibernate would otherwise derive for this subclass.
            Table(tableName);

            // The key is the foreign key from this table to the base table; its columns are
            // matched by position to the base class's composite identifier, so TenantId must stay
            // first and Id second.
            Key(k =>
            {
                k.Columns(c1 => c1.Name("TenantId"), c2 => c2.Name("Id"));
                k.NotNullable(true);
                // Unique makes each base row have at most one MicrosoftTeams row, a one-to-one
                // link.
                k.Unique(true);
                k.Update(true);
                // Emits ON DELETE CASCADE on the foreign key, so deleting a base row in the
                // database also removes its matching row here.
                k.OnDelete(NHibernate.Mapping.ByCode.OnDeleteAction.Cascade);
            });


            // Length 4001 is one past 4000; with NHibernate's SQL Server dialects a string length
            // above 4000 produces an unbounded nvarchar(max) column instead of a capped one, and
            // the same holds for every later 4001.
            Property(x => x.MessageId, mapping => { mapping.Length(4001); });
            Property(x => x.MeetupId, mapping => { mapping.Length(4001); });
            Property(x => x.T_Members, mapping => { mapping.Length(4001); });
            Property(x => x.T_ExtraProperties, mapping => { mapping.Length(4001); });
            Property(x => x.TeamName, mapping => { mapping.Length(4001); });
            Property(x => x.TeamGuid, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelName, mapping => { mapping.Length(4001); });
            Property(x => x.ChannelGuid, mapping => { mapping.Length(4001); });
            Property(x => x.ItemName, mapping => { mapping.Length(4001); });
            Property(x => x.CommunicationType, mapping => { mapping.Length(4001); });
            // No length given: NHibernate picks the column type and size from the property's own
            // type.
            Property(x => x.CommunicationTypeCode);
            Property(x => x.AADGroupId);
            Property(x => x.Name, mapping => { mapping.Length(4001); });
            Property(x => x.NewValue, mapping => { mapping.Length(4001); });
            Property(x => x.OldValue, mapping => { mapping.Length(4001); });
            Property(x => x.AddOnType);
            Property(x => x.AddonName, mapping => { mapping.Length(4001); });
            Property(x => x.AddOnGuid, mapping => { mapping.Length(4001); });
            Property(x => x.TabType, mapping => { mapping.Length(4001); });
            Property(x => x.RoleChangedTo);
            Property(x => x.ChannelType, mapping => { mapping.Length(4001); });
            Property(x => x.T_memberList, mapping => { mapping.Length(4001); });
            Property(x => x.Invitee, mapping => { mapping.Length(4001); });
            Property(x => x.InviteeTeamName, mapping => { mapping.Length(4001); });
            Property(x => x.T_MessageURLs, mapping => { mapping.Length(4001); });
            Property(x => x.InviteeTeamName);
            Property(x => x.MessageReactionType, mapping => { mapping.Length(4001); });
            Property(x => x.MessageVersion, mapping => { mapping.Length(4001); });
            Property(x => x.StartTime);
            Property(x => x.EndTime);
            Property(x => x.MeetingURL, mapping => { mapping.Length(4001); });
            Property(x => x.T_Attendees, mapping => { mapping.Length(4001); });
            Property(x => x.JoinTime);
            Property(x => x.LeaveTime);
            Property(x => x.MeetingDetailId, mapping => { mapping.Length(4001); });
            Property(x => x.T_Organizer, mapping => { mapping.Length(4001); });
            Property(x => x.ChatThreadId, mapping => { mapping.Length(4001); });
            Property(x => x.Modalities, mapping => { mapping.Length(4001); });
            Property(x => x.ProviderTypes, mapping => { mapping.Length(4001); });
            Property(x => x.IsJoinedFromLobby);
            Property(x => x.DeviceInformation, mapping => { mapping.Length(4001); });
            Property(x => x.DeviceId, mapping => { mapping.Length(4001); });
            Property(x => x.ICalUid, mapping => { mapping.Length(4001); });
            Property(x => x.ExchangeId, mapping => { mapping.Length(4001); });
            Property(x => x.AttendeeUserId, mapping => { mapping.Length(4001); });
            Property(x => x.AttendeeDisplayName, mapping => { mapping.Length(4001); });
            Property(x => x.AttendeeUserObjectId);
            Property(x => x.AttendeeRecipientType, mapping => { mapping.Length(4001); });
            Property(x => x.AttendeeOrganizationId);
            Property(x => x.AttendeeRole);
            Property(x => x.UserObjectId);
            Property(x => x.RecipientType, mapping => { mapping.Length(4001); });
            Property(x => x.T_ParticipantInfo, mapping => { mapping.Length(4001); });
            Property(x => x.CallId, mapping => { mapping.Length(4001); });
            Property(x => x.IsAADGuest);
            Property(x => x.IsOrganizer);
            Property(x => x.T_appAccessContext, mapping => { mapping.Length(4001); });
            Property(x => x.OperationScope);
            Property(x => x.MessageVisibilityTime);
            Property(x => x.T_associatedAdminUnits, mapping => { mapping.Length(4001); });
            Property(x => x.ParentMessageId, mapping => { mapping.Length(4001); });
            Property(x => x.Action, mapping => { mapping.Length(4001); });
            Property(x => x.AddOnUrl, mapping => { mapping.Length(4001); });

            
            // Properties from here on follow the same rule: text fields get 4001, others keep the
            // defaults.
            Property(x => x.AppDistributionMode, mapping => { mapping.Length(4001); });
            Property(x => x.AzureADAppId);
            Property(x => x.TargetUserId);
            Property(x => x.IsCopilotMentioned);
            Property(x => x.T_messages, mapping => { mapping.Length(4001); });
            Property(x => x.ResourceTenantId);
        }
    }
}
