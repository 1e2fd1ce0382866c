/*
 * Holds one saved report filter as an NHibernate entity, mapped by ReportsFilterMap; its
 * properties are virtual so NHibernate can build proxies for it.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    public class ReportsFilter : ZalmeVan.Essentials.Core.TableConfigurations.ITenant, ZalmeVan.Essentials.Core.TableConfigurations.IApp
    {
        public virtual int filterId { get; set; }
        public virtual string filterName { get; set; }
        public virtual string description { get; set; }
        /// <summary>
        /// ReportsFilterMap stores this with a length of 4001, as it does queryRuleFilters.
        /// </summary>
        public virtual string filters { get; set; }
        
        public virtual string objectClass { get; set; }
        public virtual long addedBy { get; set; }

        public virtual int defaultFilterUniqueId { get; set; }

        public virtual int visibility { get; set; }

        public virtual bool saveToOtherReports { get; set; }

        public virtual string persistentModel { get; set; }

        public virtual string queryRuleFilters { get; set; }

        public virtual bool hideInClient { get; set; }
    }
}
