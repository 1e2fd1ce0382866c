/*
 * Records one report export run as an execution log of type ReportExport. Three ids identify the
 * run: the task execution, the parent log and the log itself. Equals, GetHashCode and the
 * composite key in ReportExportLogMap all use these same three. The static helpers find the
 * sub-log of the running execution, change its count, status or message, and save most changes
 * through Update. The instance method stores the exported file's path, name and format.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalmevan.ProductCore.Essentials.Reporting.Exporter
{

    using static Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.ExecutionLogExtension;
    public class ReportExportLog : IExecutionLog
    {
        #region Identifier

        public virtual Guid ParentExecutionLogId { get; set; }

        public virtual Guid ExecutionLogId { get; set; }

        public virtual int TaskExecutionId { get; set; }

        public virtual bool IsInternal { get; set; }
        #endregion

        #region Times
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime EndTime { get; set; }
        #region Properties
        /// <summary>
        /// Derived and not stored. It is negative if EndTime is earlier than StartTime.
        /// </summary>
        public virtual TimeSpan TimeTaken => EndTime - StartTime;
        #endregion
        #endregion

        #region type
        /// <summary>
        /// Fixed per class, so the lookup in GetCurrentLog can find this log among the running
        /// sub-logs by type.
        /// </summary>
        public virtual ExecutionLogType LogType => ExecutionLogType.ReportExport; 
        #endregion


        #region status properties

        public virtual ExecutionLogStatus Status { get; set; }

        #endregion




        #region other properties

        public virtual int ReportId { get; set; }

        public virtual string ReportName { get; set; }

        public virtual FileExtension FileExtension { get; set; }

        /// <summary>
        /// Defaults to an empty string so Update and the persisted columns never get null for a new
        /// log.
        /// </summary>
        public virtual string StatusMessage { get; set; } = string.Empty;

        public virtual int ExportedDataCount { get; set; }

        public virtual string ExportedPath { get; set; } = string.Empty;

        public virtual string FileName { get; set; } = string.Empty;

        #endregion

        #region constructors
        public ReportExportLog()
        {

        }
        public ReportExportLog(int reportId, string reportName)
        {
            ReportId = reportId;
            ReportName = reportName;
        }
        #endregion



        #region methods

        /// <summary>
        /// The file name is taken from the path, so "a/b/out.csv" gives "out.csv".
        /// </summary>
        public virtual void UpdateFileInfo(string exportedPath, FileExtension extension)
        {
            this.ExportedPath = exportedPath;
            this.FileName = Path.GetFileName(exportedPath);
            this.FileExtension = extension;
        }
        #endregion

        #region static methods

        /// <summary>
        /// Adds to the running total, so exports of 100 and then 250 rows leave 350. Update gets
        /// the current message, so the message does not change.
        /// </summary>
        public static void UpdateExportDataCountOnCurrentlyRunningLog(int exportedDataCount)
        {
            var reportLog = GetCurrentLog();
            reportLog.ExportedDataCount += exportedDataCount;
            reportLog.Update(reportLog.StatusMessage);

        }

        public static void UpdateStatusMessageOnCurrentRunningLog(string statusMessage)
        {
            var reportLog = GetCurrentLog();
            reportLog.StatusMessage = statusMessage;
            reportLog.Update(reportLog.StatusMessage);
        }

        /// <summary>
        /// Maps true to Success and false to Failed and sets the message. This helper only changes
        /// the log's fields and calls no Update.
        /// </summary>
        public static void UpdateStatusOnCurrentRunningLog(bool status, string statusMessage)
        {
            var reportLog = GetCurrentLog();
            reportLog.Status = status ? ExecutionLogStatus.Success : ExecutionLogStatus.Failed;
            reportLog.StatusMessage = statusMessage; 
        }

        /// <summary>
        /// Callers must run inside an execution that has a running ReportExport sub-log, because
        /// the result is cast and then used directly.
        /// </summary>
        public static ReportExportLog GetCurrentLog()
        {
            return (ReportExportLog)GetCurrentlyRunningSubExecutionLog(ExecutionLogType.ReportExport);
        }

        #endregion

        #region override methods
        /// <summary>
        /// Matches only an object of exactly this type, not a subclass, with the same three
        /// identifying ids.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null && obj.GetType() == typeof(ReportExportLog))
            {
                ReportExportLog other = (ReportExportLog)obj;
                return TaskExecutionId == other?.TaskExecutionId && ParentExecutionLogId == other?.ParentExecutionLogId && ExecutionLogId == other?.ExecutionLogId;
            }
            return false;
        }
        /// <summary>
        /// Hashes the three ids joined with "|", the same fields Equals compares, so equal logs get
        /// equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return string.Join("|", new List<object>()
            {
                TaskExecutionId, ParentExecutionLogId, ExecutionLogId
            }).GetHashCode();
        }
        #endregion
    }
}
