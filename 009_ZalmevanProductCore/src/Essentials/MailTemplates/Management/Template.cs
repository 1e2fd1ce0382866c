/*
 * Defines TemplateManagement, a template configuration profile stored in the TemplateManagement
 * table through NHibernate's by-code mapping. Its constructor stamps every new instance with the
 * EmailTemplateInfo profile type. Its profile overrides behave like EmailTemplateInfo's: four
 * throw NotImplementedException and the rest return fixed values. Compared with
 * EmailTemplateInfoMap, this mapping stores content, contentCode, contentCss, attachments and
 * inlineImages as CLOBs and adds iconSrc. It does not list isLatestVersion, isDraft, isPrivate or
 * isPublic, and the class has no usedMacroObj, thumbnail or derivedId.
 */
using ZalmeVan.Essentials.Core;
using ZalmeVan.Essentials.Core.TableConfigurations;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Type;
using System;
using System.Transactions;

namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    public class TemplateManagement : ConfigurationProfileInfo
    {

        public virtual string subject { get; set; }
        public virtual string type { get; set; }
        public virtual string content { get; set; }
        public virtual string contentCode { get; set; }
        public virtual string contentCss { get; set; }
        public virtual bool isSaved { get; set; }
        public virtual string beginType { get; set; }
        public virtual string iconSrc { get; set; }
        public virtual string? adminName { get; set; }
        public virtual string attachments { get; set; }
        public virtual string inlineImages { get; set; }
        public virtual int baseId { get; set; }
        public virtual int copyType { get; set; }

        /// <summary>
        /// New instances start with the EmailTemplateInfo profile type; when NHibernate loads a
        /// row, the mapped profileType column replaces this value after construction.
        /// </summary>
        public TemplateManagement()
        {
            this.profileType = (int)ConfigurationProfileType.EmailTemplateInfo;
        }
        /// <summary>
        /// Update, Insert, DeleteDependencies and InitialSetup raise NotImplementedException when
        /// reached through the profile base type.
        /// </summary>
        public override object Update(Object obj)
        {
            throw new NotImplementedException();
        }

        public override object Insert(Object obj)
        {
            throw new NotImplementedException();
        }
        public override bool DeleteDependencies(object deletedObjects)
        {
            throw new NotImplementedException();
        }

        public override bool InitialSetup(Object obj, bool isClone = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Hands the object back unchanged.
        /// </summary>
        public override object UpdateSourceDependency(Object obj)
        {
            return obj;
        }

        /// <summary>
        /// Never applies the value, and every property name gets false.
        /// </summary>
        public override bool UpdatePropertyValue(Object obj, string propertyName, Object propertyValue)
        {
            return false;
        }

        /// <summary>
        /// Allows any source object for any userId.
        /// </summary>
        public override bool VerifyLowLevelAccess(Object sourceObject, long userId)
        {
            return true;
        }


    }
    public class TemplateManagementMap : ClassMapping<TemplateManagement>
    {
        public TemplateManagementMap()
        {
            base.Table("TemplateManagement");
            base.Id(x => x.profileId);
            base.Property(x => x.profileType);
            base.Property(x => x.name);
            base.Property(x => x.description);
            base.Property(x => x.version);
            base.Property(x => x.isDefault);
            base.Property(x => x.isInternal);
            base.Property(x => x.createdBy);
            base.Property(x => x.creationTime);
            base.Property(x => x.updateTime);
            base.Property(x => x.lastUsedTime);
            base.Property(x => x.numberOfTimesUsed);
            // StringClob maps these fields to large-text columns, so long bodies, code, CSS and
            // attachment lists are not cut to a default string length.
            base.Property(x => x.subject, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.type);
            base.Property(x => x.content, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.contentCode, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.contentCss, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.baseId);
            base.Property(x => x.copyType);
            base.Property(x => x.isSaved);
            base.Property(x => x.beginType);
            base.Property(x => x.iconSrc);
            base.Property(x => x.adminName);
            base.Property(x => x.attachments, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.inlineImages, x => x.Type(NHibernateUtil.StringClob));

        }
    }

}
