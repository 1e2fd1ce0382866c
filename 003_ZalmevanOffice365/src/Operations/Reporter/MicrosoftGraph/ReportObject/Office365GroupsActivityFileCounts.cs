/*
 * Holds one tenant's group file counts, total and active, for NHibernate to store. Equality and
 * hashing use tenantId with reportRefreshDate, while the mapping keys the table on tenantId and
 * reportDate. Transform turns missing counts into zero.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using FluentMigrator;
using System;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class Office365GroupsActivityFileCounts : UsageReport
    {
        public virtual int? total { get; set; }
        public virtual int? active { get; set; }

        /// <summary>
        /// Office365GroupsActivityFileCountsMap leaves this property out, so it is not persisted.
        /// </summary>
        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                var other = (Office365GroupsActivityFileCounts)obj;
                // An argument of another type makes the cast throw InvalidCastException inside the
                // try, and the method returns false. An argument of the matching type has its key
                // pair compared with ==.
                if (other?.tenantId == this.tenantId && other?.reportRefreshDate == this.reportRefreshDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }
        public override int GetHashCode()
        {
            // Joins the same two values that Equals compares, so equal objects produce equal
            // strings and therefore equal hashes.
            return string.Join("|", new List<object>() { this.tenantId, this.reportRefreshDate }).GetHashCode();
        }
        public override void Transform()
        {
            this.total = this.total ?? 0;
            this.active = this.active ?? 0;
        }
    }
    public class Office365GroupsActivityFileCountsMap : ClassMapping<Office365GroupsActivityFileCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365GroupsActivityFileCounts).Name);
        public Office365GroupsActivityFileCountsMap()
        {
            Table(tableName);
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.total);
            Property(x => x.active);
        }
    }
}
