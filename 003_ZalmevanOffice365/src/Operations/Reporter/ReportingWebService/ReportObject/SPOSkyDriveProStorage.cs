/*
 * Holds one tenant's used and allocated storage figures for a day and maps them to a table with
 * NHibernate. The composed id in the map and the Equals and GetHashCode overrides all rest on
 * TenantId and Date. NHibernate needs these to agree when it tracks entities by a composite key.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOSkyDriveProStorage : BaseReportObject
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
            // Used and Allocated take no part in equality, so two rows for the same tenant and day
            // are equal even if their figures differ.
            if (((SPOSkyDriveProStorage)obj)?.TenantId == this.TenantId && ((SPOSkyDriveProStorage)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return String.Join("|", new List<object>() { TenantId, Date }).GetHashCode();
        }
    }

    public class SPOSkyDriveProStorageMap : ClassMapping<SPOSkyDriveProStorage>
    {
        public SPOSkyDriveProStorageMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SPOSkyDriveProStorage).Name));
            // TenantId and Date form the key, so the table holds at most one row per tenant per
            // day.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.Used);
            Property(x => x.Allocated);
        }
    }

}
