/*
 * Links a report to a filter; the pair of ids is a composite key, which is why Equals and
 * GetHashCode compare both.
 */
namespace Zalmevan.ProductCore.Essentials.Reporting.Filter
{
    public class ReportsToFilter : ZalmeVan.Essentials.Core.TableConfigurations.ITenant, ZalmeVan.Essentials.Core.TableConfigurations.IApp
    {
        public virtual int reportId { get; set; }
        public virtual int filterId { get; set; }
        public override bool Equals(object obj)
        {
            if(obj == null) return false;

            ReportsToFilter item = (ReportsToFilter)obj;
            if(item.reportId == this.reportId && item.filterId == this.filterId)
                return true;

            return false;
        }

        public override int GetHashCode()
        {
            // Example: ids 12 and 3 hash "12|3", which the separator keeps distinct from ids 1 and
            // 23 ("1|23").
            return (reportId.ToString() + "|" + filterId.ToString()).GetHashCode();
        }
    }
}
