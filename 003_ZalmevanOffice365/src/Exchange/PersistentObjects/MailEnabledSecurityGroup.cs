/*
 * Holds one mail-enabled security group's settings as a flat set of public, virtual, read-write
 * properties with no behaviour, so every value and every rule comes from the code that fills or
 * reads an instance. More values are typed here than in the mail contact class: times are
 * DateTime, size limits are long, and several settings are int. ExchangeObjectId is a string here
 * and ExternalDirectoryObjectId is a Guid, which is the reverse of the contact class. Code that
 * copies values between the two classes therefore needs conversions for these properties.
 */
using Zalmevan.ProductCore.Essentials;
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    ///     Serves as a bridge for data transmission between the database and source objects while reading all objects.
    /// </summary>
    public class MailEnabledSecurityGroup
    {

        #region MailEnabledSecurityGroup Properties

        /// <summary>
        /// Value-typed properties (Guid, bool, int, long and DateTime) can't be null, so an unset
        /// one reads as its type's default and can't be told apart from a real default value, while
        /// strings stay null until assigned.
        /// </summary>
        public virtual Guid Guid { get; set; }
	public virtual string GroupType { get; set; }
	public virtual string SamAccountName { get; set; }
	public virtual bool BypassNestedModerationEnabled { get; set; }
	public virtual bool IsDirSynced { get; set; }
	public virtual string ManagedBy { get; set; }
	public virtual string ExpansionServer { get; set; }
	/// <summary>
	/// The join and depart restrictions are stored as ints with no named values in this class, so
	/// whatever each number means is decided by the code that writes it.
	/// </summary>
	public virtual int MemberJoinRestriction { get; set; }
	public virtual int MemberDepartRestriction { get; set; }
	public virtual bool MigrationToUnifiedGroupInProgress { get; set; }
	public virtual bool HiddenGroupMembershipEnabled { get; set; }
	/// <summary>
	/// Each WithDisplayNames string has a plain property of the same base name further down. The
	/// two are set independently, and nothing in this class keeps them in step.
	/// </summary>
	public virtual string AcceptMessagesOnlyFromWithDisplayNames { get; set; }
	public virtual string AcceptMessagesOnlyFromSendersOrMembersWithDisplayNames { get; set; }
	public virtual string AcceptMessagesOnlyFromDLMembersWithDisplayNames { get; set; }
	public virtual string BypassModerationFromSendersOrMembersWithDisplayNames { get; set; }
	public virtual string GrantSendOnBehalfToWithDisplayNames { get; set; }
	public virtual string ModeratedByWithDisplayNames { get; set; }
	public virtual string RejectMessagesFromSendersOrMembersWithDisplayNames { get; set; }
	public virtual bool ReportToManagerEnabled { get; set; }
	public virtual bool ReportToOriginatorEnabled { get; set; }
	public virtual bool SendOofMessageToOriginatorEnabled { get; set; }
	public virtual string Description { get; set; }
	public virtual bool BccBlocked { get; set; }
	public virtual string AcceptMessagesOnlyFrom { get; set; }
	public virtual string AcceptMessagesOnlyFromDLMembers { get; set; }
	public virtual string AcceptMessagesOnlyFromSendersOrMembers { get; set; }
	public virtual string AddressListMembership { get; set; }	
	public virtual string Alias { get; set; }
	public virtual string ArbitrationMailbox { get; set; }
	public virtual string BypassModerationFromSendersOrMembers { get; set; }
	public virtual string OrganizationalUnit { get; set; }
	/// <summary>
	/// Custom attributes are declared in text order (1, then 10 to 15, then 2 to 9); each is an
	/// independent free-text slot, and their order carries no meaning.
	/// </summary>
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
	public virtual Guid ExternalDirectoryObjectId { get; set; }
	public virtual bool HiddenFromAddressListsEnabled { get; set; }
	/// <summary>
	/// This time is a DateTime, so an unset value is DateTime.MinValue rather than null; the same
	/// holds for the four When... times below.
	/// </summary>
	public virtual DateTime LastExchangeChangedTime { get; set; }
	public virtual string LegacyExchangeDN { get; set; }
	/// <summary>
	/// Size limits are long values, and this class fixes no unit, so readers must use the same unit
	/// as the code that writes them.
	/// </summary>
	public virtual long MaxSendSize { get; set; }
	public virtual long MaxReceiveSize { get; set; }
	public virtual string ModeratedBy { get; set; }
	public virtual bool ModerationEnabled { get; set; }
	public virtual string PoliciesIncluded { get; set; }
	public virtual string PoliciesExcluded { get; set; }
	public virtual bool EmailAddressPolicyEnabled { get; set; }
	public virtual string PrimarySmtpAddress { get; set; }
	/// <summary>
	/// RecipientType is an int while RecipientTypeDetails is a long, so the details value can
	/// exceed the int range; the contact class stores both as strings.
	/// </summary>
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
	public virtual DateTime WhenChanged { get; set; }
	public virtual DateTime WhenCreated { get; set; }
	public virtual DateTime WhenChangedUTC { get; set; }
	public virtual DateTime WhenCreatedUTC { get; set; }
	/// <summary>
	/// ExchangeObjectId is a string, unlike the Guid-typed Guid property above; the two are
	/// independent, and nothing copies one into the other.
	/// </summary>
	public virtual string ExchangeObjectId { get; set; }
	public virtual string OrganizationId { get; set; }
	public virtual string Id { get; set; }
	public virtual string OrganizationalUnitRoot { get; set; }
	public virtual string OriginatingServer { get; set; }
	public virtual string AdministrativeUnits { get; set; }
	public virtual string ObjectState { get; set; }

        #endregion
    }
}
