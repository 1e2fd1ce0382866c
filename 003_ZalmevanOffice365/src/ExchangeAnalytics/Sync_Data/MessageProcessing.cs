using System.Diagnostics;
using NHibernate.Criterion;
using Zalmevan.Office365.ExchangeAnalytics.Data;
using Zalmevan.Office365.ExchangeAnalytics.DataControllingUnit;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.Office365.Operations.Graph;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data;

/// <summary>
/// The processing side of message collection. MessageCollection queues the message pages it reads
/// per folder in the mailbox's DataHandlingMediator queue; this takes them off one page at a time,
/// transforms each message against its stored copy, stores the messages, their activities and the
/// flag dates, and then saves the folder's links. A page leaves the queue only after it is stored,
/// so an empty queue means everything collected is stored. The collector is woken after every page
/// and when processing stops.
/// </summary>
public class MessageProcessing : IDataProcessor
{
    public bool isCompleted { get; set; } = false;
    public bool isInterrupted { get; set; } = false;
    public bool isRunning { get; set; } = false;

    /// <summary>
    /// Set by MessageAsync for a mailbox's first sync.
    /// </summary>
    public bool initialSync { get; set; } = false;

    private readonly object runLock = new object();
    private Task processTask;

    /// <summary>
    /// Starts processing the queue on a worker unless it is already running, and returns the
    /// worker's task.
    /// </summary>
    public Task TriggerProcess(ExchangeMailboxEntity mailbox, DataHandlingMediator dataHandler, ExchangeDataCache exchangeDataCache, MessageCollection messageCollection)
    {
        lock (runLock)
        {
            if (isRunning && processTask != null)
                return processTask;
            isRunning = true;
            processTask = Task.Run(() => Process(mailbox, dataHandler, exchangeDataCache, messageCollection));
            return processTask;
        }
    }

    /// <summary>
    /// Works through the mailbox's queue until it is empty or processing fails; a failed page
    /// stays in the queue and interrupts the sync.
    /// </summary>
    public void Process(ExchangeMailboxEntity mailbox, DataHandlingMediator dataHandler, ExchangeDataCache exchangeDataCache, MessageCollection messageCollection)
    {
        var stopwatch = Stopwatch.StartNew();
        int processedPages = 0;
        try
        {
            while (!isInterrupted && dataHandler.Peek(mailbox.mailboxUpn, out KeyValuePair<string, object> item))
            {
                var page = (KeyValuePair<string, GraphResponse<MailboxMessages>>)item.Value;
                if (!ProcessPage(mailbox, page.Key, page.Value, exchangeDataCache))
                {
                    isInterrupted = true;
                    break;
                }
                dataHandler.Dequeue(mailbox.mailboxUpn);
                processedPages++;
                messageCollection?.Set();
            }
            isCompleted = !isInterrupted && (messageCollection?.isCompleted ?? true);
        }
        catch (Exception e)
        {
            ExchAnalyticsLogger.ExchLog.Exception(e, $"{mailbox.TenantId} - {mailbox.Id} - MessageProcessing failed : {e.Message}", true);
            isInterrupted = true;
        }
        finally
        {
            lock (runLock)
            {
                isRunning = false;
            }
            ExchAnalyticsLogger.ExchLog.Info($"{mailbox.TenantId} - {mailbox.Id} - Processed {processedPages} pages in {ProcessReplyTime.FormatElapsed(stopwatch)}");
            messageCollection?.Set();
            messageCollection?.mreFinalSet();
        }
    }

    /// <summary>
    /// One folder page: every message is transformed against its stored copy (the removed ones
    /// are taken out of the store), the changes are logged as activities when the mailbox tracks
    /// them, and the page's messages, activities and flag dates are stored before the folder's
    /// delta or next link is saved. Returns false when the messages could not be stored.
    /// </summary>
    public bool ProcessPage(ExchangeMailboxEntity mailbox, string folderCacheId, GraphResponse<MailboxMessages> response, ExchangeDataCache exchangeDataCache)
    {
        var folder = TableCache.Get<MailboxFolders>(folderCacheId);
        if (folder == null)
        {
            ExchAnalyticsLogger.ExchLog.Error($"{mailbox.TenantId} - {mailbox.Id} - MessageProcessing - unknown folder {folderCacheId}");
            return true;
        }

        var messages = response?.value?.Where(x => x?.id != null).ToList() ?? new List<MailboxMessages>();
        messages.ForEach(x => x.TransformBasic(folder));

        var dbMessages = GetStoredMessages(mailbox, messages);
        var modifiedEmailFlagDate = new HashSet<DateTime>();
        var activities = new List<MessageActivities>();
        var removedMessages = new List<MailboxMessages>();
        bool trackActivity = mailbox.HasSetting(MailboxEntitySetting.TrackEmailActivity);
        var now = DateTime.UtcNow;

        foreach (var message in messages)
        {
            dbMessages.TryGetValue(message.cacheId, out MailboxMessages existing);
            message.Transform(mailbox, message, folder, false, dbMessages, modifiedEmailFlagDate, exchangeDataCache);

            if (message.removedKindOfMessage)
            {
                if (existing != null)
                    removedMessages.Add(existing);
                continue;
            }

            if (message.limitedChangedMessage)
            {
                // Only the read state came with the change; the stored copy keeps everything else.
                if (existing == null)
                    continue;
                existing.isRead = message.isRead;
                existing.lastModifiedDateTime = message.lastModifiedDateTime ?? existing.lastModifiedDateTime;
                existing.updatedTime = now;
                exchangeDataCache.Put(existing, false);
                continue;
            }

            message.MoveType = MoveType.None;
            message.MoveTypeEnum = MoveTypeEnum.None;
            message.updatedTime = now;
            if (existing != null)
                VersionLogging.VersionLog(mailbox.TenantId, existing, message, activities, trackActivity);
            exchangeDataCache.Put(message, false);
        }

        var toStore = exchangeDataCache.GetAll<MailboxMessages>();
        if (toStore.Count > 0 && !DBService.BulkInsertOrUpdate(toStore, true, false))
        {
            ExchAnalyticsLogger.ExchLog.Error($"{mailbox.TenantId} - {mailbox.Id} - MessageProcessing - failed to store {toStore.Count} messages of folder {folder.maskedFolderReference}");
            exchangeDataCache.clearCache<MailboxMessages>();
            return false;
        }
        exchangeDataCache.clearCache<MailboxMessages>();

        if (removedMessages.Count > 0)
            DBService.BulkDelete(removedMessages, true);

        var flagDates = FlagDateCache.GetCacheForDate(modifiedEmailFlagDate, mailbox.Id);
        if (flagDates != null && flagDates.Any())
            DBService.BulkInsertOrUpdate(flagDates.ToList(), true, false);

        if (activities.Count > 0)
            DBService.BulkInsert(activities, false);

        TableCache.Put(folder, true);
        return true;
    }

    private static Dictionary<string, MailboxMessages> GetStoredMessages(ExchangeMailboxEntity mailbox, List<MailboxMessages> messages)
    {
        if (messages.Count == 0)
            return new Dictionary<string, MailboxMessages>();
        var criteria = Restrictions.Conjunction()
            .Add(Restrictions.Eq("tenantId", mailbox.TenantId))
            .Add(Restrictions.Eq("mailboxId", mailbox.Id))
            .Add(Restrictions.In("id", messages.Select(x => x.id).Distinct().ToArray()));
        var stored = new Dictionary<string, MailboxMessages>();
        foreach (var message in DBService.FetchDatabaseItems<MailboxMessages>(criteria))
            stored[message.cacheId] = message;
        return stored;
    }

    /// <summary>
    /// An activity row for one change of a message: oldFolder and newFolder name where it was and
    /// is, oldValue and changedValue what changed, and the flag times belong to flag changes.
    /// </summary>
    public MessageActivities GetMessageChangeObj(int tenantId, Guid mailboxId, Guid guid, string messageId, string oldFolder, string newFolder,
        string subject, string bodyPreview, string fromAddress, DateTime sentTime, DateTime receivedTime, DateTime modifiedTime, string comments, int activityType,
        string oldValue = null, string changedValue = null, string flagStatus = null, DateTime? flagStartTime = null, DateTime? flagDueTime = null, DateTime? flagCompleteTime = null,
        DateTime? previousFlagStartTime = null, DateTime? previousFlagDueTime = null)
    {
        return new MessageActivities
        {
            updatedTime = DateTime.UtcNow,
            modifiedTime = modifiedTime,
            sentTime = sentTime,
            receivedTime = receivedTime,
            tenantId = tenantId,
            mailboxId = mailboxId,
            Guid = guid,
            messageId = messageId,
            subject = subject,
            bodyPreview = bodyPreview,
            fromAddress = fromAddress,
            activityType = activityType,
            comments = comments,
            oldFolder = oldFolder,
            newFolder = newFolder,
            oldValue = oldValue,
            changedValue = changedValue,
            flagStatus = flagStatus,
            flagStartTime = flagStartTime,
            flagDueTime = flagDueTime,
            flagCompleteTime = flagCompleteTime,
            previousFlagStartTime = previousFlagStartTime,
            previousFlagDueTime = previousFlagDueTime,
        };
    }

    public MessageActivities GetMessageChangeObj(ExchangeMailboxEntity mailbox, string messageId, string oldFolder, string newFolder,
        string subject, string bodyPreview, string fromAddress, DateTime sentTime, DateTime receivedTime, DateTime modifiedTime, string comments, int activityType)
    {
        return GetMessageChangeObj(mailbox.TenantId, mailbox.Id, mailbox.Guid, messageId, oldFolder, newFolder, subject, bodyPreview, fromAddress,
            sentTime, receivedTime, modifiedTime, comments, activityType);
    }
}
