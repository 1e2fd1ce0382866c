/*
 * Records one notification run as an execution log whose recipient counts and response come from
 * objects read by reflection. A log is built either from a notify-info object or from explicit
 * values, and both paths fill NotifyId, metadata and the full recipient list. End is then called
 * with a response object: it stores the serialized response and the successful and failed
 * recipients, then hands the success flag and message to IExecutionLog.End. Stored logs are
 * fetched by TaskExecutionId, and two logs are equal when their three ids match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Persistence;
using global::NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Notification.Execution
{
    public class NotifyExecutionLog : IExecutionLog
    {
        public virtual Guid ParentExecutionLogId { get; set; }
        public virtual Guid ExecutionLogId { get; set; }
        public virtual int TaskExecutionId { get; set; }

        public virtual bool IsInternal { get; set; }
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
        /// <summary>
        /// Computed on each read rather than stored; for example, a start of 10:00:00 and an end of
        /// 10:00:05 give five seconds.
        /// </summary>
        public virtual TimeSpan TimeTaken { get { return (EndTime - StartTime); } }

        public virtual int NotifyId { get; set; }
        public virtual NotifyType NotifyType { get; set; }
        public virtual string NotifyMetaData { get; set; } = string.Empty;

        public virtual int TotalRecipientsCount { get; set; }
        public virtual List<string> TotalRecipientsList { get; set; } = new();
        public virtual int SuccessfullRecipientsCount { get; set; }
        public virtual List<string> SuccessfullRecipients { get; set; } = new();
        public virtual int FailedRecipientsCount { get; set; }
        public virtual string FailedRecipientsWithStatusMessage { get; set; } = string.Empty;

        public virtual ExecutionLogType LogType => ExecutionLogType.Notify;

        public virtual ExecutionLogStatus Status { get; set; }
        public virtual string ExecutionReponse { get; set; } = string.Empty;
        public virtual string StatusMessage { get; set; }

        public NotifyExecutionLog() { }

        /// <summary>
        /// notifyInfo must expose a readable NotifyId property holding an int; a missing property
        /// or another boxed type makes this constructor throw. GetMetaData and GetRecipientsList
        /// are invoked against the info type registered for notifyType.
        /// </summary>
        public NotifyExecutionLog(NotifyType notifyType, object notifyInfo)
        {
            NotifyType = notifyType;
            var notifyInfoType = NotifyTypeRegister.GetNotifyInfoType(NotifyType);

            NotifyId = (int)notifyInfo.GetType().GetProperty("NotifyId")!.GetValue(notifyInfo)!;
            NotifyMetaData = GenericUtil.InvokeMethod("GetMetaData", notifyInfoType, notifyInfo).ToJsonString();

            // The result must be a List<string>, and the count is taken once here, so later edits
            // to the list do not change TotalRecipientsCount.
            TotalRecipientsList = (List<string>)GenericUtil.InvokeMethod("GetRecipientsList", notifyInfoType, notifyInfo);
            TotalRecipientsCount = TotalRecipientsList.Count;

        }
        /// <summary>
        /// recipientsList must not be null, since its Count is read immediately.
        /// </summary>
        public NotifyExecutionLog(NotifyType notifyType, int notifyId, string notifyMetaData, List<string> recipientsList)
        {
            NotifyType = notifyType;
            NotifyId = notifyId;
            NotifyMetaData = notifyMetaData;
            TotalRecipientsList = recipientsList;
            TotalRecipientsCount = recipientsList.Count;
        }

        /// <summary>
        /// The response must expose SuccessfullRecipients (List&lt;string&gt;),
        /// FailedRecipientsWithStatusMessage (Dictionary&lt;string, string&gt;),
        /// IsSuccessfullExecution (bool) and StatusMessage (string); a missing property or a
        /// mismatched type throws. The whole response is serialized first, so ExecutionReponse
        /// keeps every field even if a later cast fails.
        /// </summary>
        public virtual void End(object executionResponse)
        {
            ExecutionReponse = executionResponse.ToJsonString();
            SuccessfullRecipients = (List<string>)(executionResponse.GetType().GetProperty("SuccessfullRecipients")!.GetValue(executionResponse)!);
            SuccessfullRecipientsCount = SuccessfullRecipients.Count;
            Dictionary<string, string> failedRecipients = (Dictionary<string, string>)(executionResponse.GetType().GetProperty("FailedRecipientsWithStatusMessage")!.GetValue(executionResponse)!);
            // Failed recipients are kept as JSON of recipient-to-message pairs, and the count is
            // the number of dictionary entries.
            FailedRecipientsWithStatusMessage = failedRecipients.ToJsonString();
            FailedRecipientsCount = failedRecipients.Count();

            (this as IExecutionLog).End((bool)executionResponse.GetType().GetProperty("IsSuccessfullExecution")!.GetValue(executionResponse)!, (string)executionResponse.GetType().GetProperty("StatusMessage")!.GetValue(executionResponse)!);
        }

        /// <summary>
        /// Filters stored logs by equality on the TaskExecutionId property and returns every match.
        /// </summary>
        public static IEnumerable<NotifyExecutionLog> GetNotifyHistories(long taskExecutionId)
        {
            return DBService.FetchDatabaseItems<NotifyExecutionLog>(Restrictions.Eq("TaskExecutionId", taskExecutionId));
        }

        public override bool Equals(object? obj)
        {
            // The runtime type must be exactly NotifyExecutionLog, so an instance of a derived
            // type never compares equal.
            if (obj != null && obj.GetType() == typeof(NotifyExecutionLog))
            {
                NotifyExecutionLog other = (NotifyExecutionLog)obj;
                if (other?.TaskExecutionId == TaskExecutionId && other?.ParentExecutionLogId == ParentExecutionLogId && other?.ExecutionLogId == ExecutionLogId) return true;
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the same three ids that Equals compares, for example "7|<parent guid>|<log
            // guid>", so logs that are equal always hash alike.
            return string.Join<dynamic>("|", new List<dynamic>() { TaskExecutionId, ParentExecutionLogId, ExecutionLogId }).GetHashCode();
        }
    }
}
