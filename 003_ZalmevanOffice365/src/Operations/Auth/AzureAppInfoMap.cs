using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Auth
{
    /// <summary>
    /// The composite key mirrors AzureAppInfo.Equals. Changing either one without the other breaks
    /// identity between the session and the cache.
    /// </summary>
    public class AzureAppInfoMap : ClassMapping<AzureAppInfo>
    {
        public AzureAppInfoMap()
        {

            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.clientId);
            });
            
            Property(x => x.name);
            Property(x => x.accessPoint);
            Property(x => x.isAdminConsent);
            Property(x => x.toPersist);
            Property(x => x.isClientApp);
        }
    }
}
