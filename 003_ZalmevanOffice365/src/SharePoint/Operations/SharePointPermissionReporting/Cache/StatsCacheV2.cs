/*
 * Holds DocumentLibStats records in memory, keyed by cacheId, for one tenant, site and drive at a
 * time. Callers fill cacheIdsToBeLoaded, then Initialize loads those records plus the site's
 * root-level records from the database and replaces Items. Update writes through to the database
 * when persist is true and caches a copy. Get, GetMatching and the list overload read the map.
 * Items is an instance field, so each StatsCacheV2 has its own map.
 */
using System.Collections.Immutable;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections;
using Zalmevan.ProductCore.Persistence;
using Microsoft.Graph;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Cache
{
    /// <summary>
    /// Table Caches (ids)
    /// </summary>
    public class StatsCacheV2
    {
        public Dictionary<string, DocumentLibStats> Items = new();
        public List<string> cacheIdsToBeLoaded = new();

        public void Initialize(int tenantId, int siteId, int driveId)
        {
            try
            { 
                // With no ids queued nothing is loaded, not even the root records, and Items keeps
                // its current contents.
                if (cacheIdsToBeLoaded.Count == 0)
                    return;

                Log.Info($"Initializing Cache of {nameof(DocumentLibStats)}... for {cacheIdsToBeLoaded.Count} folders");

                Dictionary<string, DocumentLibStats> tempHolder = new Dictionary<string, DocumentLibStats>();

                // Read ONLY THE IDs that we need from database
              
                IList<DocumentLibStats> resultCache;

                // IN QUERY [We only need to load the caches that will be processed in ids]
                Junction inQuery = Restrictions.Conjunction()
                .Add(Restrictions.In("id", cacheIdsToBeLoaded))
                .Add(Restrictions.Eq("tenantIdPk", tenantId))
                .Add(Restrictions.Eq("siteIdPk", siteId))
                .Add(Restrictions.Eq("driveIdPk", driveId));

                // ROOT QUERY - [We need the root folder for each run to maintain the highest level historical data]
                Junction rootFolderOwner = Restrictions.Conjunction()
                .Add(Restrictions.Eq("tenantIdPk", tenantId))
                .Add(Restrictions.Eq("siteIdPk", siteId))
                .Add(Restrictions.Eq("driveIdPk", 0));

                // ROOT QUERY FALLBACK FOR API
                Junction apiHasParentPathNull = Restrictions.Conjunction()
                .Add(Restrictions.Eq("tenantIdPk", tenantId))
                .Add(Restrictions.Eq("siteIdPk", siteId))
                .Add(Restrictions.Eq("parentIdPk", "0"));
               
                // One query ORs three filters, all scoped to the tenant and site: queued ids
                // within this drive, rows whose driveIdPk is 0, and rows whose parentIdPk is "0".
                resultCache = DBService.FetchDatabaseItems<DocumentLibStats>(Restrictions.Or(inQuery, Restrictions.Or(rootFolderOwner, apiHasParentPathNull))).ToList();

                foreach (var temp in resultCache)
                {
                    // The map is keyed by cacheId, not by the id used in the query; a duplicate
                    // cacheId keeps the last row returned.
                    tempHolder[temp.cacheId] = temp;
                }

                // An empty result leaves the previous Items in place instead of clearing it.
                if (tempHolder.Count > 0)
                    Items = tempHolder;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so Items is left unchanged.
                Log.Exception(ex, "Error while initializing cache of DocumentLibStats");
            }
        }
        
        public bool Update(DocumentLibStats stats, bool persist = false)
        {
            try
            {
                if (persist)
                    DBService.InsertIfUpdateFails(stats);
                
                // The map gets the DeepCopy result, not the caller's instance; if persisting
                // throws, this line is skipped and false is returned.
                Items[stats.cacheId] = stats.DeepCopy();
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }
        
        public DocumentLibStats Get(string cacheId, bool retrieveFromCache = false)
        {
            try
            {
                return Items.ContainsKey(cacheId) ? Items[cacheId] : null; 
            }
            catch (Exception e)
            {
                Log.Enabled(Environment.StackTrace);
                Log.Exception(e, cacheId.ToString());
            }
            return null;
        }
        
        public List<DocumentLibStats> GetMatching(string partialCacheId)
        {
            try
            {
                return Items.StartsWithMatch(partialCacheId).Cast<DocumentLibStats>().ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, partialCacheId);
            }
            return null;
        }
        
        /// <summary>
        /// A linear scan over every entry using List.Contains, so the cost grows with Items.Count
        /// times folderIds.Count.
        /// </summary>
        public List<KeyValuePair<string, DocumentLibStats>> Get(List<string> folderIds)
        {
            return Items.Where(x => folderIds.Contains(x.Key)).ToList();
        }
        
        public bool delete(string cacheId)
        {
            return Items.Remove(cacheId);
        }
        
        public void Clear()
        {
            this.Items.Clear();
        }
    }
}
