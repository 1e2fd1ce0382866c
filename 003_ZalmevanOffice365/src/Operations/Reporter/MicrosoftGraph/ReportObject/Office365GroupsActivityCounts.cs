/*
 * Holds one tenant's group activity counts for a report date and maps them for NHibernate. The
 * entity supplies key-based equality and hashing, which NHibernate composite identifiers rely on.
 * Transform replaces missing counts with zero. The mapping below keys the table on tenantId and
 * reportDate and stores only the four counts.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Npgsql;
using Zalmevan.Common;
using System;
using Zalmevan.Common.Utils;
using FluentMigrator;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365GroupsActivityCounts : UsageReport
    {
        public virtual int? exchangeEmailsReceived { get; set; }
        public virtual int? yammerMessagesPosted { get; set; }
        public virtual int? yammerMessagesRead { get; set; }
        public virtual int? yammerMessagesLiked { get; set; }

        /// <summary>
        /// Office365GroupsActivityCountsMap does not map this property, so it is not written to the
        /// table.
        /// </summary>
        public virtual string reportPeriod { get; set; }


        /// <summary>
        /// Equality uses the mapped key of tenantId and reportDate. A null or different-type
        /// argument falls to false instead of throwing.
        /// </summary>
        public override bool Equals(object obj)
        {
            try
            {
                var other = (Office365GroupsActivityCounts)obj;
                if (other?.tenantId == tenantId && other?.reportDate == reportDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the two key values with a bar and hashes the resulting string. For example,
            // tenant t1 and a date give "t1|" followed by the date text. Objects that Equals
            // accepts therefore produce the same hash.
            return string.Join("|", new List<object>() { tenantId, reportDate }).GetHashCode();
        }
        
        public override void Transform()
        {
            // Each null count becomes 0 and any present value is kept, so the stored columns hold
            // numbers rather than nulls. For example, a null yammerMessagesLiked becomes 0, while
            // 5 stays 5.
            this.exchangeEmailsReceived = this.exchangeEmailsReceived ?? 0;
            this.yammerMessagesPosted = this.yammerMessagesPosted ?? 0;
            this.yammerMessagesRead = this.yammerMessagesRead ?? 0;
            this.yammerMessagesLiked = this.yammerMessagesLiked ?? 0;
            
        }
    }
    public class Office365GroupsActivityCountsMap : ClassMapping<Office365GroupsActivityCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365GroupsActivityCounts).Name);
        public Office365GroupsActivityCountsMap()
        {
            Table(tableName);
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.exchangeEmailsReceived);
            Property(x => x.yammerMessagesPosted);
            Property(x => x.yammerMessagesRead);
            Property(x => x.yammerMessagesLiked);
        }

    }
}
