#nullable disable
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Mailbox Usage Storage Report Object
    /// </summary>

    public class MailboxUsageStorage : UsageReport
    {
        /// <summary>
        /// Total Storage Used In Bytes.
        /// </summary>
        public virtual long? storageUsedInBytes { get; set; }

        /// <summary>
        /// Duration of the report.
        /// </summary>
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Even two MailboxUsageStorage objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> MailboxUsageStorage Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            try
            {
                // An object of another type fails the cast and is caught below, giving false. Only
                // tenant and refresh date are compared.
                MailboxUsageStorage mailboxUsageStorage = (MailboxUsageStorage)obj;
                if (mailboxUsageStorage?.tenantId == tenantId &&
                    mailboxUsageStorage?.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash uses the same fields as Equals.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Transform replaces a missing storage value with zero.
        /// </summary>
        public override void Transform()
        {
            // A missing storage value is saved as zero bytes.
            storageUsedInBytes = storageUsedInBytes ?? 0;
        }
    }

    /// <summary>
    /// Mailbox Usage Storage Report Mapper
    /// </summary>
    public class MailboxUsageStorageMap : ClassMapping<MailboxUsageStorage>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxUsageStorage).Name);
        public MailboxUsageStorageMap()
        {
            Table(tableName);
            // Rows are keyed by tenant and reportDate. reportPeriod is not mapped, and this
            // Transform leaves a null reportDate as it is.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.storageUsedInBytes);
        }
    }
}
