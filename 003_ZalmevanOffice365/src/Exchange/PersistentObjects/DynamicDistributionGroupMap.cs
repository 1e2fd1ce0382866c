/*
 * Declares how NHibernate stores DynamicDistributionGroup objects: one table, a three-part key,
 * and a column for each mapped property. The table name is set by the static initializer when the
 * class is first used, and the constructor then passes it to Table. Both the prefix and the name
 * conversion must therefore be available before any mapping instance is built.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Common.Utils;


namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    public class DynamicDistributionGroupMap : ClassMapping<DynamicDistributionGroup>
    {
        /// <summary>
        /// Built once: the prefix string is joined to the result of running the type name
        /// "DynamicDistributionGroup" through StringUtil's conversion. Changing either helper gives
        /// the table a new name, and rows stored under the old name would no longer be read through
        /// this mapping.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix +  StringUtil.CamelCaseToUnderscroreCase( typeof(DynamicDistributionGroup).Name);

        public DynamicDistributionGroupMap()
        {
            Table(tableName);
            // The three properties together form the key, so a row is unique only per combination
            // of partitionId, TenantId and Guid, and the same Guid can appear once for each tenant
            // and partition. NHibernate compares composite keys through the entity's Equals and
            // GetHashCode, so those must take all three values into account.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
            });

            // A Property call without a mapping lambda keeps NHibernate's default column type and,
            // for string properties, its default column length.
            Property(x => x.RecipientContainer);
            // Length 4001 is one more than the 4000-character limit of a bounded nvarchar column
            // in SQL Server. Under NHibernate's SQL Server dialects, a length above that limit
            // maps to a max-size column, so long filter text is stored without truncation. The
            // same setting recurs below for the multi-valued and free-text fields.
            Property(x => x.RecipientFilter, mapping => mapping.Length(4001));
            Property(x => x.LdapRecipientFilter, mapping => mapping.Length(4001));
            Property(x => x.IncludedRecipients);
            Property(x => x.ConditionalDepartment, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCompany, mapping => mapping.Length(4001));
            Property(x => x.ConditionalStateOrProvince, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute1, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute2, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute3, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute4, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute5, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute6, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute7, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute8, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute9, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute10, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute11, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute12, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute13, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute14, mapping => mapping.Length(4001));
            Property(x => x.ConditionalCustomAttribute15, mapping => mapping.Length(4001));
            // Unlike the conditional fields above, this property keeps the default mapping.
            Property(x => x.RecipientFilterType);
            Property(x => x.Notes, mapping => mapping.Length(4001));
            Property(x => x.PhoneticDisplayName);
            Property(x => x.ManagedBy);
            Property(x => x.ExpansionServer);
            Property(x => x.ReportToManagerEnabled);
            Property(x => x.ReportToOriginatorEnabled);
            Property(x => x.SendOofMessageToOriginatorEnabled);
            Property(x => x.AcceptMessagesOnlyFrom, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromDLMembers, mapping => mapping.Length(4001));
            Property(x => x.AcceptMessagesOnlyFromSendersOrMembers, mapping => mapping.Length(4001));
            Property(x => x.AddressListMembership, mapping => mapping.Length(4001));
            Property(x => x.Alias, mapping => mapping.Length(4001));
            Property(x => x.ArbitrationMailbox);
            Property(x => x.BypassModerationFromSendersOrMembers, mapping => mapping.Length(4001));
            Property(x => x.OrganizationalUnit, mapping => mapping.Length(4001));
            // The plain custom attributes are listed in the order 1, 10 to 15, then 2 to 9. The
            // listing order does not decide where a value lands, because each column takes its
            // name from its property.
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
            // The extension attributes get the long column, while the plain CustomAttribute fields
            // above keep the default length, so only these fields accept values longer than that
            // default.
            Property(x => x.ExtensionCustomAttribute1, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute2, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute3, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute4, mapping => mapping.Length(4001));
            Property(x => x.ExtensionCustomAttribute5, mapping => mapping.Length(4001));
            Property(x => x.DisplayName);
            Property(x => x.EmailAddresses, mapping => mapping.Length(4001));
            Property(x => x.GrantSendOnBehalfTo, mapping => mapping.Length(4001));
            Property(x => x.ExternalDirectoryObjectId);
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
            Property(x => x.Identity);
            Property(x => x.IsValid);
            Property(x => x.Item, mapping => mapping.Length(4001));
            Property(x => x.ExchangeVersion, mapping => mapping.Length(4001));
            Property(x => x.Name);
            Property(x => x.DistinguishedName, mapping => mapping.Length(4001));
            Property(x => x.ObjectCategory, mapping => mapping.Length(4001));
            Property(x => x.ObjectClass, mapping => mapping.Length(4001));
            Property(x => x.WhenChanged);
            Property(x => x.WhenCreated);
            Property(x => x.WhenChangedUTC);
            Property(x => x.WhenCreatedUTC);
            Property(x => x.OrganizationId, mapping => mapping.Length(4001));
            // Id is an ordinary column here, not the key. Rows are identified by the composite of
            // partitionId, TenantId and Guid, so two rows may share an Id value without conflict.
            Property(x => x.Id);
            Property(x => x.OriginatingServer);
            Property(x => x.AdministrativeUnits, mapping => mapping.Length(4001));
            Property(x => x.ObjectState);
        }
    }
}
