/*
 * Defines NHibernate-mapped usage report records for email: tenant-level activity counts, per-user
 * activity counts and per-client-app user counts, each a UsageReport subclass. Each record type
 * bases Equals and GetHashCode on tenantId plus one date field, and its Transform turns null
 * counts into 0. The two ClassMapping types name their tables from UsageReport.tablePrefix and the
 * underscored class name, key rows on tenantId plus reportDate, and map the five activity counts
 * as columns.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /*
     * Object contains Email traffic metrics.
     */
    public class EmailActivityCounts : UsageReport
    {
        /*
         * Total emails sent
         */
        public virtual int? send { get; set; }

        /*
         * Total emails received
         */
        public virtual int? receive { get; set; }

        /*
         * Total emails read
         */
        public virtual int? read { get; set; }

        public virtual int? meetingCreated { get; set; }

        public virtual int? meetingInteracted { get; set; }

        /// <summary>
        /// Not listed in EmailActivityCountsMap, so this mapping neither reads nor writes it.
        /// </summary>
        public virtual string reportPeriod { get; set; }
            

        /// <summary>
        /// Two records are equal when tenantId and reportDate match. A null argument or an
        /// object of another type returns false, because the failed cast is caught.
        /// </summary>
        public override bool Equals(Object obj)
        {
            try
            {
                EmailActivityCounts a = (EmailActivityCounts) obj;
                if (a?.tenantId == tenantId && a?.reportDate == reportDate)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // The hash joins the same two fields as Equals. For example, tenant 7 with report
            // date D hashes the string "7|D".
            return string.Join("|", new List<Object>() { tenantId, reportDate }).GetHashCode();
        }

        /// <summary>
        /// Replaces each null count with 0 and keeps set values, so send=null, read=4 becomes
        /// send=0, read=4; reportDate and reportPeriod are not touched.
        /// </summary>
        public override void Transform()
        {
            send = send ?? 0;
            receive = receive ?? 0;
            read = read ?? 0;
            meetingCreated = meetingCreated ?? 0;
            meetingInteracted = meetingInteracted ?? 0;
        }
    }

    public class EmailActivityCountsMap : ClassMapping<EmailActivityCounts>
    {
        /// <summary>
        /// Computed once when the map type initializes, from the table prefix and the class name
        /// run through StringUtil.CamelCaseToUnderscroreCase, so renaming the class changes the
        /// table name.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EmailActivityCounts).Name);

        public EmailActivityCountsMap()
        {
            Table(tableName);
            // The table key is tenantId plus reportDate, and Equals and GetHashCode use
            // the same two fields.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.send);
            Property(x => x.receive);
            Property(x => x.read);
            Property(x => x.meetingCreated);
            Property(x => x.meetingInteracted);
        }
    }

    /// <summary>
    /// Holds the same five counts as EmailActivityCounts, but its Equals and GetHashCode identify a
    /// record by tenantId plus reportRefreshDate rather than reportDate.
    /// </summary>
    public class EmailActivityUserCounts : UsageReport
    {
        /*
         * Total emails sent
         */
        public virtual int? send { get; set; }

        /*
         * Total emails received
         */
        public virtual int? receive { get; set; }

        /*
         * Total emails read
         */
        public virtual int? read { get; set; }

        public virtual int? meetingCreated { get; set; }

        public virtual int? meetingInteracted { get; set; }

        public virtual string reportPeriod { get; set; }
            

        /// <summary>
        /// A cast to another type throws and is caught, returning false; otherwise tenantId and
        /// reportRefreshDate must both match.
        /// </summary>
        public override bool Equals(Object obj)
        {
            try
            {
                EmailActivityUserCounts a = (EmailActivityUserCounts) obj;
                if (a?.tenantId == tenantId && a?.reportRefreshDate == reportRefreshDate)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the same two fields Equals compares, so tenant 7 refreshed on date R hashes
            // "7|R" and equal records share a hash.
            return string.Join("|", new List<Object>() { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Same null-to-zero step as EmailActivityCounts.Transform, applied to this record's five
        /// counts.
        /// </summary>
        public override void Transform()
        {
            send = send ?? 0;
            receive = receive ?? 0;
            read = read ?? 0;
            meetingCreated = meetingCreated ?? 0;
            meetingInteracted = meetingInteracted ?? 0;
        }
    }

    public class EmailActivityUserCountsMap : ClassMapping<EmailActivityUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EmailActivityUserCounts).Name);

        public EmailActivityUserCountsMap()
        {
            Table(tableName);
            // Rows are keyed by tenantId plus reportDate, and only the five counts are mapped as
            // further columns.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.send);
            Property(x => x.receive);
            Property(x => x.read);
            Property(x => x.meetingCreated);
            Property(x => x.meetingInteracted);
        }
    }

    /// <summary>
    /// Counts per mail client type for a tenant, identified in Equals and GetHashCode by tenantId
    /// plus reportRefreshDate, like EmailActivityUserCounts.
    /// </summary>
    public class EmailAppUsageAppsUserCounts : UsageReport
    {
        public virtual int? mailForMac { get; set; }
        public virtual int? outlookForMac { get; set; }
        public virtual int? outlookForWindows { get; set; }
        public virtual int? outlookForMobile { get; set; }
        public virtual int? otherForMobile { get; set; }
          public virtual int? outlookForWeb { get; set; }
        public virtual int? pop3App { get; set; }
        public virtual int? imap4App { get; set; }
         public virtual int? smtpApp { get; set; }
        public virtual string reportPeriod { get; set; }


        public override bool Equals(Object obj)
        {
            try
            {
                EmailAppUsageAppsUserCounts a = (EmailAppUsageAppsUserCounts)obj;
                if (a?.tenantId == tenantId && a?.reportRefreshDate == reportRefreshDate)
                {
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<Object>() { tenantId, reportRefreshDate }).GetHashCode();
        }

        /// <summary>
        /// Sets every null client count to 0, then fills a missing reportDate from
        /// reportRefreshDate.
        /// </summary>
        public override void Transform()
        {
            mailForMac = mailForMac ?? 0;
            otherForMobile = otherForMobile ?? 0;
            outlookForWindows = outlookForWindows ?? 0;
            outlookForMobile = outlookForMobile ?? 0;
            outlookForMac = outlookForMac ?? 0;
            otherForMobile = otherForMobile ?? 0;
            outlookForWeb = outlookForWeb ?? 0;
            pop3App = pop3App ?? 0;
            imap4App = imap4App ?? 0;
            smtpApp = smtpApp ?? 0;
            // Without this, a record carrying only a refresh date has no reportDate; for example
            // reportDate=null with reportRefreshDate=R leaves both at R.
            if (reportDate == null)
            {
                reportDate = reportRefreshDate;
            }
        }
    }
}
