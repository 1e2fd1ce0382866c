/*
 * Holds one recipient's directory and mailbox attributes as a plain property bag with no
 * behaviour. Every property is a public virtual auto-property of type string, so flags, counts and
 * timestamps all arrive and leave as text. Parsing them is left to whoever reads them. Because the
 * properties are virtual, a runtime proxy subclass can override them. Every property starts as
 * null, since there is no constructor and no initializer.
 */
using System;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Unlike RoleGroup, it implements neither IPartitionRecord nor ITransformRecord, has no
    /// partitionId or TenantId, and does not override Equals or GetHashCode. Two instances with
    /// identical values are therefore still unequal, and a hash set keeps both.
    /// </summary>
    public class Recipient
    {
        /// <summary>
        /// Identity, Id, Guid and ExchangeObjectId are all separate strings. Nothing in the class
        /// marks any of them as the key or keeps them consistent with one another.
        /// </summary>
        public virtual string Identity { get; set; }
        public virtual string Alias { get; set; }
        public virtual string ArchiveGuid { get; set; }
        public virtual string AuthenticationType { get; set; }
        public virtual string City { get; set; }
        public virtual string Notes { get; set; }
        public virtual string Company { get; set; }
        public virtual string CountryOrRegion { get; set; }
        public virtual string PostalCode { get; set; }
        /// <summary>
        /// Custom attributes are fixed, numbered slots, fifteen here and five extension slots
        /// below. Reaching one by number means picking the property by name, because there is no
        /// indexed collection.
        /// </summary>
        public virtual string CustomAttribute1 { get; set; }
        public virtual string CustomAttribute2 { get; set; }
        public virtual string CustomAttribute3 { get; set; }
        public virtual string CustomAttribute4 { get; set; }
        public virtual string CustomAttribute5 { get; set; }
        public virtual string CustomAttribute6 { get; set; }
        public virtual string CustomAttribute7 { get; set; }
        public virtual string CustomAttribute8 { get; set; }
        public virtual string CustomAttribute9 { get; set; }
        public virtual string CustomAttribute10 { get; set; }
        public virtual string CustomAttribute11 { get; set; }
        public virtual string CustomAttribute12 { get; set; }
        public virtual string CustomAttribute13 { get; set; }
        public virtual string CustomAttribute14 { get; set; }
        public virtual string CustomAttribute15 { get; set; }
        public virtual string ExtensionCustomAttribute1 { get; set; }
        public virtual string ExtensionCustomAttribute2 { get; set; }
        public virtual string ExtensionCustomAttribute3 { get; set; }
        public virtual string ExtensionCustomAttribute4 { get; set; }
        public virtual string ExtensionCustomAttribute5 { get; set; }
        public virtual string Database { get; set; }
        public virtual string ArchiveDatabase { get; set; }
        public virtual string DatabaseName { get; set; }
        public virtual string Department { get; set; }
        public virtual string ExternalDirectoryObjectId { get; set; }
        public virtual string ManagedFolderMailboxPolicy { get; set; }
        /// <summary>
        /// Whatever list this represents is stored as a single string. A reader must split it using
        /// the format chosen by the code that filled it, since the class imposes none.
        /// </summary>
        public virtual string EmailAddresses { get; set; }
        public virtual string ExpansionServer { get; set; }
        public virtual string ExternalEmailAddress { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual string FirstName { get; set; }
        /// <summary>
        /// Yes/no values such as this one are strings, not bools. A test must compare text, and
        /// null means the value was never set, which is not the same as false. For example, a
        /// reader that checks only for "True" treats both null and "False" as off.
        /// </summary>
        public virtual string HiddenFromAddressListsEnabled { get; set; }
        public virtual string EmailAddressPolicyEnabled { get; set; }
        public virtual string IsDirSynced { get; set; }
        public virtual string LastName { get; set; }
        public virtual string ResourceType { get; set; }
        public virtual string ManagedBy { get; set; }
        public virtual string Manager { get; set; }
        public virtual string ActiveSyncMailboxPolicy { get; set; }
        public virtual string ActiveSyncMailboxPolicyIsDefaulted { get; set; }
        public virtual string Name { get; set; }
        public virtual string Office { get; set; }
        public virtual string ObjectCategory { get; set; }
        public virtual string OrganizationalUnit { get; set; }
        public virtual string Phone { get; set; }
        public virtual string PoliciesIncluded { get; set; }
        public virtual string PoliciesExcluded { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual string RecipientType { get; set; }
        public virtual string RecipientTypeDetails { get; set; }
        public virtual string SamAccountName { get; set; }
        public virtual string ServerLegacyDN { get; set; }
        public virtual string ServerName { get; set; }
        public virtual string StateOrProvince { get; set; }
        public virtual string StorageGroupName { get; set; }
        public virtual string Title { get; set; }
        public virtual string UMEnabled { get; set; }
        public virtual string UMMailboxPolicy { get; set; }
        public virtual string UMRecipientDialPlanId { get; set; }
        public virtual string WindowsLiveID { get; set; }
        /// <summary>
        /// Another flag held as text. It follows the same null-versus-false rule as
        /// HiddenFromAddressListsEnabled.
        /// </summary>
        public virtual string HasActiveSyncDevicePartnership { get; set; }
        public virtual string AddressListMembership { get; set; }
        public virtual string OwaMailboxPolicy { get; set; }
        public virtual string AddressBookPolicy { get; set; }
        public virtual string InformationBarrierSegments { get; set; }
        public virtual string WhenIBSegmentChanged { get; set; }
        public virtual string SharingPolicy { get; set; }
        public virtual string RetentionPolicy { get; set; }
        public virtual string ShouldUseDefaultRetentionPolicy { get; set; }
        public virtual string MailboxMoveTargetMDB { get; set; }
        public virtual string MailboxMoveSourceMDB { get; set; }
        public virtual string MailboxMoveFlags { get; set; }
        public virtual string MailboxMoveRemoteHostName { get; set; }
        public virtual string MailboxMoveBatchName { get; set; }
        public virtual string MailboxMoveStatus { get; set; }
        public virtual string MailboxRelease { get; set; }
        public virtual string ArchiveRelease { get; set; }
        public virtual string IsValidSecurityPrincipal { get; set; }
        public virtual string LitigationHoldEnabled { get; set; }
        public virtual string Capabilities { get; set; }
        public virtual string RootCapabilities { get; set; }
        public virtual string ArchiveState { get; set; }
        public virtual string SKUAssigned { get; set; }
        /// <summary>
        /// Timestamps are strings too. Sorting or comparing them is lexical unless the reader
        /// parses them first. For example, "10/1/2020" sorts before "9/1/2020" because '1' comes
        /// before '9'.
        /// </summary>
        public virtual string WhenMailboxCreated { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual string ExchangeGuid { get; set; }
        public virtual string ArchiveStatus { get; set; }
        public virtual string SafeSendersHash { get; set; }
        public virtual string SafeRecipientsHash { get; set; }
        public virtual string BlockedSendersHash { get; set; }
        public virtual string WhenSoftDeleted { get; set; }
        public virtual string UnifiedGroupSKU { get; set; }
        public virtual string ExchangeVersion { get; set; }
        public virtual string DistinguishedName { get; set; }
        public virtual string ObjectClass { get; set; }
        public virtual string WhenChanged { get; set; }
        public virtual string WhenCreated { get; set; }
        /// <summary>
        /// The UTC and local variants are independent strings. Nothing converts one into the other
        /// or checks that they agree.
        /// </summary>
        public virtual string WhenChangedUTC { get; set; }
        public virtual string WhenCreatedUTC { get; set; }
        public virtual string ExchangeObjectId { get; set; }
        public virtual string OrganizationalUnitRoot { get; set; }
        public virtual string OrganizationId { get; set; }
        public virtual string Id { get; set; }
        public virtual string Guid { get; set; }
        public virtual string OriginatingServer { get; set; }
        public virtual string IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        /// <summary>
        /// UserPrincipalName is the last property and, like the rest, may be null on any instance
        /// that was never populated.
        /// </summary>
        public virtual string UserPrincipalName { get; set; }
    }
}
