/*
 * Folder facet that SiteItem refers to, carrying only a child count.
 */
using Newtonsoft.Json;

namespace Zalmevan.Office365.Mgmt.ManagementObjects
{
    public class Folder
    {
        public int ChildCount { get; set; }
    }
}
