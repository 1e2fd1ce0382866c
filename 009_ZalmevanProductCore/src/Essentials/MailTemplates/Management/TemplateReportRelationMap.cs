/*
 * NHibernate entity and mapping that link an email template to a report, one row per pair. The
 * pair reportId and templateId is the composite identifier, and Equals and GetHashCode compare the
 * same two fields.
 */
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Represents tenant-defined email template and email template report assoication
    /// Used in <see cref="EmailTemplate"/>.
    /// </summary>
    public class EmailTemplateAndReportRelation : ITenant
    {
        public virtual int reportId { get; set; }
        public virtual int templateId { get; set; }

        public override bool Equals(object obj)
        {
            EmailTemplateAndReportRelation relation = (EmailTemplateAndReportRelation)obj;
            if (this.reportId == relation.reportId && this.templateId == relation.templateId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Ids joined as text, so (1, 23) and (12, 3) share a hash; Equals keeps them apart.
            return $"{reportId}{templateId}".GetHashCode();
        }
    }

    public class TemplateReportRelationMap : ClassMapping<EmailTemplateAndReportRelation>, ITenant
    {
        public TemplateReportRelationMap()
        {
            Table("productcore_emailTemplate_Report_Relation");
            // No other columns are mapped, so the table holds only the key pair.
            ComposedId(map =>
            {
                map.Property(x => x.reportId);
                map.Property(x => x.templateId);
            });
            
        }
    }

}
