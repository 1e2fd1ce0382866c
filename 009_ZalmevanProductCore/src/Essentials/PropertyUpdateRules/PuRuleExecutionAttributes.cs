using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules
{
    
}
