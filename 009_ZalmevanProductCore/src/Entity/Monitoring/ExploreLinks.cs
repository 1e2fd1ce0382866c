/*
 * Plain data shape for one link entry: untyped link configuration, URL, count with its label,
 * title, icon class and a product id string.
 */
using System; 

namespace Zalmevan.ProductCore.Entity.Monitoring
{
    public class ExploreLinks
    {
        public object linkConfig { get; set; }
        public String urlLink { get; set; }
        public int count { get; set; }
        public String title { get; set; }
        public string countLabel { get; set; }
        public string iconClass { get; set; }
        public String hideLinkProductId { get; set; }
    }

}
