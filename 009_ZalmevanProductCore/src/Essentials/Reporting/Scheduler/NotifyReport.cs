/*
 * Gives a scheduled report's notification settings the INotify shape: the constructor copies the
 * report's id, name, description and notify fields from a ScheduledReportInfo.
 */
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using System.ComponentModel.DataAnnotations;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
    public class NotifyReport : INotify
    {
        [Required]
        public virtual int Id { get; set; }
        public virtual string Name { get; set; } = string.Empty;
        public virtual string Description { get; set; } = string.Empty;
        public virtual bool IsNotifyEnabled { get; set; }
        public virtual int NotifyId { get; set; }
        public virtual int NotifyVersion { get; set; }       
        public virtual Dictionary<NotifyType, List<object>> NotifyStatusAndRecipientsInfo { get; set; } = new();
        public virtual string RecipientsString { get; set; } = string.Empty;

        /// <summary>
        /// Sets every property from the source, replacing the empty-string and empty-dictionary
        /// defaults above, so a null name, description, recipients string or dictionary in the
        /// source ends up null here. A null argument throws a NullReferenceException on the first
        /// read.
        /// </summary>
        public NotifyReport(ScheduledReportInfo scheduledReportInfo)
        {
            Id = scheduledReportInfo.id;
            Name = scheduledReportInfo.name;
            Description = scheduledReportInfo.description;
            IsNotifyEnabled = scheduledReportInfo.IsNotifyEnabled;
            NotifyId = scheduledReportInfo.NotifyId;
            NotifyVersion = scheduledReportInfo.NotifyVersion;           
            NotifyStatusAndRecipientsInfo = scheduledReportInfo.NotifyStatusAndRecipientsInfo;
            RecipientsString = scheduledReportInfo.RecipientsString;
        }
    }
}
