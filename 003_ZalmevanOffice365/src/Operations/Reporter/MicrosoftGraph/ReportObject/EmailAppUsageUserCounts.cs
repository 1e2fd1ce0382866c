/*
 * Holds one tenant's counts of users per mail client and maps them to a table with NHibernate,
 * keyed on tenantId and reportDate. Transform prepares a row for saving: every missing count
 * becomes 0, and a missing reportDate takes the value of reportRefreshDate. Equals and GetHashCode
 * both use tenantId with reportRefreshDate, so two rows from the same refresh count as one in
 * hashed collections.
 */
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class EmailAppUsageUserCounts : UsageReport
    {
        /// <summary>
        /// Nullable so that a count the report left out stays null until Transform replaces it with
        /// 0; the members are virtual so NHibernate can proxy the entity.
        /// </summary>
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

        public override bool Equals(object obj)
        {
            try
            {
                // If obj is a non-null object of another type, this cast throws; the empty catch
                // turns that into a false result instead of an exception.
                var objToCompare = (EmailAppUsageUserCounts)obj;
                return (objToCompare?.tenantId == this.tenantId && objToCompare?.reportRefreshDate == this.reportRefreshDate)
                ? true : false;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // Joins the two equality fields with "|" and hashes the resulting string, so objects
            // that Equals treats as equal get the same hash.
            return string.Join("|", new List<dynamic> {
                this.tenantId,
                this.reportRefreshDate,
            }).GetHashCode();
        }

        public override void Transform()
        {
            this.mailForMac = this.mailForMac ?? 0;
            this.otherForMobile = this.otherForMobile ?? 0;
            this.outlookForWindows = this.outlookForWindows ?? 0;
            this.outlookForMobile = this.outlookForMobile ?? 0;
            this.outlookForMac = this.outlookForMac ?? 0;
            this.otherForMobile = this.otherForMobile ?? 0;
            this.outlookForWeb = this.outlookForWeb ?? 0;
            this.pop3App = this.pop3App ?? 0;
            this.imap4App = this.imap4App ?? 0;
            this.smtpApp = this.smtpApp ?? 0;

            // reportDate is part of the composed id; when the report supplied only a refresh date,
            // that date fills it.
            if (this.reportDate == null)
            {
                this.reportDate = this.reportRefreshDate;
            }
        }
    }

    public class EmailAppUsageUserCountsMap : ClassMapping<EmailAppUsageUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EmailAppUsageUserCounts).Name);
        public EmailAppUsageUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.mailForMac);
            Property(x => x.outlookForMac);
            Property(x => x.outlookForWindows);
            Property(x => x.outlookForMobile);
            Property(x => x.otherForMobile);
            Property(x => x.outlookForWeb);
            Property(x => x.pop3App);
            Property(x => x.imap4App);
            Property(x => x.smtpApp);
        }
    }
}
