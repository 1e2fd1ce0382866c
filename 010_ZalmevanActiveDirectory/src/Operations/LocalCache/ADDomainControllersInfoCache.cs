/*
 * Loads every DomainControllers row from the database into a static dictionary keyed by DomainId.
 * Initialize builds a new dictionary and swaps it in only if at least one row came back. Get does
 * not read that dictionary: it queries the database for one row by ID, and returns null when no
 * row matches or an error is logged.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Zalmevan.ActiveDirectory.Operations.LocalCache
{
    public class ADDomainControllersInfoCache
    {
        /// <summary>
        /// Only Initialize ever assigns this, replacing the whole dictionary with a newly built
        /// one; rows sharing a DomainId keep the last one listed.
        /// </summary>
        private static Dictionary<int, DomainControllers> Items = new Dictionary<int, DomainControllers>();
        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing Cache of DomainControllers...");
                Dictionary<int, DomainControllers> cacheItems = new Dictionary<int, DomainControllers>();
                using var session = DBService.GetSession(false);
                using var transaction = session.BeginTransaction();
                var results = session.CreateCriteria<DomainControllers>().List<DomainControllers>();
                transaction.Commit();
                foreach (var state in results)
                {
                    cacheItems[state.DomainId] = state;
                }
                // An empty result keeps the previous contents, so a query that returns no rows
                // does not wipe a cache that was already filled.
                if (cacheItems.Count > 0)
                    Items = cacheItems;
                Log.Info($"Initialized Cache of {nameof(DomainControllers)} with {Items.Count} items");

            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while initializing cache of {nameof(DomainControllers)}");
            }
        }
        public static DomainControllers Get(int id, bool retrieveFromCache = false)
        {
            try
            {
                // First throws InvalidOperationException when no row has this ID; that case and
                // KeyNotFoundException are swallowed without logging, so a missing row just yields
                // null.
                return DBService.FetchDatabaseItems<DomainControllers>(Restrictions.Eq(nameof(DomainControllers.ID), id)).First();
            }
            catch (KeyNotFoundException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception e)
            {
                Log.Enabled(Environment.StackTrace);
                // Any other failure is logged with the requested id before falling through to the
                // null return.
                Log.Exception(e, id.ToString());
            }
            return null;
        }

    }
}
