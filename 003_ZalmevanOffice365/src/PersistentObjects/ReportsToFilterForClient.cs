/*
 * A flat shape joining a report-to-filter link with the linked filter's name, description and
 * filters text, with no behavior of its own.
 */
namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportsToFilterForClient
    {
        public virtual int reportId
        { get; set; }

        public virtual int filterId
        { get; set; }

        public virtual string filterName
        { get; set; }

        public virtual string description
        { get; set; }

        public virtual string filters
        { get; set; }
    }
}
