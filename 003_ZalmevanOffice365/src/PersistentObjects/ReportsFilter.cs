/*
 * A saved report filter: a name, a description, a filters string and the addedBy number, keyed by
 * filterId. The properties are virtual so NHibernate can proxy the class, and the empty
 * constructor is the one NHibernate uses when loading rows.
 */
namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportsFilter
    {
        public virtual int filterId
        { get; set; }

        public virtual string filterName
        { get; set; }

        public virtual string description
        { get; set; }

        public virtual string filters
        { get; set; }

        public virtual long addedBy
        { get; set; }

        public ReportsFilter() { }

        /// <summary>
        /// Leaves filterId at 0 so the identity column assigns it on insert; use this constructor
        /// for new filters.
        /// </summary>
        public ReportsFilter(string filterName, string description, string filters, long addedBy)
        {
            this.filterName = filterName;
            this.filters = filters;
            this.description = description;
            this.addedBy = addedBy;
        }

        /// <summary>
        /// Also sets filterId, for a filter that already has a row.
        /// </summary>
        public ReportsFilter(int filterId, string filterName, string description, string filters, long addedBy)
        {
            this.filterId = filterId;
            this.filterName = filterName;
            this.filters = filters;
            this.description = description;
            this.addedBy = addedBy;
        }
    }
}
