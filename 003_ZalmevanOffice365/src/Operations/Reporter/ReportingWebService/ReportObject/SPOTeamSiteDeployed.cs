/*
 * Records active and inactive counts for one tenant on one date and supplies its NHibernate
 * mapping. Properties are virtual so NHibernate can build proxies for the entity. Identity comes
 * from TenantId and Date, both in the composed id and in the equality overrides.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;
using Zalmevan.Common.Utils;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SPOTeamSiteDeployed : BaseReportObject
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

        public override bool Equals(object obj)
        {
            // Equality follows the composed id: a matching TenantId and Date is enough, whatever
            // the counts.
            if (((SPOTeamSiteDeployed)obj)?.TenantId == this.TenantId && ((SPOTeamSiteDeployed)obj)?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // String.Join calls ToString on each value, so the hash depends on the formatted Date
            // text. For example, a tenant and a date become "tenant|date-text" before hashing.
            return String.Join("|", new List<object>() { TenantId, Date }).GetHashCode();
        }

    }

    public class SPOTeamSiteDeployedMap : ClassMapping<SPOTeamSiteDeployed>
    {
        public SPOTeamSiteDeployedMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SPOTeamSiteDeployed).Name));
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);

                map.Property(x => x.Date);

            });
            // Every column other than the key is a plain property, mapped under its own name.
            Property(x => x.TenantGuid);
            Property(x => x.TenantName);
            Property(x => x.Active);
            Property(x => x.Inactive);

        }
    }

}
