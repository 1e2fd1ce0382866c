/*
 * Stores a tenant's used and allocated storage on a date, with an NHibernate class map alongside.
 * A row's key is TenantId with Date. The map, Equals and GetHashCode each use exactly those two
 * fields.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOTeamSiteStorage : BaseReportObject
    {
        public virtual long ID
        {
            get;
            set;
        }
        public virtual DateTime Date
        {
            get;
            set;
        }

        public virtual Guid TenantGuid
        {
            get;
            set;
        }

        public virtual string TenantName
        {
            get;
            set;
        }

        public virtual long Used
        {
            get;
            set;
        }

        public virtual long Allocated
        {
            get;
            set;
        }
        public override bool Equals(object obj)
        {
            // Compares only the key fields, so NHibernate treats an object with the same tenant
            // and day as the same persisted row.
            if (((SPOTeamSiteStorage)obj)?.TenantId == this.TenantId && ((SPOTeamSiteStorage)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Two keys that differ only in time of day still hash differently, because Date is
            // formatted in full.
            return String.Join("|", new List<object>() { TenantId, Date }).GetHashCode();
        }
    }

    public class SPOTeamSiteStorageMap : ClassMapping<SPOTeamSiteStorage>
    {
        public SPOTeamSiteStorageMap()
        {
            // The table name is tablePrefix plus the converted class name.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SPOTeamSiteStorage).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            // These are the non-key columns; changing them never changes a row's identity.
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.Used);
            Property(x => x.Allocated);
        }
    }

}
