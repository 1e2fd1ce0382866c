/*
 * Carries one tenant's group storage use in bytes, for mailboxes and for sites, and maps it to a
 * table keyed on tenantId and reportDate. Equality and hashing use tenantId with
 * reportRefreshDate. Transform fills missing byte counts with zero.
 */
using System.Collections.Generic;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.Common;
using System;
using Zalmevan.Common.Utils;
using FluentMigrator;
using Npgsql;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
	public class Office365GroupsActivityStorage : UsageReport
    {
        /// <summary>
        /// long? can hold values above int.MaxValue (2,147,483,647), which is only about 2 GiB when
        /// the unit is bytes.
        /// </summary>
        public virtual long? mailboxStorageUsedInBytes { get; set; }
        public virtual long? siteStorageUsedInBytes { get; set; }

        /// <summary>
        /// Office365GroupsActivityStorageMap does not map this property, so it is not stored.
        /// </summary>
        public virtual string reportPeriod { get; set; }


        public override bool Equals(object obj)
        {
            try
            {
                var other = (Office365GroupsActivityStorage)obj;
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
            // The literal 0 widens to long, so a null byte count becomes 0L and a present value is
            // kept.
            this.mailboxStorageUsedInBytes = this.mailboxStorageUsedInBytes ?? 0;
            this.siteStorageUsedInBytes = this.siteStorageUsedInBytes ?? 0;
        }
    }
    public class Office365GroupsActivityStorageMap : ClassMapping<Office365GroupsActivityStorage>
    {
        public static string tableName = UsageReport.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(Office365GroupsActivityStorage).Name);
        public Office365GroupsActivityStorageMap()
        {
            Table(tableName);
            ComposedId(map => {
                map.Property(x => x.tenantId);
                map.Property(x => x.reportDate);
            });
            Property(x => x.mailboxStorageUsedInBytes);
            Property(x => x.siteStorageUsedInBytes);
        }
    }
}
