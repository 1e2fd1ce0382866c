/*
 * Turns differences between a stored mail message and a freshly synced copy into activity records,
 * and maintains the message's read-timing fields. VersionLog reads the isChanged_* flags already
 * set on the new message. For each change it builds one MessageActivities entry through
 * MessageProcessing.GetMessageChangeObj and appends it to a list the caller owns. UpdateReadTime
 * derives how many seconds passed between receipt and first read and counts read-to-unread
 * reversals. It writes the results either into the stored reference message or into the new one.
 */
using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Util;
using Zalmevan.Office365.ExchangeAnalytics.ExchangeCache;
using static Zalmevan.Office365.ExchangeAnalytics.PersistentObjects.MailboxMessages;

namespace Zalmevan.Office365.ExchangeAnalytics.Sync_Data
{
    public class VersionLogging
    {

        /// <summary>
        /// Returns true only when RecordChanges is set and at least one change flag is true. The
        /// caller's MessageChangeLogs list is changed in place, and nothing is added when false is
        /// returned. Identity, subject, preview, sender and dates come from FetchedObj, while every
        /// entry's change timestamp comes from Newobj.lastModifiedDateTime, which therefore needs a
        /// value whenever a flag is set.
        /// </summary>
        public static bool VersionLog(int tenantId, MailboxMessages FetchedObj, MailboxMessages Newobj, List<MessageActivities> MessageChangeLogs, bool RecordChanges)
        {
            if (RecordChanges)
            {                
                var parentFolderName = FetchedObj.parentFolderName;
                var changedParentFolderName = Newobj.parentFolderName;
                var messageId = FetchedObj.id;
                var mailboxId = FetchedObj.mailboxId;
                var guid = FetchedObj.Guid;
                // A missing destination folder is recorded as the literal "NA" rather than null.
                if (changedParentFolderName == null)
                {
                    changedParentFolderName = "NA";
                }
                bool readChanged = Newobj.isChanged_Read;
                bool inference_Changed = Newobj.isChanged_Inference;
                bool catagory_Change = Newobj.isChanged_Catagory;
                bool flagStatus_Change = Newobj.isChanged_Flag;
                bool flagDueTime_Change = Newobj.isChanged_FlagDueTime;
                if (readChanged || inference_Changed || catagory_Change || flagStatus_Change || flagDueTime_Change)
                {
                    string oldValue, newValue;
                    // Each flag is tested on its own, so one call can append several entries; for
                    // example, a read change plus a categories change gives two.
                    if (readChanged)
                    {
                        oldValue = FetchedObj.isRead ? "Read" : "Unread";
                        newValue = Newobj.isRead ? "Read" : "Unread";
                        MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "ReadUnread", (int)ChangeType.Read, oldValue, newValue));
                    }
                    if (inference_Changed)
                    {
                        // The stored integers are cast to InferenceClassification so the log holds
                        // enum names instead of numbers.
                        oldValue = ((InferenceClassification)FetchedObj.emailInferenceClassification).ToString();
                        newValue = ((InferenceClassification)Newobj.emailInferenceClassification).ToString();
                        MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "InferenceClassification", (int)ChangeType.EmailInferanceType, oldValue, newValue));
                    }
                    if (catagory_Change)
                    {
                        oldValue = FetchedObj.emailCategories;
                        newValue = Newobj.emailCategories;
                        MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "Categories", (int)ChangeType.EmailInferanceType, oldValue, newValue));
                    }
                    // A status change takes precedence: when both the status and the due time
                    // changed, only the status entry is written.
                    if (flagStatus_Change) 
                    { 
                        // On completion the entry carries the fetched start and due dates, which
                        // describe the flag being completed; otherwise the new message's dates are
                        // used. Both variants take the completion date from Newobj.
                        if (Newobj.flagStatus == (int)FlagValue.Completed)
                            MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "FlagChange", (int)ChangeType.FlagValue, Enum.GetName((FlagValue)FetchedObj.flagStatus), Enum.GetName((FlagValue)Newobj.flagStatus), Enum.GetName((FlagValue)Newobj.flagStatus), FetchedObj.flagStartDateTimeInUtc, FetchedObj.flagDueDateTimeInUtc, Newobj.flagCompleteDateTimeInUtc));
                        else
                            MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "FlagChange", (int)ChangeType.FlagValue, Enum.GetName((FlagValue)FetchedObj.flagStatus), Enum.GetName((FlagValue)Newobj.flagStatus), Enum.GetName((FlagValue)Newobj.flagStatus), Newobj.flagStartDateTimeInUtc, Newobj.flagDueDateTimeInUtc, Newobj.flagCompleteDateTimeInUtc));
                        
                    }
                    else if(flagDueTime_Change)
                    {
                        // No old or new status names are passed here. The status number goes in as
                        // text, and both the new and the previous start and due dates are supplied
                        // so the shift can be compared.
                        MessageChangeLogs.Add(new MessageProcessing().GetMessageChangeObj(tenantId, mailboxId, guid, messageId, parentFolderName, changedParentFolderName, FetchedObj.subject, FetchedObj.bodyPreview, FetchedObj.fromAddress, FetchedObj.sentDateTime, FetchedObj.receivedDateTime, Newobj.lastModifiedDateTime.Value, "Flag DueTime Change", (int)ChangeType.FlagValue, null, null, Newobj.flagStatus.ToString(), Newobj.flagStartDateTimeInUtc, Newobj.flagDueDateTimeInUtc, Newobj.flagCompleteDateTimeInUtc, FetchedObj.flagStartDateTimeInUtc, FetchedObj.flagDueDateTimeInUtc));
                    }
                    return true;
                }     
                return false;
            }
            return false;
        }
        /// <summary>
        /// With the default true, the reference message is updated in place. With false, the
        /// reference is left as it is and the computed values are written onto NewMessage instead.
        /// </summary>
        public static void UpdateReadTime(MailboxMessages RefMessage, MailboxMessages NewMessage, bool updateRefMessageDueToLimitedchange = true)
        {
            if (updateRefMessageDueToLimitedchange)
            {
                if (!RefMessage.isRead && NewMessage.isRead)
                {
                    // On a first read, the read moment is the new message's last modification, or
                    // the current UTC time if that is missing. For example, received at 09:00:00
                    // and modified at 09:02:30 gives a readTime of 150 seconds, with fractions
                    // truncated. If a read moment already exists but readTime does not, only the
                    // seconds are recomputed from the existing moment.
                    if (RefMessage.readDateTime == null)
                    {
                        RefMessage.readDateTime = NewMessage.lastModifiedDateTime ?? DateTime.UtcNow;
                        RefMessage.readTime = (long?)(RefMessage.readDateTime - RefMessage.receivedDateTime)?.TotalSeconds;
                    }
                    else if (RefMessage.readDateTime != null && RefMessage.readTime == null)
                        RefMessage.readTime = (long)((DateTimeOffset)RefMessage.readDateTime.Value).Subtract(RefMessage.receivedDateTime).TotalSeconds;
                }
                else if (RefMessage.isRead && !NewMessage.isRead)
                {
                    // Each read-to-unread transition adds one to the counter; read-to-read and
                    // unread-to-unread pairs change nothing.
                    RefMessage.UnreadActionCount += 1;
                }
            }
            else
            {
                // The stored read moment is carried over first, so an already known read time is
                // kept rather than replaced by the new modification time.
                NewMessage.readDateTime = RefMessage.readDateTime;
                if (!RefMessage.isRead && NewMessage.isRead)
                {
                    if (NewMessage.readDateTime == null)
                    {
                        NewMessage.readDateTime = NewMessage.lastModifiedDateTime ?? DateTime.UtcNow;
                        NewMessage.readTime = (long?)(NewMessage.readDateTime - NewMessage.receivedDateTime)?.TotalSeconds;
                    }
                    else if (NewMessage.readDateTime != null && NewMessage.readTime == null)
                        NewMessage.readTime = (long)((DateTimeOffset)NewMessage.readDateTime.Value).Subtract(NewMessage.receivedDateTime).TotalSeconds;
                }
                else if (RefMessage.isRead && !NewMessage.isRead)
                {
                    // The count is rebuilt from the reference message's value, not from
                    // NewMessage's own counter.
                    NewMessage.UnreadActionCount = RefMessage.UnreadActionCount + 1;
                }
            }
        }
    }
}
