/*
 * Defines a per-day user row for a partner's customer tenant and maps it with TenantId and Date as
 * a composite key. Equals and GetHashCode are overridden on exactly those two fields, so
 * NHibernate and hashed collections treat rows with the same tenant and date as one identity.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class PartnerCustomerUser : BaseReportObject
    {
        public virtual DateTime Date { get; set; }
        public virtual Guid TenantGuid { get; set; }
        public virtual Guid CustomerTenantID { get; set; }
        public virtual string CompanyName { get; set; }
        public virtual string UserPrincipalName { get; set; }
        public virtual string DisplayName { get; set; }
        public virtual DateTime CreateDate { get; set; }
        public virtual DateTime PasswordLastResetDate { get; set; }
        public virtual DateTime LastAccessDate { get; set; }
        public virtual string UsageLocation { get; set; }
        public virtual string AssignedLicense { get; set; }

        /// <summary>
        /// Because the cast comes first, an argument of another type throws InvalidCastException. A
        /// null argument makes both ?. comparisons yield null, and since Date is a non-nullable
        /// DateTime the second test is false, so Equals(null) returns false.
        /// </summary>
        public override bool Equals(Object obj)
        {
            PartnerCustomerUser row = (PartnerCustomerUser)obj;

            if (row?.TenantId == this.TenantId && row?.Date == this.Date)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Both fields are joined as "TenantId|Date" text and that string is hashed, so rows
            // with equal keys produce equal hashes.
            var type = new List<Object> { this.TenantId, this.Date };
            return string.Join("|", type).GetHashCode();
        }
    }

    public class PartnerCustomerUserMap : ClassMapping<PartnerCustomerUser>
    {
        public PartnerCustomerUserMap()
        {
            Table(BaseReportObject.tablePrefix + typeof(PartnerCustomerUser).Name.CamelCaseToUnderscroreCase());

            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });

            Property(x => x.TenantGuid);
            Property(x => x.CustomerTenantID);
            Property(x => x.CompanyName);
            Property(x => x.UserPrincipalName);
            Property(x => x.DisplayName);
            Property(x => x.CreateDate);
            Property(x => x.PasswordLastResetDate);
            Property(x => x.LastAccessDate);
            Property(x => x.UsageLocation);
            Property(x => x.AssignedLicense);
        }
    }
}
