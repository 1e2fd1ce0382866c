/*
 * Entity recording, per property name and persistent model, whether that property is an enum and
 * which enum type it uses. The NHibernate by-code mapping maps all four fields and lets the
 * database assign the id.
 */
namespace Zalmevan.ProductCore.AI
{
    using NHibernate.Mapping.ByCode.Conformist;
    using NHibernate.Mapping.ByCode;

    public class AIEnumConfig
    {
        public virtual int id { get; set; }

        public virtual string propertyName { get; set; }

        public virtual bool isEnum { get; set; }

        public virtual string enumType { get; set; }

        public virtual string persistentModel { get; set; }
    }

    public class AIEnumConfigMap : ClassMapping<AIEnumConfig>
    {
        public AIEnumConfigMap()
        {
            Id(x => x.id, map =>
            {
                // With an identity generator the database sets the id on insert, so a new entity's
                // id is 0 until it is saved.
                map.Generator(NHibernate.Mapping.ByCode.Generators.Identity);
            });
            Property(x => x.propertyName);
            Property(x => x.enumType);
            Property(x => x.isEnum);
            Property(x => x.persistentModel);
        }
    }
}
