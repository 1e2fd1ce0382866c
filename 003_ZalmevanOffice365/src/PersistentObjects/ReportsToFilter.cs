/*
 * Links a report to a filter as a row holding only the two ids, keyed by both together. Equals and
 * GetHashCode compare by that pair, which NHibernate needs for a composite key.
 */
namespace Zalmevan.Office365.PersistentObjects
{
    public class ReportsToFilter
    {
        public virtual int reportId
        { get; set; }

        public virtual int filterId
        { get; set; }

        public ReportsToFilter() { }

        public override bool Equals(object obj)
        {
			if (obj == null)
			{
				return false;
			}
            ReportsToFilter v = (ReportsToFilter)obj;
            if (v.reportId == this.reportId && v.filterId == this.filterId)
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Hashes the text "reportId|filterId". The bar keeps the pair 3 and 12 ("3|12") apart
            // from the pair 31 and 2 ("31|2").
            return (this.reportId + "|" + this.filterId).GetHashCode();
        }
    }
}
