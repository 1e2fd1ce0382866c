/*
 * Holds one tenant's counts of mail users per Outlook version and maps them to a table with
 * NHibernate, keyed on tenantId and reportDate. Transform prepares a row for saving: it copies
 * reportRefreshDate into a missing reportDate and turns every null version count into 0. Equality
 * and hashing use tenantId together with reportRefreshDate.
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
    public class EmailAppUsageVersionsUserCounts : UsageReport
    {
        public virtual int? outlook2016 { get; set; }
        public virtual int? outlook2013 { get; set; }
        public virtual int? outlook2010 { get; set; }
        public virtual int? outlook2007 { get; set; }
        public virtual int? undetermined { get; set; }
        public virtual int? outlookM365 { get; set; }
        public virtual int? outlook2019 { get; set; }
        public virtual string reportPeriod { get; set; }

        public override bool Equals(object obj)
        {
            try
            {
                // Casting an object of another type throws; the empty catch turns that into a
                // false result instead of an exception.
                var objToCompare = (EmailAppUsageVersionsUserCounts)obj;
                return (objToCompare?.tenantId == this.tenantId && objToCompare?.reportRefreshDate == this.reportRefreshDate)
                ? true : false;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            // Example: tenant "t1" with a refresh date gives the string "t1|" followed by the date
            // text, and that string is hashed; equal objects build the same string.
            return string.Join("|", new List<dynamic> {
                this.tenantId,
                this.reportRefreshDate,
            }).GetHashCode();
        }

        public override void Transform()
        {
            // Filled first so that the date part of the composed id is set even when the report
            // carried only a refresh date.
            if (this.reportDate == null)
            {
                this.reportDate = this.reportRefreshDate;
            }

            // A null count becomes 0, so saved rows hold numbers in every version column.
            this.outlook2007 = this.outlook2007 ?? 0;
            this.outlook2010 = this.outlook2010 ?? 0;
            this.outlook2013 = this.outlook2013 ?? 0;
            this.outlook2016 = this.outlook2016 ?? 0;
            this.undetermined = this.undetermined ?? 0;
            this.outlookM365 = this.outlookM365 ?? 0;
            this.outlook2019 = this.outlook2019 ?? 0;
        }
    }

    public class EmailAppUsageVersionsUserCountsMap : ClassMapping<EmailAppUsageVersionsUserCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(EmailAppUsageVersionsUserCounts).Name);
        public EmailAppUsageVersionsUserCountsMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });

            Property(x => x.outlook2016);
            Property(x => x.outlook2013);
            Property(x => x.outlook2010);
            Property(x => x.outlook2007);
            Property(x => x.undetermined);
            Property(x => x.outlookM365);
            Property(x => x.outlook2019);
        }
    }
}
