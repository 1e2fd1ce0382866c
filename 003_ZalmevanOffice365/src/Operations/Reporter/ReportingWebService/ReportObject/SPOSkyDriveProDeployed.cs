/*
 * Describes one tenant's active and inactive counts for a day and maps it to a table with
 * NHibernate. Identity is the pair TenantId and Date: the mapping makes them a composed id, and
 * Equals and GetHashCode use only them, so the three must change together.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOSkyDriveProDeployed : BaseReportObject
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
        public virtual long Active
        {
            get;
            set;
        }
        public virtual long Inactive
        {
            get;
            set;
        }

        /// <summary>
        /// Only TenantId and Date are compared. Active, Inactive and the tenant name are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (((SPOSkyDriveProDeployed)obj)?.TenantId == this.TenantId && ((SPOSkyDriveProDeployed)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the text "TenantId|Date", so rows that Equals finds equal give the same hash.
            return String.Join("|", new List<object>() { TenantId, Date }).GetHashCode();
        }

    }

    public class SPOSkyDriveProDeployedMap : ClassMapping<SPOSkyDriveProDeployed>
    {
        public SPOSkyDriveProDeployedMap()
        {
            // The table name is the prefix plus the class name converted by StringUtil, so
            // renaming the class moves the table.
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SPOSkyDriveProDeployed).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.Active);
            Property(x => x.Inactive);
        }
    }

}
