/*
 * Keeps an in-memory map from a site's string id to its SiteCollection so that a repeat Put reuses
 * the numeric siteId already assigned and tells the database layer to update rather than insert.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System.Security.Cryptography.X509Certificates;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    public class SiteCollectionCache
    {
        public Dictionary<string, SiteCollection> sitesCache { get; set; } = new();

        public int GetSiteId(SiteCollection site)
        {
            if(sitesCache.ContainsKey(site.id))
            {
                return sitesCache[site.id].siteId;
            }
            return 0;
        }
        
        public bool Put(SiteCollection site, bool persist = true)
        {
            bool itemAlreadyExist = false;
            // A site not yet cached gets siteId 0, which InsertOrUpdate receives as
            // itemAlreadyExist false; a cached site carries over its stored siteId.
            site.siteId = GetSiteId(site);

            if(site.siteId != 0)
                itemAlreadyExist = true;

            if(persist)
                DBService.InsertOrUpdate(site, itemAlreadyExist);

            sitesCache[site.id] = site;

            return true;
        }
    }
}
