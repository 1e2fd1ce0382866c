using System;
using System.IO;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Config;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    /// <summary>
    /// Result folders of scheduled reports.
    /// </summary>
    public partial class SchedulerUtil
    {
        /// <summary>
        /// A file-system safe, short form of the schedule name, used for its result folders.
        /// </summary>
        public static string GetShortScheduleName(ScheduledReportInfo scheduledReportInfo)
        {
            var name = DirectoryUtil.ToSafeDirectoryName(scheduledReportInfo.name ?? "") ;
            // Kept short so that the result folder and file paths stay within path length limits.
            const int maxLength = 40;
            if (name.Length > maxLength)
                name = name.Substring(0, maxLength).TrimEnd();
            return $"{name}_{scheduledReportInfo.id}";
        }

        /// <summary>
        /// The folder that keeps the results of the schedule: a folder named after the schedule
        /// in its export location.
        /// </summary>
        public static string GetScheduledResultFolder(ScheduledReportInfo scheduledReportInfo)
        {
            return Path.Combine(scheduledReportInfo.getExportLocation, GetShortScheduleName(scheduledReportInfo));
        }

        /// <summary>
        /// Where a run writes its files: straight into the result folder for a local schedule that
        /// keeps earlier files (the file names carry the run time); otherwise into the same
        /// folder name under temp, from where they are moved or uploaded.
        /// </summary>
        public static string GetFolderToStoreResult(ScheduledReportInfo scheduledReportInfo, DateTime now)
        {
            if (scheduledReportInfo.storageType == StorageType.local && !scheduledReportInfo.isOverWriting)
                return GetScheduledResultFolder(scheduledReportInfo);
            return Path.Combine(ProductFolder.tempRoot, GetShortScheduleName(scheduledReportInfo));
        }
    }
}
