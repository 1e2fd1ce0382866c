/*
 * Maps the DistributionList entity to a relational table for NHibernate using mapping-by-code. The
 * table name is built once in a static field from a prefix and the entity's type name. The
 * constructor then registers that table, a four-part composite key and every other persisted
 * property. NHibernate takes columns only from what is declared here, so a property left out is
 * neither stored nor loaded. Most text properties that can hold long or multi-valued data get a
 * length of 4001, so they are not limited to a short column.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class DistributionListMap : ClassMapping<DistributionList>
    {
        /// <summary>
        /// Evaluated once, when the class is first used and before any mapping instance is built.
        /// Because the name comes from typeof(DistributionList).Name, renaming the entity class
        /// changes the table name, which would then no longer match an existing table.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(DistributionList).Name);
        public DistributionListMap()
        {
            // Uses the public static field rather than a literal, so the same computed name can
            // also be read elsewhere through DistributionListMap.tableName.
            Table(tableName);

            // A row is identified by all four values together. Two lists with the same Guid but a
            // different partitionId or TenantId are separate rows, and none of these four
            // properties is mapped again among the plain properties below.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
                map.Property(x => x.ExternalDirectoryObjectId);
            });
            // Properties without a mapping lambda take NHibernate's default type and length for
            // their .NET type.
            Property(x => x.GroupType);
            // 4001 is one more than 4000, the largest sized Unicode string column on SQL Server.
            // With NHibernate's SQL Server dialects, a length above 4000 produces an unbounded
            // column, so long or multi-valued text fits without being cut to a fixed size.
            Property(x => x.SamAccountName, mapping => mapping.Length(4001));
            Property(x => x.BypassNestedModerationEnabled);
            Property(x => x.IsDirSynced);
            Property(x => x.ManagedBy, mapping => mapping.Length(4001));
            Property(x => x.MemberJoinRestriction);
            Property(x => x.MemberDepartRestriction);
            Property(x => x.MigrationToUnifiedGroupInProgress);
            Property(x => x.HiddenGroupMembershipEnabled);
            Property(x => x.ExpansionServer);
            Property(x => x.AcceptMessagesOnlyFromWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromSendersOrMembersWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromDLMembersWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.BypassModerationFromSendersOrMembersWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.GrantSendOnBehalfToWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.ModeratedByWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.RejectMessagesFromSendersOrMembersWithDisplayNames, mapping => mapping.Length(4001));
            Property(x => x.ReportToManagerEnabled);
            Property(x => x.ReportToOriginatorEnabled);
            Property(x => x.SendOofMessageToOriginatorEnabled);
            Property(x => x.BccBlocked);
            Property(x => x.Description, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFrom, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromDLMembers, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromSendersOrMembers, mapping => mapping.Length(4001));
            Property(x => x.AddressListMembership, mapping => mapping.Length(4001));
            Property(x => x.Alias, mapping => mapping.Length(4001));
            Property(x => x.ArbitrationMailbox);
            Property(x => x.BypassModerationFromSendersOrMembers, mapping => mapping.Length(4001));
            Property(x => x.OrganizationalUnit, mapping => mapping.Length(4001));
            // The fifteen CustomAttribute columns keep the default length, unlike the five
            // ExtensionCustomAttribute columns below, so only the latter are sized for long
            // values.
            Property(x => x.CustomAttribute1);
            Property(x => x.CustomAttribute10);
            Property(x => x.CustomAttribute11);
            Property(x => x.CustomAttribute12);
            Property(x => x.CustomAttribute13);
            Property(x => x.CustomAttribute14);
            Property(x => x.CustomAttribute15);
            Property(x => x.CustomAttribute2);
            Property(x => x.CustomAttribute3);
            Property(x => x.CustomAttribute4);
            Property(x => x.CustomAttribute5);
            Property(x => x.CustomAttribute6);
            Property(x => x.CustomAttribute7);
            Property(x => x.CustomAttribute8);
            Property(x => x.CustomAttribute9);
            Property(x => x.ExtensionCustomAttribute1, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute2, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute3, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute4, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute5, mapping => mapping.Length(4001));
            Property(x => x.DisplayName);
            Property(x => x.EmailAddresses, mapping => mapping.Length(4001));
            Property(x => x.GrantSendOnBehalfTo, mapping => mapping.Length(4001));
            Property(x => x.HiddenFromAddressListsEnabled);
            Property(x => x.LastExchangeChangedTime);
            Property(x => x.LegacyExchangeDN, mapping => mapping.Length(4001));
            Property(x => x.MaxSendSize);
            Property(x => x.MaxReceiveSize);
            Property(x => x.ModeratedBy, mapping => mapping.Length(4001));
            Property(x => x.ModerationEnabled);
            Property(x => x.PoliciesIncluded, mapping => mapping.Length(4001));
            Property(x => x.PoliciesExcluded, mapping => mapping.Length(4001));
            Property(x => x.EmailAddressPolicyEnabled);
            Property(x => x.PrimarySmtpAddress, mapping => mapping.Length(4001));
            Property(x => x.RecipientType);
            Property(x => x.RecipientTypeDetails);
            Property(x => x.RejectMessagesFrom, mapping => mapping.Length(4001));
            Property(x => x.RejectMessagesFromDLMembers, mapping => mapping.Length(4001));
            Property(x => x.RejectMessagesFromSendersOrMembers, mapping => mapping.Length(4001));
            Property(x => x.RequireSenderAuthenticationEnabled);
            Property(x => x.SimpleDisplayName);
            Property(x => x.SendModerationNotifications);
            Property(x => x.UMDtmfMap, mapping => mapping.Length(4001));
            Property(x => x.WindowsEmailAddress, mapping => mapping.Length(4001));
            Property(x => x.MailTip);
            Property(x => x.MailTipTranslations, mapping => mapping.Length(4001));
            // Identity and Id are mapped as ordinary columns, not as the key; only the four
            // ComposedId properties identify a row.
            Property(x => x.Identity);
            Property(x => x.IsValid);
            Property(x => x.Item, mapping => mapping.Length(4001));
            Property(x => x.ExchangeVersion, mapping => mapping.Length(4001));
            Property(x => x.Name);
            Property(x => x.DistinguishedName, mapping => mapping.Length(4001));
            Property(x => x.ObjectCategory, mapping => mapping.Length(4001));
            Property(x => x.ObjectClass, mapping => mapping.Length(4001));
            // The local and UTC forms of the change and creation times are stored as four separate
            // columns.
            Property(x => x.WhenChanged);
            Property(x => x.WhenCreated);
            Property(x => x.WhenChangedUTC);
            Property(x => x.WhenCreatedUTC);
            Property(x => x.OrganizationId, mapping => mapping.Length(4001));
            Property(x => x.Id);
            Property(x => x.OriginatingServer, mapping => mapping.Length(4001));
            Property(x => x.OrganizationalUnitRoot);
            Property(x => x.ExchangeObjectId);
            Property(x => x.AdministrativeUnits, mapping => mapping.Length(4001));
            Property(x => x.ObjectState);
            // Last mapped property; a new property added to DistributionList needs its own line in
            // this constructor to be persisted.
            Property(x => x.OwnersCount);
        }
    }
}
