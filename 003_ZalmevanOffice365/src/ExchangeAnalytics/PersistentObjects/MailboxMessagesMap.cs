/*
 * Maps the MailboxMessages entity onto a relational table through NHibernate's by-code
 * ClassMapping, and creates indexes on that table in two separately tracked batches. The table
 * name is computed once in a static field that the constructor and both index methods read, so the
 * mapped table and the indexed table share one name. The constructor declares a three-part key and
 * then one column per property, giving many of them an explicit length of 4001. Each index method
 * runs its steps through a BatchExecutionTracker and returns true only when that tracker reports
 * no pending task.
 */
namespace Zalmevan.Office365.ExchangeAnalytics.PersistentObjects

{
    using Zalmevan.Common.Utils;
    using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
    using Zalmevan.ProductCore.Essentials.Tracking;
    using Zalmevan.ProductCore.Persistence;
    using NHibernate.Mapping.ByCode;
    using NHibernate.Mapping.ByCode.Conformist;

    /// <summary>
    /// Holds no instance state. The whole mapping is declared by the calls in the constructor, and
    /// the static members expose the table name and the index setup for that same table.
    /// </summary>
    public class MailboxMessagesMap : ClassMapping<MailboxMessages>

    {
        /// <summary>
        /// The name is "Email_" followed by the MailboxMessages type name passed through
        /// CamelCaseToUnderscroreCase, so renaming the entity class renames the table. As a static
        /// field it is set before the constructor or either index method runs, and every index key
        /// below is built by appending a suffix to it.
        /// </summary>
        public static string tableName=
            $"Email_{typeof(MailboxMessages).Name.CamelCaseToUnderscroreCase()}";

        /// <summary>
        /// Each call registers one piece of the mapping: first the table, then the composite key,
        /// then the ordinary columns.
        /// </summary>
        public MailboxMessagesMap()

        {

            // Uses the same computed name that CreateIndexes and CreateIndexesForConversation
            // later pass to DBService.CreateIndex.
            Table(tableName);


            // The key is the triple of tenantId, mailboxId and id, so the same id may be stored
            // once per mailbox and tenant, and a lookup by id alone does not identify a row. These
            // three are mapped only here and must not also appear in a Property call below, or
            // NHibernate will see a repeated column.
            ComposedId(map =>

            {

                map.Property(x => x.tenantId);

                map.Property(x => x.mailboxId);

                map.Property(x => x.id);

            });


            // Length 4001 is set on each property separately rather than once for the class, so a
            // new property added below needs its own Length call to get the same size as its
            // neighbours.
            Property(x => x.odatacontext, mapping => { mapping.Length(4001); });

            Property(x => x.odataetag, mapping => { mapping.Length(4001); });

            Property(x => x.odatatype, mapping => { mapping.Length(4001); });

            Property(x => x.Guid, mapping => { mapping.Length(4001); });

            Property(x => x.exchangeGuid, mapping => { mapping.Length(4001); });

            Property(x => x.parentFolderId, mapping => { mapping.Length(4001); });

            Property(x => x.parentFolderName, mapping => { mapping.Length(4001); });

            Property(x => x.parentFolderWellKnownName, mapping => { mapping.Length(4001); });

            // Properties mapped without a mapping lambda, like this one and the date, flag and
            // count columns that follow, take the column type and size NHibernate derives from the
            // property's .NET type.
            Property(x => x.parentFolderType);

            Property(x => x.parentFolderVisibility);

            Property(x => x.createdDateTime);

            Property(x => x.lastModifiedDateTime);

            Property(x => x.receivedDateTime);

            Property(x => x.sentDateTime);

            Property(x => x.changeKey, mapping => { mapping.Length(4001); });

            Property(x => x.hasAttachments);

            Property(x => x.internetMessageId, mapping => { mapping.Length(4001); });

            Property(x => x.subject, mapping => { mapping.Length(4001); });

            Property(x => x.bodyPreview, mapping => { mapping.Length(4001); });

            Property(x => x.importanceFlag, mapping => { mapping.Length(4001); });

            Property(x => x.sensitivityFlag, mapping => { mapping.Length(4001); });

            Property(x => x.conversationId, mapping => { mapping.Length(4001); });

            Property(x => x.conversationIndex, mapping => { mapping.Length(4001); });

            Property(x => x.isDeliveryReceiptRequested);

            Property(x => x.isReadReceiptRequested);

            Property(x => x.isRead);

            Property(x => x.webLink, mapping => { mapping.Length(4001); });

            Property(x => x.emailCategories, mapping => { mapping.Length(4001); });

            Property(x => x.toRecipientsName, mapping => { mapping.Length(4001); });

            Property(x => x.toRecipientsAddress, mapping => { mapping.Length(4001); });

            Property(x => x.uniqueToRecipientsDomain, mapping => { mapping.Length(4001); });

            Property(x => x.ccRecipientsName, mapping => { mapping.Length(4001); });

            Property(x => x.ccRecipientsAddress, mapping => { mapping.Length(4001); });

            Property(x => x.uniqueCcRecipientsDomain, mapping => { mapping.Length(4001); });

            Property(x => x.bccRecipientsName, mapping => { mapping.Length(4001); });

            Property(x => x.bccRecipientsAddress, mapping => { mapping.Length(4001); });

            Property(x => x.uniqueBccRecipientsDomain, mapping => { mapping.Length(4001); });


            Property(x => x.replyToName, mapping => { mapping.Length(4001); });

            Property(x => x.replyToAddress, mapping => { mapping.Length(4001); });


            Property(x => x.userAddress, mapping => { mapping.Length(4001); });

            Property(x => x.userRootDomain, mapping => { mapping.Length(4001); });

            Property(x => x.userDomain, mapping => { mapping.Length(4001); });

            Property(x => x.userTld, mapping => { mapping.Length(4001); });

            Property(x => x.userTldType, mapping => { mapping.Length(4001); });

            Property(x => x.allRecipients, mapping => { mapping.Length(4001); });

            Property(x => x.allRecipientsDomains, mapping => { mapping.Length(4001); });

            Property(x => x.allRecipientsRootDomains, mapping => { mapping.Length(4001); });

            Property(x => x.allRecipientsTld, mapping => { mapping.Length(4001); });

            Property(x => x.allRecipientsTldType, mapping => { mapping.Length(4001); });


            Property(x => x.flagStatus, mapping => { mapping.Length(4001); });

            Property(x => x.flagDueDateTime);

            Property(x => x.flagDueTimeZone, mapping => { mapping.Length(4001); });

            Property(x => x.flagStartDateTime);

            Property(x => x.flagStartTimeZone, mapping => { mapping.Length(4001); });

            Property(x => x.flagCompletedDateTime);

            Property(x => x.flagCompletedTimeZone, mapping => { mapping.Length(4001); });


            Property(x => x.flagStartDateTimeInUtc);

            Property(x => x.flagDueDateTimeInUtc);

            Property(x => x.flagCompleteDateTimeInUtc);


            Property(x => x.body_contentType, mapping => { mapping.Length(4001); });

            Property(x => x.body_content, mapping => { mapping.Length(4001); });

            Property(x => x.uniqueBody_contentType, mapping => { mapping.Length(4001); });

            Property(x => x.uniqueBody_content, mapping => { mapping.Length(4001); });


            Property(x => x.senderName, mapping => { mapping.Length(4001); });

            Property(x => x.senderAddress, mapping => { mapping.Length(4001); });

            Property(x => x.fromName, mapping => { mapping.Length(4001); });

            Property(x => x.fromAddress, mapping => { mapping.Length(4001); });


            Property(x => x.messageAttachmentContext);

            Property(x => x.messageAttachmentType);

            Property(x => x.hasAnyAttachments);

            Property(x => x.allAttachmentsCount);

            Property(x => x.normalAttachmentCount);

            Property(x => x.inlineAttachmentCount);

            Property(x => x.allAttachmentSize);

            Property(x => x.normalAttachmentSize);

            Property(x => x.inlineAttachmentSize);


            Property(x => x.toRecipientCount);

            Property(x => x.ccRecipientCount);

            Property(x => x.bccRecipientCount);

            Property(x => x.allRecipientsCount);

            Property(x => x.toRecipientsDomainCount);

            Property(x => x.ccRecipientsDomainCount);

            Property(x => x.bccRecipientsDomainCount);

            Property(x => x.allRecipientsDomainsCount);


            Property(x => x.delegateUpn, mapping => { mapping.Length(4001); });

            Property(x => x.delegateType, mapping => { mapping.Length(4001); });

            Property(x => x.delegationEventAuditId, mapping => { mapping.Length(4001); });


            Property(x => x.senderSentTime);

            Property(x => x.senderSentTimeoffset, mapping => { mapping.Length(4001); });


            Property(x => x.EmailSize);

            Property(x => x.EmailType);

            Property(x => x.replyType);

            Property(x => x.reportedEmailType);


            Property(x => x.eventInternetMessageId, mapping => { mapping.Length(4001); });

            Property(x => x.eventMessageSubject, mapping => { mapping.Length(4001); });

            Property(x => x.reportSubmittedTo);

            Property(x => x.reportSumbissionCategory);


            Property(x => x.linkCount);

            Property(x => x.links, mapping => { mapping.Length(4001); });

            Property(x => x.domainsInLinks, mapping => { mapping.Length(4001); });

            Property(x => x.LinksInfoJson, mapping => { mapping.Length(4001); });



            Property(x => x.InternetMessageHeadersExist);

            Property(x => x.spf);

            Property(x => x.dkim);

            Property(x => x.dkimReason, mapping => { mapping.Length(4001); });

            Property(x => x.domainIdentifiedInDKIM, mapping => { mapping.Length(4001); });

            Property(x => x.dmarc);

            Property(x => x.actionOnDmarcResult);

            Property(x => x.compauth);

            Property(x => x.compauthReason);

            Property(x => x.compauthReasonBinary);


            Property(x => x.header_scl);  //As value can be NULL

            Property(x => x.header_bcl, mapping => { mapping.Length(4001); });

            Property(x => x.header_cip, mapping => { mapping.Length(4001); });

            Property(x => x.header_ctry, mapping => { mapping.Length(4001); });

            Property(x => x.header_lang, mapping => { mapping.Length(4001); });

            Property(x => x.header_cat, mapping => { mapping.Length(4001); });

            Property(x => x.header_dir, mapping => { mapping.Length(4001); });

            Property(x => x.header_h, mapping => { mapping.Length(4001); });

            Property(x => x.header_ipv, mapping => { mapping.Length(4001); });

            Property(x => x.header_ptr, mapping => { mapping.Length(4001); });

            Property(x => x.header_sfs, mapping => { mapping.Length(4001); });

            Property(x => x.header_sfv, mapping => { mapping.Length(4001); });

            Property(x => x.header_srv, mapping => { mapping.Length(4001); });

            Property(x => x.header_sfty, mapping => { mapping.Length(4001); });

            Property(x => x.pcl);

            Property(x => x.headerSclRange);  //As value can be NULL

            Property(x => x.headerBclRange);  //As value can be NULL

            Property(x => x.compauthReasonInfo);

            Property(x => x.compauthRange);


            Property(x => x.autoResponseType, mapping => { mapping.Length(4001); });

            Property(x => x.autoResponseCategory, mapping => { mapping.Length(4001); });

            Property(x => x.headerATP, mapping => { mapping.Length(4001); });

            Property(x => x.contentClass, mapping => { mapping.Length(4001); });


            Property(x => x.recipientReplyStatus);

            Property(x => x.deliveryStatus);

            Property(x => x.isForwarded);

            Property(x => x.isCatagorized);

            Property(x => x.emailInferenceClassification);

            Property(x => x.deletedMessage);

            Property(x => x.messageDeletionStatus);

            Property(x => x.composeTime);

            Property(x => x.AnsweredAfter);

            Property(x => x.replyToEmaiId, mapping => { mapping.Length(4001); });

            Property(x => x.replyCount);

            Property(x => x.readDateTime);

            Property(x => x.replyToEmailTime);

            Property(x => x.UnreadActionCount);

            Property(x => x.readTime);     //As value can be NULL

            Property(x => x.timeToRead);     //As value can be NULL

            Property(x => x.convoThreadTopic, mapping => { mapping.Length(4001); });

            Property(x => x.convoReferences, mapping => { mapping.Length(4001); });

            Property(x => x.inReplyTo, mapping => { mapping.Length(4001); });

            Property(x => x.ChildLevel, mapping => { mapping.Length(4001); });

            Property(x => x.ChildSequenceId, mapping => { mapping.Length(4001); });

            Property(x => x.ChildParentSequenceId, mapping => { mapping.Length(4001); });

            Property(x => x.MoveTypeEnum, mapping => { mapping.Length(4001); });

            Property(x => x.MoveType, mapping => { mapping.Length(4001); });

            Property(x => x.isNeedToAddReplyTime);

            Property(x => x.senderDomain, mapping => { mapping.Length(4001); });

            Property(x => x.senderDomainType);

            Property(x => x.senderAddressRootDomian, mapping => { mapping.Length(4001); });

            Property(x => x.senderTld, mapping => { mapping.Length(4001); });

            Property(x => x.senderTldType, mapping => { mapping.Length(4001); });

            Property(x => x.fromDomain, mapping => { mapping.Length(4001); });

            Property(x => x.fromAddressRootDomian, mapping => { mapping.Length(4001); });

            Property(x => x.fromTld, mapping => { mapping.Length(4001); });

            Property(x => x.fromTldType, mapping => { mapping.Length(4001); });

            Property(x => x.mailCount);


            Property(x => x.restId, mapping => { mapping.Length(4001); });

            Property(x => x.restIdEncoded, mapping => { mapping.Length(4001); });

            Property(x => x.parentFolderIdEncoded, mapping => { mapping.Length(4001); });

            Property(x => x.unsubscribeLink, mapping => { mapping.Length(4001); });

            Property(x => x.language, mapping => { mapping.Length(4001); });

            Property(x => x.country, mapping => { mapping.Length(4001); });

            Property(x => x.headerToReceipientAddress, mapping => { mapping.Length(4001); });

            Property(x => x.isOriginalMessage);

            Property(x => x.emailOwnership);

            Property(x => x.includedInStats);

            // The last mapped column; it has no length set and is not part of any index created by
            // the methods below.
            Property(x => x.updatedTime);

        }

        /// <summary>
        /// Creates three single-column indexes, on conversationId, conversationIndex and
        /// isNeedToAddReplyTime. When its tracker has nothing pending it returns true at once;
        /// otherwise it hands each index to tracker.Execute under a key, calls Done, and returns
        /// whether anything is still pending.
        /// </summary>
        public static bool CreateIndexesForConversation()
        {
            // The tracker name differs from the one in CreateIndexes, so each method reads and
            // updates its own set of pending tasks.
            var tracker = new BatchExecutionTracker("DBIndex_MailboxMessages_Conversation");
            // Returning here skips every Execute call and the log line, so a repeated call after
            // all tasks are done does not call DBService.CreateIndex.
            if (!tracker.HasAnyPendingTask())
                return true;

            // Each key is tableName plus a suffix written by hand, while the indexed column is
            // computed from the property name with CamelCaseToUnderscroreCase; renaming
            // conversationId means changing both the key text and the string here. The column list
            // holds one name per entry.
            tracker.Execute(tableName + "_conversation_id", () => DBService.CreateIndex(tableName, new() { "conversationId".CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_conversation_index", () => DBService.CreateIndex(tableName, new() { "conversationIndex".CamelCaseToUnderscroreCase() }));
            // The isNeedToAddReplyTime column gets a single-column index only in this method;
            // CreateIndexes uses it instead as the filter of a partial index.
            tracker.Execute(tableName + "_is_need_to_add_reply_time", () => DBService.CreateIndex(tableName, new() { "isNeedToAddReplyTime".CamelCaseToUnderscroreCase() }));

            // Done is called after every Execute call and before the pending check, so the check
            // sees the tracker's state once this batch is closed.
            tracker.Done();
            // A false result means the tracker still reports a pending task after this pass; the
            // value is both logged and returned to the caller.
            bool isIndexd = !tracker.HasAnyPendingTask();
            // Both methods log with the same text, so this line alone does not tell which batch
            // produced it.
            ExchAnalyticsLogger.ExchLog.Info($"DBIndex Status: {isIndexd}");
            return isIndexd;
        }

        /// <summary>
        /// Creates the general indexes: single-column ones on conversationId and on three date
        /// columns, plus one two-column partial index on tenantId and mailboxId. It follows the
        /// same steps and return rule as CreateIndexesForConversation, with a tracker of its own.
        /// </summary>
        public static bool CreateIndexes()
        {
            var tracker = new BatchExecutionTracker("DBIndex_MailboxMessages");
            if (!tracker.HasAnyPendingTask())
                return true;

            // The key tableName + "_conversation_id" and its column also appear in
            // CreateIndexesForConversation; since the two trackers are separate, finishing this
            // step in one batch is not recorded in the other.
            tracker.Execute(tableName + "_conversation_id", () => DBService.CreateIndex(tableName, new() { "conversationId".CamelCaseToUnderscroreCase() }));
            // The three date/time columns each get their own single-column index rather than one
            // combined index.
            tracker.Execute(tableName + "_last_modified_date_time", () => DBService.CreateIndex(tableName, new() { "lastModifiedDateTime".CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_sent_date_time", () => DBService.CreateIndex(tableName, new() { "sentDateTime".CamelCaseToUnderscroreCase() }));
            tracker.Execute(tableName + "_received_date_time", () => DBService.CreateIndex(tableName, new() { "receivedDateTime".CamelCaseToUnderscroreCase() }));
            // Columns are listed tenantId first, then mailboxId, and the whereCondition limits the
            // index to rows whose isNeedToAddReplyTime column equals true, so rows where that
            // column is false or null are not in it. The key name does not mention this filter.
            tracker.Execute(tableName + "_tenant_id_mailbox_id", () => DBService.CreateIndex(tableName, new() { "tenantId".CamelCaseToUnderscroreCase(), "mailboxId".CamelCaseToUnderscroreCase() }, whereCondition: "isNeedToAddReplyTime".CamelCaseToUnderscroreCase() + " = true"));

            tracker.Done();
            // As in the other method, the result is true only when no task is pending after Done.
            bool isIndexd = !tracker.HasAnyPendingTask();
            ExchAnalyticsLogger.ExchLog.Info($"DBIndex Status: {isIndexd}");
            return isIndexd;
        }
    }
}
