/*
 * Maps PartnerCenterCustomer to its table through NHibernate's by-code ClassMapping. The table
 * name is "office365_" plus a form of the class name that StringUtil derives. The identity is
 * composite, and every remaining property is mapped as a plain column by convention.
 */
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Cfg.MappingSchema;

namespace Zalmevan.Office365.PartnerCenter.PersistentObjects
{
    public class PartnerCenterCustomerMap : ClassMapping<PartnerCenterCustomer>
    {
        /// <summary>
        /// Static and public, so the table name is computed once and other code can reference it.
        /// </summary>
        public static string tableName = "office365_" + StringUtil.CamelCaseToUnderscroreCase(typeof(PartnerCenterCustomer).Name);

        public PartnerCenterCustomerMap()
        {
            this.Table(tableName);

            // A row is identified by all three values together, so the same customerId may appear
            // once per partition and partner tenant pair.
            this.ComposedId(map =>
            {
                map.Property(x => x.partitionId);
                map.Property(x => x.partnerTenantId);
                map.Property(x => x.customerId);
            });

            // Each of these uses NHibernate's default column naming and type for its property.
            this.Property(x => x.customerGuid);
            this.Property(x => x.customerIdString);
            this.Property(x => x.customerIdInt);
            this.Property(x => x.customerTenantEnabled);
            this.Property(x => x.IsDeleteScheduled);
            this.Property(x => x.relationshipToPartner);
            this.Property(x => x.companyName);
            this.Property(x => x.domain);
            this.Property(x => x.firstAppConsented);
            this.Property(x => x.addedToProduct);
            this.Property(x => x.partnerAppAuthError);
            this.Property(x => x.serviceAppCreated);
            this.Property(x => x.serviceAppAuthorized);
            this.Property(x => x.isGdapCustomer);
            this.Property(x => x.isDapCustomer);
            this.Property(x => x.isEligibleForSilentApplicationConsent);
        }
    }
}
