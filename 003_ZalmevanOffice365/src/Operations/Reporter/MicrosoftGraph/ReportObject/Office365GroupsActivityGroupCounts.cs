/*
 * Stores one tenant's group counts, total and active, through NHibernate. Equals and GetHashCode
 * work on tenantId and reportRefreshDate, and the mapped composite key is tenantId and reportDate.
 * Transform fills null counts with zero.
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
    public class Office365GroupsActivityGroupCounts : UsageReport
    {
        public virtual int? total { get; set; }
        public virtual int? active { get; set; }

        /// <summary>
        /// The mapping below has no entry for this property, so NHibernate does not write it.
        /// </summary>
        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                var other = (Office365GroupsActivityGroupCounts)obj;
                // For any other type the cast throws, and the catch turns that into a false
                // result.
                if (other?.tenantId == tenantId && other?.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception) { }
            return false;
        }

        public override int GetHashCode()
        {
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate }).GetHashCode();
        }

        public override void Transform()
        {
            // A null total or active becomes 0, and existing values pass through unchanged; for
            // example, a total of 12 stays 12.
            this.total = this.total ?? 0;
            this.active = this.active ?? 0;
        }
    }
    
    public class Office365GroupsActivityGroupCountsMap : ClassMapping<Office365GroupsActivityGroupCounts>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365GroupsActivityGroupCounts).Name);
        public Office365GroupsActivityGroupCountsMap()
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
