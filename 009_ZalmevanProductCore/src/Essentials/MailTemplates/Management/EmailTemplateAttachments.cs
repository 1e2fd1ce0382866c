/*
 * NHibernate entity and mapping for attachments of tenant email templates, one row per attachment
 * of a template. Rows are identified by the pair attachmentId and templateId, which Equals and
 * GetHashCode also compare, keeping object identity in line with the composite key.
 */
using System;
using ZalmeVan.Essentials.Core.TableConfigurations;
using NHibernate;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Represents attachments of tenant-defined email templates
    /// used in <see cref="EmailTemplate"/>.
    /// </summary>
    public class EmailTemplateAttachments : ITenant
    {
        public virtual int templateId { get; set; }
        public virtual int attachmentId { get; set; }
        
        /// <summary>
        /// Represents attachment should be normal or inline
        /// </summary>
        public virtual int type { get; set; }
        public virtual string urlPath { get; set; }
        public virtual long fileSize { get; set; }
        public virtual string fileName { get; set; }

        public override bool Equals(object obj)
        {
            EmailTemplateAttachments attachment = (EmailTemplateAttachments)obj;
            if (this.attachmentId == attachment.attachmentId && this.templateId == attachment.templateId)
                return true;
            return false;
        }

        public override int GetHashCode()
        {
            // Hash of the two ids joined as text; (1, 23) and (12, 3) both hash '123', which is
            // allowed because Equals still tells them apart.
            return $"{attachmentId}{templateId}".GetHashCode();
        }

        public static int GetNextAttachmentId()
        {
            // Takes the first value DBService.GetMaxMinValue returns for attachmentId over the
            // whole table, regardless of template, and adds one.
            int newId = (int)DBService.GetMaxMinValue(typeof(EmailTemplateAttachments), "attachmentId")[0] + 1;
            return newId;
        }

        public virtual int adAttachmentId { get; set; } = 0;
    }

    public class EmailTemplateAttachmentsMap : ClassMapping<EmailTemplateAttachments>, ITenant
    {
        public EmailTemplateAttachmentsMap()
        {
            Table("productcore_emailtemplate_attachments");
            ComposedId(map => {
                map.Property(x => x.attachmentId);
                map.Property(x => x.templateId);
            });
            Property(x => x.fileSize);
            Property(x => x.type);
            // Mapped as StringClob, a large text column type, rather than a default string column.
            Property(x => x.fileName, x=>x.Type(NHibernateUtil.StringClob));
            Property(x => x.urlPath, x => x.Type(NHibernateUtil.StringClob));            
            Property(x => x.adAttachmentId);
            
        }
    }
}
