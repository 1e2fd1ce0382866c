/*
 * Maps Site to a table named "spTest_spo_" followed by the Site type name run through
 * CamelCaseToUnderscroreCase, and logs a line each time the mapping is built. Id comes from a
 * database sequence, so the dialect must support sequences. Every other Site property becomes a
 * column named after it.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Office365.SharePoint.PersistentObjects;

namespace Zalmevan.Office365.SharePoint.PersistentObjects
{
    public class SiteMap : ClassMapping<Site>
    {
        public SiteMap()
        {
            LogUtil.InfoWriter(Logger.Util, "Mapping Site Class...");
            // typeof(Site).Name is "Site", so renaming the class changes the table name this
            // mapping expects.
            Table("spTest_spo_" + typeof(Site).Name.CamelCaseToUnderscroreCase());

            // NHibernate takes the next sequence value when the object is saved, which fills
            // Site.Id, because both constructors leave it at 0.
            Id(x => x.Id, map => map.Generator(Generators.Sequence));

            Property(x => x.allowSelfServiceUpgrade);
            Property(x => x.averageResourceUsage);
            Property(x => x.compatibilityLevel);
            Property(x => x.currentResourceUsage);
            Property(x => x.denyAddAndCustomizePages);
            Property(x => x.disableAppViews);
            Property(x => x.disableCompanyWideSharingLinks);
            Property(x => x.disableFlows);
            Property(x => x.lastContentModifiedDate);
            Property(x => x.lcid);
            Property(x => x.lockIssue);
            Property(x => x.lockState);
            Property(x => x.newUrl);
            Property(x => x.owner);
            Property(x => x.pWAEnabled);
            Property(x => x.sandboxedCodeActivationCapability);
            Property(x => x.sharingAllowedDomainList);
            Property(x => x.sharingBlockedDomainList);
            Property(x => x.sharingCapability);
            Property(x => x.sharingDomainRestrictionMode);
            Property(x => x.showPeoplePickerSuggestionsForGuestUsers);
            Property(x => x.status);
            Property(x => x.storageMaximumLevel);
            Property(x => x.storageQuotaType);
            Property(x => x.storageUsage);
            Property(x => x.storageWarningLevel);
            Property(x => x.template);
            Property(x => x.timeZoneId);
            Property(x => x.title);
            Property(x => x.url);
            Property(x => x.userCodeMaximumLevel);
            Property(x => x.userCodeWarningLevel);
            Property(x => x.websCount);
        }
    }
}
