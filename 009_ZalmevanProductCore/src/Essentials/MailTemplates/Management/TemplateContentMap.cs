/*
 * Maps EmailTemplateContent onto the productcore_emailtemplate_content table, with templateId as
 * its single id.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using System;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class TemplateContentMap : ClassMapping<EmailTemplateContent>, ITenant
    {
        public TemplateContentMap()
        {
            Table("productcore_emailtemplate_content");

            Id(x => x.templateId);

            // content, contentCode and contentCss are each mapped as a CLOB, so large HTML, code
            // or stylesheet text fits without a column length limit.
            Property(x => x.content, x => { x.Type(NHibernateUtil.StringClob); });
            Property(x => x.contentCode, x => { x.Type(NHibernateUtil.StringClob); });
            Property(x => x.contentCss, x => { x.Type(NHibernateUtil.StringClob); });
        }

    }
}
