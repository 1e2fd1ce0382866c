/*
 * Holds one mailbox message as stored for analytics and turns a freshly fetched message into
 * derived fields. TransformBasic copies the folder's tenant, mailbox and folder identity onto the
 * message first. Transform then looks up an earlier copy of the same message by cacheId and
 * decides whether to treat it as new. It classifies deletion state, direction, ownership,
 * attachments, links, authentication and anti-spam headers, and submission reports. It ends by
 * moving per-day flag counters through the flag methods. New messages get the full classification,
 * while known ones take their first-time results from the cached copy and only record what changed
 * since.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects
{
    using Zalmevan.ProductCore;
    using System;
    using System.ComponentModel.DataAnnotations;
    using Zalmevan.ProductCore.Essentials;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Zalmevan.Common.Extensions;
    using System.Net.Mail;
    using System.Text.RegularExpressions;
    using System.Linq;
    using Zalmevan.Office365.Operations.LocalCache;
    using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
    using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
    using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
    using System.Net;
    using System.Text;
    using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main;
    using Zalmevan.Office365.ExchangeAnalytics.StatsPersistentObjects;
    using Zalmevan.Office365.ExchangeAnalytics.Data;
    using Zalmevan.Office365.ExchangeAnalytics.Sync_Data;
    using HtmlAgilityPack;
    using System.Configuration;
    using System.DirectoryServices.ActiveDirectory;
    /// <summary>
    /// A Message extended with tenant, mailbox and folder context and with every value Transform
    /// derives; as an IExchangeCache entry it is keyed by tenant, mailbox and message id.
    /// </summary>
    public class MailboxMessages : Message , IExchangeCache
    {

        /// <summary>
        /// First part of cacheId, folderCacheId and the Equals key, copied from the folder in
        /// TransformBasic, so it must be set before the message is looked up or cached.
        /// </summary>
        public virtual int tenantId { get; set; }

        /// <summary>
        /// Second part of the cache and equality key; also used as the mailbox key when reading and
        /// creating per-day flag counters.
        /// </summary>
        public virtual Guid mailboxId { get; set; }

        /// <summary>
        /// Copied from the folder and passed on to every attachment and to each new flag counter
        /// this class creates.
        /// </summary>
        public virtual Guid Guid { get; set; }

        public virtual Guid exchangeGuid { get; set; }

        /// <summary>
        /// Copied from the folder's display name in TransformBasic, together with the well-known
        /// name, type and visibility below.
        /// </summary>
        public virtual string parentFolderName { get; set; }

        /// <summary>
        /// The well-known name decides three things here: a "sentitems" message falls back to Sent
        /// in classifyEmailStatusandType, a send-as owner is taken from the mailbox UPN, and
        /// folders in FolderSync.FoldersWithDuplicateEmails are kept out of statistics.
        /// </summary>
        public virtual string parentFolderWellKnownName { get; set; }

        public virtual int parentFolderType { get; set; }

        public virtual int parentFolderVisibility { get; set; }

        /// <summary>
        /// Bit set built with |= rather than assignment. The direction bits come from
        /// classifyEmailStatusandType. Header processing adds 256 for automated mail, 512 for
        /// notification and 2048 for list mail, as named where they are set. A submission report
        /// adds 1024.
        /// </summary>
        public virtual int EmailType { get; set; }


        /// <summary>
        /// Holds ReplyTypeFlags bits; Transform itself only carries it over from the cached copy
        /// for known messages.
        /// </summary>
        public virtual int replyType { get; set; }

        /// <summary>
        /// Junk, Not_Junk or Phishing for a submission report, taken from the submission recipient
        /// address when one is present, otherwise from the subject prefix.
        /// </summary>
        public virtual int reportSumbissionCategory { get; set; }

        /// <summary>
        /// SubmissionNotices when the report was received, UserSubmissions when it was sent from
        /// this mailbox; it stays at its default for ordinary mail.
        /// </summary>
        public virtual int reportedEmailType { get; set; }

        /// <summary>
        /// Message-ID of the reported or bounced message, read from the body of a new user
        /// submission or any non-delivery report and stored wrapped in angle brackets.
        /// </summary>
        public virtual string eventInternetMessageId { get; set; }

        /// <summary>
        /// Subject of the reported or bounced message, cut from the body text after "Subject: "
        /// with a trailing "Thread-Topic" removed.
        /// </summary>
        public virtual string eventMessageSubject { get; set; }

        /// <summary>
        /// Set to 1 when the submission subtype header holds one of the two subtypes tested in
        /// Transform and to 2 for any other subtype. It becomes ReporttoFm when a submission
        /// address is among the recipients.
        /// </summary>
        public virtual int reportSubmittedTo { get; set; }

        // Attachments
        public virtual int messageAttachmentContext { get; set; }

        /// <summary>
        /// OR of the FileAttachment, ItemAttachment and ReferenceAttachment bits, one for each
        /// OData type seen across the attachments.
        /// </summary>
        public virtual int messageAttachmentType { get; set; }

        /// <summary>
        /// Parsed from the extended property whose id equals "Long 0xe08" in any case; stays null
        /// when that property is absent.
        /// </summary>
        public virtual long? EmailSize { get; set; }

        /// <summary>
        /// True only when the attachments list is present and non-empty; a null list leaves it and
        /// all counters below untouched.
        /// </summary>
        public virtual bool hasAnyAttachments { get; set; }

        /// <summary>
        /// Counts every attachment. The inline and normal counters split that count by isInline,
        /// and each size field sums att.size over its group, so normal plus inline equals the
        /// totals.
        /// </summary>
        public virtual int allAttachmentsCount { get; set; }

        public virtual long allAttachmentSize { get; set; }

        public virtual int normalAttachmentCount { get; set; }

        public virtual long normalAttachmentSize { get; set; }

        public virtual int inlineAttachmentCount { get; set; }

        public virtual long inlineAttachmentSize { get; set; }

        /// <summary>
        /// Number of distinct domains in allRecipientsDomainsList, taken after any addresses from a
        /// non-delivery report's To header have been merged in.
        /// </summary>
        public virtual int allRecipientsDomainsCount { get; set; }

        /// <summary>
        /// Holds the sender address of a send-on-behalf message, set only when the sender is one of
        /// the mailbox aliases but differs from the from address.
        /// </summary>
        public virtual string delegateUpn { get; set; }

        /// <summary>
        /// "SendOnBehalf" or "SendAs", chosen in classifyOnwershipStatus for sent mail only.
        /// </summary>
        public virtual string delegateType { get; set; }

        public virtual Guid delegationEventAuditId { get; set; }

        // links
        public virtual int linkCount { get; set; }

        /// <summary>
        /// Decoded http links found in the HTML body, each followed by a comma and appended to any
        /// earlier value, so two links give "first,second,".
        /// </summary>
        public virtual string links { get; set; }

        /// <summary>
        /// JSON array of the distinct hosts found in body links, or null when no link yielded a
        /// host.
        /// </summary>
        public virtual string domainsInLinks { get; set; }

        /// <summary>
        /// JSON of allLinkInfo, or null when that list is empty.
        /// </summary>
        public virtual string LinksInfoJson { get; set; }

        /// <summary>
        /// Starts as an empty list so processBodyAndClassifyLinks can add to it without a null
        /// check.
        /// </summary>
        public virtual List<MessageLinks> allLinkInfo { get; set; } = new List<MessageLinks>();

        // UniqueBody
        public virtual EmailBody uniqueBody { get; set; }

        /// <summary>
        /// Copied from uniqueBody; links are only extracted when it equals "html".
        /// </summary>
        public virtual string uniqueBody_contentType { get; set; }

        /// <summary>
        /// Filled only when the mailbox has CollectEmailBody. Otherwise it is null, which turns off
        /// both link extraction and the Message-ID and subject lookup for reports.
        /// </summary>
        public virtual string uniqueBody_content { get; set; }

        /// <summary>
        /// For new messages, true whenever the header list is non-null. It gates the whole header
        /// loop and is read by classifyEmailStatusandType to tell received self-mail from sent
        /// self-mail.
        /// </summary>
        public virtual bool InternetMessageHeadersExist { get; set; }

        /// <summary>
        /// The spf, dkim and dmarc fields hold the int of the matching Spf, Dkim or Dmarc member
        /// parsed from authentication-results. They are left unchanged when the token is missing or
        /// names no member.
        /// </summary>
        public virtual int spf { get; set; }

        public virtual int dkim { get; set; }

        /// <summary>
        /// Text inside the first pair of parentheses after "dkim=", for example "signature was
        /// verified".
        /// </summary>
        public virtual string dkimReason { get; set; }

        /// <summary>
        /// Text after "header.d=" up to the first semicolon, or to the end of the lowercased header
        /// value.
        /// </summary>
        public virtual string domainIdentifiedInDKIM { get; set; }

        public virtual int dmarc { get; set; }

        /// <summary>
        /// 1 for none, 2 for oreject or o.reject, 3 for pct.quarantine, 4 for pct.reject, 5 for
        /// permerror and 6 for temperror; any other action leaves it unchanged.
        /// </summary>
        public virtual int actionOnDmarcResult { get; set; }

        public virtual int compauth { get; set; }

        public virtual string compauthReason { get; set; }

        /// <summary>
        /// The decimal digits of the reason's binary form, so reason 109 becomes binary 1101101,
        /// stored as the number 1101101.
        /// </summary>
        public virtual long compauthReasonBinary { get; set; }


        /// <summary>
        /// Description chosen by getCompauthReasonInfo for the reason code, null for codes outside
        /// its listed ranges.
        /// </summary>
        public virtual string compauthReasonInfo { get; set; }

        /// <summary>
        /// Band 1 to 9 written by getCompauthReasonInfo alongside the description; left unchanged
        /// for unlisted codes.
        /// </summary>
        public virtual int compauthRange { get; set; }

        /// <summary>
        /// UTC time from the Date header, or null when the header has no value.
        /// </summary>
        public virtual DateTime? senderSentTime { get; set; }

        public virtual string? senderSentTimeoffset { get; set; }

        /// <summary>
        /// Digit after "bcl:" in the x-microsoft-antispam header, or null when it is not a digit or
        /// the header has no value.
        /// </summary>
        public virtual int? header_bcl { get; set; }

        /// <summary>
        /// Raw values of the CIP, CTRY, LANG, SRV, H, PTR and SFS entries of
        /// x-forefront-antispam-report, looked up without regard to case; each is null when its
        /// entry is absent.
        /// </summary>
        public virtual string? header_cip { get; set; }

        public virtual string header_ctry { get; set; }

        public virtual string header_lang { get; set; }

        /// <summary>
        /// SCL entry parsed as an int, null when absent or not a whole number.
        /// </summary>
        public virtual int? header_scl { get; set; }

        public virtual string header_srv { get; set; }

        /// <summary>
        /// The IPV, SFV, CAT and DIR entries are stored as the int of the matching IPV, SFV, CAT or
        /// DIR member. A missing or unknown entry leaves the field unchanged.
        /// </summary>
        public virtual int header_ipv { get; set; }

        public virtual int header_sfv { get; set; }

        public virtual string header_h { get; set; }

        public virtual string header_ptr { get; set; }

        public virtual int header_cat { get; set; }

        public virtual string header_sfs { get; set; }

        public virtual int header_dir { get; set; }

        /// <summary>
        /// SFTY entry times 100, truncated to an int, so "1.5" gives 150; null when absent or not a
        /// number.
        /// </summary>
        public virtual int? header_sfty { get; set; }

        // X-Microsoft-Antispam-PCL-Log Value= 1-3 Low, 4-8 Medium, 9 High
        public virtual int pcl { get; set; }

        // Auto-Submitted
        public virtual int autoResponseType { get; set; }

        /// <summary>
        /// Set to NonDeliveryReport when the raw header block contains an
        /// X-MS-Exchange-Message-Is-Ndr header.
        /// </summary>
        public virtual int autoResponseCategory { get; set; }

       
        /// <summary>
        /// From x-ms-exchange-atpmessageproperties: "sa" gives SafeAttachments, "sl" gives
        /// SafeLinks and "sa|sl" gives Both; other values leave it unchanged.
        /// </summary>
        public virtual int headerATP { get; set; }

        /// <summary>
        /// Raw content-class header value, stored as received.
        /// </summary>
        public virtual string contentClass { get; set; }

        /// <summary>
        /// Lowercased Sensitivity header value.
        /// </summary>
        public virtual string sensitivity { get; set; }

        /// <summary>
        /// 2 for personal, 3 for private and 4 for company-confidential; any other sensitivity
        /// leaves it at its previous value.
        /// </summary>
        public virtual int sensitivityFlag { get; set; }

        /// <summary>
        /// Band from getBclRangeInfo for header_bcl; headerSclRange below comes from
        /// getSclRangeInfo for header_scl.
        /// </summary>
        public virtual int? headerBclRange { get; set; }

        public virtual int? headerSclRange { get; set; }


        /// <summary>
        /// The isChanged_ flags compare this copy with the cached one and are only set when a
        /// cached record exists. Most are only ever set to true here, so they start from whatever
        /// the object already held.
        /// </summary>
        public virtual bool isChanged_Read { get; set; }

        public virtual bool isChanged_Inference { get; set; }

        /// <summary>
        /// True when the category pieces differ in any way, false when they match.
        /// </summary>
        public virtual bool isChanged_Catagory { get; set; }

        public virtual bool isChanged_Flag { get; set; }

        /// <summary>
        /// Set when either the due or the start date or time zone changed, so it covers both.
        /// </summary>
        public virtual bool isChanged_FlagDueTime { get; set; }

        /// <summary>
        /// Only meaningful when categories changed: true when one side had none, that is "[]",
        /// false when both sides had some.
        /// </summary>
        public virtual bool isChanged_Catagorized { get; set; }

        /// <summary>
        /// True when the cached status was flagged and the new one is anything else;
        /// isChanged_NotFlagged and isChanged_Complete do the same for their own status.
        /// </summary>
        public virtual bool isChanged_Flagged { get; set; }

        /// <summary>
        /// A change away from notFlagged makes Transform add flag counters as it does for a new
        /// message.
        /// </summary>
        public virtual bool isChanged_NotFlagged { get; set; }

        public virtual bool isChanged_Complete { get; set; }


        /// <summary>
        /// Draft, Sent or Received from classifyEmailStatusandType; for known messages it is copied
        /// from the cached copy and not recomputed.
        /// </summary>
        public virtual int deliveryStatus { get; set; }

        public virtual bool recipientReplyStatus { get; set; }

        /// <summary>
        /// Raw string of the extended property whose id equals "Integer 0x1081".
        /// </summary>
        public virtual string isForwarded { get; set; }


        /// <summary>
        /// True whenever emailCategories is anything other than "[]".
        /// </summary>
        public virtual bool isCatagorized { get; set; }


        // Infered classification

        public virtual int emailInferenceClassification { get; set; }


        /// <summary>
        /// True for messages in deleted items, a purged folder or any of the three
        /// recoverable-items folders named in Transform; messageDeletionStatus tells which case
        /// applies.
        /// </summary>
        public virtual bool deletedMessage { get; set; }

        public virtual int messageDeletionStatus { get; set; }

        public virtual bool removedKindOfMessage { get; set; }

        /// <summary>
        /// Set when the message has no flag status; no derivation or flag counting follows, only
        /// the read-time update.
        /// </summary>
        public virtual bool limitedChangedMessage { get; set; }

        [JsonProperty("@removed")]
        public virtual Removed removed { get; set; }

        /// <summary>
        /// Transform lowercases each header name in place before matching, so the list keeps
        /// lowercase names afterwards.
        /// </summary>
        public virtual List<InternetMessageHeader> internetMessageHeaders { get; set; }

        /// <summary>
        /// Each attachment is stamped with this message's context in InsertMessageAttachment and
        /// then put into the data cache.
        /// </summary>
        public virtual List<MessageAttachements> attachments { get; set; }

        /// <summary>
        /// Scanned for three ids: the size, the raw header block and the forwarded value.
        /// </summary>
        public virtual List<SingleValueExtendedProperties> singleValueExtendedProperties { get; set; }

        /// <summary>
        /// Raw header block from the extended property whose id equals "String 0x7d".
        /// </summary>
        public virtual string internetMessageHeadersRaw { get; set; }


        /// <summary>
        /// Seconds from creation to sending, set only for Sent messages and null otherwise.
        /// </summary>
        public virtual long? composeTime { get; set; }

        public virtual long? AnsweredAfter { get; set; }

        public virtual string replyToEmaiId { get; set; }

        public virtual DateTime? replyToEmailTime { get; set; }

        public virtual DateTime? readDateTime { get; set; }

        public virtual int UnreadActionCount { get; set; }

        /// <summary>
        /// Seconds from receipt to the first read seen, set once when readDateTime was still empty.
        /// </summary>
        public virtual long? readTime { get; set; }

        public virtual long? timeToRead { get; set; }

        /// <summary>
        /// True for new messages. It is cleared for duplicate-email folders, received mail without
        /// a sender and sent mail without recipients. Known messages keep the cached value.
        /// </summary>
        public virtual bool isNeedToAddReplyTime { get; set; }

        public virtual int replyCount { get; set; }

        /// <summary>
        /// Raw Thread-Topic value; convoReferences and inReplyTo below hold the References and
        /// In-Reply-To headers.
        /// </summary>
        public virtual string convoThreadTopic { get; set; }

        public virtual string convoReferences { get; set; }

        public virtual string inReplyTo { get; set; }

        /// <summary>
        /// Depth from ConversationParser for the conversation index; the two sequence ids below are
        /// its counts as strings, or null when the parser gives none.
        /// </summary>
        public virtual int ChildLevel { get; set; }

        public virtual string ChildSequenceId { get; set; }

        public virtual string ChildParentSequenceId { get; set; }



        public virtual MoveTypeEnum MoveTypeEnum { get; set; }

        public virtual MoveType MoveType { get; set; }

        public virtual int mailCount { get; set; }

        public virtual string restId { get; set; }

        public virtual string restIdEncoded { get; set; }

        public virtual string parentFolderIdEncoded { get; set; }

        /// <summary>
        /// Last non-mailto entry of List-Unsubscribe without its angle brackets, taken only when
        /// one-click unsubscribe is also declared.
        /// </summary>
        public virtual string unsubscribeLink { get; set; }

        /// <summary>
        /// Language name for the LANG code, using only the part before a hyphen, so "en-us" is
        /// looked up as "en"; null when LANG is blank.
        /// </summary>
        public virtual string language { get; set; }

        /// <summary>
        /// Country name for the CTRY code, null when CTRY is blank.
        /// </summary>
        public virtual string country { get; set; }

        public virtual bool isOriginalMessage { get; set; }

        /// <summary>
        /// The user fields describe this mailbox's side of the message. They come from the
        /// recipient that matched an alias, the sender for sent mail, or the mailbox UPN when
        /// neither matches.
        /// </summary>
        public virtual string userAddress { get; set; }

        public virtual string userRootDomain { get; set; }

        public virtual string userDomain { get; set; }

        public virtual int userDomainType { get; set; }

        public virtual string userTld { get; set; }

        public virtual string userTldType { get; set; }

        /// <summary>
        /// Owner or NonOwner, or 3 for the send-as case, with NotSyncedAndOld, InsufficientDetails
        /// and Delegated OR-ed on top as conditions apply.
        /// </summary>
        public virtual int emailOwnership { get; set; }

        /// <summary>
        /// Whether rule processing applies. It is cleared for drafts, old or duplicate-folder mail
        /// and messages without a sender or recipients, and set again for sent user submissions.
        /// </summary>
        public virtual bool processPuRule { get; set; }

        public virtual bool processPuRuleForReply { get; set; }

        /// <summary>
        /// Copy of processPuRule taken just before attachments are stored; the later change for
        /// sent user submissions does not reach it.
        /// </summary>
        public virtual bool includedInStats { get; set; }

        public virtual DateTime receivedDate { get; set; }

        /// <summary>
        /// For non-delivery reports, the JSON array of lowercased addresses taken from the
        /// bracketed parts of the To header.
        /// </summary>
        public virtual string headerToReceipientAddress { get; set; }

        public virtual DateTime updatedTime { get; set; }

        /// <summary>
        /// Explicit interface key, identical to cacheId; its setter discards the value.
        /// </summary>
        string IExchangeCache.id { get => tenantId + ":" + mailboxId + ":" + id; set { ;} }
        /// <summary>
        /// Key of the form tenantId:mailboxId:id, for example tenant 7 gives "7:&lt;mailbox
        /// guid&gt;:&lt;message id&gt;". The empty setter lets a serializer write it without
        /// effect.
        /// </summary>
        public virtual string cacheId
        {
            get
            {
                return tenantId + ":" + mailboxId + ":" + id;
            }
            set
            {
                ;
            }
        }

        /// <summary>
        /// Key of the containing folder, built like cacheId but from parentFolderId, which
        /// TransformBasic sets from the folder's id.
        /// </summary>
        public virtual string folderCacheId 
        {
            get
            {
                return tenantId + ":" + mailboxId + ":" + parentFolderId;
            }
            set
            {
                ;
            }
        }

        // hash code is required for cache
        public override bool Equals(object obj)
        {
            // Equality uses exactly the three values that make up cacheId, so two copies of one
            // message from different syncs compare equal.
            if (!(obj is MailboxMessages))
                return false;
            MailboxMessages ext = (MailboxMessages)obj;
            if ((ext.tenantId == tenantId && ext.mailboxId == mailboxId) && ext.id == id)
                return true;

            return false;
        }

        /// <summary>
        /// Hashes a string built from the same three values Equals compares, so equal messages
        /// always share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            return (tenantId.ToString() + "|" + mailboxId.ToString() + " |" + this.id).GetHashCode();
        }


        /// <summary>
        /// Copies identity from the folder the message was read from. Transform finds the cached
        /// copy through cacheId, which is built from tenantId and mailboxId, so these must be
        /// copied before Transform runs.
        /// </summary>
        public virtual void TransformBasic(MailboxFolders thisFolder)
        {
            this.tenantId = thisFolder.tenantId;
            this.Guid = thisFolder.Guid;
            this.exchangeGuid = thisFolder.exchangeGuid;
            this.mailboxId = thisFolder.mailboxId;
            this.parentFolderId = thisFolder.id;
            this.parentFolderName = thisFolder.displayName;
            this.parentFolderWellKnownName = thisFolder.wellKnownName;
            this.parentFolderType = thisFolder.foldertype;
            this.parentFolderVisibility = thisFolder.folderVisibility;
        }

        /// <summary>
        /// Derives every analytic field for one synced message. QueueMessageDbCache holds earlier
        /// copies keyed by cacheId. thisMailbox supplies settings, aliases and the UPN, and several
        /// steps write their results onto thisMessage. Flag counters touched are reported through
        /// modifiedEmailFlagDate, and attachments go into exchangeDataCache. Any exception is
        /// logged and swallowed, leaving fields as far as the work got.
        /// </summary>
        public virtual void Transform(ExchangeMailboxEntity thisMailbox, MailboxMessages thisMessage, MailboxFolders thisFolder, bool MarkAsDeletedItemsForAllPurgedItems, Dictionary<string, MailboxMessages> QueueMessageDbCache, HashSet<DateTime> modifiedEmailFlagDate , ExchangeDataCache exchangeDataCache)
        {
            try
            {
                bool recordPresent = false;
                bool newMessage = false;
                MailboxMessages existing = null;
                bool isFlagModified = false;
                bool isStartDateModified = false;
                bool isDueDateModified = false;
                bool isCompleteDateModified = false;

                // A cached draft that is no longer a draft counts as new, so direction, ownership,
                // attachments and links are computed afresh for the sent version.
                if (recordPresent = QueueMessageDbCache.ContainsKey(this.cacheId))
                {
                    existing = QueueMessageDbCache[this.cacheId];
                    if (existing.deliveryStatus == (int)DeliveryStatus.Draft && !this.isDraft)
                    { 
                        newMessage = isNeedToAddReplyTime = true;
                    }
                }
                else
                {
                    newMessage = isNeedToAddReplyTime = true;
                }

                // messages that cannot be transformed are hard deleted instantly
                if (!(removed?.reason is null))
                {
                    removedKindOfMessage = true;
                }
                // messages that can be transformed, but do not have any flag details are deleted with restriction that no stats will be generated for these messages - as most of the values are unknown.
                else if (this.Flag?.flagStatus == null)
                {
                    // No comparisons or derivations run for such a message; only the read state is
                    // passed to VersionLogging, with the extra true argument.
                    limitedChangedMessage = true;
                    VersionLogging.UpdateReadTime(existing, thisMessage, true);
                }
                else
                {
                    // email should be transformed
                    Base_Transform();

                    // Classified against the tenant's accepted domains; classifyEmailStatusandType
                    // and the ownership copy for sent mail read this value.
                    this.senderDomainType = AcceptedDomainCache.ClassifyDomainTypeFromAddressOrHostDomain(this.tenantId, this.senderAddress, false);

                    // if we get uniqueBody_contentType to be 'text' for some mailbox, we should not process it - as per MS
                    uniqueBody_contentType = uniqueBody?.contentType;

                    // If mailbox Setting is CollectUniqueBody is false , then we should not collect content and just use body preview for deriving content
                    if (thisMailbox.HasSetting(MailboxEntitySetting.CollectEmailBody))
                    {
                        // Body text is kept only with CollectEmailBody.
                        uniqueBody_content = uniqueBody?.content;
                    }
                    else
                    {
                        // Without the setting, the preview is cleared as well, so no body text is
                        // kept at all.
                        uniqueBody_content = bodyPreview = null;
                    }

                    // Unless Messages are not come from this folder, deletion status is always 0 - reset it
                    if (thisFolder.wellKnownName == "deleteditems" || thisFolder.folderDeletionStatus == 1/*For Purged Deleted Items*/)
                    {
                        // Deleted items and purged folders count as Deleted. Recoverable deletions
                        // count as SoftDeleted, purges and discovery holds as HardDeleted, and
                        // other folders leave both fields unchanged.
                        messageDeletionStatus = (int)DeletionStatus.Deleted; // deleted from  mailbox
                        deletedMessage = true;

                    }
                    else if (thisFolder.wellKnownName == "recoverableitemsdeletions")
                    {
                        messageDeletionStatus = (int)DeletionStatus.SoftDeleted; // soft deleted - but can be recovered
                        deletedMessage = true;
                    }
                    else if (thisFolder.wellKnownName == "recoverableitemspurges" || thisFolder.wellKnownName == "recoverableitemsdiscoveryholds")
                    {
                        messageDeletionStatus = (int)DeletionStatus.HardDeleted; // hard deleted - cannot be recovered
                        deletedMessage = true;
                    }

                    // Each property id is compared without regard to case; properties with other
                    // ids are ignored.
                    foreach (var smvp in singleValueExtendedProperties)
                    {
                        if (string.Equals(smvp.id, "Long 0xe08", StringComparison.OrdinalIgnoreCase))
                        {
                            // long.Parse throws on a non-numeric value, which ends the whole
                            // transform through the outer catch.
                            EmailSize = long.Parse( smvp?.value);
                        }
                        else if (string.Equals(smvp.id, "String 0x7d", StringComparison.OrdinalIgnoreCase))
                        {
                            internetMessageHeadersRaw = smvp?.value;
                            // The NDR marker is matched anywhere in the raw header block, ignoring
                            // case.
                            if (Regex.IsMatch(internetMessageHeadersRaw, @"X-MS-Exchange-Message-Is-Ndr:", RegexOptions.IgnoreCase))
                            {
                                this.autoResponseCategory = (int)AutoResponseCategory.NonDeliveryReport;
                                // Only the first header named exactly "To" is used; a missing
                                // header leaves this null and skips recipient parsing.
                                headerToReceipientAddress = internetMessageHeaders?.Where(x=>x.name== "To")?.FirstOrDefault()?.value;
                                if(this.headerToReceipientAddress != null)
                                {
                                    // Each comma-separated entry is parsed on its own, so display
                                    // names that contain commas are split across entries.
                                    var delmimiter = headerToReceipientAddress.Split(',');
                                    var allRecipients = new HashSet<string>();
                                    var allDomain = new HashSet<string>();
                                    
                                    foreach (var contact in delmimiter)
                                    {
                                        // Only text between angle brackets is taken and
                                        // lowercased: "Name <mailbox>" yields "mailbox", while an
                                        // entry with no brackets is dropped.
                                        var pattern = @"<([^>]+)>";
                                        var match = Regex.Match(contact, pattern);
                                        if (match.Success)
                                        {
                                            var email = match.Groups[1].Value.ToLower();
                                            allRecipients.Add(email);
                                            allDomain.Add(GetDomainName(email));
                                        }
                                    }
                                    // The field is replaced by the JSON array of the parsed
                                    // addresses.
                                    headerToReceipientAddress = JsonConvert.SerializeObject(allRecipients);
                                    // The parsed addresses are merged into the existing recipient
                                    // and domain sets, so duplicates collapse. Both JSON strings
                                    // and the TLD and root-domain data are then rebuilt from the
                                    // merged sets.
                                    this.allRecipientsList = allRecipientsList.Concat(allRecipients).ToHashSet();                                    
                                    this.allRecipientsDomainsList = allRecipientsDomainsList.Concat(allDomain).ToHashSet();

                                    this.allRecipients = JsonConvert.SerializeObject(this.allRecipientsList);
                                    this.allRecipientsDomains = JsonConvert.SerializeObject(this.allRecipientsDomainsList);
                                    ProcessTLDandRootDomain(this.allRecipientsDomainsList);
                                }
                            }
                        }
                        else if(string.Equals(smvp.id, "Integer 0x1081", StringComparison.OrdinalIgnoreCase))
                        {
                            this.isForwarded = smvp.value;
                        }
                    }

                    // Counts are taken after the NDR merge so they include addresses recovered
                    // from the To header.
                    this.allRecipientsCount = allRecipientsList.Count;
                    this.allRecipientsDomainsCount = allRecipientsDomainsList.Count();


                    // First-time work: direction, ownership, links and attachments are computed
                    // only here and copied from the cached copy afterwards.
                    if (newMessage)
                    {
                        // Must be set before classifyEmailStatusandType, which reads it to tell
                        // received self-mail from sent self-mail.
                        this.InternetMessageHeadersExist = this.internetMessageHeaders != null;
                        this.processPuRule = true;
                        // Order matters: ownership reads the deliveryStatus set by the direction
                        // step, and the link and attachment steps read both.
                        classifyEmailStatusandType(thisMessage, thisMailbox.userAlias);
                        classifyOnwershipStatus(thisMessage, thisMailbox);

                        // Links are extracted only from HTML bodies that were collected, and only
                        // for the directions the mailbox settings enable: outgoing links for Sent
                        // mail, incoming links for Received mail.
                        if (this.uniqueBody_contentType == "html" && (((this.deliveryStatus == (int)DeliveryStatus.Sent && thisMailbox.HasSetting(MailboxEntitySetting.ProcessOutgoingLinks)) || (this.deliveryStatus == (int)DeliveryStatus.Received && thisMailbox.HasSetting(MailboxEntitySetting.ProcessIncomingLinks))) && this.uniqueBody_content != null))
                        {
                            processBodyAndClassifyLinks(thisMessage);
                        }

                        // Mail received before the mailbox's analytics start time is kept out of
                        // rules and marked NotSyncedAndOld.
                        if (thisMailbox.minMailTimeProcessedToDataAnalytics != null && thisMessage.receivedDateTime < thisMailbox.minMailTimeProcessedToDataAnalytics)
                        {
                            thisMessage.processPuRule = false;                            
                            thisMessage.emailOwnership |= (int)EmailOwnership.NotSyncedAndOld;
                        }

                        // Folders known to hold duplicate copies get the same treatment and also
                        // skip reply-time calculation.
                        if (FolderSync.FoldersWithDuplicateEmails.Contains(thisMessage.parentFolderWellKnownName))
                        {
                            thisMessage.processPuRule = false;
                            thisMessage.isNeedToAddReplyTime = false;
                            thisMessage.emailOwnership |= (int)EmailOwnership.NotSyncedAndOld;
                        }

                        // includedInStats is fixed here, so later changes to processPuRule in this
                        // method do not reach it.
                        thisMessage.includedInStats=thisMessage.processPuRule;

                        // Attachments take the current processPuRule as their own rule and
                        // statistics setting.
                        this.InsertMessageAttachment(exchangeDataCache, false, thisMessage.processPuRule);
                    }
                    else
                    {
                        // Known message: every first-time result is copied from the cached copy so
                        // later writes keep them; only the fields below this block are recomputed.
                        this.InternetMessageHeadersExist = existing.InternetMessageHeadersExist;
                        this.deliveryStatus = existing.deliveryStatus;
                        this.EmailType = existing.EmailType;
                        this.hasAnyAttachments = existing.hasAnyAttachments;
                        this.messageAttachmentType = existing.messageAttachmentType;
                        this.messageAttachmentContext = existing.messageAttachmentContext;
                        this.allAttachmentsCount = existing.allAttachmentsCount;
                        this.allAttachmentSize = existing.allAttachmentSize;
                        this.normalAttachmentCount = existing.normalAttachmentCount;
                        this.normalAttachmentSize = existing.normalAttachmentSize;
                        this.inlineAttachmentCount = existing.inlineAttachmentCount;
                        this.inlineAttachmentSize = existing.inlineAttachmentSize;

                        this.linkCount = existing.linkCount;
                        this.links = existing.links;
                        this.domainsInLinks = existing.domainsInLinks;
                        this.LinksInfoJson = existing.LinksInfoJson;

                        this.emailOwnership = existing.emailOwnership;
                        this.userAddress = existing.userAddress;
                        this.userDomain = existing.userDomain;
                        this.userRootDomain = existing.userRootDomain;
                        this.userDomainType = existing.userDomainType;
                        this.userTld = existing.userTld;
                        this.userTldType = existing.userTldType;
                        this.includedInStats = existing.includedInStats;

                        this.eventInternetMessageId = existing.eventInternetMessageId;
                        this.eventMessageSubject = existing.eventMessageSubject;

                        this.AnsweredAfter = existing.AnsweredAfter;
                        this.timeToRead = existing.timeToRead;
                        this.replyToEmailTime = existing.replyToEmailTime;
                        this.replyToEmaiId = existing.replyToEmaiId;
                        this.replyType = existing.replyType;
                        this.recipientReplyStatus = existing.recipientReplyStatus;
                        this.replyCount = existing.replyCount;
                        this.isNeedToAddReplyTime = existing.isNeedToAddReplyTime;
                        this.isOriginalMessage = existing.isOriginalMessage;
                        this.delegateType = existing.delegateType;
                        this.delegateUpn = existing.delegateUpn;
                        this.delegationEventAuditId = existing.delegationEventAuditId;

                        this.readTime = existing.readTime;
                        this.readDateTime = existing.readDateTime;
                        this.UnreadActionCount = existing.UnreadActionCount;
                    }


                    // calculate the read time when first time read, but read time was not available in NTDB
                    // Else trigger calculation of read time for latest read
                    if (this.deliveryStatus == (int)DeliveryStatus.Received && this.isRead && this.readDateTime == null)
                    {
                        // First read seen without a stored read time: the last modification time
                        // is taken as the read time. For example, received 09:00 and modified
                        // 09:15 gives readTime 900 seconds.
                        this.readDateTime = this.lastModifiedDateTime;
                        this.readTime = (long)((DateTimeOffset)readDateTime).Subtract(receivedDateTime).TotalSeconds;// compute read time in seconds 

                    }

                    // For Sent mail, the seconds between creation and sending; created 10:00:00
                    // and sent 10:02:30 gives 150. Every other status gets null.
                    this.composeTime = deliveryStatus == (int)DeliveryStatus.Sent ? (long?)((DateTimeOffset)sentDateTime).Subtract((DateTimeOffset)createdDateTime).TotalSeconds : null; // compute compose time in seconds 

                    // Any value other than "focused", including null, is classed as 2.
                    if(string.Equals(inferenceClassification, "focused", StringComparison.OrdinalIgnoreCase))
                    {
                        this.emailInferenceClassification = 1; // 1- focused 2- other
                    }
                    else
                    {
                        this.emailInferenceClassification = 2;
                    }


                    //BasicEmailDetailsAndHeaders properties - Data flow try
                    if (recordPresent)
                    {
                        // Removing any category information that the read email details of user mailbox May contain
                        var existingCats = existing.emailCategories != "[]" ? existing.emailCategories.Split(',').ToList(): new List<string>();
                        // The value "[]" means no categories. Other values are split on commas and
                        // compared as sorted pieces, so only the set of pieces matters.
                        var newCats = this.emailCategories != "[]" ? this.emailCategories.Split(',').ToList() : new List<string>();                        
                        bool isEqual = existingCats.OrderBy(e=>e).SequenceEqual(newCats.OrderBy(e=>e));
                        if (!isEqual)
                        {
                            this.isChanged_Catagory = true;
                            // Going from no categories to some, or from some to none, also counts
                            // as a categorized-state change.
                            if (existing.emailCategories == "[]" || this.emailCategories == "[]")
                            {
                                this.isChanged_Catagorized = true;
                            }
                            else
                            {
                                this.isChanged_Catagorized = false;
                            }
                        }
                        else
                            this.isChanged_Catagory = false;


                        //Checking no flag details conditions
                        if (existing.flagStatus != this.flagStatus)
                        {
                            // The local modified flags drive the flag-counter step at the end,
                            // while the isChanged_ fields are stored with the message.
                            isFlagModified = true;
                            this.isChanged_Flag = true;
                        }
                        // A change of date or of time zone alone both count, because counters are
                        // kept per local day.
                        if (existing.flagDueDateTime != this.flagDueDateTime || existing.flagDueTimeZone != this.flagDueTimeZone)
                        {
                            isDueDateModified = true;
                            this.isChanged_FlagDueTime = true;
                        }
                        // A start change also sets isChanged_FlagDueTime, which therefore covers
                        // start and due.
                        if (existing.flagStartDateTime != this.flagStartDateTime || existing.flagStartTimeZone != this.flagStartTimeZone)
                        {
                            isStartDateModified = true;
                            this.isChanged_FlagDueTime = true;
                        }
                        // A completion change only feeds the counter step; no stored field records
                        // it.
                        if (existing.flagCompletedDateTime != this.flagCompletedDateTime || existing.flagCompletedTimeZone != this.flagCompletedTimeZone)
                        {
                            isCompleteDateModified = true;
                        }

                        // Only the status left is recorded: flagged to complete sets
                        // isChanged_Flagged, not isChanged_Complete.
                        if(isFlagModified)
                        {
                            if (existing.flagStatus == (int)FlagStatus.flagged && (this.flagStatus != (int)FlagStatus.flagged))
                            {
                                this.isChanged_Flagged = true;
                            }
                            else if (existing.flagStatus == (int)FlagStatus.notFlagged && (this.flagStatus != (int)FlagStatus.notFlagged))
                            {
                                this.isChanged_NotFlagged = true;
                            }
                            else if (existing.flagStatus == (int)FlagStatus.complete && (this.flagStatus != (int)FlagStatus.complete))
                            {
                                this.isChanged_Complete = true;
                            }
                        }

                        if (existing.emailInferenceClassification != this.emailInferenceClassification)
                        {
                            this.isChanged_Inference = true;
                        }
                        // A read-state change is recorded and passed to VersionLogging with both
                        // copies.
                        if (existing.isRead != this.isRead)
                        {
                            this.isChanged_Read = true;
                           VersionLogging.UpdateReadTime(existing, thisMessage);
                        }
                    }



                    // Recomputed on every sync from the current categories, whether the message is
                    // new or known.
                    if (this.emailCategories != "[]")
                    {
                        this.isCatagorized = true;
                    }
                    else
                    {
                        this.isCatagorized = false;
                    }

                    // Each header is matched by its lowercased name. The booleans and msg collect
                    // evidence across headers that is only acted on once the loop ends.
                    if (InternetMessageHeadersExist)
                    {
                        // The three submitter headers must all appear to mark a submission report,
                        // and List-Unsubscribe needs the one-click post header too.
                        bool macreport = false;
                        bool mapreport = false, mdmreport = false, meuDigest = false, mreoneClick = false;

                        List<string> msg = new List<string>();
                        // Starts with a null value, so the subtype comparisons after the loop
                        // simply fail when the header is missing.
                        InternetMessageHeader xMicrosoftAntiSpamSubmissionContentSubtype = new InternetMessageHeader();
                        foreach (InternetMessageHeader header in internetMessageHeaders)
                        {

                            // Names are lowercased in place, so the shared header list keeps
                            // lowercase names after this method.
                            header.name = header.name.ToLower(); // temporary changing header name as lower
                            // Each header is handled in its own try, so a bad value is logged and
                            // the loop moves on to the next header.
                            try
                            {
                                if (header.name == "thread-topic")
                                {
                                    convoThreadTopic = header.value;
                                }
                                else if (header.name == "references")
                                {
                                    convoReferences = header.value;
                                }
                                else if (header.name == "in-reply-to")
                                {
                                    inReplyTo = header.value;
                                }
                                // sensitivity
                                else if (header.name == "sensitivity")
                                {
                                    // Only the three values tested below change sensitivityFlag.
                                    this.sensitivity = header.value.ToLower();
                                    if (this.sensitivity == "personal")
                                    {
                                        sensitivityFlag = 2;
                                    }
                                    else if (this.sensitivity == "private")
                                    {
                                        sensitivityFlag = 3;
                                    }
                                    else if (this.sensitivity == "company-confidential")
                                    {
                                        sensitivityFlag = 4;
                                    }
                                }
                                else if (header.name == @"authentication-results")
                                {
                                    //SPF
                                    string headerValue = header?.value?.ToLower();
                                    // Each token is read from the first occurrence of "name=" up
                                    // to the next space. "spf=pass (details)" gives "pass", which
                                    // Enum.TryParse matches without regard to case.
                                    if (Regex.IsMatch(headerValue, @"\bspf=\b"))
                                    {
                                        string spfValue = headerValue.Substring(headerValue.IndexOf("spf=") + 4);
                                        string spfStatus = spfValue.Split(' ')[0];
                                        if (Enum.TryParse(spfStatus, true, out Spf spf))
                                        {
                                            this.spf = (int)spf;
                                        }
                                    }

                                    // Dkim
                                    if (Regex.IsMatch(headerValue, @"\bdkim=\b"))
                                    {
                                        string dkimValue = headerValue.Substring(headerValue.IndexOf("dkim=") + 5);
                                        string dkimStatus = dkimValue.Split(' ')[0];
                                        // For "dkim=pass (signature was verified) header.d=…", the
                                        // second piece of the split on parentheses is "signature
                                        // was verified".
                                        var dkimParts = dkimValue.Split(new char[] { '(', ')' });
                                        if (dkimParts.Length > 1)
                                        {
                                            dkimReason = dkimParts[1];
                                        }

                                        if (Enum.TryParse(dkimStatus, true, out Dkim dkimVal))
                                        {
                                            this.dkim = (int)dkimVal;
                                        }
                                    }

                                    // For "header.d=<domain>;dmarc=pass", everything up to the
                                    // semicolon is kept as the domain.
                                    if (Regex.IsMatch(headerValue, @"\bheader.d=\b"))
                                    {
                                        string domainValue = headerValue.Substring(headerValue.IndexOf("header.d=") + 9);

                                        string domainName = domainValue.Split(';')[0]; //outlook.com

                                        this.domainIdentifiedInDKIM = domainName;

                                    }

                                    if (Regex.IsMatch(headerValue, @"\bdmarc=\b"))
                                    { //DMARC
                                        string dmarcValue = headerValue.Substring(headerValue.IndexOf("dmarc=") + 6);
                                        string dmarcStatus = dmarcValue.Split(' ')[0];

                                        if (Enum.TryParse(dmarcStatus, true, out Dmarc dmarcVal))
                                        {
                                            this.dmarc = (int)dmarcVal;
                                        }
                                    }

                                    // actionOnDmarcResult
                                    if (Regex.IsMatch(headerValue, @"\baction=\b"))
                                    {
                                        string acValue = headerValue.Substring(headerValue.IndexOf("action=") + 7);
                                        string acStatus = acValue.Split(' ')[0];

                                        // Actions are compared as plain strings after lowercasing;
                                        // the numbers assigned are this class's own codes.
                                        if (acStatus == "none")
                                        {
                                            this.actionOnDmarcResult = 1;
                                        }
                                        else if (acStatus == "oreject" || acStatus == "o.reject")
                                        {
                                            this.actionOnDmarcResult = 2;
                                        }
                                        else if (acStatus == "pct.quarantine")
                                        {
                                            this.actionOnDmarcResult = 3;
                                        }
                                        else if (acStatus == "pct.reject")
                                        {
                                            this.actionOnDmarcResult = 4;
                                        }
                                        else if (acStatus == "permerror")
                                        {
                                            this.actionOnDmarcResult = 5;
                                        }
                                        else if (acStatus == "temperror")
                                        {
                                            this.actionOnDmarcResult = 6;
                                        }
                                    }

                                    // compauth
                                    if (Regex.IsMatch(headerValue, @"\bcompauth=\b"))
                                    {
                                        // For example "compauth=pass" gives CompAuth pass; an
                                        // unknown word leaves compauth unchanged.
                                        string caValue = headerValue.Substring(headerValue.IndexOf("compauth=") + 9);
                                        string caStatus = caValue.Split(' ')[0];
                                        if (Enum.TryParse(caStatus, true, out CompAuth caVal))
                                        {
                                            this.compauth = (int)caVal;
                                        }
                                    }
                                    // compauthReason
                                    if (Regex.IsMatch(headerValue, @"\breason=\b"))
                                    {
                                        // The reason token must be a decimal integer.
                                        // Convert.ToInt32 throws otherwise, and the per-header
                                        // catch logs it.
                                        string crValue = headerValue.Substring(headerValue.IndexOf("reason=") + 7);
                                        string crStatus = crValue.Split(' ')[0];

                                        // decimal to binary
                                        int decValue = Convert.ToInt32(crStatus, 10);
                                        // Convert.ToString with base 2 writes the binary digits,
                                        // which long.Parse reads back as a decimal number: 100
                                        // becomes 1100100.
                                        long compauthReasonNew = long.Parse(Convert.ToString(decValue, 2));

                                        this.compauthReason = crStatus;
                                        this.compauthReasonBinary = compauthReasonNew;

                                        // getCompauthReasonInfo also writes compauthRange onto
                                        // thisMessage.
                                        this.compauthReasonInfo = getCompauthReasonInfo(crStatus, thisMessage);
                                    }
                                }
                                else if (header.name == "date")
                                {
                                    // The Date header is parsed with its own offset, so both the
                                    // UTC time and the sender's zone are kept. For example,
                                    // "+0530" gives "UTC+05:30". A negative offset gets its sign
                                    // added, "UTC-08:00".
                                    var originalDateTime = (header == null || header.value == null) ? DateTimeOffset.MinValue : DateTimeOffset.Parse(header.value);

                                    // A missing value gives DateTimeOffset.MinValue, which maps to
                                    // a null time and an offset of "UTC+00:00".
                                    this.senderSentTime = originalDateTime.UtcDateTime == DateTime.MinValue ? null : originalDateTime.UtcDateTime;

                                    var originalTimeZone = originalDateTime.Offset;


                                    string offSetString = originalTimeZone.ToString(@"hh\:mm");

                                    this.senderSentTimeoffset = originalTimeZone >= TimeSpan.Zero ? "UTC+" + offSetString : "UTC-" + offSetString;



                                }
                                else if (header.name == "x-microsoft-antispam")
                                {
                                    //value	string	BCL: Bulk Complaint Level indicator.

                                    int bclValue;
                                    // Only the single character after "bcl:" is read, so "bcl:7"
                                    // gives 7 and band 3.
                                    if(header?.value != null)
                                    {
                                        string h= header?.value?.ToLower();
                                        if (int.TryParse(h.Substring(h.IndexOf("bcl:") + 4, 1), out bclValue))
                                        {
                                            this.header_bcl = bclValue;
                                        }
                                        else this.header_bcl =null;
                                    }
                                    else this.header_bcl = null;
                                    // getBclRangeInfo
                                    this.headerBclRange= getBclRangeInfo(this.header_bcl);

                                }
                                else if (header.name == "x-forefront-antispam-report")
                                {
                                    // Entries are "NAME:value" pairs separated by semicolons.
                                    // "CTRY:xx;LANG:en;SCL:5" gives three entries, and SCL 5 falls
                                    // in band 3.
                                    Dictionary<string, string> AntiSpamHeader = SplitNameValuePair(header.value);

                                    // SplitNameValuePair returns null after an exception and an
                                    // empty dictionary for a blank value; both skip every field
                                    // below and are logged.
                                    if (AntiSpamHeader != null && AntiSpamHeader.Count > 0)
                                    {
                                        //header_cip 
                                        header_cip = GetValue(AntiSpamHeader,"cip");

                                        //header_ctry
                                        header_ctry = GetValue(AntiSpamHeader, "ctry");

                                        //header_lang
                                        header_lang = GetValue(AntiSpamHeader, "lang");


                                        // language and country from header

                                        try
                                        {

                                            // The lookups run in their own try, so a failure is
                                            // logged without losing the other anti-spam fields.
                                            language = !string.IsNullOrWhiteSpace(header_lang) ? (header_lang.Contains('-') ? LanguageAndCountryData.getLanguageNameFromAlpha_2_Code(header_lang.Substring(0, header_lang.IndexOf('-'))) : LanguageAndCountryData.getLanguageNameFromAlpha_2_Code(header_lang)) : null;
                                            country = !string.IsNullOrWhiteSpace(header_ctry) ? LanguageAndCountryData.getCountryNameFromAlpha_2_Code(header_ctry) : null;

                                        }
                                        catch (Exception ex)
                                        {
                                            ExchAnalyticsLogger.ExchLog.Exception(ex, " Exception in Language Name Extraction : " + ex.Message+" ", true);
                                        }
                                        //end

                                        //header_scl 
                                        if (AntiSpamHeader.TryGetValue("scl", out string value))
                                        {
                                            // A missing or non-numeric SCL resets the value to
                                            // null instead of keeping an earlier one.
                                            if (int.TryParse(value, out int scl))
                                            {
                                                this.header_scl = scl;
                                            }
                                            else this.header_scl = null;
                                        }
                                        else this.header_scl = null;

                                        // getScrRangeInfo
                                        this.headerSclRange = getSclRangeInfo(this.header_scl);

                                        //header_srv
                                        header_srv = GetValue(AntiSpamHeader, "srv");

                                        //header_ipv

                                        string enumValue = GetValueAsString(AntiSpamHeader, "ipv");
                                        // GetValueAsString returns null for a missing key;
                                        // Enum.TryParse then fails and the field keeps its earlier
                                        // value.
                                        if (Enum.TryParse(enumValue, true, out IPV ipv))
                                        {
                                            header_ipv = (int)ipv;
                                        }

                                        //header_sfv 
                                        enumValue = GetValueAsString(AntiSpamHeader, "sfv");
                                        if (Enum.TryParse(enumValue, true, out SFV sfv))
                                        {
                                            header_sfv = (int)sfv;
                                        }

                                        //header_cat 
                                        enumValue = GetValueAsString(AntiSpamHeader, "cat");
                                        enumValue = enumValue == "hphish" ? "hphsh" : enumValue; // For some tenants cat is hphish - we assume that it is hphsh
                                        if (Enum.TryParse(enumValue, true, out CAT cat))
                                        {
                                            header_cat = (int)cat;
                                        }
                                        //header_dir 

                                        enumValue = GetValueAsString(AntiSpamHeader, "dir");
                                        if (Enum.TryParse(enumValue, true, out DIR dir))
                                        {
                                            header_dir = (int)dir;
                                        }

                                        //header_h 
                                        header_h = GetValue(AntiSpamHeader, "h");

                                        //header_ptr
                                        header_ptr = GetValue(AntiSpamHeader, "ptr");

                                        //header_sfs 
                                        header_sfs = GetValue(AntiSpamHeader, "sfs");

                                        //header_sfty
                                        string header_sfty_temp = GetValue(AntiSpamHeader, "sfty");
                                        // A missing or non-numeric SFTY resets the value to null.
                                        if(header_sfty_temp != null)
                                        {
                                            if (double.TryParse(header_sfty_temp, out double sftyv))
                                            {
                                                header_sfty= (int)(sftyv * 100);
                                            }
                                            else
                                            {
                                                header_sfty = null;
                                            }
                                        }
                                        else
                                        {
                                            header_sfty = null;
                                        }

                                    }
                                    else
                                    {
                                        // Reached for a blank header value or a parse failure; the
                                        // count is empty or 0 in those cases.
                                        ExchAnalyticsLogger.ExchLog.Info($" Error : Skipping - X-Forefront-Antispam-Report - SplitNameValuePair {AntiSpamHeader?.Count}");
                                    }

                                }
                                else if (header.name== "x-ms-exchange-organization-pcl")
                                {
                                    int pclval;
                                    // Values 1 to 3 map to 1 and 4 to 8 map to 2; every other
                                    // value, or a non-number, leaves pcl as it was.
                                    if (int.TryParse(header.value, out pclval))
                                    {
                                        if (pclval >= 1 && pclval <= 3)
                                        {
                                            this.pcl = 1;
                                        }
                                        else if (pclval >= 4 && pclval <= 8)
                                        {
                                            this.pcl = 2;
                                        }
                                    }
                                    
                                }
                                else if (header.name== "x-microsoft-antispam-zap-message-info")
                                {   // microsoft-antispam-zap-message-info header is present only in zap messages, so directly we can assign as notification
                                    this.EmailType |= 512; // notification

                                }
                                else if (header.name== "x-ms-exchange-atpmessageproperties")
                                { // this is present only for safe link & safe attachments atp policy
                                    // The value must equal one of the three forms exactly after
                                    // lowercasing; combined forms in another order match none.
                                    string value = header?.value?.ToLower();
                                    if (value == "sa")
                                    {
                                        this.headerATP = (int)HeaderATP.SafeAttachments;
                                    }
                                    if (value == "sl")
                                    {
                                        this.headerATP = (int)HeaderATP.SafeLinks;
                                    }
                                    if (value == "sa|sl")
                                    {
                                        this.headerATP = (int)HeaderATP.Both;
                                    }
                                }
                                else if (header.name== "auto-submitted")
                                {
                                    // No	Unspecified
                                    //Auto-generated	May be auto - generated and may be delivered
                                    //Auto-replied	Out-of-office or vacation response (included by default in 'autoreply' mail filter)
                                    //Auto-notified	Non-delivery report (included by default in 'notification' mail filter)
                                    string value = header?.value?.ToLower();
                                    // "no" only records the type; each of the three automated
                                    // values also adds bit 256 to EmailType.
                                    try
                                    {
                                        if (value == "no")
                                        {
                                            this.autoResponseType = (int)AutoResponseType.No;
                                        }
                                        else if (value == "auto-generated")
                                        {
                                            this.autoResponseType = (int)AutoResponseType.AutoGenerated;
                                            this.EmailType |= 256; // automated
                                        }
                                        else if (value == "auto-replied")
                                        {
                                            this.autoResponseType = (int)AutoResponseType.AutoReplied;
                                            this.EmailType |= 256; // automated
                                        }
                                        else if (value == "auto-notified")
                                        {
                                            this.autoResponseType = (int)AutoResponseType.AutoNotified;
                                            this.EmailType |= 256; // automated
                                        }
                                    }
                                    catch
                                    {
                                        ExchAnalyticsLogger.ExchLog.Warn(" Error : Autoresponse doesn't matches with default " + header?.value);
                                    }
                                }
                                else if (header.name== "list-unsubscribe")
                                {
                                    // A non-empty List-Unsubscribe marks list mail and keeps its
                                    // comma-separated entries for the unsubscribe link chosen
                                    // after the loop.
                                    if (!header.value.IsNullOrEmpty())
                                    {
                                        meuDigest = true;
                                        this.EmailType |= 2048; // list
                                        msg = header.value.Split(',').ToList();

                                    }
                                }
                                else if (header.name== "list-unsubscribe-post")
                                {
                                    // Calls ToLower on the value, so a null value throws and the
                                    // per-header catch logs it.
                                    if (header.value.ToLower() == "list-unsubscribe=one-click")
                                    {
                                        mreoneClick = true;
                                    }

                                }
                                else if (header.name== "content-class")
                                {
                                    // Stored as received, without lowercasing.
                                    contentClass = header.value; // urn:content-classes:message ,urn:content-classes:report.ipm.note.ndr return this to contentClass to update in table
                                }

                                else if (header.name== "x-ms-exchange-antispam-submitterorganizationid")
                                {
                                    // These three flags are only combined after the loop, so the
                                    // order of the headers does not matter.
                                    macreport = true;
                                }
                                else if (header.name== "x-ms-exchange-antispam-submitteremail")
                                {
                                    mapreport = true;
                                }
                                else if (header.name== "x-ms-exchange-antispam-submitterid")
                                {
                                    mdmreport = true;
                                }
                                else if (header.name== "x-ms-exchange-antispam-submissioncontentsubtype")
                                {
                                    // Lowercased so the comparisons after the loop can use plain
                                    // equality.
                                    xMicrosoftAntiSpamSubmissionContentSubtype.value = header.value.ToLower();
                                }
                            }
                            catch (Exception ex)
                            {
                                // The message id in the log identifies which message's header
                                // failed.
                                ExchAnalyticsLogger.ExchLog.Exception(ex, "while processing header:" + header.name + " of message" + this.id, true);
                            }
                        }

                        
                        //Unsubscribelink if from 'List-Unsubscribe' header
                        if (meuDigest & mreoneClick)
                        {
                            // Every non-mailto entry overwrites the previous one, so the last such
                            // entry wins, with its angle brackets trimmed off.
                            foreach (string m in msg)
                            {
                                string URL = m.Trim();
                                if (!(URL.StartsWith("<mailto")))
                                {
                                    this.unsubscribeLink = URL.TrimStartEnd("<", ">");
                                }
                            }
                        }

                        // If messsage has 'x-ms-exchange-distribution' headers then reported email type will be false positive or false negative,
                        if ((macreport & mapreport & mdmreport))
                        {
                            // All three submitter headers are needed; the non-short-circuit &
                            // gives the same result as && here.
                            bool skipReportingType = false;
                            thisMessage.EmailType |= 1024;

                            //as this is false positves or negative Report, we assign its status based on delivery
                            if (this.deliveryStatus == (int)DeliveryStatus.Received)
                            {
                                // this is true positives report - incoming
                                skipReportingType = true;
                                // A received report is a notice about a submission, so the
                                // submission-target and rule steps in the other branch are
                                // skipped.
                                thisMessage.reportedEmailType = (int)ReportedEmailType.SubmissionNotices;

                            }
                            else
                            {
                                // else this is true psotive or false negative report i.e outgoing
                                // to reduce processing capability , we only calculate reported message type and reason for real yes or no  i.e outgoing email from mailbox owner
                                if (xMicrosoftAntiSpamSubmissionContentSubtype?.value == "msftandcustommbxsubmission" || xMicrosoftAntiSpamSubmissionContentSubtype?.value == "msftusersubmission")
                                {
                                    // For 'msftandcustommbxsubmission' & 'msftusersubmission' , report is sent to only office365.microsoft.com
                                    thisMessage.reportSubmittedTo = 1;
                                }
                                else
                                    thisMessage.reportSubmittedTo = 2; // For other submission types , it is not clear whether report is sent only to office365.microsoft or not , so we set this value as 'SentAtLeastOnetoOffice365'


                                // A sent report is a user submission made from this mailbox, so it
                                // is put back into rule processing even if earlier steps had
                                // turned that off.
                                thisMessage.reportedEmailType = (int)ReportedEmailType.UserSubmissions;
                                thisMessage.processPuRule = true;

                            }

                            // When a submission address is among the recipients, the category
                            // comes from that address; otherwise it comes from the subject.
                            if (this.allRecipientsList.Overlaps(new HashSet<string> { "junk@office365.microsoft.com", "not_junk@office365.microsoft.com", "phish@office365.microsoft.com" }))
                            {
                                // for all submission types , if it contains junk, not_junk or phish as bccrecipients then skip computing reporttype from subject

                                // calculate reporttype basic
                                computeReportedMessageTypeAndReason(thisMessage);
                            }
                            else // if recipient is NOT in 'junk@office365.microsoft.com', 'not_junk@office365.microsoft.com' or 'phish@office365.microsoft.com' then check from subject
                            {
                                // The subject prefix decides the category: "1|" or "Junk:" gives
                                // Junk, "2|" or "Not junk:" gives Not_Junk, and "3|" or
                                // "Phishing:" gives Phishing. Any other subject leaves it unset.
                                if (thisMessage.subject.StartsWith("1|") || thisMessage.subject.StartsWith("Junk:"))
                                {
                                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Junk;
                                }
                                else if (thisMessage.subject.StartsWith("2|") || thisMessage.subject.StartsWith("Not junk:"))
                                {
                                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Not_Junk;
                                }
                                else if (thisMessage.subject.StartsWith("3|") || thisMessage.subject.StartsWith("Phishing:"))
                                {
                                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Phishing;
                                }
                            }


                        }

                    }

                    // Every received message is checked for submission addresses, whether or not
                    // the submitter headers were present.
                    if (this.deliveryStatus == (int)DeliveryStatus.Received)
                    {
                        // this is an incoming message, calculate reporttype advanced.
                        computeReportedMessageTypeAndReason(thisMessage);
                    }

                    // By C# precedence this runs for a new user submission, or for any
                    // non-delivery report whether new or not.
                    if (newMessage && this.reportedEmailType == (int)ReportedEmailType.UserSubmissions || this.autoResponseCategory == (int)AutoResponseCategory.NonDeliveryReport)
                    {
                        // The Message-ID may appear with literal angle brackets or HTML-escaped
                        // ones; the captured id is stored wrapped in angle brackets.
                        Regex messageIdRegex = new Regex(@"Message-ID:\s*(?:<|&lt;)([^>&]+)(?:>|&gt;)");
                        // Captures lazily up to the first colon or line end, so "Subject: Re: x"
                        // yields "Re". A capture ending in "Thread-Topic" has those 12 characters
                        // removed, and the space before them stays.
                        Regex subjectRegex = new Regex(@"Subject: (.*?)(:|$)", RegexOptions.Multiline);
                        if (this.uniqueBody_content != null)
                        {
                            // The body regexes run in their own try, so a failure here only loses
                            // the two event fields.
                            try
                            {
                                Match messageIdMatch = messageIdRegex.Match(this.uniqueBody_content);
                                if (messageIdMatch.Success)
                                {
                                    this.eventInternetMessageId = "<" + messageIdMatch.Groups[1].Value + ">";
                                }

                                Match subjectMatch = subjectRegex.Match(this.uniqueBody_content);
                                if (subjectMatch.Success)
                                {
                                    string subject = subjectMatch.Groups[1].Value.Trim();
                                    this.eventMessageSubject = subject.EndsWith("Thread-Topic") ? subject.Substring(0, subject.Length - 12) : subject;
                                }
                            }
                            catch (Exception ex)
                            {
                                ExchAnalyticsLogger.ExchLog.Exception(ex, "while Extracting actual event Email id from notification mail's body: " + ex.Message, true);
                            }
                        }
                    }




                    // For a draft user submission the mailbox owner is taken to be the sender, so
                    // the user fields are copied from the sender fields.
                    if (this.reportedEmailType == (int)ReportedEmailType.UserSubmissions && this.deliveryStatus == (int)DeliveryStatus.Draft)
                    {
                        this.userAddress = this.senderAddress;
                        this.userDomain = this.senderDomain;
                        this.userDomainType = this.senderDomainType;
                        this.userRootDomain = this.senderAddressRootDomian;
                        this.userTld = this.senderTld;
                        this.userTldType = this.senderTldType;
                    }


                }

                // Runs for removed and flag-less messages too, since it sits outside the
                // derivation branches; it is tested on this but parses thisMessage's
                // conversationIndex.
                if (!string.IsNullOrEmpty(conversationIndex))
                {
                    ConversationParser parser = new ConversationParser();
                    CoversationParserResult result = parser.ConversationIndex(thisMessage.conversationIndex);
                    if (result != null)
                    {
                        thisMessage.ChildLevel = result.ChildLevel;
                        thisMessage.ChildSequenceId = result.ChildSequenceCount?.ToString();
                        thisMessage.ChildParentSequenceId = result.ChildParentSequenceCount?.ToString();
                    }
                }

                
                // Only the first matching case runs. Removed messages touch no counters. A change
                // away from notFlagged, or a brand-new message, adds counters. A known
                // hard-deleted message takes the cached copy's counters away. Known messages with
                // changed dates move counters from old days to new ones.
                if (removedKindOfMessage)
                {

                }
                else if (isChanged_NotFlagged)
                {
                    // Adds counters for the new status and dates, as for a new message.
                    HandlingFlaggedMessage(thisMessage, modifiedEmailFlagDate);
                }
                else if (!limitedChangedMessage && !recordPresent)
                {
                    HandlingFlaggedMessage(thisMessage, modifiedEmailFlagDate);
                }
                else if ((!limitedChangedMessage) && recordPresent && (thisMessage.messageDeletionStatus == (int)DeletionStatus.HardDeleted))
                {
                    // The cached copy is passed because its dates are the ones that were counted
                    // earlier.
                    HandlingPermanentlyDeletedFlaggedMessage(existing, modifiedEmailFlagDate);
                }
                else if ((!limitedChangedMessage) && recordPresent && (isStartDateModified | isDueDateModified | isCompleteDateModified))
                {
                    // Both copies are passed so each changed date can be taken away on its old day
                    // and added on its new one.
                    HandlingFlagTimeModifications(existing, thisMessage, modifiedEmailFlagDate, isStartDateModified, isDueDateModified, isCompleteDateModified);
                }
            }
            catch (Exception ex)
            {
                // Catches everything raised by the method's own work, so one message's failure
                // never stops the caller's loop.
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in Email Trasform - Message : " + ex.Message,true);
            }
        }

        /// <summary>
        /// Sets deliveryStatus and direction bits in EmailType from the sender, the recipients and
        /// the mailbox aliases in HostAddress. Drafts stop at the first branch. Other messages
        /// first check whether the recipients are all internal, all external or mixed. Errors are
        /// logged with the aliases, from address and folder.
        /// </summary>
        public static void classifyEmailStatusandType(MailboxMessages thisMessage, HashSet<string> HostAddress)
        {
            try
            {
                if (thisMessage.isDraft)
                {
                    thisMessage.processPuRule = false;
                    thisMessage.deliveryStatus = (int)DeliveryStatus.Draft;
                    thisMessage.emailOwnership = (int)EmailOwnership.Owner;
                }
                else
                {
                    bool allRecipientsExternal = false;
                    bool allRecipientsInternal = false;
                    bool hasMixedRecipients = false;
                    // With no recipients all three flags stay false; domain types other than
                    // Internal and External change neither flag.
                    if (thisMessage.allRecipientsCount > 0)
                    {
                        allRecipientsExternal = allRecipientsInternal = true;
                        hasMixedRecipients = false;
                        foreach (string recipient in thisMessage.allRecipientsList)
                        {
                            int domainType = AcceptedDomainCache.ClassifyDomainTypeFromAddressOrHostDomain(thisMessage.tenantId, recipient, false);
                            if (domainType == (int)DomainType.Internal)
                            {
                                allRecipientsExternal = false;
                            }
                            else if (domainType == (int)DomainType.External)
                            {
                                allRecipientsInternal = false;
                            }
                            // Once both an internal and an external recipient are seen the mix is
                            // known, so the loop stops early.
                            if (!allRecipientsInternal && !allRecipientsExternal)
                            {
                                hasMixedRecipients = true;
                                break;
                            }
                        }
                    }

                    // Self-mail: the lowercased sender is an alias and an alias is also a
                    // recipient. HostAddress is compared as given, so it must hold lowercase
                    // entries for the sender test to match.
                    if (HostAddress.Contains(thisMessage.senderAddress?.ToLower()) && thisMessage.allRecipientsList.Overlaps(HostAddress))
                    {
                        // Bit 32 marks self-mail with exactly one recipient.
                        if (thisMessage.allRecipientsList.Count == 1)
                            thisMessage.EmailType |= 32;
                        // A self-mail copy that has headers and is not in sent items is the
                        // received copy; otherwise it is the sent one.
                        if (thisMessage.InternetMessageHeadersExist && thisMessage.parentFolderWellKnownName != "sentitems")
                        {
                            thisMessage.deliveryStatus = (int)DeliveryStatus.Received;
                            thisMessage.EmailType |= 4;
                        }
                        else
                        {
                            thisMessage.deliveryStatus = (int)DeliveryStatus.Sent;
                            if (hasMixedRecipients)
                            {
                                thisMessage.EmailType |= 3;
                            }
                            else if (allRecipientsInternal)
                            {
                                thisMessage.EmailType |= 1;
                            }
                        }
                    }
                    else if (HostAddress.Contains(thisMessage.senderAddress?.ToLower()) || thisMessage.parentFolderWellKnownName == "sentitems")
                    {
                        // Sender is an alias, or the message sits in sent items: Sent, with bit 3
                        // for mixed, 1 for all-internal and 2 for anything else, including no
                        // recipients.
                        if (hasMixedRecipients)
                        {
                            thisMessage.EmailType |= 3;
                        }
                        else if (allRecipientsInternal)
                        {
                            thisMessage.EmailType |= 1;
                        }
                        else
                        {
                            thisMessage.EmailType |= 2;
                        }
                        thisMessage.deliveryStatus = (int)DeliveryStatus.Sent;
                    }
                    else if (thisMessage.senderAddress != null)
                    {
                        // A sender that is not an alias, outside sent items, is classified through
                        // the sender's domain type.
                        if (thisMessage.senderDomainType == (int)DomainType.Internal)
                        {
                            thisMessage.EmailType = 4;
                        }
                        else if (thisMessage.senderDomainType == (int)DomainType.External)
                        {
                            thisMessage.EmailType |= 8;
                        }
                        thisMessage.deliveryStatus |= 3;
                    }
                    else
                    {
                        // With no sender at all the message is taken as received, with bit 64 set.
                        thisMessage.EmailType |= 64;
                        thisMessage.deliveryStatus = (int)DeliveryStatus.Received;
                    }
                }
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, $" Error in messageType -> Host : {string.Join(",", HostAddress)}, from address : {thisMessage.fromAddress}, parentfoldername  {thisMessage.parentFolderName}" + " Exception: " + ex.ToString(), true);
            }
        }

        /// <summary>
        /// Fills emailOwnership and the user fields from deliveryStatus, so
        /// classifyEmailStatusandType must run first; Draft messages pass through unchanged. Any
        /// exception, including an invalid mailbox UPN, is logged and ends the method.
        /// </summary>
        public static void classifyOnwershipStatus(MailboxMessages thisMessage, ExchangeMailboxEntity thisMailbox)
        {
            try
            {
                if (thisMessage.deliveryStatus == (int)DeliveryStatus.Received)
                {
                    // The first recipient found among the aliases becomes the user address, and
                    // its domain data is derived from that address.
                    foreach (string recipient in thisMessage.allRecipientsList)
                    {
                        if (thisMailbox.userAlias.Contains(recipient.ToLower()))
                        {
                            thisMessage.userAddress = recipient;
                            thisMessage.userDomain = Message.GetDomainName(recipient);
                            thisMessage.userDomainType = AcceptedDomainCache.ClassifyDomainTypeFromAddressOrHostDomain(thisMessage.tenantId, thisMessage.userDomain, true);
                            thisMessage.userRootDomain = TopLevelDomainData.GetRootDoamin(thisMessage.userDomain);
                            thisMessage.userTld = thisMessage.userDomain != null ? TopLevelDomainData.GetTld(thisMessage.userDomain) : null;
                            thisMessage.userTldType = thisMessage.userTld != null ? TopLevelDomainData.GetTldType(thisMessage.userTld) : null;
                            break;
                        }
                    }

                    // No alias among the recipients, for example mail reaching the mailbox through
                    // a list: NonOwner, with the user fields taken from the mailbox UPN and marked
                    // Internal.
                    if (!string.IsNullOrWhiteSpace(thisMessage.userAddress))
                    {
                        thisMessage.emailOwnership = (int)EmailOwnership.Owner;
                    }
                    else
                    {
                        thisMessage.emailOwnership = (int)EmailOwnership.NonOwner;
                        // The UPN is lowercased and parsed as a mail address; an invalid one
                        // throws and the outer catch logs it.
                        thisMessage.userAddress = thisMailbox.mailboxUpn.ToLower();
                        thisMessage.userDomain = new MailAddress(thisMessage.userAddress)?.Host;
                        thisMessage.userDomainType = (int)DomainType.Internal;
                        thisMessage.userRootDomain = thisMessage.userDomain != null ? TopLevelDomainData.GetRootDoamin(thisMessage.userDomain) : null;
                        thisMessage.userTld = thisMessage.userRootDomain != null ? TopLevelDomainData.GetTld(thisMessage.userRootDomain) : null;
                        thisMessage.userTldType = thisMessage.userTld != null ? TopLevelDomainData.GetTldType(thisMessage.userTld) : null;
                    }

                    // A received message without a sender cannot be analysed further, so it leaves
                    // rule processing and reply timing.
                    if (string.IsNullOrWhiteSpace(thisMessage.senderAddress))
                    {
                        thisMessage.processPuRule = false;
                        thisMessage.isNeedToAddReplyTime = false;
                        thisMessage.emailOwnership |= (int)EmailOwnership.InsufficientDetails;
                    }
                }

                // Sent mail: the sender decides ownership when it is an alias; otherwise a
                // sent-items copy is attributed to the mailbox as send-as.
                if (thisMessage.deliveryStatus == (int)DeliveryStatus.Sent)
                {
                    if (thisMailbox.userAlias.Contains(thisMessage.senderAddress?.ToLower()))
                    {
                        thisMessage.emailOwnership = (int)EmailOwnership.Owner;
                        thisMessage.userAddress = thisMessage.senderAddress;
                        thisMessage.userDomain = thisMessage.senderDomain;
                        thisMessage.userDomainType = thisMessage.senderDomainType;
                        thisMessage.userRootDomain = thisMessage.senderAddressRootDomian;
                        thisMessage.userTld = thisMessage.senderTld;
                        thisMessage.userTldType = thisMessage.senderTldType;
                        // Sender differs from the from address: send-on-behalf, with the delegate
                        // recorded and Delegated OR-ed onto Owner.
                        if (thisMessage.senderAddress != thisMessage.fromAddress)
                        {
                            thisMessage.delegateType = "SendOnBehalf";
                            thisMessage.delegateUpn = thisMessage.senderAddress;
                            thisMessage.emailOwnership |= (int)EmailOwnership.Delegated;
                        }
                    }
                    else if (thisMessage.parentFolderWellKnownName == "sentitems")
                    {
                        thisMessage.delegateType = "SendAs";
                        thisMessage.emailOwnership = 3;
                        thisMessage.userAddress = thisMailbox.mailboxUpn.ToLower();
                        thisMessage.userDomain = new MailAddress(thisMessage.userAddress)?.Host;
                        thisMessage.userDomainType = (int)DomainType.Internal;
                        thisMessage.userRootDomain = thisMessage.userDomain != null ? TopLevelDomainData.GetRootDoamin(thisMessage.userDomain) : null;
                        thisMessage.userTld = thisMessage.userRootDomain != null ? TopLevelDomainData.GetTld(thisMessage.userRootDomain) : null;
                        thisMessage.userTldType = thisMessage.userTld != null ? TopLevelDomainData.GetTldType(thisMessage.userTld) : null;
                    }

                    // Tests the JSON recipient string, not the set, so an empty JSON array still
                    // counts as having recipients.
                    if (string.IsNullOrWhiteSpace(thisMessage.allRecipients))
                    {
                        thisMessage.processPuRule = false;
                        thisMessage.isNeedToAddReplyTime = false;
                        thisMessage.emailOwnership |= (int)EmailOwnership.InsufficientDetails;
                    }
                }
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in Email Onwership Classification - Message : " + ex.Message, true);
            }
        }

        /// <summary>
        /// Summarises the attachments onto the message and stamps each one with the message's
        /// context before putting it into exchangeDataCache. The counts and sizes are added to the
        /// current values, so they start from whatever the message already held. enablePuRule
        /// becomes each attachment's rule and statistics flag.
        /// </summary>
        public virtual void InsertMessageAttachment(ExchangeDataCache exchangeDataCache, bool MarkDeleted, bool enablePuRule)
        {
            // A null list leaves every attachment field at its current value and is only logged.
            if (this.attachments == null)
            {
                ExchAnalyticsLogger.ExchLog.Warn("Attachment is null");                
                return;
            }

            this.allAttachmentsCount = attachments.Count;
            this.hasAnyAttachments = this.allAttachmentsCount == 0 ? false : true;

            foreach (MessageAttachements att in attachments)
            {
                // Inline and normal attachments update separate counters and OR different context
                // bits; the message context can hold both.
                if (att.isInline)
                {
                    inlineAttachmentCount++;
                    inlineAttachmentSize += att.size;
                    this.messageAttachmentContext |= (int)MessageAttachmentContext.InLine_Embeded;
                }
                else
                {
                    normalAttachmentCount++;
                    normalAttachmentSize += att.size;
                    this.messageAttachmentContext |= (int)MessageAttachmentContext.File_As_Link_or_Copy;
                }

                allAttachmentSize += att.size;

                // Each attachment gets copies of the message's identity, sender, recipient, user,
                // date and direction fields, so it can be analysed without loading the message.
                att.tenantId = this.tenantId;
                att.messageId = this.id;
                att.mailboxId = this.mailboxId;
                att.Guid = this.Guid;

                att.senderAddress = this.senderAddress;
                att.senderAddressRootDomian = this.senderAddressRootDomian;
                att.senderDomain = this.senderDomain;
                att.senderDomainType = this.senderDomainType;
                att.senderTld = this.senderTld;
                att.senderTldType = this.senderTldType;

                att.allRecipients = this.allRecipients;
                att.allRecipientsRootDomains = this.allRecipientsRootDomains;
                att.allRecipientsDomains = this.allRecipientsDomains;
                att.allRecipientsTld = this.allRecipientsTld;
                att.allRecipientsTldType = this.allRecipientsTldType;

                //userAddress
                att.userAddress = this.userAddress;
                att.userRootDomain = this.userRootDomain;
                att.userDomain = this.userDomain;
                att.userDomainType = this.userDomainType;
                att.userTld = this.userTld;
                att.userTldType = this.userTldType;

                att.receivedDateTime = this.receivedDateTime;
                att.sentDateTime = this.sentDateTime;
                                
                att.deliveryStatus = this.deliveryStatus;
                att.EmailType = this.EmailType;
                att.attachmentOwnership = this.emailOwnership;
                // Worked out from the MIME type before a null type is replaced by "Unknown" below,
                // so it sees the null.
                att.mediaType = (int)Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Main.SpodUtil.GetFileTypeFromMimeType(att.contentType, null);

                att.attachmentContext = att.isInline ? (int)MessageAttachmentContext.InLine_Embeded : (int)MessageAttachmentContext.File_As_Link_or_Copy;
                att.processPuRule = att.includedInStats = enablePuRule;

                // Size in mebibytes: 3,145,728 bytes gives 3.0 and falls in R1To5MB. Exactly
                // 1,048,576 bytes gives 1.0, which is still R1MB because each upper bound is
                // inclusive.
                double Sizevalue = att.size / 1048576.0;
                if (att.contentType == null)
                    att.contentType = "Unknown";
                if (Sizevalue <= 1)
                {
                    att.sizeRange = AttachmentSize.R1MB;
                }
                else if (Sizevalue > 1 && Sizevalue <= 5)
                {
                    att.sizeRange = AttachmentSize.R1To5MB;
                }
                else if (Sizevalue > 5 && Sizevalue <= 10)
                {
                    att.sizeRange = AttachmentSize.R5To10MB;
                }
                else if (Sizevalue > 10 && Sizevalue <= 20)
                {
                    att.sizeRange = AttachmentSize.R10To20MB;
                }
                else if (Sizevalue > 20)
                {
                    att.sizeRange = AttachmentSize.R20MB;
                }

                // The Graph OData type is compared without regard to case; an empty or
                // unrecognised type leaves attachmentType unset.
                if (!String.IsNullOrEmpty(att.odatatype))
                {
                    if (string.Equals(att.odatatype, "#microsoft.graph.fileAttachment", StringComparison.OrdinalIgnoreCase))
                    {
                        att.attachmentType = (int)MessageAttachmentType.FileAttachment;
                        this.messageAttachmentType |= (int)MessageAttachmentType.FileAttachment;
                    }
                    else if (string.Equals(att.odatatype, "#microsoft.graph.itemAttachment", StringComparison.OrdinalIgnoreCase))
                    {
                        att.attachmentType = (int)MessageAttachmentType.ItemAttachment;
                        this.messageAttachmentType |= (int)MessageAttachmentType.ItemAttachment;
                    }
                    else if (string.Equals(att.odatatype, "#microsoft.graph.referenceAttachment", StringComparison.OrdinalIgnoreCase))
                    {
                        att.attachmentType = (int)MessageAttachmentType.ReferenceAttachment;
                        this.messageAttachmentType |= (int)MessageAttachmentType.ReferenceAttachment;
                    }
                }
                // Each attachment goes into the data cache on its own, after all of its fields
                // have been set.
                exchangeDataCache.Put<MessageAttachements>(att);
            }
        }

        public virtual void IncrementOrDecrementFlag(DateTime inputDateLocalTime, bool operation)
        {
            EmailFlagDateTime counter = FlagDateCache.Get(mailboxId, inputDateLocalTime);
            if (counter is null)
            {
                counter = new EmailFlagDateTime(this.tenantId, this.Guid, this.mailboxId, inputDateLocalTime);
            }
            counter.flagStart += 1;
            counter.flagDue += 1;
        }


        /// <summary>
        /// Maps a bulk level to a band: 0 gives 1, 1–3 give 2, 4–7 give 3 and 8–9 give 4. Null or
        /// any other value gives null.
        /// </summary>
        public virtual int? getBclRangeInfo(int? input)
        {
            if (input is null)
            {
                return null;
            }
            else if (input == 0)
            {
                return 1;
            }
            else if (input == 1 || input == 2 || input == 3)
            {
                return 2;
            }
            else if (input == 4 || input == 5 || input == 6 || input == 7)
            {
                return 3;
            }
            else if (input == 8 || input == 9)
            {
                return 4;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Maps a spam level to a band: -1 gives 1, 0–1 give 2, 5–6 give 3, 7–9 give 4 and 2–4 give
        /// 5. Null or any other value gives null. For example SCL 3 returns 5.
        /// </summary>
        public virtual int? getSclRangeInfo(int? input)
        {

            if (input is null)
            {
                return null;
            }
            else if (input == -1)
            {
                return 1;
            }
            else if (input == 0 || input == 1)
            {
                return 2;
            }
            else if (input == 5 || input == 6)
            {
                return 3;
            }
            else if (input == 7 || input == 8 || input == 9)
            {
                return 4;
            }
            else if (input == 2 || input == 3 || input == 4)
            {
                return 5;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a composite-authentication reason code to a description and writes the matching
        /// band 1 to 9 onto thisMessage. For example "109" falls in 100–199, giving band 5 and
        /// "Message passed authentication". Codes outside the listed values, such as 3 or 550,
        /// return null and leave the band unchanged.
        /// </summary>
        public virtual string getCompauthReasonInfo(string input, MailboxMessages thisMessage)
        {
            if (input.IsNullOrEmpty())
            {
                return null;
            }
            try
            {
                // Int32.Parse throws FormatException for a non-numeric code, which returns null
                // without logging.
                var compauth = Int32.Parse(input);
                // calculate count based on this
                if (compauth == 0) // Explicit auth failed (DMARC fail with p=quarantine or p=reject)
                {
                    thisMessage.compauthRange = 1;
                    return "Explicit authentication failed (e.g., DMARC fail with p=quarantine or p=reject).";
                }
                else if (compauth == 1) // Implicit auth failed (domain lack records or weaker policy)
                {
                    thisMessage.compauthRange = 2;
                    return "Implicit authentication failed (domain lacks records or has weaker policies)";
                }
                else if (compauth == 2) // Prohibited pair manually configured by admin
                {
                    thisMessage.compauthRange = 3;
                    return "Prohibited sender/domain pair, manually configured by admin";
                }
                else if (compauth == 10) // DMARC fail with p=quarantine or =reject(accepted domains, self to self)
                {
                    thisMessage.compauthRange = 4;
                    return " DMARC fail with p=reject or p=quarantine for accepted domains (self-to-self or intra-org spoofing).";
                }

                else if ((100 <= compauth && compauth <= 199) || (700 <= compauth && compauth <= 799))
                {
                    thisMessage.compauthRange = 5;
                    return "Message passed authentication";
                }
                else if (200 <= compauth && compauth <= 299)
                {
                    thisMessage.compauthRange = 6;
                    return "Message soft-passed implicit authentication";
                }
                else if (300 <= compauth && compauth <= 399)
                {
                    thisMessage.compauthRange = 7;
                    return " Message wasn't checked for composite authentication";
                }
                else if ((400 <= compauth && compauth <= 499) || (900 <= compauth && compauth <= 999))
                {
                    thisMessage.compauthRange = 8;
                    return "Message bypassed composite authentication";
                }
                else if (600 <= compauth && compauth <= 699)
                {
                    thisMessage.compauthRange = 9;
                    return "Implicit email authentication failed for accepted domains (self-to-self or intra-org spoofing)";
                }
                else
                {
                    return null;
                }
            }
            catch (FormatException )
            {
                return null;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Error while processing compauth Info in Authentication results of msg " + id, true);
                return null;
            }
        }

        /// <summary>
        /// Parses "key:value;key:value" text into a case-insensitive dictionary. Each entry splits
        /// at its first colon only, so values may contain colons. Entries without a colon or with a
        /// blank key or value are dropped, and a repeated key keeps its first value. A blank input
        /// gives an empty dictionary, and an exception is logged to both logs and gives null.
        /// </summary>
        public virtual Dictionary<string, string> SplitNameValuePair(string input)
        {
            try
            {                                
                if (string.IsNullOrWhiteSpace(input))
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // Split original input by ';' and filter empty entries
                var result = input
                                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                                .Select(pair => pair.Split(new[] { ':' }, 2))
                                .Where(parts => parts.Length == 2 &&
                                                !string.IsNullOrWhiteSpace(parts[0]) &&
                                                !string.IsNullOrWhiteSpace(parts[1]))
                                .GroupBy(parts => parts[0].Trim(), StringComparer.OrdinalIgnoreCase)
                                .Select(g => g.First())
                                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim(), StringComparer.OrdinalIgnoreCase);
                return result;                
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex," Error : Exception in Extracting Anti-Spam Headers for Email: "+ex.Message + " - input : " + input,true);
                ExchAnalyticsLogger.ExchErrorLog.Exception(ex, " Error : Exception in Extracting Anti-Spam Headers for Email: " + ex.Message + " - input : " + input, true);
                return null;
            }
        }

        /// <summary>
        /// Null for a missing key, which callers treat as "entry absent"; GetValueAsString below
        /// behaves the same way.
        /// </summary>
        public virtual string GetValue(Dictionary<string, string> Dict, string key)
        {
            if (Dict.TryGetValue(key, out string value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
        public virtual string GetValueAsString(Dictionary<string, string> Dict, string key)
        {
            if (Dict.TryGetValue(key, out string value))
            {
                return value;
            }
            else
            {
                return null;
            }
        }
       

        /// <summary>
        /// Checks the recipients for the three submission addresses and stops at the first one
        /// found. It then sets the report type from this message's deliveryStatus, adds bit 1024,
        /// targets ReporttoFm and sets the category for that address. Messages without such a
        /// recipient are returned unchanged, and the same object is returned for chaining.
        /// </summary>
        public virtual MailboxMessages computeReportedMessageTypeAndReason(MailboxMessages thisMessage)
        {
            foreach (string address in thisMessage.allRecipientsList)
            {
                if (address == "junk@office365.microsoft.com")
                {
                    if (this.deliveryStatus == (int)DeliveryStatus.Received) thisMessage.reportedEmailType = (int)ReportedEmailType.SubmissionNotices;
                    else thisMessage.reportedEmailType = (int)ReportedEmailType.UserSubmissions;

                    thisMessage.EmailType |= 1024;
                    thisMessage.reportSubmittedTo = (int)ReportSubmittedTo.ReporttoFm;
                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Junk;

                    break;
                }
                else if (address == "not_junk@office365.microsoft.com")
                {
                    if (this.deliveryStatus == (int)DeliveryStatus.Received) thisMessage.reportedEmailType = (int)ReportedEmailType.SubmissionNotices;
                    else thisMessage.reportedEmailType = (int)ReportedEmailType.UserSubmissions;

                    thisMessage.EmailType |= 1024;
                    thisMessage.reportSubmittedTo = (int)ReportSubmittedTo.ReporttoFm;
                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Not_Junk;

                    break;
                }
                else if (address == "phish@office365.microsoft.com")
                {
                    if (this.deliveryStatus == (int)DeliveryStatus.Received) thisMessage.reportedEmailType = (int)ReportedEmailType.SubmissionNotices;
                    else thisMessage.reportedEmailType = (int)ReportedEmailType.UserSubmissions;

                    thisMessage.EmailType |= 1024;
                    thisMessage.reportSubmittedTo = (int)ReportSubmittedTo.ReporttoFm;
                    thisMessage.reportSumbissionCategory = (int)ReportSumbissionCategory.Phishing;

                    break;
                }
            }
            return thisMessage;
        }

        /// <summary>
        /// Logs each problem that SplitNameValuePair would silently drop: empty segments, segments
        /// without a colon, blank keys or values, and repeated keys. A blank final segment, as left
        /// by a trailing semicolon, is not reported. It only logs and changes nothing.
        /// </summary>
        public static void DiagnoseInput(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    ExchAnalyticsLogger.ExchLog.Error(" Input is null or empty.=> [" + input + "]");
                    return;
                }

                // Split by ';'
                var segments = input.Split(';');

                var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var segment in segments)
                {
                    // Check for empty segments (double semicolon or leading/trailing ;)
                    if (string.IsNullOrWhiteSpace(segment) && segment != segments.Last())
                    {
                        ExchAnalyticsLogger.ExchLog.Error(" Empty segment detected (double semicolon ';;') => [" + input + "]");
                        continue;
                    }

                    // Splits at the first colon only, matching SplitNameValuePair, so a value
                    // containing colons is not reported.
                    var parts = segment.Split(':', 2);
                    if (parts.Length < 2)
                    {
                        ExchAnalyticsLogger.ExchLog.Error($" Missing ':' in segment -> \"{segment}\" => [{input}]");
                        continue;
                    }

                    var key = parts[0].Trim();
                    var value = parts[1].Trim();

                    if (string.IsNullOrWhiteSpace(key))
                    {
                        ExchAnalyticsLogger.ExchLog.Error($" Empty key found -> \"{segment}\" => [{input}]");
                    }
                    else if (string.IsNullOrWhiteSpace(value))
                    {
                        ExchAnalyticsLogger.ExchLog.Error($" Empty value for key '{key}' -> \"{segment}\" => [{input}]");
                    }
                    else if (!seenKeys.Add(key))
                    {
                        ExchAnalyticsLogger.ExchLog.Error($" Duplicate key detected -> \"{key}\" => [{input}]");
                    }
                    else
                    {
                        // Valid key-value pair found
                    }
                }
            }
            catch (Exception Ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($"Exception : {Ex}");
                ExchAnalyticsLogger.ExchLog.Error("Check this Case => Input : [" + input + "]");
            }
           
        }

        /// <summary>
        /// Extracts the http links from the collected HTML body, ignoring any signature block. It
        /// counts them, records their hosts and builds a MessageLinks entry for each link that has
        /// a host. Any failure is logged and leaves the link fields as far as they got.
        /// </summary>
        public static  void processBodyAndClassifyLinks(MailboxMessages thisMessage)
        {
            try
            {
                HashSet<string> domainsInLink = new HashSet<string>();
                StringBuilder sb = new StringBuilder();
                // Matches href values in double quotes or, unquoted, up to the next whitespace;
                // single-quoted values fall under the unquoted form and keep their quotes.
                Regex linkRegex = new Regex(@"href\s*=\s*(?:""(?<url>[^""]*)""|(?<url>\S+))", RegexOptions.IgnoreCase);
                // It is never reset, so every link after the first safelink host is also passed to
                // MessageLinks.Transform as safe.
                bool allPresentLinksAreSafe = false; // True if SafeLink is determined for atleast one link in the body;
                string contentBody = thisMessage.uniqueBody_content;
                // Only the text before the first signature div is searched, so links in the
                // signature are not counted.
                contentBody = RemoveSignatureFromBody(contentBody);



                // Apply regex to the cleaned content
                Match match = linkRegex.Match(contentBody);

                while (match.Success)
                {
                    string originalUrl = match.Groups["url"].Value;
                    // The URL is HTML-decoded and then URL-decoded, so "&amp;" and "%2F" forms are
                    // compared as plain text.
                    string urlSafe = Uri.UnescapeDataString(WebUtility.HtmlDecode(originalUrl));
                    // Matches both http and https; mailto, relative and anchor links are skipped
                    // and not counted.
                    if (urlSafe.StartsWith("http"))
                    {
                        thisMessage.linkCount++;
                        string host = null;
                        try
                        {
                            // A link that is not a valid absolute URI still counts and is appended
                            // to links, but it adds no host or MessageLinks entry.
                            Uri uri = new Uri(urlSafe);
                                host = uri.Host;
                        }
                        catch (Exception ex)
                        {
                            ExchAnalyticsLogger.ExchLog.Exception(ex, "unable to extract HostName from link : " + urlSafe, true);
                        }
                        // Process Domain Calssification
                        if (!host.IsNullOrEmpty())
                        {
                            // A safelink wrapper host is replaced by the host of the wrapped
                            // address taken from its url= parameter. If that address cannot be
                            // parsed, the wrapper host is kept.
                            if (host.Contains("safelink"))
                            {
                                allPresentLinksAreSafe = true;
                                Regex r = new Regex(@"url=(.*?)&", RegexOptions.IgnoreCase);
                                Match m = r.Match(urlSafe);
                                if (m.Success)
                                {
                                    urlSafe = m.Value.Substring(4, m.Value.Length - 5 - 4);
                                    try
                                    {
                                        Uri uri = new Uri(urlSafe);
                                        host = uri.Host;
                                    }
                                    catch (Exception ex)
                                    {
                                        ExchAnalyticsLogger.ExchLog.Exception(ex, "unable to extract HostName from link : " + urlSafe, true);
                                    }
                                }
                            }

                            // Add All Domains/hosts into domainsInLink
                            domainsInLink.Add(host);
                            // Add more information for each link into LinkInfo List
                            MessageLinks link = new MessageLinks().Transform(thisMessage, urlSafe, host, allPresentLinksAreSafe);
                            // MessageLinks.Transform may return null, in which case the link is
                            // simply not listed.
                            if (link != null)
                                thisMessage.allLinkInfo.Add(link);
                        }


                        // Each link is written with a trailing comma, so the stored text always
                        // ends with one when any link was found.
                        sb.Append(urlSafe).Append(',');
                    }

                    match = match.NextMatch();
                }
                // Appends to any existing links value instead of replacing it.
                if (sb.Length > 0)
                    thisMessage.links = (thisMessage.links ?? string.Empty) + sb.ToString();

                // Both JSON fields become null when nothing was found, so an empty array is never
                // stored.
                thisMessage.domainsInLinks = domainsInLink.Count > 0 ? JsonConvert.SerializeObject(domainsInLink) : null;
                thisMessage.LinksInfoJson = thisMessage.allLinkInfo.Count > 0 ? JsonConvert.SerializeObject(thisMessage.allLinkInfo) : null;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex,"Exception in recognizing & classifying links from email body",true);
            }
        }

        /// <summary>
        /// Returns the body up to and including the opening x_Signature div tag, or the whole body
        /// when no such tag is found. The pattern accepts escaped quotes and backslashes around the
        /// id value.
        /// </summary>
        public static string RemoveSignatureFromBody(string body)
        {

            // This keeps everything before the first x_Signature div. Groups[0] includes the div
            // tag itself. Since '.' also crosses newlines here, line breaks before the signature
            // do not stop the match.
            Regex regex = new Regex(@"^(.*?)<div\s+id=\\*['""""']x_Signature['""""']?\\*[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            Match match = regex.Match(body);

            if (match.Success)
            {
                string extractedContent = match.Groups[0].Value;
                return extractedContent;
            }
            return body;


        }

       
        #region Flag Methods

        /// <summary>
        /// Adds one message's flag to the per-day counters of its mailbox, keyed by local calendar
        /// day. Flagged messages with start and due dates count on those days, and completed
        /// messages count on their completion day. Each changed counter goes back through
        /// FlagDateCache.UpdateCache, which also receives modifiedEmailFlagDate. Other statuses, or
        /// missing dates, add nothing.
        /// </summary>
        public static void HandlingFlaggedMessage(MailboxMessages Message, HashSet<DateTime> modifiedEmailFlagDate)
        {
            // relevant for flagged and completed only 
            if (Message.flagStatus == (int)FlagStatus.flagged || Message.flagStatus == (int)FlagStatus.complete)
            {
                //If the start and due date is present then increase the both counter - as its same date
                if (Message.flagStatus == (int)FlagStatus.flagged && Message.flagStartDateTime.HasValue && Message.flagDueDateTime.HasValue)
                {
                    // When start and due fall on the same UTC date, one counter gets both
                    // increments; otherwise two separate counters are updated.
                    if (Message.flagStartDateTimeInUtc.Value.Date == Message.flagDueDateTimeInUtc.Value.Date)
                    {
                        #region single-Update of StartDate and DueDate: Create or Update counter, if created then Increment All are 1
                        // Counters are looked up by the local date of the UTC time; a missing
                        // counter is created for this mailbox.
                        var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagStartDateTimeInUtc.Value.ToLocalTime().Date);

                        if (Counter is null)
                        {
                            Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagStartDateTimeInUtc.Value);
                        }
                        Counter.flagStart += 1;
                        Counter.flagDue += 1;
                        FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                        #endregion
                    }
                    else
                    {
                        #region Separate-update of StartDate and DueDate - done differently coz time can be in different days
                        var StartCounter = FlagDateCache.Get(Message.mailboxId, Message.flagStartDateTimeInUtc.Value.ToLocalTime().Date);

                        if (StartCounter is null)
                        {
                            StartCounter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagStartDateTimeInUtc.Value);
                        }
                        StartCounter.flagStart += 1;
                        FlagDateCache.UpdateCache(StartCounter, modifiedEmailFlagDate);

                        var DueCounter = FlagDateCache.Get(Message.mailboxId, Message.flagDueDateTimeInUtc.Value.ToLocalTime().Date);

                        if (DueCounter is null)
                        {
                            DueCounter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagDueDateTimeInUtc.Value);
                        }
                        DueCounter.flagDue += 1;
                        FlagDateCache.UpdateCache(DueCounter, modifiedEmailFlagDate);
                        #endregion
                    }


                }
                else if (Message.flagStatus == (int)FlagStatus.complete && Message.flagCompletedDateTime.HasValue)
                {
                    #region Completed Date:  Single counter with flagcomplete correctly assigned

                    // Only the completion counter changes for a completed message; its start and
                    // due dates are not counted here.
                    var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value.ToLocalTime().Date);
                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value);
                    }
                    Counter.flagComplete += 1;
                    FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                    #endregion
                }
            }
        }

        /// <summary>
        /// Moves counters when a known message's flag dates change. For each changed kind, the old
        /// copy's day loses one and the new copy's day gains one. For example, a due date moved
        /// from Monday to Friday gives Monday flagDue −1 and Friday flagDue +1. A counter that
        /// reaches empty is removed instead of updated.
        /// </summary>
        public static void HandlingFlagTimeModifications(MailboxMessages OldMessage, MailboxMessages Message, HashSet<DateTime> modifiedEmailFlagDate, bool Changed_StartDateTimeOrZone, bool Changed_DueDateTimeOrZone, bool Changed_CompletedDateTimeOrZone)
        {
            /* If the flag dates are added to a flagged message or modified, we need to remove the dates -1 for original one and +1 from the new one */
            #region Only Changed Start Date - rectification for starttimezone / start date / start datetime


            if (Changed_StartDateTimeOrZone)
            {

                #region Rectification - Removing the counter Start -1 from old message
                // A missing old date means nothing was counted before, so only the addition below
                // runs.
                if (OldMessage.flagStartDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(OldMessage.mailboxId, OldMessage.flagStartDateTimeInUtc.Value.ToLocalTime().Date);

                    //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(OldMessage.tenantId, OldMessage.Guid, OldMessage.mailboxId, OldMessage.flagStartDateTimeInUtc.Value);
                        ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                    }
                    Counter.flagStart -= 1;
                    // CheckAndRemoveEmptyDate reports whether it removed the counter; only a
                    // counter that still holds values is written back.
                    var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                    if(!isCounterRemoved)FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
                #region Addition of counter start +1 with modified date to message instance
                // A cleared new date only removes the old count and adds nothing.
                if (Message.flagStartDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(Message.mailboxId,Message.flagStartDateTimeInUtc.Value.ToLocalTime().Date);

                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagStartDateTimeInUtc.Value);
                    }
                    Counter.flagStart += 1;
                    FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
            }
            #endregion
            #region Only Changed DueDate - rectification for starttimezone / start date / start datetime
            // Due-date changes follow the same take-away-then-add steps, on the flagDue count.
            if (Changed_DueDateTimeOrZone)
            {

                #region Rectification - Removing the counter due -1 from old message
                if (OldMessage.flagDueDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(OldMessage.mailboxId, OldMessage.flagDueDateTimeInUtc.Value.ToLocalTime().Date);

                    //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(OldMessage.tenantId, OldMessage.Guid, OldMessage.mailboxId, OldMessage.flagDueDateTimeInUtc.Value);
                        ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                    }
                    Counter.flagDue -= 1;
                    var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                    if (!isCounterRemoved) FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
                #region Addition of counter due +1 with modified date to message instance
                if (Message.flagDueDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagDueDateTimeInUtc.Value.ToLocalTime().Date);

                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagDueDateTimeInUtc.Value);
                    }
                    Counter.flagDue += 1;
                    FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
            }
            #endregion
            #region Only Changed CompleteDateTime - rectification for starttimezone / start date / start datetime

            // Completion-date changes follow the same steps, on the flagComplete count.
            if (Changed_CompletedDateTimeOrZone)
            {
                #region Rectification - Removing the counter complete -1 from old message
                if (OldMessage.flagCompleteDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(OldMessage.mailboxId, OldMessage.flagCompleteDateTimeInUtc.Value.ToLocalTime().Date);

                    //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(OldMessage.tenantId, OldMessage.Guid, OldMessage.mailboxId, OldMessage.flagCompleteDateTimeInUtc.Value);
                        ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                    }
                    Counter.flagComplete -= 1;
                    var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                    if (!isCounterRemoved) FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
                #region Addition of counter complete +1 with modified date to message instance
                if (Message.flagCompleteDateTimeInUtc.HasValue)
                {
                    var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value.ToLocalTime().Date);

                    if (Counter is null)
                    {
                        Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value);
                    }
                    Counter.flagComplete += 1;
                    FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Takes a permanently deleted message's dates out of the per-day counters. Transform
        /// passes the cached copy here, since its dates are the ones counted before. Each present
        /// date gives one decrement, and a counter left empty is removed instead of written back.
        /// </summary>
        public static void HandlingPermanentlyDeletedFlaggedMessage(MailboxMessages Message, HashSet<DateTime> modifiedEmailFlagDate)
        {
            

            // A missing counter is created and logged before the decrement, so the cache ends up
            // with a negative count for that day.
            if (Message.flagStartDateTimeInUtc.HasValue)
            {
                var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagStartDateTimeInUtc.Value.ToLocalTime().Date);

                //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                if (Counter is null)
                {
                    Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagStartDateTimeInUtc.Value);
                    ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                }
                Counter.flagStart -= 1;
                var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                if (!isCounterRemoved) FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
            }
            if (Message.flagDueDateTimeInUtc.HasValue)
            {
                var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagDueDateTimeInUtc.Value.ToLocalTime().Date);

                //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                if (Counter is null)
                {
                    Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagDueDateTimeInUtc.Value);
                    ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                }
                Counter.flagDue -= 1;
                var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                if (!isCounterRemoved) FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
            }
            if (Message.flagCompleteDateTimeInUtc.HasValue)
            {
                var Counter = FlagDateCache.Get(Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value.ToLocalTime().Date);

                //Counter is not supposed to be null - If the message has due date - we suppost to add the counter with values during initial start
                if (Counter is null)
                {
                    Counter = new EmailFlagDateTime(Message.tenantId, Message.Guid, Message.mailboxId, Message.flagCompleteDateTimeInUtc.Value);
                    ExchAnalyticsLogger.ExchLog.Info($"Cache is missing - creating");
                }
                Counter.flagComplete -= 1;
                var isCounterRemoved = FlagDateCache.CheckAndRemoveEmptyDate(Counter);
                if (!isCounterRemoved) FlagDateCache.UpdateCache(Counter, modifiedEmailFlagDate);
            }
        }
        #endregion

        /// <summary>
        /// The reply bits (OR-ed into replyType) under the names ProcessReplyTime uses; each member is
        /// the ReplyEmailType bit of that name. The first, shortest and longest marks are one bit each
        /// for both directions: ProcessReplyTime sets them only on messages of the direction named.
        /// </summary>
        public enum ReplyTypeFlags
        {
            NONE = ReplyEmailType.None,
            SENT = ReplyEmailType.ReplySent,
            RECE = ReplyEmailType.ReplyReceived,
            EXTERNAL = ReplyEmailType.ExternalReply,
            INTERNAL = ReplyEmailType.InternalReply,
            FIRST_SENT = ReplyEmailType.FirstReply,
            FRIST_RECE = ReplyEmailType.FirstReply,
            SHORT_SENT = ReplyEmailType.FastestReply,
            SHORT_RECE = ReplyEmailType.FastestReply,
            LONG_SENT = ReplyEmailType.slowestReply,
            LONG_RECE = ReplyEmailType.slowestReply
        }
    }
}
