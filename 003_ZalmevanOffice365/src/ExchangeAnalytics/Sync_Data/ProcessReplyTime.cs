/*
 * Computes reply-time and conversation statistics for one Exchange mailbox's stored messages and
 * writes them back through NHibernate. computeReplyTime pages through conversations that still
 * have messages flagged isNeedToAddReplyTime, 200 conversation ids at a time. For each page it
 * loads every eligible message of those conversations, sorted by conversationId, and hands them to
 * ProcessMessagesForReplyTime, which cuts them into per-conversation runs for ProcessInfo.
 * ProcessInfo links each reply to its parent, sets reply flags and response times on the messages
 * and rebuilds the conversation's ConversationStats; changed objects collect in the instance sets
 * processedMessages and processedConvoStats. updateData bulk-saves both sets after each page,
 * clears them on success and runs PuRuleExecution for saved replies. The page query has no offset,
 * so the loop only advances because each saved page unflags its messages.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    /// <summary>
    /// Instance fields carry pending writes between ProcessInfo, UpdateReplyType and updateData, so
    /// a run that returns false early leaves its unsaved objects in them for the next call on the
    /// same instance.
    /// </summary>
    public class ProcessReplyTime
    {
        /// <summary>
        /// Messages changed during the current page and awaiting updateData's bulk save; updateData
        /// clears it only after a successful write, so a failed write leaves them here.
        /// </summary>
        HashSet<MailboxMessages> processedMessages = new HashSet<MailboxMessages>();
        /// <summary>
        /// Conversation statistics awaiting a save; entries survive a failed save in updateData and
        /// are written again with the next page or by the final save in computeReplyTime.
        /// </summary>
        HashSet<ConversationStats> processedConvoStats = new HashSet<ConversationStats>();
        /// <summary>
        /// Well-known folder names whose messages are left out of both message queries; a message
        /// whose folder name is null is still included.
        /// </summary>
        private List<string> folderToIgnore = FolderSync.FoldersWithDuplicateEmails.ToList();

        /// <summary>
        /// Returns true when every page was grouped and saved, false on cancellation, an exception,
        /// an empty message fetch or a failed write. isInitialSync skips reading stored
        /// ConversationStats, so every conversation gets a fresh stats object built from its first
        /// message.
        /// </summary>
        public bool computeReplyTime(ExchangeMailboxEntity Mailbox, bool isInitialSync)
        {
            try
            {
                Stopwatch fullStopwatch = new Stopwatch();
                fullStopwatch.Start();
                // The current task supplies the cancellation check made at the start of each page
                // and receives the progress text after each saved page.
                TaskInfo task = TaskContext.GetCurrent();

                int totalProcessed = 0;
                int lastPageMessageCount = 0;

                // Selects this mailbox's messages still flagged isNeedToAddReplyTime, outside the
                // ignored folders, whose emailOwnership lacks the
                // RecoveredOrDuplicatedOldEmailCopies bit; the raw SQL tests that bit with a
                // bitwise AND on the column name produced by StringUtil.CamelCaseToUnderscroreCase
                // from the property name.
                Junction filterCriteria = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("tenantId", Mailbox.TenantId))
                        .Add(Restrictions.Eq("mailboxId", Mailbox.Id))
                        .Add(Restrictions.Eq(nameof(MailboxMessages.isNeedToAddReplyTime), true))
                        .Add(Restrictions.Or(Restrictions.IsNull(nameof(MailboxMessages.parentFolderWellKnownName)),
                            Restrictions.Not(Restrictions.In(nameof(MailboxMessages.parentFolderWellKnownName), folderToIgnore))))
                        .Add(Expression.Sql("(" + StringUtil.CamelCaseToUnderscroreCase("emailOwnership") + " & ? != ?)", new object[] { (int)EmailOwnership.RecoveredOrDuplicatedOldEmailCopies, (int)EmailOwnership.RecoveredOrDuplicatedOldEmailCopies }, new NHibernate.Type.IType[] { NHibernateUtil.Int32, NHibernateUtil.Int32 }));

                // Seconds spent in updateData's database writes, summed over all pages for the
                // final log line.
                double totalDbWritetime = 0d;
                int innerloopCounter = 0;
                // Number of conversation ids the last page returned; the starting -1 only shows up
                // in the first page's log line.
                int lastLoopConvid = -1;
                // Each page relies on the previous page's saved messages no longer matching
                // isNeedToAddReplyTime, so the same id query returns new conversations. The cap of
                // 1000 pages bounds one call to 200,000 conversations even if flags never clear.
                do
                {
                    Stopwatch getConvoStopwatch = new Stopwatch();
                    getConvoStopwatch.Start();

                    ExchAnalyticsLogger.ExchLog.Troubleshoot($"Page Number : {innerloopCounter+1} & Last Loop Conversation Id Count {lastLoopConvid}");
                    // Cancellation is checked once per page, before any query, so an interrupted
                    // run stops between page writes rather than inside one.
                    if (task.IsCancellationRequested()) throw new OperationCanceledException();
                    // Up to 200 distinct conversation ids that still have at least one flagged
                    // message.
                    IList<string> convoIds = DBService.GetSession().CreateCriteria(typeof(MailboxMessages))
                        .Add(filterCriteria)
                        .SetProjection(Projections.Distinct(Projections.Property("conversationId")))
                        .SetMaxResults(200)
                        .List<string>();
                     // On an empty page, lastPageMessageCount is reset to zero below, so the while condition
                     // then ends the loop.
                     lastLoopConvid = convoIds.Count();
                    lastPageMessageCount = 0;

                    getConvoStopwatch.Stop();

                    ExchAnalyticsLogger.ExchLog.Info($"[[ Get Conv Ids {Mailbox.TenantId} - {Mailbox.Id} - Page [{innerloopCounter + 1}] - Got : {convoIds.Count()} Id && time taken : ({FormatElapsed(getConvoStopwatch)} ) ]]");
                    if (lastLoopConvid != 0)
                    {
                        getConvoStopwatch.Restart();
                        var convIdList = convoIds.ToList();
                        // Unlike the id query, this one drops the isNeedToAddReplyTime test, so
                        // already-processed messages of the same conversations are loaded too and
                        // each whole thread can be rebuilt; the folder and ownership filters are
                        // the same as in the id query.
                        Junction getMessageCriteria = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("tenantId", Mailbox.TenantId))
                        .Add(Restrictions.Eq("mailboxId", Mailbox.Id))
                        .Add(Restrictions.In("conversationId", convIdList))
                        .Add(Restrictions.Or(Restrictions.IsNull(nameof(MailboxMessages.parentFolderWellKnownName)),
                            Restrictions.Not(Restrictions.In(nameof(MailboxMessages.parentFolderWellKnownName), folderToIgnore))))
                         .Add(Expression.Sql("(" + StringUtil.CamelCaseToUnderscroreCase("emailOwnership") + " & ? != ?)", new object[] { (int)EmailOwnership.RecoveredOrDuplicatedOldEmailCopies, (int)EmailOwnership.RecoveredOrDuplicatedOldEmailCopies }, new NHibernate.Type.IType[] { NHibernateUtil.Int32, NHibernateUtil.Int32 })); ;

                        // Stats rows are matched by tenant, mailbox and conversation id only;
                        // ToDictionary below throws on two rows with the same conversationId,
                        // which the outer handler turns into a false return.
                        Junction getConvoStatCriteria = Restrictions.Conjunction()
                        .Add(Restrictions.Eq("tenantId", Mailbox.TenantId))
                        .Add(Restrictions.Eq("mailboxId", Mailbox.Id))
                        .Add(Restrictions.In("conversationId", convIdList));
                        // Sorting by conversationId is required: ProcessMessagesForReplyTime
                        // groups only consecutive messages with equal ids, so unsorted input would
                        // split one conversation into several runs and several stats updates.
                        var sorting = new List<Order>() { Order.Asc("conversationId") };
                        IEnumerable<MailboxMessages> messages = DBService.FetchDatabaseItems<MailboxMessages>(getMessageCriteria, sorting, 1000);

                        // On an initial sync no stats are read, and ProcessInfo creates a new
                        // ConversationStats for every conversation with more than one non-draft
                        // message.
                        var allConvStats = isInitialSync ? new Dictionary<string, ConversationStats>() : DBService.FetchDatabaseItems<ConversationStats>(getConvoStatCriteria, null, 1000).ToDictionary(x => x.conversationId, x => x);

                        getConvoStopwatch.Stop();

                        ExchAnalyticsLogger.ExchLog.Info($"[[ Get Cov Message time : {Mailbox.TenantId} - Page [{innerloopCounter + 1}] - ({FormatElapsed(getConvoStopwatch)} ]]");


                        getConvoStopwatch.Restart();

                        int pageMessageCount = 0;
                        // pageMessageCount receives the number of messages grouped in this page and drives
                        // the loop condition.
                        if (!ProcessMessagesForReplyTime(allConvStats, messages, ref pageMessageCount))
                        {
                            return false;
                        }
                        getConvoStopwatch.Stop();
                        ExchAnalyticsLogger.ExchLog.Info($"[[ Group by & process : {Mailbox.TenantId} - Page [{innerloopCounter + 1}] - ({FormatElapsed(getConvoStopwatch)} ]]");

                        // Writes this page's messages and stats; a null stopwatch means the
                        // message write failed or threw, which ends the run with false.
                        var currentDBUpdationTime = updateData(Mailbox);
                        if (currentDBUpdationTime == null)
                            return false;
                        // Adds this page's write seconds to the total logged after the loop.
                        totalDbWritetime += currentDBUpdationTime.Elapsed.TotalSeconds;
                        totalProcessed += pageMessageCount;

                        // Pages that returned ids reach here with a positive count, because
                        // ProcessMessagesForReplyTime returns false when it gets no messages at
                        // all.
                        lastPageMessageCount = pageMessageCount;
                        task.UpdateClients(task.message, $"Processed {totalProcessed} Emails", "Analyzing Reply & Conversation Metrics");
                    }

                    innerloopCounter++;
                } while ((lastLoopConvid != 0 || lastPageMessageCount != 0) && innerloopCounter < 1000);

                // Saves stats whose write failed in the last updateData call; unlike inside
                // updateData, a failure here makes the whole run fail.
                if (processedConvoStats.Count > 0)
                {
                    if (!DBService.BulkSaveOrUpdate<ConversationStats>(processedConvoStats.ToList(), false))
                    {
                        ExchAnalyticsLogger.ExchLog.Error("Failed to update processed conversationStats");
                        return false;
                    }
                    processedConvoStats.Clear();
                }

                fullStopwatch.Stop();
                ExchAnalyticsLogger.ExchLog.Info($"DB Update - Total - {TimeSpan.FromSeconds(totalDbWritetime)}");
                ExchAnalyticsLogger.ExchLog.Info($"[[[ Replytime Compuation Time : {Mailbox.TenantId} - {Mailbox.Id} - ({FormatElapsed(fullStopwatch)}) ]]]");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Raised by the per-page cancellation check; it is reported as a false return, the
                // same result as any other failure.
                var msg = "Mailbox disabled from Tracking, Sync Interrupted";
                ExchAnalyticsLogger.ExchLog.Error(msg);
                return false;
            }
            catch (Exception ex)
            {

                ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in Grouping Conversation Messages for ReplyTime computation", true);
                return false;
            }


        }

        /// <summary>
        /// Function to Compute replyType for given messages in a conversation
        /// </summary>
        /// <param name="inputData">IEnmumerable List of Messages in a given Conversation need replytimes</param>
        /// <returns></returns>
        public Boolean ProcessMessagesForReplyTime(Dictionary<string, ConversationStats> allConvStats, IEnumerable<MailboxMessages> inputData, ref int processsedMessages)
        {
            // Cuts a conversationId-sorted sequence into runs of equal ids and passes each run to
            // ProcessInfo, adding the run's size to processsedMessages. Example: ids A, A, B give
            // ProcessInfo(A, 2 messages) when B arrives and ProcessInfo(B, 1 message) after the
            // loop, so processsedMessages rises by 3.
            try
            {
                ExchAnalyticsLogger.ExchLog.Troubleshoot($"ProcessMessagesForReplyTime - Processing started");
                if (inputData == null)
                {
                    ExchAnalyticsLogger.ExchLog.Error("ProcessMessagesForReplyTime - No input data received for Conversation that needs replyTime computation");
                    return false;
                }

                // Process each conversation ID group

                List<MailboxMessages> allConvMessages = new List<MailboxMessages>();
                // Id of the run being built; it stays null only when inputData yields nothing or
                // only messages with a null conversationId.
                string? currentConvoId = null;

                foreach (var message in inputData)
                {
                    if (currentConvoId == null)
                    {
                        currentConvoId = message.conversationId;
                    }

                    // A leading message with a null conversationId matches the null
                    // currentConvoId, and the next message's id is then adopted, so that message
                    // joins the following run.
                    if (message.conversationId == currentConvoId)
                    {
                        allConvMessages.Add(message);
                    }
                    else
                    {
                        // ProcessInfo copies the run's messages into processedMessages, so the
                        // list can be cleared and reused for the next run right after.
                        ProcessInfo(currentConvoId, allConvStats, allConvMessages);
                        processsedMessages += allConvMessages.Count;
                        allConvMessages.Clear();
                        currentConvoId = message.conversationId;
                        allConvMessages.Add(message);
                    }
                }

                // Process the last conversation ID if there is any remaining messages
                if (currentConvoId == null)
                {
                    // Reached when inputData is empty, which makes computeReplyTime stop with
                    // false.
                    ExchAnalyticsLogger.ExchLog.Error($"ProcessMessagesForReplyTime - No Email data obtained for Conversation that needs replyTime computation");
                    return false;
                }

                // The final run has no following id to trigger it, so it is processed here.
                if (allConvMessages.Count > 0)
                {
                    ProcessInfo(currentConvoId, allConvStats, allConvMessages);
                    processsedMessages += allConvMessages.Count;
                    allConvMessages.Clear();
                }

                ExchAnalyticsLogger.ExchLog.Troubleshoot($"ProcessMessagesForReplyTime - Processing completed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Error($"ProcessMessagesForReplyTime - Exception: {ex.ToJsonString()}");
                return false;
            }
        }
        /// <summary>
        /// Rebuilds reply data for one conversation's messages and its ConversationStats and queues
        /// both for updateData. Every message is revisited in ChildLevel order on each call, so
        /// counters are recounted from zero rather than added to.
        /// </summary>
        public void ProcessInfo(string convId, Dictionary<string, ConversationStats> allConvStats, List<MailboxMessages> allConvMessage)
        {

            // Drafts never count as conversation items or responses, here or in the loop below.
            var count = allConvMessage.Where(x => x.deliveryStatus != (int)DeliveryStatus.Draft).Count();
            if (count > 1)
            {
                ExchAnalyticsLogger.ExchLog.Troubleshoot($"Count in current group : {allConvMessage.Count()}");
            }
            if (count <= 1)
            {
                // This branch covers one non-draft message or an all-draft group: messages are
                // only unflagged and queued, no stats row is created or updated, and their reply
                // fields stay as they were.
                allConvMessage.ForEach(x => x.isNeedToAddReplyTime = false);
                processedMessages.UnionWith(allConvMessage);
            }
            else
            {
                // Stored stats are reused with counters zeroed by RefreshConvoStats; their first
                // and last dates, shortest and longest times and topic are kept, so first dates
                // can only move earlier, last dates later, shortest times down and longest times
                // up across runs.
                ConversationStats curConvStat = allConvStats.ContainsKey(convId) ? RefreshConvoStats(allConvStats[convId]) : new ConversationStats(allConvMessage[0]);
                // Null bounds start at MaxValue or MinValue so any real date replaces them; bounds
                // never replaced are turned back into null after the loop.
                curConvStat.convoFirstMailDateTime ??= DateTime.MaxValue;
                curConvStat.convoLastMailDateTime ??= DateTime.MinValue;
                curConvStat.convoFirstSentResponseDateTime ??= DateTime.MaxValue;
                curConvStat.convoLastSentResponseDateTime ??= DateTime.MinValue;
                curConvStat.convoFirstReceivedResponseDateTime ??= DateTime.MaxValue;
                curConvStat.convoLastReceivedResponseDateTime ??= DateTime.MinValue;
                HashSet<string>? convoUsersInteracted = new HashSet<string>();
                HashSet<string>? convoDomainsInteracted = new HashSet<string>();
                HashSet<string>? convoSentMailSenders = new HashSet<string>();
                HashSet<string>? convoReceMailSenders = new HashSet<string>();
                int totalResponse = 0, totalSentResponse = 0;
                long? totalResponseTime = 0, totalSentResponseTime = 0, totalReceResponseTime = 0, totalReceivedResponseTime = 0;
                List<string> orginalMessage = new List<string>(),
                rootLevelMessage = new List<string>(),
                replyMessages = new List<string>();
                // Reassigned for every non-root, non-draft message before it is read, so this
                // initial value is never used.
                MailboxMessages? prevMessage = new MailboxMessages();
                // Ordering by ChildLevel visits each parent before its replies, so a parent's
                // replyType and replyCount are reset before any reply increments replyCount.
                foreach (var message in allConvMessage.OrderBy(x => x.ChildLevel))
                {
                    // Each flagged message is unflagged here, draft or not, which keeps it out of
                    // the next page's id query. Recovered or duplicated copies get the reply-copy
                    // bit instead of being marked for PuRuleExecution.
                    if (message.isNeedToAddReplyTime)
                    {
                        if (((EmailOwnership)message.emailOwnership).HasFlag(EmailOwnership.RecoveredOrDuplicatedOldEmailCopies))
                        {
                            message.emailOwnership |= (int)EmailOwnership.RecoveredOrDuplicatedOldReplyEmailCopies;
                        }
                        else
                        {
                            message.processPuRuleForReply = true;
                        }
                        message.isNeedToAddReplyTime = false;
                    }

                    // Reply flags and counts are derived fresh on every pass over the
                    // conversation, including for messages saved by earlier runs.
                    message.replyType = (int)MailboxMessages.ReplyTypeFlags.NONE;
                    message.replyCount = 0;

                    if (message.deliveryStatus != (int)DeliveryStatus.Draft)
                    {

                        // The topic comes from the first non-draft message visited, and only when
                        // the stats have none yet.
                        if (curConvStat.convoThreadTopic == null) curConvStat.convoThreadTopic = message.convoThreadTopic;
                        curConvStat.convoTotalItems++;

                        // Sent messages are placed on the timeline by sentDateTime, all other
                        // non-draft ones by receivedDateTime. Only a sent message that becomes the
                        // earliest sets convoInititatedByThisMailboxUser; nothing in this method
                        // sets it back to false.
                        if (message.deliveryStatus == (int)DeliveryStatus.Sent)
                        {
                            curConvStat.convoSentItems++;
                            convoSentMailSenders.Add(message.senderAddress);
                            if (curConvStat.convoFirstMailDateTime.Value.CompareTo(message.sentDateTime) > 0)
                            {
                                curConvStat.convoFirstMailDateTime = message.sentDateTime;
                                curConvStat.convoFirstMailSender = message.senderAddress;
                                curConvStat.convoInititatedByThisMailboxUser = true;
                            }
                            if (curConvStat.convoLastMailDateTime.Value.CompareTo(message.sentDateTime) < 0)
                            {
                                curConvStat.convoLastMailDateTime = message.sentDateTime;
                                curConvStat.convoLastMailSender = message.senderAddress;
                            }
                        }
                        else
                        {
                            curConvStat.convoReceItems++;
                            convoReceMailSenders.Add(message.senderAddress);
                            if (curConvStat.convoFirstMailDateTime.Value.CompareTo(message.receivedDateTime) > 0)
                            {
                                curConvStat.convoFirstMailDateTime = message.receivedDateTime;
                                curConvStat.convoFirstMailSender = message.senderAddress;
                            }
                            if (curConvStat.convoLastMailDateTime.Value.CompareTo(message.receivedDateTime) < 0)
                            {
                                curConvStat.convoLastMailDateTime = message.receivedDateTime;
                                curConvStat.convoLastMailSender = message.senderAddress;
                            }
                        }
                        // Both fields are read as JSON arrays of strings; they and the sender are
                        // unioned into conversation-wide sets, so a repeated address counts once.
                        // Malformed JSON throws out to ProcessMessagesForReplyTime, which returns
                        // false.
                        if (message.allRecipients != null) convoUsersInteracted.UnionWith(JsonConvert.DeserializeObject<HashSet<string>>(message.allRecipients));
                        if (message.allRecipientsDomains != null) convoDomainsInteracted.UnionWith(JsonConvert.DeserializeObject<HashSet<string>>(message.allRecipientsDomains));
                        convoUsersInteracted.Add(message.senderAddress);
                        convoDomainsInteracted.Add(message.senderDomain);

                        // Root messages have no parent, so they count toward totals but are never
                        // replies or follow-ons and never run PuRuleExecution.
                        if (message.ChildLevel == 0)
                        {
                            message.processPuRuleForReply = false;
                            continue;
                        }

                        // The parent is the message one level up whose ChildSequenceId equals this
                        // message's ChildParentSequenceId; the candidates include drafts.
                        var fetchedData = allConvMessage.Where(x => x.ChildLevel == message.ChildLevel - 1);
                        if (fetchedData == null || fetchedData.Count() == 0)
                        {

                            prevMessage = null;

                        }
                        else
                        {
                            var fetchedFilteredMessage = fetchedData.Where(x => x.ChildSequenceId == message.ChildParentSequenceId).ToList();

                            // A single match is taken as the parent and marked isOriginalMessage,
                            // which GetOriginalParentMessage prefers when later replies face
                            // several candidates with the same sequence id.
                            if (fetchedFilteredMessage.Count() == 1)
                            {
                                prevMessage = fetchedFilteredMessage.FirstOrDefault();
                                prevMessage.isOriginalMessage = true;
                            }

                            else if (fetchedFilteredMessage.Count() > 1)
                            {
                                // Several candidates share the sequence id;
                                // GetOriginalParentMessage chooses one by direction and time.
                                prevMessage = GetOriginalParentMessage(fetchedFilteredMessage, message);
                            }
                            else
                            {
                                prevMessage = null;
                            }
                        }

                        // Without a parent the message gets no reply fields and is excluded from
                        // PuRuleExecution in the else branch below.
                        if (prevMessage != null)
                        {
                            message.replyToEmaiId = prevMessage.id;
                            // replyToEmailTime always takes the parent's receivedDateTime,
                            // whatever the parent's direction.
                            message.replyToEmailTime = prevMessage.receivedDateTime;
                            // AnsweredAfter is computed only once, so a value saved by an earlier
                            // run is kept; timeToRead is derived from it only while still null.
                            // Example: AnsweredAfter 600 and composeTime 120 give timeToRead 480.
                            message.AnsweredAfter ??= GetResponseTime(message, prevMessage);
                            if ((message.AnsweredAfter) != null && message.timeToRead == null)
                            {
                                message.timeToRead = (message.AnsweredAfter - message.composeTime);
                            }
                            // A sent message under a received parent is a sent reply; under any
                            // other parent it is a follow-on.
                            if (message.deliveryStatus == (int)DeliveryStatus.Sent)
                            {
                                if (prevMessage.deliveryStatus == (int)DeliveryStatus.Received)
                                {
                                    // A reply to a recovered or duplicated copy inherits the
                                    // reply-copy bit and is kept out of PuRuleExecution, yet it is
                                    // still counted in the stats below.
                                    if (((EmailOwnership)prevMessage.emailOwnership).HasFlag(EmailOwnership.RecoveredOrDuplicatedOldReplyEmailCopies))
                                    {
                                        message.emailOwnership |= (int)EmailOwnership.RecoveredOrDuplicatedOldReplyEmailCopies;
                                        message.processPuRuleForReply = false;
                                    }

                                    message.EmailType |= (int)EmailType.IsReply;
                                    prevMessage.recipientReplyStatus = true;
                                    prevMessage.replyCount++;
                                    message.replyType |= (int)MailboxMessages.ReplyTypeFlags.SENT;
                                    // EXTERNAL wins when both SentExternally and SentInternally
                                    // are set; with neither, no scope bit is added.
                                    if (((EmailType)message.EmailType).HasFlag(EmailType.SentExternally))
                                    {
                                        message.replyType |= (int)MailboxMessages.ReplyTypeFlags.EXTERNAL;
                                    }
                                    else if (((EmailType)message.EmailType).HasFlag(EmailType.SentInternally))
                                    {
                                        message.replyType |= (int)MailboxMessages.ReplyTypeFlags.INTERNAL;
                                    }
                                    curConvStat.convoSentResponse++;
                                    curConvStat.convoTotalResponses++;
                                    // This sum, which feeds convoAvgSentResponseTime, includes
                                    // auto responses and treats a null AnsweredAfter as 0.
                                    totalSentResponseTime += message.AnsweredAfter ?? 0;
                                    if (!((EmailType)message.EmailType).HasFlag(EmailType.AutoResponse))
                                    {
                                        totalSentResponse++;
                                        totalReceResponseTime += (message.AnsweredAfter ?? 0);
                                    }
                                    else
                                    {
                                        curConvStat.convoTotalAutoResponses++;
                                        curConvStat.convoSentAutoResponses++;
                                    }
                                    if (curConvStat.convoFirstSentResponseDateTime.Value.CompareTo(message.sentDateTime) > 0)
                                    {
                                        curConvStat.convoFirstSentResponseDateTime = message.sentDateTime;
                                        curConvStat.convoFirstSentResponseTimeSpan = message.AnsweredAfter;

                                    }
                                    if (curConvStat.convoLastSentResponseDateTime.Value.CompareTo(message.sentDateTime) < 0)
                                    {
                                        curConvStat.convoLastSentResponseDateTime = message.sentDateTime;
                                        curConvStat.convoLastSentResponseTimeSpan = message.AnsweredAfter;
                                    }
                                    // Lifted comparisons against a null AnsweredAfter are false,
                                    // so a null never displaces a stored value, but it is stored
                                    // while the field itself is still null.
                                    if (curConvStat.convoShortestSentResponseTime == null || curConvStat.convoShortestSentResponseTime > message.AnsweredAfter)
                                    {
                                        curConvStat.convoShortestSentResponseTime = message.AnsweredAfter;
                                    }
                                    if (curConvStat.convoLongestSentResponseTime == null || curConvStat.convoLongestSentResponseTime < message.AnsweredAfter)
                                    {
                                        curConvStat.convoLongestSentResponseTime = message.AnsweredAfter;
                                    }
                                }
                                else
                                {
                                    // A parent that is not Received makes this a follow-on mail:
                                    // no response is counted and the rules are not run for it.
                                    message.processPuRuleForReply = false;
                                    message.EmailType |= (int)EmailType.FollowOnMails;
                                    curConvStat.convoFollowOnMailsSent++;
                                }
                            }
                            else if (message.deliveryStatus == (int)DeliveryStatus.Received)
                            {

                                // Mirrors the sent case with receivedDateTime as the timestamp;
                                // unlike the sent case, the reply-copy bit is not inherited from
                                // the parent here.
                                if (prevMessage.deliveryStatus == (int)DeliveryStatus.Sent)
                                {

                                    message.EmailType |= (int)EmailType.IsReply;
                                    prevMessage.recipientReplyStatus = true;
                                    prevMessage.replyCount++;
                                    message.replyType |= (int)MailboxMessages.ReplyTypeFlags.RECE;
                                    if (((EmailType)message.EmailType).HasFlag(EmailType.ReceivedExternally))
                                    {
                                        message.replyType |= (int)MailboxMessages.ReplyTypeFlags.EXTERNAL;
                                    }
                                    else if (((EmailType)message.EmailType).HasFlag(EmailType.ReceivedInternally))
                                    {
                                        message.replyType |= (int)MailboxMessages.ReplyTypeFlags.INTERNAL;
                                    }
                                    curConvStat.convoReceResponse++;
                                    curConvStat.convoTotalResponses++;
                                    // This sum, which feeds convoAvgReceResponseTime, includes
                                    // auto responses and treats a null AnsweredAfter as 0.
                                    totalResponseTime += message.AnsweredAfter ?? 0;
                                    if (!((EmailType)message.EmailType).HasFlag(EmailType.AutoResponse))
                                    {
                                        totalResponse++;
                                        totalReceivedResponseTime += (message.AnsweredAfter ?? 0);
                                    }
                                    else
                                    {
                                        curConvStat.convoTotalAutoResponses++;
                                        curConvStat.convoReceAutoResponses++;
                                    }

                                    if (curConvStat.convoFirstReceivedResponseDateTime.Value.CompareTo(message.receivedDateTime) > 0)
                                    {
                                        curConvStat.convoFirstReceivedResponseDateTime = message.receivedDateTime;
                                        curConvStat.convoFirstReceivedResponseTimeSpan = message.AnsweredAfter;
                                    }
                                    if (curConvStat.convoLastReceivedResponseDateTime.Value.CompareTo(message.receivedDateTime) < 0)
                                    {
                                        curConvStat.convoLastReceivedResponseDateTime = message.receivedDateTime;
                                        curConvStat.convoLastReceivedResponseTimeSpan = message.AnsweredAfter;
                                    }
                                    if (curConvStat.convoShortestReceivedResponseTime == null || curConvStat.convoShortestReceivedResponseTime > message.AnsweredAfter)
                                    {
                                        curConvStat.convoShortestReceivedResponseTime = message.AnsweredAfter;
                                    }
                                    if (curConvStat.convoLongestReceivedResponseTime == null || curConvStat.convoLongestReceivedResponseTime < message.AnsweredAfter)
                                    {
                                        curConvStat.convoLongestReceivedResponseTime = message.AnsweredAfter;
                                    }
                                }
                                else
                                {
                                    // A parent that is not Sent makes this a received follow-on
                                    // mail.
                                    message.processPuRuleForReply = false;
                                    message.EmailType |= (int)EmailType.FollowOnMails;
                                    curConvStat.convoFollowOnMailsReceived++;
                                }
                            }

                        }
                        else
                        {
                            // Reached when no message one level up carries the parent sequence id,
                            // or no candidate was chosen.
                            message.processPuRuleForReply = false;
                        }

                    }
                }
                // Bounds still at their sentinels mean no matching message was seen, and are
                // stored as null.
                if (curConvStat.convoFirstMailDateTime == DateTime.MaxValue) curConvStat.convoFirstMailDateTime = null;
                if (curConvStat.convoLastMailDateTime == DateTime.MinValue) curConvStat.convoLastMailDateTime = null;
                if (curConvStat.convoFirstSentResponseDateTime == DateTime.MaxValue) curConvStat.convoFirstSentResponseDateTime = null;
                if (curConvStat.convoFirstReceivedResponseDateTime == DateTime.MaxValue) curConvStat.convoFirstReceivedResponseDateTime = null;
                if (curConvStat.convoLastSentResponseDateTime == DateTime.MinValue) curConvStat.convoLastSentResponseDateTime = null;
                if (curConvStat.convoLastReceivedResponseDateTime == DateTime.MinValue) curConvStat.convoLastReceivedResponseDateTime = null;

                // The four sets are never null here, so each field is written as a JSON array,
                // possibly an empty one.
                curConvStat.convoUsersInteracted = convoUsersInteracted != null ? JsonConvert.SerializeObject(convoUsersInteracted) : null;
                curConvStat.convoDomainsInteracted = convoDomainsInteracted != null ? JsonConvert.SerializeObject(convoDomainsInteracted) : null;
                curConvStat.convoSentMailSenders = convoSentMailSenders != null ? JsonConvert.SerializeObject(convoSentMailSenders) : null;
                curConvStat.convoReceMailSenders = convoReceMailSenders != null ? JsonConvert.SerializeObject(convoReceMailSenders) : null;

                // The Sent message whose sentDateTime equals the first sent response time gets
                // FIRST_SENT; a date kept from stored stats that no loaded Sent message carries
                // leaves no message flagged.
                if (curConvStat.convoFirstSentResponseDateTime != null)
                {
                    UpdateReplyType(allConvMessage,
                        m => m.sentDateTime,
                        curConvStat.convoFirstSentResponseDateTime,
                        (int)DeliveryStatus.Sent,
                        (int)MailboxMessages.ReplyTypeFlags.FIRST_SENT);
                }
                if (curConvStat.convoFirstReceivedResponseDateTime != null)
                {
                    UpdateReplyType(allConvMessage,
                        m => m.receivedDateTime,
                        curConvStat.convoFirstReceivedResponseDateTime,
                        (int)DeliveryStatus.Received,
                        (int)MailboxMessages.ReplyTypeFlags.FRIST_RECE);
                }
                // Shortest and longest flags are set only with at least two responses in that
                // direction, so a single response is never marked both.
                if (curConvStat.convoSentResponse > 1)
                {
                    if (curConvStat.convoShortestSentResponseTime != null)

                    {
                        UpdateReplyType(allConvMessage,
                        m => m.AnsweredAfter,
                        curConvStat.convoShortestSentResponseTime,
                        (int)DeliveryStatus.Sent,
                        (int)MailboxMessages.ReplyTypeFlags.SHORT_SENT);
                    }
                    if (curConvStat.convoLongestSentResponseTime != null)
                    {
                        UpdateReplyType(allConvMessage,
                        m => m.AnsweredAfter,
                       curConvStat.convoLongestSentResponseTime,
                       (int)DeliveryStatus.Sent,
                       (int)MailboxMessages.ReplyTypeFlags.LONG_SENT);
                    }
                }
                if (curConvStat.convoReceResponse > 1)
                {
                    if (curConvStat.convoShortestReceivedResponseTime != null)
                    {
                        UpdateReplyType(allConvMessage,
                        m => m.AnsweredAfter,
                        curConvStat.convoShortestReceivedResponseTime,
                        (int)DeliveryStatus.Received,
                        (int)MailboxMessages.ReplyTypeFlags.SHORT_RECE);
                    }

                    if (curConvStat.convoLongestReceivedResponseTime != null)
                    {
                        UpdateReplyType(allConvMessage,
                        m => m.AnsweredAfter,
                        curConvStat.convoLongestReceivedResponseTime,
                        (int)DeliveryStatus.Received,
                        (int)MailboxMessages.ReplyTypeFlags.LONG_RECE);
                    }
                }

                // Duration runs from the first to the last non-draft mail in whole seconds.
                // Example: 09:00:00 to 10:30:00 gives 5400.
                if (curConvStat.convoLastMailDateTime != null)
                {
                    curConvStat.convoDuration = (long)(curConvStat.convoLastMailDateTime.Value.Subtract(curConvStat.convoFirstMailDateTime.Value).TotalSeconds);
                }

                if (curConvStat.convoSentResponse != 0)
                {
                    // Integer division of the long? sum: sent replies of 60 and 125 seconds give
                    // 185 / 2 = 92.
                    curConvStat.convoAvgSentResponseTime = totalSentResponseTime / curConvStat.convoSentResponse;
                }

                if (curConvStat.convoReceResponse != 0)
                {
                    curConvStat.convoAvgReceResponseTime = totalResponseTime / curConvStat.convoReceResponse;
                }
                // With a zero side the ratio is written unreduced, such as 0:5; otherwise both
                // sides are divided by their greatest common divisor, so 4 sent and 6 received
                // give 2:3.
                if (curConvStat.convoSentItems == 0 || curConvStat.convoReceItems == 0)
                {
                    curConvStat.convoSentReceRatio = $"{curConvStat.convoSentItems}:{curConvStat.convoReceItems}";
                }
                else
                {

                    BigInteger gcd = BigInteger.GreatestCommonDivisor(curConvStat.convoSentItems, curConvStat.convoReceItems);
                    curConvStat.convoSentReceRatio = $"{curConvStat.convoSentItems / gcd}:{curConvStat.convoReceItems / gcd}";
                }

                // The same instance added again later, as UpdateReplyType does, is not duplicated
                // in the set.
                processedMessages.UnionWith(allConvMessage);
                processedConvoStats.Add(curConvStat);
            }

        }

        /// <summary>
        /// Adds replyTypeFlag to the earliest-created message whose accessor value equals
        /// targetValue and whose deliveryStatus matches, then queues it; no match changes nothing.
        /// object.Equals compares boxed values, so the accessor must return the same underlying
        /// type as targetValue: DateTime against DateTime?, or long against long?, match by value,
        /// while an int against a long never would.
        /// </summary>
        public void UpdateReplyType(List<MailboxMessages> allConvoMessages, Func<MailboxMessages, object> accessor, object? targetValue, int deliveryStatus, int replyTypeFlag)
        {
            MailboxMessages? message = allConvoMessages
                .Where(x => object.Equals(accessor(x), targetValue) && x.deliveryStatus == deliveryStatus)
                .OrderBy(x => x.createdDateTime)
                .FirstOrDefault();

            if (message != null)
            {
                message.replyType |= replyTypeFlag;
                processedMessages.Add(message);
            }
        }
        /// <summary>
        /// Chooses a parent among several same-sequence candidates: first a candidate already
        /// marked isOriginalMessage in the opposite direction, then the earliest opposite-direction
        /// candidate, which gets marked; as a last resort the earliest candidate by the reply's own
        /// timestamp field, which is left unmarked.
        /// </summary>
        public MailboxMessages GetOriginalParentMessage(List<MailboxMessages> allSameLevelMessages, MailboxMessages thisMessage)
        {
            MailboxMessages? output = null;
            foreach (MailboxMessages item in allSameLevelMessages)
            {
                // Reusing an already marked candidate keeps every reply under this sequence id
                // attached to the same parent.
                if (thisMessage.deliveryStatus == (int)DeliveryStatus.Sent && item.deliveryStatus == (int)DeliveryStatus.Received && item.isOriginalMessage == true)
                {
                    return item;
                }
                else if (thisMessage.deliveryStatus == (int)DeliveryStatus.Received && item.deliveryStatus == (int)DeliveryStatus.Sent && item.isOriginalMessage == true)
                {
                    return item;
                }
            }

            if (thisMessage.deliveryStatus == (int)DeliveryStatus.Sent)
            {
                List<MailboxMessages>? ReceivedItems = allSameLevelMessages.Where(x => x.deliveryStatus == (int)DeliveryStatus.Received).ToList();

                // Ties on the earliest time go to the first such candidate in list order.
                if (ReceivedItems.Count > 0)
                    output = ReceivedItems.Where(x => x.receivedDateTime == ReceivedItems.Min(a => a.receivedDateTime)).FirstOrDefault();

            }
            else if (thisMessage.deliveryStatus == (int)DeliveryStatus.Received)
            {
                List<MailboxMessages>? SentItems = allSameLevelMessages.Where(x => x.deliveryStatus == (int)DeliveryStatus.Sent).ToList();
                if (SentItems.Count > 0)
                    output = SentItems.Where(x => x.sentDateTime == SentItems.Min(a => a.sentDateTime)).FirstOrDefault();
            }

            // Reached when no opposite-direction candidate exists, or the reply is neither Sent
            // nor Received; this pick is returned without being marked original.
            if (output == null)
                return allSameLevelMessages.Where(thisMessage.deliveryStatus == (int)DeliveryStatus.Sent ? x => x.sentDateTime == allSameLevelMessages.Min(a => a.sentDateTime) : x => x.receivedDateTime == allSameLevelMessages.Min(a => a.receivedDateTime)).FirstOrDefault();
            output.isOriginalMessage = true;
            return output;

        }
        /// <summary>
        /// Seconds between the parent's and this message's timestamps, each side using sentDateTime
        /// when Sent and receivedDateTime when Received; the cast truncates fractions, and a reply
        /// dated before its parent gives a negative value. Example: parent sent 10:00:00, reply
        /// received 10:05:30.9 gives 330.
        /// </summary>
        public long? GetResponseTime(MailboxMessages thisMessage, MailboxMessages PreviousMessage)
        {
            if (thisMessage.deliveryStatus == (int)DeliveryStatus.Received && PreviousMessage.deliveryStatus == (int)DeliveryStatus.Sent)
            {

                return (long)(thisMessage.receivedDateTime.Subtract(PreviousMessage.sentDateTime).TotalSeconds);

            }
            else if (thisMessage.deliveryStatus == (int)DeliveryStatus.Sent && PreviousMessage.deliveryStatus == (int)DeliveryStatus.Received)
            {

                return (long)(thisMessage.sentDateTime.Subtract(PreviousMessage.receivedDateTime).TotalSeconds);

            }
            else if (thisMessage.deliveryStatus == (int)DeliveryStatus.Sent && PreviousMessage.deliveryStatus == (int)DeliveryStatus.Sent)
            {

                return (long)(thisMessage.sentDateTime.Subtract(PreviousMessage.sentDateTime).TotalSeconds);

            }
            else if (thisMessage.deliveryStatus == (int)DeliveryStatus.Received && PreviousMessage.deliveryStatus == (int)DeliveryStatus.Received)
            {

                return (long)(thisMessage.receivedDateTime.Subtract(PreviousMessage.receivedDateTime).TotalSeconds);

            }
            // A draft or any other status on either side yields null, so that reply adds 0 to the
            // sums and is skipped by the rule pass in updateData.
            return null;
        }
        /// <summary>
        /// Zeroes the counters and averages that ProcessInfo recomputes from scratch, so
        /// reprocessing a conversation does not count its messages twice; every other field on the
        /// stats object is returned unchanged.
        /// </summary>
        public ConversationStats RefreshConvoStats(ConversationStats thisConvo)
        {
            thisConvo.convoTotalItems = thisConvo.convoSentItems = thisConvo.convoReceItems = 0;
            thisConvo.convoTotalAutoResponses = thisConvo.convoSentAutoResponses = thisConvo.convoReceAutoResponses = 0;
            thisConvo.convoTotalResponses = thisConvo.convoSentResponse = thisConvo.convoReceResponse = 0;
            thisConvo.convoAvgSentResponseTime = thisConvo.convoAvgReceResponseTime = 0;
            thisConvo.convoFollowOnMailsSent = 0;
            thisConvo.convoFollowOnMailsReceived = 0;

            return thisConvo;
        }
        /// <summary>
        /// Saves the pending messages and then the pending stats, returning a stopwatch that spans
        /// only those two writes, or null when the message write fails or anything throws.
        /// PuRuleExecution runs between the two writes, only after a successful message write, and
        /// its failures are logged without failing the call.
        /// </summary>
        public Stopwatch updateData(ExchangeMailboxEntity thisMailbox)
        {
            try
            {
                Stopwatch replyTimeSw = new Stopwatch();
                replyTimeSw.Start();
                ExchAnalyticsLogger.ExchLog.Troubleshoot($"Update Started");

                // This snapshot outlives the set's clearing below, so the rule pass can still walk
                // this page's messages.
                var sendingProcData = processedMessages.ToList();
                int messageCountTryingToUpdate = sendingProcData.Count;
                var dbWriteFlag = DBService.BulkSaveOrUpdate<MailboxMessages>(sendingProcData, false);

                replyTimeSw.Stop();
                Stopwatch puruleTime = new Stopwatch(); ;
                if (dbWriteFlag)
                {
                    // Clearing only after a successful write keeps unsaved messages in the set.
                    processedMessages.Clear();

                    try
                    {
                        puruleTime.Start();
                        int countMessage = 0;
                        // Only queued replies marked processPuRuleForReply and holding a computed
                        // AnsweredAfter run the rules; receivedDate is first set to
                        // receivedDateTime with the time of day dropped.
                        foreach (var messages in sendingProcData.Where(x => x.processPuRuleForReply == true))
                        {
                            if (messages.AnsweredAfter != null)
                            {
                                countMessage++;
                                messages.receivedDate = messages.receivedDateTime.Date;
                                PuRuleExecution.Execute(messages, AuditDataSource.Backend, AuditDataModule.Messages, "Messages", typeof(MailboxMessages), "MailboxMessages", 0);
                            }

                        }
                        puruleTime.Stop();
                        ExchAnalyticsLogger.ExchLog.Info($"Purule Trigger for replytime : {countMessage} messages & time taken: {FormatElapsed(puruleTime)}");
                    }
                    catch (Exception ex)
                    {
                        ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in Triggering processed objects to puRule, There might be Discrepency in PuRule Stats", true);
                    }
                }
                else
                {
                    ExchAnalyticsLogger.ExchLog.Error("Failure in updating reply time computed emails, Sync interrupted!");
                    // The caller treats null as a failed page and stops the run.
                    return null;
                }

                //Sync if anything new Convo got generated in previous Loop
                replyTimeSw.Start();
                var consendingProcData = processedConvoStats.ToList();
                var convoStatCount = consendingProcData.Count;
                // replyTimeSw was resumed just above, so its total covers the message and stats
                // writes but not the rule pass.
                var convoWriteFlag = DBService.BulkSaveOrUpdate<ConversationStats>(consendingProcData, false);
                replyTimeSw.Stop();
                // A failed statistics save is only logged here. The entries stay in the set and
                // are retried with the next page's write, or after the last page, where a failure
                // fails the run.
                if (!convoWriteFlag)
                {
                    ExchAnalyticsLogger.ExchLog.Error("Failed to update processed conversationStats");
                }
                else
                {
                    processedConvoStats.Clear();
                    ExchAnalyticsLogger.ExchLog.Info($"[[ updated ## {messageCountTryingToUpdate} - Email Items & {convoStatCount} Conversations ## and took ({FormatElapsed(replyTimeSw)}) to update]]");
                }
                // Returned even when the stats write failed; only a message-write failure or an
                // exception returns null.
                return replyTimeSw;
            }
            catch (Exception ex)
            {
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in updating replytime processed Emails", true);
                return null;
            }
        }
        /// <summary>
        /// Example: 1 day, 2 hours, 3 minutes and 4 seconds format as "1 D : 02 H : 03 M : 04 S".
        /// </summary>
        public static string FormatTimeSpan(TimeSpan ts) => $"{ts.Days} D : {ts.Hours:00} H : {ts.Minutes:00} M : {ts.Seconds:00} S";
        /// <summary>
        /// Example: 75.5 elapsed seconds give "(0 D : 00 H : 01 M : 15 Seconds) / (75.50 Seconds)",
        /// the whole-second part plus the exact total.
        /// </summary>
        public static string FormatElapsed(Stopwatch sw)
        {
            var elapsed = sw.Elapsed;

            return $"({elapsed.Days} D : {elapsed.Hours:00} H : {elapsed.Minutes:00} M : {elapsed.Seconds:00} Seconds) / ({elapsed.TotalSeconds:F2} Seconds)";
        }
    }
}
