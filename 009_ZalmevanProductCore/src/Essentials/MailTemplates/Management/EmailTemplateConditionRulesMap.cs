/*
 * Maps EmailTemplateConditionRules onto the productcore_Template_ConditionRules table. The
 * entity's identity is the composite of conditionId and TemplateId, which is why that class
 * overrides Equals and GetHashCode.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class EmailTemplateConditionRulesMap : ClassMapping<EmailTemplateConditionRules>, ITenant
    {
        public EmailTemplateConditionRulesMap()
        {
            Table("productcore_Template_ConditionRules");

            this.ComposedId(map =>
            {
                map.Property(x => x.conditionId);
                map.Property(x => x.TemplateId);
            });

            // Stored as a CLOB so long rule text is not limited by a string column length.
            Property(x => x.conditionRule, x => { x.Type(NHibernateUtil.StringClob); });
            Property(x => x.conditionName);
            Property(x => x.isDefault);

        }
    }
}
