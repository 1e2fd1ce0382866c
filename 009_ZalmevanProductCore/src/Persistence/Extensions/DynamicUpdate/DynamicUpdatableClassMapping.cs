/*
 * Base mapping for IDynamicUpdatable entities that turns on NHibernate dynamic-update, so
 * generated UPDATE statements list only the changed columns.
 */
using NHibernate.Mapping.ByCode.Impl;
using NHibernate.Mapping.ByCode.Impl.CustomizersImpl;

namespace Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate
{

    public class DynamicUpdatableClassMapping<T>
          : ClassCustomizer<T>
        where T : class, IDynamicUpdatable
    {
        public DynamicUpdatableClassMapping()
            : base(new ExplicitDeclarationsHolder(), new CustomizersHolder())
        {
            DynamicUpdate(true);
        }
    }
}
