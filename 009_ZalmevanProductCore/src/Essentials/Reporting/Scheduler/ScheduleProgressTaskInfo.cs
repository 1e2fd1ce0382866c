/*
 * Holds a scheduled run's export format and a running count of non-empty reports;
 * updateNonEmptyReportsCount adds its argument to that count, so callers pass 1 per report.
 */
using Zalmevan.Common.Constants;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class ScheduleProgressTaskInfo
    {
        public FileExtension exportFormat;
        public int nonEmptyReportsCount;
        public ScheduleProgressTaskInfo(FileExtension exportFormat,int nonEmptyReportsCount)
        {
            this.exportFormat=exportFormat;   
            this.nonEmptyReportsCount=nonEmptyReportsCount;   
        }
        public void updateNonEmptyReportsCount(int count)
        {
            nonEmptyReportsCount+=count;
        }

    }
}
