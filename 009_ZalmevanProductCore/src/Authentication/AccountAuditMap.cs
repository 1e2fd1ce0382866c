/*
 * Maps every AccountAudit property to a column using NHibernate's mapping-by-code. No table name
 * is given, so the table name comes from NHibernate's naming conventions.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Authentication
{
    public class AccountAuditMap : ClassMapping<AccountAudit>
    {
        public AccountAuditMap()
        {
            // The key is an identity column generated by the database, so a new record's id is
            // filled in only when it is saved.
            Id(x => x.id, map => map.Generator(Generators.Identity));
            Property(x => x.moduleId);
            Property(x => x.subModuleId);
            Property(x => x.actionId);
            Property(x => x.actionName);

            Property(x => x.whoDidObjectId);
            Property(x => x.whoDidAccountId);
            Property(x => x.whoDidDisplayName);
            Property(x => x.whoDidLoginName);

            Property(x => x.whatTime);

            Property(x => x.targetId);
            Property(x => x.targetIdType);
            Property(x => x.targetName); 
                        
            Property(x => x.description, mapping =>
            {
                // A length of 4001, just past 4000, lets NHibernate pick a larger text column type
                // for long descriptions; extraInfo_str below uses the same setting.
                mapping.Length(4001);
            });

            Property(x => x.extraInfo_str, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.delegatedProduct);
            Property(x => x.containerId);

            Property(x => x.extraInfo_int);
        }
    }
}
