#nullable disable 
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// Mailbox Usage: Mailbox Counts Report Object
    /// </summary>
    public class MailboxUsageMailboxCounts : UsageReport
    {
        /// <summary>
        /// Total Mailbox count.
        /// </summary>
        public virtual int? total { get; set; }
        /// <summary>
        /// Active Mailbox count.
        /// </summary>
        public virtual int? active { get; set; }
        /// <summary>
        /// Inactive Mailbox count.
        /// </summary>
        public virtual int? inactive { get; set; }
        /// <summary>
        /// ActivePercent.
        /// </summary>
        public virtual double? activePercent { get; set; }
        /// <summary>
        /// InactivePercent.
        /// </summary>
        public virtual double? inactivePercent { get; set; }
        /// <summary>
        /// Duration of the report.
        /// </summary>
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Even two MailboxUsageMailboxCounts objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> MailboxUsageMailboxCounts Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Two objects are equal when both have the same tenantId and reportRefreshDate; the
            // other fields are not compared.
            try
            {
                // A cast to the wrong type throws and is caught below, so any object of another
                // type compares unequal. A null obj casts to null, and the ?. operators then yield
                // null for both keys.
                MailboxUsageMailboxCounts mailboxUsageMailboxCounts = (MailboxUsageMailboxCounts)obj;
                if (mailboxUsageMailboxCounts?.tenantId == tenantId &&
                    mailboxUsageMailboxCounts?.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash joins the same two fields Equals compares, so equal objects hash alike. A
            // null field joins as an empty string, so for example a null tenantId with date D
            // hashes as "|D".
            return string.Join("|", new List<object> { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Transform replaces missing counts with zero and computes the active and inactive percentages.
        /// </summary>
        public override void Transform()
        {
            // Nulls become zero first, so the arithmetic below never meets a missing total or
            // active count.
            total = total ?? 0;
            active = active ?? 0;
            activePercent = activePercent ?? 0;
            inactivePercent = inactivePercent ?? 0;

            // This guard avoids division by zero. When total is 0, inactive is not set and both
            // percentages stay at 0 or at the values they already had.
            if (total > 0)
            {
                int activeValue = (int)active;
                // inactive is always derived from total and active, so any loaded inactive value
                // is replaced whenever total is positive.
                inactive = total - activeValue;
                activePercent = (double)activeValue / (double)total;
                // The ratio is turned into a percentage with two decimals. For example, 37 active
                // out of 120 gives 0.308333..., which becomes 30.83.
                activePercent = Math.Round((double)activePercent * 100, 2);
                inactivePercent = (double)inactive / (double)total;
                // With 83 inactive out of 120 the result is 69.17. The two rounded percentages can
                // together differ slightly from 100.
                inactivePercent = Math.Round((double)inactivePercent * 100, 2);
            }

            /* 
            * Handle null reportDate. 
            */
            reportDate = reportDate ?? reportRefreshDate;
        }
    }

    /// <summary>
    /// Mailbox Usage: Mailbox Counts Report Mapper
    /// </summary>
    public class MailboxUsageMailboxCountsMap : ClassMapping<MailboxUsageMailboxCounts>
    {
        /// <summary>
        /// The table name is the shared prefix followed by the class name converted by the
        /// underscore utility, so renaming the class renames the table.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxUsageMailboxCounts).Name);
        public MailboxUsageMailboxCountsMap()
        {
            Table(tableName);
            // Rows are keyed by tenant and reportDate, while Equals and GetHashCode use
            // reportRefreshDate. reportPeriod is not mapped, so it is never stored.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.total);
            Property(x => x.active);
            Property(x => x.inactive);
            Property(x => x.activePercent);
            Property(x => x.inactivePercent);
        }
    }

    /// <summary>
    /// Mailbox Usage: Mailbox Quota Status Counts Report Object
    /// </summary>
    public class MailboxUsageQuotaStatusMailboxCounts : UsageReport
    {
        public virtual int? underLimit { get; set; }
        public virtual int? warningIssued { get; set; }
        public virtual int? sendProhibited { get; set; }
        public virtual int? sendReceiveProhibited { get; set; }
        public virtual int? indeterminate { get; set; }
        public virtual string reportPeriod { get; set; }

        /// <summary>
        /// Even two MailboxQuotasCounts objects are loaded on diff command execution,
        /// it will load from db if available and returns true..
        /// </summary>
        /// <param name="obj"> MailboxQuotasCounts Object</param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            try
            {
                // A cast failure is caught below, so objects of other types compare unequal. Only
                // tenantId and reportRefreshDate take part in the comparison.
                MailboxUsageQuotaStatusMailboxCounts mailboxQuotasCounts = (MailboxUsageQuotaStatusMailboxCounts)obj;
                if (mailboxQuotasCounts?.tenantId == tenantId &&
                    mailboxQuotasCounts?.reportRefreshDate == reportRefreshDate) return true;
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Override Equals of Object enables multiple time execution of report.
        /// </summary>
        public override int GetHashCode()
        {
            // The hash is built from the same two fields Equals uses, keeping equal objects in the
            // same hash bucket.
            return string.Join("|", new List<object> { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Transform replaces missing counts with zero.
        /// </summary>
        public override void Transform()
        {
            // Each count missing from the report is stored as zero instead of null.
            underLimit = underLimit ?? 0;
            warningIssued = warningIssued ?? 0;
            sendProhibited = sendProhibited ?? 0;
            sendReceiveProhibited = sendReceiveProhibited ?? 0;
            indeterminate = indeterminate ?? 0;
            reportDate = reportDate ?? reportRefreshDate;
        }
    }

    /// <summary>
    /// Mailbox Usage: Mailbox Quota Status Counts Report Mapper
    /// </summary>
    public class MailboxUsageQuotaStatusMailboxCountsMap : ClassMapping<MailboxUsageQuotaStatusMailboxCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(MailboxUsageQuotaStatusMailboxCounts).Name);
        public MailboxUsageQuotaStatusMailboxCountsMap()
        {
            Table(tableName);
            // The database key is tenant plus reportDate, and Transform fills a null reportDate
            // from reportRefreshDate.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.underLimit);
            Property(x => x.warningIssued);
            Property(x => x.sendProhibited);
            Property(x => x.sendReceiveProhibited);
            Property(x => x.indeterminate);
        }
    }
}
