/*
 * Maps MicroserviceInfo for NHibernate by code: ServiceId becomes the identifier and every other
 * listed member becomes a plain column property. No column names, lengths or types are given, so
 * NHibernate's naming and type defaults apply.
 */
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class MicroserviceInfoMap : ClassMapping<MicroserviceInfo>
    {
        public MicroserviceInfoMap()
        {
            // Id is called with no generator argument, so key generation is left to NHibernate's
            // default.
            Id(x => x.ServiceId);
            Property(x => x.DisplayName);
            Property(x => x.isEnabled);
            Property(x => x.ProductName);
            Property(x => x.isRootProduct);
            Property(x => x.RootProductId);
            Property(x => x.NameIdentifier);
            Property(x => x.pluginName);
            Property(x => x.ShortName);
            Property(x => x.baseURL);
            Property(x => x.boardId);
            Property(x => x.actionBoardId);
            Property(x => x.productNameIdentifier);
            Property(x => x.isPreLoadEnabled);
            Property(x => x.isUnderDevelopment);
            Property(x => x.scopeId);
            Property(x => x.ProductReaderRole);
            Property(x => x.ProductManagerRole);
        }
    }
}
