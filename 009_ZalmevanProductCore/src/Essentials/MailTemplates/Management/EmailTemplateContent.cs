/*
 * Holds one template's body, code and CSS text, keyed by templateId in TemplateContentMap, so each
 * template has at most one content row.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class EmailTemplateContent : ITenant
    {
        public virtual int templateId { get; set; }

        public virtual string content { get; set; }

        public virtual string contentCode { get; set; }

        public virtual string contentCss { get; set; }
    }
}
