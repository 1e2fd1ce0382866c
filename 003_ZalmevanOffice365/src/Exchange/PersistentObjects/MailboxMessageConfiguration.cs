/*
 * Holds one row per mailbox for a tenant: mailbox identity, mail and Outlook on the web settings,
 * signature flags and automatic-reply settings, persisted through an NHibernate by-code mapping.
 * The auto-reply base class is a plain value holder whose fields are copied onto the persistent
 * subclass by UpdateAutoReplyConfiguration. UpdateProps fills identity fields from a Mailbox. The
 * row is keyed by partitionId, TenantId and Guid, and Equals, GetHashCode and the composed id in
 * the map all use that same triple. The mapping class also owns the table name that GetTableName
 * returns.
 */
using System;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate.Dialect;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Data.Common;
using Zalmevan.Office365.Exchange.Operations;

namespace Zalmevan.Office365.Exchange.PersistentObjects
{
    /// <summary>
    /// Auto-reply settings for one mailbox, with no mapping of its own in this file; every member
    /// is virtual, as NHibernate proxies require, because the persistent subclass inherits them.
    /// </summary>
    public class MailboxAutoReplyConfiguration
    {
        public virtual bool AutoDeclineFutureRequestsWhenOOF { get; set; }
        public virtual int AutoReplyState { get; set; }
        public virtual bool CreateOOFEvent { get; set; }
        public virtual bool DeclineAllEventsForScheduledOOF { get; set; }
        public virtual bool DeclineEventsForScheduledOOF { get; set; }
        public virtual string EventsToDeleteIDs { get; set; }
        public virtual DateTime EndTime { get; set; }
        public virtual int ExternalAudience { get; set; }
        public virtual string ExternalMessage { get; set; }
        public virtual string InternalMessage { get; set; }
        public virtual string DeclineMeetingMessage { get; set; }
        public virtual string OOFEventSubject { get; set; }
        public virtual DateTime StartTime { get; set; }
        public virtual string MailboxOwnerId { get; set; }
        public virtual string Identity { get; set; }
        public virtual bool IsValid { get; set; }
        public virtual string ObjectState { get; set; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual Guid MailboxGuid { get; set; }

        public MailboxAutoReplyConfiguration() { }

        /// <summary>
        /// Copies the auto-reply fields plus MailboxOwnerId, Identity, IsValid and ObjectState, but
        /// not PrimarySmtpAddress or MailboxGuid, which stay at their defaults; a null source
        /// throws on the first read.
        /// </summary>
        public MailboxAutoReplyConfiguration(MailboxAutoReplyConfiguration source)
        {
            AutoDeclineFutureRequestsWhenOOF = source.AutoDeclineFutureRequestsWhenOOF;
            AutoReplyState = source.AutoReplyState;
            CreateOOFEvent = source.CreateOOFEvent;
            DeclineAllEventsForScheduledOOF = source.DeclineAllEventsForScheduledOOF;
            DeclineEventsForScheduledOOF = source.DeclineEventsForScheduledOOF;
            EventsToDeleteIDs = source.EventsToDeleteIDs;
            EndTime = source.EndTime;
            ExternalAudience = source.ExternalAudience;
            ExternalMessage = source.ExternalMessage;
            InternalMessage = source.InternalMessage;
            DeclineMeetingMessage = source.DeclineMeetingMessage;
            OOFEventSubject = source.OOFEventSubject;
            StartTime = source.StartTime;
            MailboxOwnerId = source.MailboxOwnerId;
            Identity = source.Identity;
            IsValid = source.IsValid;
            ObjectState = source.ObjectState;
        }
    }
    /// <summary>
    /// Persistent mailbox settings row; the auto-reply fields come from the base class and are
    /// mapped into the same table.
    /// </summary>
    public class MailboxMessageConfiguration : MailboxAutoReplyConfiguration, IPartitionRecord
    {
        public virtual long partitionId { get; set; }
        /// <summary>
        /// TenantId is the second part of the composite key, after partitionId and before Guid.
        /// </summary>
        [SubPartitionId]
        public virtual int TenantId { get; set; }
        public virtual Guid Guid { get; set; }
        /// <summary>
        /// Declared with new, so this hides the base MailboxGuid: code holding the object as
        /// MailboxAutoReplyConfiguration reads and writes the base slot, while UpdateProps and the
        /// mapping use this one, and the two values can differ.
        /// </summary>
        public new virtual Guid MailboxGuid { get; set; }
        public virtual string Name { get; set; } = null;
        public virtual string DisplayName { get; set; } = null;
        public virtual Guid UserId { get; set; }
        public virtual string UserPrincipalName { get; set; } = null;
        public virtual string EmailAddresses { get; set; } = null;
        public virtual string Alias { get; set; } = null;

        public virtual int RecipientType { get; set; }
        public virtual long RecipientTypeDetails { get; set; }
        public virtual bool IsMailboxEnabled { get; set; }
        public virtual string AfterMoveOrDeleteBehavior { get; set; }
        public virtual string NewItemNotification { get; set; }
        public virtual bool EmptyDeletedItemsOnLogoff { get; set; }
        public virtual bool AutoAddSignature { get; set; }
        public virtual bool AutoAddSignatureOnReply { get; set; }
        public virtual string SignatureText { get; set; }
        public virtual string SignatureHtml { get; set; }
        public virtual bool AutoAddSignatureOnMobile { get; set; }
        public virtual string SignatureTextOnMobile { get; set; }
        public virtual bool UseDefaultSignatureOnMobile { get; set; }
        public virtual string DefaultFontName { get; set; }
        public virtual int DefaultFontSize { get; set; }
        public virtual string DefaultFontColor { get; set; }
        public virtual string DefaultFontFlags { get; set; }
        public virtual bool AlwaysShowBcc { get; set; }
        public virtual bool AlwaysShowFrom { get; set; }
        public virtual string DefaultFormat { get; set; }
        public virtual string ReadReceiptResponse { get; set; }
        public virtual string PreviewMarkAsReadBehavior { get; set; }
        public virtual int PreviewMarkAsReadDelaytime { get; set; }
        public virtual string ConversationSortOrder { get; set; }
        public virtual bool ShowConversationAsTree { get; set; }
        public virtual bool HideDeletedItems { get; set; }
        public virtual string SendAddressDefault { get; set; }
        public virtual string EmailComposeMode { get; set; }
        public virtual bool CheckForForgottenAttachments { get; set; }
        public virtual bool AreFlaggedItemsPinned { get; set; }
        public virtual bool IsReplyAllTheDefaultResponse { get; set; }
        public virtual string KeyboardShortcutsMode { get; set; }
        public virtual bool LinkPreviewEnabled { get; set; }
        public virtual bool ShowPreviewTextInListView { get; set; }
        public virtual bool ShowUpNext { get; set; }
        public virtual string GlobalReadingPanePosition { get; set; }
        public virtual bool IsFavoritesFolderTreeCollapsed { get; set; }
        public virtual bool IsMailRootFolderTreeCollapsed { get; set; }
        public virtual bool MailFolderPaneExpanded { get; set; }
        public virtual bool IsHashtagTreeCollapsed { get; set; }
        public virtual bool IsGroupsTreeCollapsed { get; set; }
        public virtual int GroupSuggestionDismissalCount { get; set; }
        public virtual string GroupSuggestionDismissalDate { get; set; }
        public virtual bool ShowSenderOnTopInListView { get; set; }
        public virtual bool ShowReadingPaneOnFirstLoad { get; set; }
        public virtual string NavigationPaneViewOption { get; set; }
        public virtual string AllOwaConfiguration { get; set; }
        public virtual bool PreferAccessibleContent { get; set; }
        /// <summary>
        /// These four also hide their base counterparts with new; the mapping persists these, and
        /// UpdateAutoReplyConfiguration leaves them untouched, so values set through a base-typed
        /// reference or the base copy constructor never reach them.
        /// </summary>
        public new virtual string MailboxOwnerId { get; set; }
        public new virtual string Identity { get; set; }
        public new virtual bool IsValid { get; set; }
        public new virtual string ObjectState { get; set; }
        /// <summary>
        /// Bit set built from EmailSignature values by UpdateAutoReplyConfiguration; bits are only
        /// ever ORed in, never cleared, in this class.
        /// </summary>
        public virtual int DefinedSignatures { get; set; }

        /// <summary>
        /// Parameterless constructor so NHibernate can create the object when loading rows.
        /// </summary>
        public MailboxMessageConfiguration() { }
        /// <summary>
        /// Copies the key Guid, TenantId and the directory fields from a Mailbox; partitionId is
        /// not set here and must be assigned elsewhere before the key is complete.
        /// </summary>
        public virtual void UpdateProps(Mailbox mailbox)
        {
            // Assignments run in order, so if a read throws midway the fields before it are
            // already changed; with a null mailbox the first read throws and nothing changes.
            try
            {
                TenantId = mailbox.TenantId;
                Guid = mailbox.Guid;
                MailboxGuid = mailbox.MailboxGuid;
                Name = mailbox.Name;
                DisplayName = mailbox.DisplayName;
                UserId = mailbox.UserId;
                UserPrincipalName = mailbox.UserPrincipalName;
                EmailAddresses = mailbox.EmailAddresses;
                Alias = mailbox.Alias;
                RecipientType = mailbox.RecipientType;
                RecipientTypeDetails = mailbox.RecipientTypeDetails;
                IsMailboxEnabled = mailbox.IsMailboxEnabled;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so callers get no signal that the copy
                // failed or stopped partway.
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Overwrites the thirteen auto-reply fields from source, then derives signature flags from
        /// signature text already on this object, so SignatureText and SignatureTextOnMobile should
        /// be filled before calling if the flags are to reflect them.
        /// </summary>
        public virtual void UpdateAutoReplyConfiguration(MailboxAutoReplyConfiguration source)
        {
            // A null source leaves the whole object unchanged, including DefinedSignatures.
            if (source == null) return;
            AutoDeclineFutureRequestsWhenOOF = source.AutoDeclineFutureRequestsWhenOOF;
            AutoReplyState = source.AutoReplyState;
            CreateOOFEvent = source.CreateOOFEvent;
            DeclineAllEventsForScheduledOOF = source.DeclineAllEventsForScheduledOOF;
            DeclineEventsForScheduledOOF = source.DeclineEventsForScheduledOOF;
            EventsToDeleteIDs = source.EventsToDeleteIDs;
            EndTime = source.EndTime;
            ExternalAudience = source.ExternalAudience;
            ExternalMessage = source.ExternalMessage;
            InternalMessage = source.InternalMessage;
            DeclineMeetingMessage = source.DeclineMeetingMessage;
            OOFEventSubject = source.OOFEventSubject;
            StartTime = source.StartTime;
            // Example: DefinedSignatures 0, SignatureText non-empty and SignatureTextOnMobile
            // empty gives Outlook | Global; a second call with both texts set adds Mobile, and
            // Global is simply ORed again.
            if (!SignatureText.IsNullOrEmpty())
            {
                DefinedSignatures |= (int)EmailSignature.Outlook;
                DefinedSignatures |= (int)EmailSignature.Global;
            }
            if (!SignatureTextOnMobile.IsNullOrEmpty())
            {
                DefinedSignatures |= (int)EmailSignature.Mobile;
                DefinedSignatures |= (int)EmailSignature.Global;
            }
        }

        /// <summary>
        /// Equality is on the composite key alone, which NHibernate needs for composed ids;
        /// settings fields play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            // The cast is unchecked, so comparing with an object of another type throws
            // InvalidCastException instead of returning false.
            MailboxMessageConfiguration mailboxMessageConfiguration = (MailboxMessageConfiguration)obj;
            if (partitionId == mailboxMessageConfiguration.partitionId && TenantId == mailboxMessageConfiguration.TenantId && Guid == mailboxMessageConfiguration.Guid)
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the concatenated string forms of the same three key fields Equals compares,
            // so equal keys give equal hashes; e.g. partitionId 5 and TenantId 12 form "512"
            // followed by the Guid text.
            return (partitionId.ToString() + TenantId.ToString() + Guid.ToString()).GetHashCode();
        }
        /// <summary>
        /// Lets callers get the table name from an instance; it is the static name held by the map.
        /// </summary>
        public virtual string GetTableName()
        {
            return MailboxMessageConfigurationMap.tableName;
        }
    }
    /// <summary>
    /// NHibernate by-code mapping for MailboxMessageConfiguration; every property expression
    /// resolves against the subclass, so hidden members map to the subclass versions.
    /// </summary>
    public class MailboxMessageConfigurationMap : ClassMapping<MailboxMessageConfiguration>
    {
        /// <summary>
        /// Computed once when the map type is first used, from the prefix plus the class name
        /// passed through StringUtil.CamelCaseToUnderscroreCase; GetTableName depends on this
        /// field.
        /// </summary>
        public static string tableName = DevHelper.TablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxMessageConfiguration).Name);
        public MailboxMessageConfigurationMap()
        {
            Table(tableName);
            // Composite key in the same order as the Equals fields; NHibernate uses the class's
            // Equals and GetHashCode to compare these keys.
            ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.TenantId);
                map.Property(x => x.Guid);
            });
            // PrimarySmtpAddress is not listed in this map, so it is not persisted by it.
            Property(x => x.MailboxGuid);
            Property(x => x.Name);
            Property(x => x.DisplayName);
            Property(x => x.UserId);
            Property(x => x.UserPrincipalName);
            // Free-text and list fields get length 4001, one above 4000, which dialects such as
            // SQL Server's map to a max-size text column; properties without a length keep
            // NHibernate's default.
            Property(x => x.EmailAddresses, mapping => mapping.Length(4001));
            Property(x => x.Alias, mapping => mapping.Length(4001));
            Property(x => x.RecipientType);
            Property(x => x.RecipientTypeDetails);
            Property(x => x.IsMailboxEnabled);
            Property(x => x.AfterMoveOrDeleteBehavior);
            Property(x => x.NewItemNotification);
            Property(x => x.EmptyDeletedItemsOnLogoff);
            Property(x => x.AutoAddSignature);
            Property(x => x.AutoAddSignatureOnReply);
            Property(x => x.SignatureText, mapping => mapping.Length(4001));
            Property(x => x.SignatureHtml, mapping => mapping.Length(4001));
            Property(x => x.AutoAddSignatureOnMobile);
            Property(x => x.SignatureTextOnMobile, mapping => mapping.Length(4001));
            Property(x => x.UseDefaultSignatureOnMobile);
            Property(x => x.DefaultFontName);
            Property(x => x.DefaultFontSize);
            Property(x => x.DefaultFontColor);
            Property(x => x.DefaultFontFlags);
            Property(x => x.AlwaysShowBcc);
            Property(x => x.AlwaysShowFrom);
            Property(x => x.DefaultFormat);
            Property(x => x.ReadReceiptResponse, mapping => mapping.Length(4001));
            Property(x => x.PreviewMarkAsReadBehavior, mapping => mapping.Length(4001));
            Property(x => x.PreviewMarkAsReadDelaytime);
            Property(x => x.ConversationSortOrder);
            Property(x => x.ShowConversationAsTree);
            Property(x => x.HideDeletedItems);
            Property(x => x.SendAddressDefault, mapping => mapping.Length(4001));
            Property(x => x.EmailComposeMode);
            Property(x => x.CheckForForgottenAttachments);
            Property(x => x.AreFlaggedItemsPinned);
            Property(x => x.IsReplyAllTheDefaultResponse);
            Property(x => x.KeyboardShortcutsMode);
            Property(x => x.LinkPreviewEnabled);
            Property(x => x.ShowPreviewTextInListView);
            Property(x => x.ShowUpNext);
            Property(x => x.GlobalReadingPanePosition);
            Property(x => x.IsFavoritesFolderTreeCollapsed);
            Property(x => x.IsMailRootFolderTreeCollapsed);
            Property(x => x.MailFolderPaneExpanded);
            Property(x => x.IsHashtagTreeCollapsed);
            Property(x => x.IsGroupsTreeCollapsed);
            Property(x => x.GroupSuggestionDismissalCount);
            Property(x => x.GroupSuggestionDismissalDate);
            Property(x => x.ShowSenderOnTopInListView);
            Property(x => x.ShowReadingPaneOnFirstLoad);
            Property(x => x.NavigationPaneViewOption);
            Property(x => x.AllOwaConfiguration, mapping => mapping.Length(4001));
            Property(x => x.PreferAccessibleContent);
            Property(x => x.MailboxOwnerId);
            Property(x => x.Identity);
            Property(x => x.IsValid);
            Property(x => x.ObjectState);
            Property(x => x.DefinedSignatures);
            // Auto-reply fields inherited from the base class, stored as columns of the same table
            // so the row carries the mailbox's out-of-office state.
            Property(x => x.AutoDeclineFutureRequestsWhenOOF);
            Property(x => x.AutoReplyState);
            Property(x => x.CreateOOFEvent);
            Property(x => x.DeclineAllEventsForScheduledOOF);
            Property(x => x.DeclineEventsForScheduledOOF);
            Property(x => x.EventsToDeleteIDs, mapping => mapping.Length(4001));
            Property(x => x.EndTime);
            Property(x => x.ExternalAudience);
            Property(x => x.ExternalMessage, mapping => mapping.Length(4001));
            Property(x => x.InternalMessage, mapping => mapping.Length(4001));
            Property(x => x.DeclineMeetingMessage, mapping => mapping.Length(4001));
            Property(x => x.OOFEventSubject, mapping => mapping.Length(4001));
            Property(x => x.StartTime);
        }
    }
}
