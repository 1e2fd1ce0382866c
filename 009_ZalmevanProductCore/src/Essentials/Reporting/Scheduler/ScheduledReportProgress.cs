/*
 * Tracks one scheduled report run as sub-task progress. Each report gets a ReportStatus entry in
 * subTaskDetail, and a ScheduleProgressTaskInfo holds the export format and the number of reports
 * with a non-zero exported count. UpdateScheduleProgress starts an entry when a new report id
 * arrives and adds to its count. UpdateStatus and UpdateProgressStatus record the outcome and
 * message, creating the entry first if it is missing.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Concurrent;


namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class ScheduledReportProgress:SubTaskProgress<ScheduledReportProgress.ReportStatus>
    {
        public ScheduleProgressTaskInfo scheduleProgressTaskInfo;
        /// <summary>
        /// Id of the report last started through UpdateScheduleProgress; it is null until the first
        /// call, so the first call always starts an entry.
        /// </summary>
        private int? startedReportId;
        public ScheduledReportProgress(int totalReports,FileExtension exportFormat, int scheduleReportProgressPercentageQuota)
        {
            this.subTaskPercentageQuota = scheduleReportProgressPercentageQuota;
            this.totalSubTasks = totalReports;
            scheduleProgressTaskInfo=new ScheduleProgressTaskInfo(exportFormat,0);
        }


        public void UpdateLastScheduleProgressCompletion()
        {
            TrackCompletedItem();
        }
        /// <summary>
        /// Each report's count is summed across calls, and the non-empty counter rises once per
        /// report, on the first non-zero count. Example: calls (5, 0), (5, 10), (5, 3) leave a
        /// count of 13 and raise the counter only on the second call.
        /// </summary>
        public void UpdateScheduleProgress(int reportId,int count)
        {
            try
            {
                // new report started
                if(startedReportId!=reportId)
                {
                    UpdateProgress(reportId, new ReportStatus(reportId));
                    startedReportId=reportId;
                }
                if(subTaskDetail[reportId].count==0 && count!=0)
                {
                    scheduleProgressTaskInfo.updateNonEmptyReportsCount(1);
                }
                subTaskDetail[reportId].count += count;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(reportId, count),true);
            }
        }
         public void UpdateProgressStatus(int reportId,string message)
        {
            try
            {
                // Creating the entry here also makes it the ongoing sub-task that ToString
                // reports.
                if (subTaskDetail.NotContainsKey(reportId))
                {
                    subTaskDetail[reportId] = new(reportId);
                    ongoingSubTaskId=reportId;
                }
                var status = subTaskDetail[reportId];
                status.message = message;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(reportId, message), true);
            }
        }


        public void UpdateStatus(int reportId, bool isSuccess, string message)
        {
             try
            {
                // Same lazy creation as UpdateProgressStatus, so a status can be recorded for a
                // report that never reported progress.
                if (subTaskDetail.NotContainsKey(reportId))
                {
                    subTaskDetail[reportId] = new(reportId);
                    ongoingSubTaskId=reportId;
                }
                var status = subTaskDetail[reportId];
                status.status= isSuccess ? SubTaskStatus.Succeeded : SubTaskStatus.Failed;
                status.message = message;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, Log.GetParamInfo(reportId, isSuccess, message), true);
            }
        }
        public ReportStatus GetStatus(int reportId)
        {
            if (subTaskDetail.NotContainsKey(reportId))
                return null;
            return subTaskDetail[reportId];
        }

        /// <summary>
        /// Reads the ongoing entry and its report configuration, so an entry for ongoingSubTaskId
        /// must already exist in subTaskDetail.
        /// </summary>
        public  override string ToString()
        {
            var status=subTaskDetail[ongoingSubTaskId];
            return $"Processing {status.reportName} ({status.count} {ReportConfigCache.Get(ongoingSubTaskId).displayPersistentModelName} Exported)";
        }
        public class ReportStatus : ISubTaskItem
        {
            public int reportId;
            public string message { get; set; }
            public SubTaskStatus status { get; set; }
            public int count;
            public string reportName;
            /// <summary>
            /// A new entry starts as Succeeded with a count of 0 and takes its reportName from
            /// ReportConfigCache.
            /// </summary>
            public ReportStatus(int reportId)
            {
                this.reportId = reportId;
                reportName = ReportConfigCache.Get(reportId).reportName;
                status=SubTaskStatus.Succeeded;
            }
        }


    }
}
