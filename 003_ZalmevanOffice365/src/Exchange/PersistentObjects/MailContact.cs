/*
 * Holds one mail contact's settings as a flat set of public, virtual, read-write properties with
 * no logic of its own, so the code that fills or reads an instance decides every value and every
 * rule. Most values, including size limits and timestamps, are kept as strings, while flags are
 * bool and the two identifiers Guid and ExchangeObjectId are Guid-typed. Because each property is
 * virtual, a derived type or a runtime proxy can override its getter and setter.
 */
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    ///     Serves as a bridge for data transmission between the database and source objects while reading all objects.
    /// </summary>
    public class MailContact
    {

        #region MailContact Properties
        /// <summary>
        /// Every property is an auto-property with no checks: nothing trims, parses or validates a
        /// value, and string properties stay null until something assigns them.
        /// </summary>
        public virtual string ExternalEmailAddress { get; set; }
	/// <summary>
	/// This limit is held as text rather than a number, so any numeric comparison needs a parse
	/// first, and the reader has to handle an empty or non-numeric value.
	/// </summary>
	public virtual string MaxRecipientPerMessage { get; set; }
	public virtual string UseMapiRichTextFormat { get; set; }
	/// <summary>
	/// Unlike the format settings around it, this one is bool, so an unset value reads as false and
	/// can't be told apart from an explicit false.
	/// </summary>
	public virtual bool UsePreferMessageFormat { get; set; }
	public virtual string MessageFormat { get; set; }
	public virtual string MessageBodyFormat { get; set; }
	public virtual string MacAttachmentFormat { get; set; }
	public virtual string UserCertificate { get; set; }
	public virtual string UserSMimeCertificate { get; set; }
	public virtual bool HasPicture { get; set; }
	public virtual bool HasSpokenName { get; set; }
	public virtual bool IsDirSynced { get; set; }
	/// <summary>
	/// Each accept, reject and moderation sender setting is a single string, not a collection, so
	/// any list structure exists only inside the text.
	/// </summary>
	public virtual string AcceptMessagesOnlyFrom { get; set; }
	public virtual string AcceptMessagesOnlyFromDLMembers { get; set; }
	public virtual string AcceptMessagesOnlyFromSendersOrMembers { get; set; }
	public virtual string AddressListMembership { get; set; }
	public virtual string AdministrativeUnits { get; set; }
	public virtual string Alias { get; set; }
	public virtual string ArbitrationMailbox { get; set; }
	public virtual string BypassModerationFromSendersOrMembers { get; set; }
	public virtual string OrganizationalUnit { get; set; }
	/// <summary>
	/// Custom attributes are declared in text order (1, then 10 to 15, then 2 to 9); each one is an
	/// independent free-text slot, and their order has no meaning in this class.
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
	public virtual string ExternalDirectoryObjectId { get; set; }
	public virtual bool HiddenFromAddressListsEnabled { get; set; }
	/// <summary>
	/// This change time and the When... times below are strings rather than DateTime, so comparing
	/// or sorting them as dates requires parsing them first.
	/// </summary>
	public virtual string LastExchangeChangedTime { get; set; }
	public virtual string LegacyExchangeDN { get; set; }
	/// <summary>
	/// Send and receive size limits are strings here, whereas the security group class stores the
	/// same limits as long.
	/// </summary>
	public virtual string MaxSendSize { get; set; }
	public virtual string MaxReceiveSize { get; set; }
	public virtual string ModeratedBy { get; set; }
	public virtual bool ModerationEnabled { get; set; }
	public virtual string PoliciesIncluded { get; set; }
	public virtual string PoliciesExcluded { get; set; }
	public virtual bool EmailAddressPolicyEnabled { get; set; }
	public virtual string PrimarySmtpAddress { get; set; }
	public virtual string RecipientType { get; set; }
	public virtual string RecipientTypeDetails { get; set; }
	public virtual string RejectMessagesFrom { get; set; }
	public virtual string RejectMessagesFromDLMembers { get; set; }
	public virtual string RejectMessagesFromSendersOrMembers { get; set; }
	public virtual bool RequireSenderAuthenticationEnabled { get; set; }
	public virtual string SimpleDisplayName { get; set; }
	public virtual string SendModerationNotifications { get; set; }
	public virtual string UMDtmfMap { get; set; }
	public virtual string WindowsEmailAddress { get; set; }
	public virtual string MailTip { get; set; }
	public virtual string MailTipTranslations { get; set; }
	/// <summary>
	/// Identity, Id, Name, DistinguishedName, Guid and ExchangeObjectId are separate properties
	/// with no link between them, so setting one leaves the others unchanged.
	/// </summary>
	public virtual string Identity { get; set; }
	public virtual string Id { get; set; }
	public virtual bool IsValid { get; set; }
	public virtual string ExchangeVersion { get; set; }
	public virtual string Name { get; set; }
	public virtual string DistinguishedName { get; set; }
	public virtual string ObjectCategory { get; set; }
	public virtual string ObjectClass { get; set; }
	public virtual string WhenChanged { get; set; }
	public virtual string WhenCreated { get; set; }
	public virtual string WhenChangedUTC { get; set; }
	public virtual string WhenCreatedUTC { get; set; }
	/// <summary>
	/// This property is Guid-typed and can't be null, so an unset value reads as the default Guid
	/// rather than as missing.
	/// </summary>
	public virtual Guid ExchangeObjectId { get; set; }
	public virtual string OrganizationalUnitRoot { get; set; }
	public virtual string OrganizationId { get; set; }
	public virtual Guid Guid { get; set; }
	public virtual string OriginatingServer { get; set; }
	public virtual string ObjectState { get; set; }
	public virtual string FirstName { get; set; }
	public virtual string Initials { get; set; }
	public virtual string LastName { get; set; }
        #endregion
    }
}
