/*
 * Describes an email-template configuration profile and maps it to the
 * productcore_emailtemplateinfo table with NHibernate's by-code ClassMapping. EmailTemplateInfo
 * takes the common profile fields from ConfigurationProfileInfo and adds template text, layout and
 * copy-tracking fields. EmailTemplateInfoMap lists which of those fields become columns. It stores
 * subject, inlineImages and usedMacroObj as CLOBs, but it does not list content, contentCode,
 * contentCss, attachments or thumbnail, so this mapping neither saves nor loads those values. Of
 * the profile overrides, Update, Insert, DeleteDependencies and InitialSetup throw
 * NotImplementedException, while the other three return fixed results.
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


namespace Zalmevan.ProductCore.Essentials.MailTemplates.Management
{
    /// <summary>
    /// Members are virtual because NHibernate builds lazy-loading proxies by overriding them.
    /// </summary>
    public class EmailTemplateInfo : ConfigurationProfileInfo, ITenant
    {
        public virtual string subject { get; set; }
        public virtual string type { get; set; }
        public virtual string content { get; set; }
        public virtual string contentCode { get; set; }
        public virtual string contentCss { get; set; }
        public virtual bool isSaved { get; set; }
        public virtual string beginType { get; set; }
        public virtual string? adminName { get; set; }
        public virtual string attachments { get; set; }
        public virtual string inlineImages { get; set; }
        public virtual int baseId { get; set; }
        public virtual int copyType { get; set; }
        public virtual string usedMacroObj { get; set; }
        public virtual string thumbnail { get; set; }
        public virtual int derivedId { get; set; }
        /// <summary>
        /// Any code that reaches this or the next three overrides through the profile base type
        /// gets NotImplementedException.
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
        /// Hands the given object back unchanged and touches no dependency.
        /// </summary>
        public override object UpdateSourceDependency(Object obj)
        {
            return obj;
        }

        /// <summary>
        /// Reports false for every property name and value, and assigns nothing.
        /// </summary>
        public override Boolean UpdatePropertyValue(Object obj, String propertyName, Object propertyValue)
        {
            return false;
        }

        /// <summary>
        /// Grants access for any source object and any userId.
        /// </summary>
        public override Boolean VerifyLowLevelAccess(Object sourceObject, Int64 userId)
        {
            return true;
        }
    }
    public class EmailTemplateInfoMap : ClassMapping<EmailTemplateInfo>, ITenant
    {
        public EmailTemplateInfoMap()
        {
            base.Table("productcore_emailtemplateinfo");
            // The inherited profileId is the primary key.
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
            base.Property(x => x.isLatestVersion);
            base.Property(x => x.isDraft);
            base.Property(x => x.isPrivate);
            base.Property(x => x.isPublic);
            // StringClob maps subject to a large-text column, so its length is not bound by the
            // default string column size.
            base.Property(x => x.subject, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.type);
            base.Property(x => x.baseId);
            base.Property(x => x.copyType);
            base.Property(x => x.isSaved);
            base.Property(x => x.beginType);
            base.Property(x => x.adminName);
            base.Property(x => x.inlineImages, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.usedMacroObj, x => x.Type(NHibernateUtil.StringClob));
            base.Property(x => x.derivedId);
        }
    }

}
