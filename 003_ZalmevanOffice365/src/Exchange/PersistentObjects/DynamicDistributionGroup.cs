/*
 * Holds one dynamic distribution group as a flat record of public virtual properties: filter
 * conditions, delivery restrictions, moderation settings, custom attributes, addresses and
 * directory metadata. Identity rests only on partitionId, TenantId and Guid, which Equals and
 * GetHashCode both compare, so records that differ in any other property still count as the same
 * group. GetTableName reads its table name from DynamicDistributionGroupMap rather than storing
 * one. Transform has an empty body here, so calling it leaves the record unchanged unless a
 * subclass overrides it.
 */
using System;
using System.Management.Automation;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common;
using Zalmevan.Configurations.Entities;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Every member is virtual, so a subclass can override any property or method; the record also
    /// implements IPartitionRecord and ITransformRecord.
    /// </summary>
    public class DynamicDistributionGroup: IPartitionRecord, ITransformRecord
    {
        /// <summary>
        /// First of the three key values; changing it after the record is placed in a hash-based
        /// collection changes its hash code and can make it unfindable there.
        /// </summary>
        public virtual long partitionId { get; set; }
        /// <summary>
        /// Second key value, compared in Equals and mixed into GetHashCode together with
        /// partitionId and Guid.
        /// </summary>
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        /// <summary>
        /// Third key value; two records with equal partitionId and TenantId but different Guid are
        /// not equal.
        /// </summary>
        public virtual Guid Guid { get; set; }
        public virtual string RecipientContainer { get; set; }
        public virtual string RecipientFilter { get; set; }
        public virtual string LdapRecipientFilter { get; set; }
        /// <summary>
        /// Kept as a plain int, so any value stored here is written and read back unchanged.
        /// </summary>
        public virtual int IncludedRecipients { get; set; }
        public virtual string ConditionalDepartment { get; set; }
        public virtual string ConditionalCompany { get; set; }
        public virtual string ConditionalStateOrProvince { get; set; }
        public virtual string ConditionalCustomAttribute1 { get; set; }
        public virtual string ConditionalCustomAttribute2 { get; set; }
        public virtual string ConditionalCustomAttribute3 { get; set; }
        public virtual string ConditionalCustomAttribute4 { get; set; }
        public virtual string ConditionalCustomAttribute5 { get; set; }
        public virtual string ConditionalCustomAttribute6 { get; set; }
        public virtual string ConditionalCustomAttribute7 { get; set; }
        public virtual string ConditionalCustomAttribute8 { get; set; }
        public virtual string ConditionalCustomAttribute9 { get; set; }
        public virtual string ConditionalCustomAttribute10 { get; set; }
        public virtual string ConditionalCustomAttribute11 { get; set; }
        public virtual string ConditionalCustomAttribute12 { get; set; }
        public virtual string ConditionalCustomAttribute13 { get; set; }
        public virtual string ConditionalCustomAttribute14 { get; set; }
        public virtual string ConditionalCustomAttribute15 { get; set; }
        public virtual int RecipientFilterType { get; set; }
        public virtual string Notes { get; set; }
        public virtual string PhoneticDisplayName { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual string ExpansionServer { get; set; }
        public virtual bool ReportToManagerEnabled { get; set; }
        public virtual bool ReportToOriginatorEnabled { get; set; }
        public virtual bool SendOofMessageToOriginatorEnabled { get; set; }
        public virtual string AcceptMessagesOnlyFrom { get; set; }
        public virtual string AcceptMessagesOnlyFromDLMembers { get; set; }
        public virtual string AcceptMessagesOnlyFromSendersOrMembers { get; set; }
        public virtual string AddressListMembership { get; set; }
        public virtual string Alias { get; set; }
        public virtual string ArbitrationMailbox { get; set; }
        public virtual string BypassModerationFromSendersOrMembers { get; set; }
        public virtual string OrganizationalUnit { get; set; }
        public virtual string CustomAttribute1 { get; set; }
        public virtual string CustomAttribute10 { get; set; }
        public virtual string CustomAttribute11 { get; set; }
        public virtual string CustomAttribute12 { get; set; }
        public virtual string CustomAttribute13 { get; set; }
        public virtual string CustomAttribute14 { get; set; }
        public virtual string CustomAttribute15 { get; set; }
        public virtual string CustomAttribute2 { get; set; }
        public virtual string CustomAttribute3 { get; set; }
        public virtual string CustomAttribute4 { get; set; }
        public virtual string CustomAttribute5 { get; set; }
        public virtual string CustomAttribute6 { get; set; }
        public virtual string CustomAttribute7 { get; set; }
        public virtual string CustomAttribute8 { get; set; }
        public virtual string CustomAttribute9 { get; set; }
        public virtual string ExtensionCustomAttribute1 { get; set; }
        public virtual string ExtensionCustomAttribute2 { get; set; }
        public virtual string ExtensionCustomAttribute3 { get; set; }
        public virtual string ExtensionCustomAttribute4 { get; set; }
        public virtual string ExtensionCustomAttribute5 { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string EmailAddresses { get; set; }
        public virtual string GrantSendOnBehalfTo { get; set; }
        public virtual string ExternalDirectoryObjectId { get; set; }
        public virtual bool HiddenFromAddressListsEnabled { get; set; }
        public virtual DateTime LastExchangeChangedTime { get; set; }
        public virtual string LegacyExchangeDN { get; set; }
        /// <summary>
        /// The size limits are longs and start at 0 when a record is created without setting them.
        /// </summary>
        public virtual long MaxSendSize { get; set; }
        public virtual long MaxReceiveSize { get; set; }
        public virtual string ModeratedBy { get; set; }
        public virtual bool ModerationEnabled { get; set; }
        public virtual string PoliciesIncluded { get; set; }
        public virtual string PoliciesExcluded { get; set; }
        public virtual bool EmailAddressPolicyEnabled { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual string RejectMessagesFrom { get; set; }
        public virtual string RejectMessagesFromDLMembers { get; set; }
        public virtual string RejectMessagesFromSendersOrMembers { get; set; }
        public virtual bool RequireSenderAuthenticationEnabled { get; set; }
        public virtual string SimpleDisplayName { get; set; }
        public virtual int SendModerationNotifications { get; set; }
        public virtual string UMDtmfMap { get; set; }
        public virtual string WindowsEmailAddress { get; set; }
        public virtual string MailTip { get; set; }
        public virtual string MailTipTranslations { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string Item { get; set; }
        public virtual string ExchangeVersion { get; set; }
        public virtual string Name { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string ObjectClass { get; set; }
        /// <summary>
        /// Both local and UTC change and creation times are stored as separate properties and
        /// nothing in this class keeps them in step.
        /// </summary>
        public virtual DateTime WhenChanged { get; set; }
        public virtual DateTime WhenCreated { get; set; }
        public virtual DateTime WhenChangedUTC { get; set; }
        public virtual DateTime WhenCreatedUTC { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string AdministrativeUnits { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string AcceptMessagesOnlyFromWithDisplayNames { get; set; }
        public virtual string AcceptMessagesOnlyFromSendersOrMembersWithDisplayNames { get; set; }
        public virtual string AcceptMessagesOnlyFromDLMembersWithDisplayNames { get; set; }
        public virtual string BypassModerationFromSendersOrMembersWithDisplayNames { get; set; }
        public virtual string GrantSendOnBehalfToWithDisplayNames { get; set; }
        public virtual string ModeratedByWithDisplayNames { get; set; }
        public virtual string RejectMessagesFromSendersOrMembersWithDisplayNames { get; set; }

        /// <summary>
        /// Leaves every property at its default: null strings, 0 numbers, false flags,
        /// DateTime.MinValue dates and Guid.Empty.
        /// </summary>
        public DynamicDistributionGroup() { }

        /// <summary>
        /// Compares only the three key values, so two records with the same keys but different
        /// DisplayName or EmailAddresses are equal; a subclass instance passes the type check too.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The as cast yields null for any object that is not a DynamicDistributionGroup, and
            // the next check turns that into false rather than an exception.
            DynamicDistributionGroup old = obj as DynamicDistributionGroup;
            if (old == null) return false;
            if (partitionId == old.partitionId && TenantId == old.TenantId && Guid == old.Guid)
                  return true;
            return false;
        }
        
        /// <summary>
        /// Builds one string from the three keys and hashes it, so equal records always give equal
        /// hash codes. Because the parts are joined without a separator, partitionId 12 with
        /// TenantId 3 and partitionId 1 with TenantId 23 produce the same "123" prefix and so the
        /// same hash, though Equals keeps them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString()).GetHashCode();
        }
        
        /// <summary>
        /// Returns the static tableName of DynamicDistributionGroupMap, so every instance reports
        /// the same name regardless of its property values.
        /// </summary>
        public virtual string GetTableName()
        {
            return DynamicDistributionGroupMap.tableName;
        }
        

        /// <summary>
        /// The body is empty, so no property is changed here; any conversion of values before use
        /// has to come from an override.
        /// </summary>
        public virtual void Transform()
        {
            
        }
    }
}
