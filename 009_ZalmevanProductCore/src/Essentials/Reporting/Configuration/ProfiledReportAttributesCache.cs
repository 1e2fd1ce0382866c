/*
 * Keeps per-profile column layouts for reports, views and scheduled reports in a static five-level
 * dictionary (profile, module, config type, config id, attribute id) that mirrors
 * ProfiledReportAttributes rows in the database. Initialize loads every row through Put without
 * writing it back, while later Put calls write through by inserting new keys and updating changed
 * ones. Reads fall back from a user's profile to the shared default profile 0, and from a view or
 * scheduled report to its report. CompactResult then turns the chosen rows into dictionaries
 * ordered by priority. Delete and reset methods run HQL statements first and prune the cache
 * afterwards.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.Common.Utils;

using Zalmevan.ProductCore.Persistence;


using Newtonsoft.Json;
using Zalmevan.Configurations.Enums;
using ExceptionUtil = Zalmevan.Common.Utils.ExceptionUtil;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.Essentials.ValueTransformer;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Attributes = Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes;

using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    /// <summary>
    /// All members are static and share the single cache field, so every caller in the process sees
    /// the same loaded rows. A lookup that misses at any level raises KeyNotFoundException, which
    /// most readers catch directly or through ExceptionUtil.JustTry and turn into null or a
    /// fallback.
    /// </summary>
    public class ProfiledReportAttributesCache
    {
        //{ profileId: { moduleId: {configType: {configId: {attributeId: ProfiledReportAttributes}}}}}
        private static Dictionary<long, Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<long, ProfiledReportAttributes>>>>> cache;

        /// <summary>
        /// For default columns
        /// </summary>
        private static long DefaultProfileId = 0L;

        /// <summary>
        /// Starts with an empty root so that lookups made before Initialize completes simply miss
        /// instead of dereferencing null.
        /// </summary>
        static ProfiledReportAttributesCache()
        {
            cache = new Dictionary<long, Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<long, ProfiledReportAttributes>>>>>();
        }

        /// <summary>
        /// Rebuilds the whole cache from the database. If every retry fails, the exception is only
        /// logged, so callers continue with whatever the last attempt managed to load.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                Log.Info("Initializing ProfiledReportAttributesCache...");
                RetryUtil.generalRetryPolicy.Execute(() =>
                {
                    // A fresh root is made inside the retried delegate, so a retry after a partial
                    // load does not keep rows from the failed attempt.
                    cache = new Dictionary<long, Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<long, ProfiledReportAttributes>>>>>();
                    var orders = new List<Order>();
                    // Ordering on all five key columns gives the paged fetch of 1000 rows a
                    // deterministic order across pages.
                    orders.Add(Order.Asc("profileId"));
                    orders.Add(Order.Asc("moduleId"));
                    orders.Add(Order.Asc("configType"));
                    orders.Add(Order.Asc("configTypeId"));
                    orders.Add(Order.Asc("attributeId"));
                    foreach (var info in DBService.FetchDatabaseItems<ProfiledReportAttributes>(pageSize: 1000, sortOption: orders))
                    {
                        // persist is false because these rows come from the database, and writing
                        // them back would issue an insert for every loaded row.
                        Put(info, false);
                    }
                });

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while initializing ProfiledReportAttributesCache");
            }
        }

        /// <summary>
        /// Creates any missing dictionary levels for the row's keys, then either adds the row or
        /// replaces the cached one. A new row is inserted in the database when persist is true. A
        /// replaced row is written only when persist is true and the old row does not Equals the
        /// new one. insertIfUpdateFails switches that write from Update to InsertIfUpdateFails. Any
        /// exception, including one from a null info, is logged with the row as JSON and swallowed,
        /// so the cache may hold a row that the database call failed to store.
        /// </summary>
        public static void Put(ProfiledReportAttributes info, bool persist = true, bool insertIfUpdateFails = false)
        {
            try
            {
                // Each of these checks adds one level only when it is absent. After them the
                // configTypeId dictionary is known to exist, so the leaf can be indexed directly.
                if (!cache.ContainsKey(info.profileId)) cache[info.profileId] = new Dictionary<int, Dictionary<int, Dictionary<int, Dictionary<long, ProfiledReportAttributes>>>>();
                if (!cache[info.profileId].ContainsKey(info.moduleId)) cache[info.profileId][info.moduleId] = new Dictionary<int, Dictionary<int, Dictionary<long, ProfiledReportAttributes>>>();
                if (!cache[info.profileId][info.moduleId].ContainsKey(info.configType)) cache[info.profileId][info.moduleId][info.configType] = new Dictionary<int, Dictionary<long, ProfiledReportAttributes>>();
                if (!cache[info.profileId][info.moduleId][info.configType].ContainsKey(info.configTypeId)) cache[info.profileId][info.moduleId][info.configType][info.configTypeId] = new Dictionary<long, ProfiledReportAttributes>();
                if (!cache[info.profileId][info.moduleId][info.configType][info.configTypeId].ContainsKey(info.attributeId))
                {
                    // The cache entry is written before the insert, so a failing insert leaves the
                    // row in memory but not in the table.
                    cache[info.profileId][info.moduleId][info.configType][info.configTypeId][info.attributeId] = info;

                    //INSERT
                    if (persist) DBService.Insert(info, !AppEnvironment.AppConfig.IsDebugMode && !AppEnvironment.AppConfig.IsDevMode);
                }
                else
                {
                    //UPDATE
                    var oldInfo = cache[info.profileId][info.moduleId][info.configType][info.configTypeId][info.attributeId];
                    // The cached object is replaced in every case, even when nothing is persisted,
                    // so readers always get the latest instance.
                    cache[info.profileId][info.moduleId][info.configType][info.configTypeId][info.attributeId] = info;

                    // Suppose a caller changes the cached object in place and passes that same
                    // object back. Then oldInfo and info are one reference, and under the usual
                    // reflexive Equals contract no write happens, so a save needs a distinct
                    // object.
                    if (persist && !oldInfo.Equals(info))
                    {
                        // In this file only DeleteUserBasedConfig sets insertIfUpdateFails. It
                        // re-saves default view rows whose table rows it has just deleted, so
                        // those rows may no longer exist for an update.
                        if (insertIfUpdateFails)
                        {
                            //for initial backfill not update because to avoid unnecessary update in table
                            DBService.InsertIfUpdateFails(info);
                        }
                        else
                        {
                            DBService.Update(info, true);
                        }
                    }
                        
                }
                
            }
            catch (Exception ex)
            {
                // info?. keeps the logging itself from throwing when the failure came from a null
                // row.
                Log.Error(ex.Message + " Data:" + info?.ToJsonString());
            }


        }

        /// <summary>
        /// Loads every row into the cache without persisting, then saves the whole list in one
        /// BulkSaveOrUpdate call. Put swallows its own errors, so one bad row does not stop the
        /// loop. A failing bulk save leaves the cache ahead of the table.
        /// </summary>
        public static void BulkPutForProfiledAttributes(List<ProfiledReportAttributes> profiledAttributesInfo)
        {
            try
            {
                foreach (var info in profiledAttributesInfo)
                {
                    Put(info, false);
                }

                DBService.BulkSaveOrUpdate(profiledAttributesInfo, true);

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message ?? "");
            }
        }


        /// <summary>
        /// This method is used to get the selected columns and sorting parameters to construct ProfiledReportAttributes objectto cache and database
        /// </summary>
        /// <param name="viewColumns">contains all the selected columns and sorting parameter of a filter within a report</param>
        /// <param name="profileId">user Id</param>
        /// <param name="reportId">reportId of the report in interest</param>
        /// <param name="filterId">filterId of the report if one is config type</param>
        /// <param name="scheduledReportId">scheduledReportId of the report if one is config type</param>
        /// <returns>List<ProfiledReportAttributes>, compact list of selected columns and sorting parameter</returns>
        public static List<ProfiledReportAttributes> GetprofiledAttributesByViewColumn(List<Dictionary<string, object>> viewColumns, long profileId, int reportId, int filterId = 0, int scheduledReportId = 0)
        {
            var profiledReportAttributesList = new List<ProfiledReportAttributes>();

            // Always returns a list; for null or empty viewColumns that list is empty rather than
            // null.
            if (viewColumns != null && viewColumns.Count() > 0)
            {
                // set config type and config type Id to required type
                int configTypeId = reportId;
                // filterId takes precedence over scheduledReportId, and reportId is used only when
                // both are zero. For example, filterId 7 with scheduledReportId 3 yields View rows
                // with configTypeId 7.
                ProfiledAttributesConfigTypes configType = ProfiledAttributesConfigTypes.Report;
                if (filterId != 0)
                {
                    configTypeId = filterId;
                    configType = ProfiledAttributesConfigTypes.View;
                }
                else if (scheduledReportId != 0)
                {
                    configTypeId = scheduledReportId;
                    configType = ProfiledAttributesConfigTypes.ScheduledReport;
                }

                // construct ProfiledReportAttributes object from the viewColumns object
                foreach (var item in viewColumns)
                {
                    // A key absent from a column leaves its value null, and Convert.ToInt32 turns
                    // null into 0. A column without sortBy or priority is therefore stored as
                    // unsorted with priority 0.
                    item.TryGetValue("priority", out object priority);
                    item.TryGetValue("attributeId", out object attributeId);
                    item.TryGetValue("sortBy", out object sortBy);
                    item.TryGetValue("width", out object width);
                    item.TryGetValue("sortByPriority", out object sortByPriority);
                    item.TryGetValue("clientTransformer", out object clientTransformer);
                    item.TryGetValue("columnSettings", out object columnSettings);
                    var profiledReportAttributeObj =
                            new ProfiledReportAttributes()
                            {
                                profileId = profileId,
                                moduleId = (int)ModulesEnum.Active_Directory,
                                configType = (int)configType,
                                configTypeId = configTypeId,
                                attributeId = Convert.ToInt32(attributeId),
                                sortBy = Convert.ToInt32(sortBy),
                                priority = Convert.ToInt32(priority),
                                sortByPriority = Convert.ToInt32(sortByPriority),
                                width = Convert.ToInt32(width),
                                clientTransformer = Convert.ToString(clientTransformer),
                                columnSettings = columnSettings.ToJsonString()
                            };
                    profiledReportAttributesList.Add(profiledReportAttributeObj);
                }
            }
            return profiledReportAttributesList;
        }

        /// <summary>
        /// Drops every cached row for the profile without touching the database; returns false when
        /// the profile had no entries.
        /// </summary>
        public static bool Remove(long profileId)
        {
            return cache.Remove(profileId);
        }

        /// <summary>
        /// Removes one whole config branch for a profile from the cache only. It returns true and
        /// logs whether or not the branch existed.
        /// </summary>
        public static bool RemoveViewConfigFromCache(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            // A non-null result proves all four parent levels exist, so the direct indexing below
            // cannot raise KeyNotFoundException.
            var attributes = TryGetAttributesFromCache(profileId, moduleId, configType, configTypeId);
            if (attributes != null)
            {
                cache[profileId][moduleId][(int)configType].Remove(configTypeId);

            }
            Log.Info($"Cleared attributes for profile {profileId} for type {configType} report:{configTypeId}");
            return true;
        }
        /// <summary>
        /// Even if administrator configures the filters, the order of the columns and sortBy preference will be saved on indivudual user basis, so while clearing any filter configs, we should clear them from $ProfiledReportAttributes$ as well,
        /// Do this from service account to delete for all users
        /// </summary>
        /// <param name="moduleId"></param>
        /// <param name="configTypeId"></param>
        /// <param name="configType"></param>
        public static bool RemoveViewConfig(int moduleId, int configTypeId, ProfiledAttributesConfigTypes configType = ProfiledAttributesConfigTypes.View, bool avoidClearingDefaultColumns = false)
        {
            try
            {
                // Finds every distinct profile that has rows in the table for this config type and
                // id, in any module. The cache is pruned afterwards only for those profiles and
                // only under the given moduleId.
                using (var session = DBService.GetSession(false))
                {
                    //get all user profileIds
                    var profileIds = session.CreateCriteria<ProfiledReportAttributes>().Add(
                                                Restrictions.And(Restrictions.Eq("configType", (int)configType),
                                                Restrictions.Eq("configTypeId", configTypeId))
                                            )
                                            .SetProjection(
                                                Projections.ProjectionList()
                                                    .Add(Projections.Distinct(Projections.Property("profileId")))
                                            )
                                            .List<long>();

                    // For reports with avoidClearingDefaultColumns, profile 0 is dropped from the
                    // list so the default columns survive. For example, profiles 0, 12 and 45
                    // become 12 and 45.
                    if (configType == ProfiledAttributesConfigTypes.Report & avoidClearingDefaultColumns)
                    {
                        profileIds = profileIds.Where(profileId => profileId != 0).ToList();
                    }
                    // Joining gives the comma list used in the IN clause, such as 12,45. Its
                    // character count is zero exactly when no profile is left, and then both the
                    // delete and the cache pruning are skipped.
                    var profileIdsString = string.Join(",", profileIds);
                    var count = profileIdsString.Count();
                    if (count > 0)
                    {
                        // The delete is bounded by config type, config id and the listed profiles;
                        // moduleId plays no part in it.
                        string query1 = $"delete from ProfiledReportAttributes where configType = {(int)configType} and configTypeId = {configTypeId} and profileId in ({profileIdsString})";
                        var result = session.CreateQuery(query1);

                        var rows = result.ExecuteUpdate();

                        Log.Info($"Cleared report profile for type {configType} report:{configTypeId} rows affected :{rows} and deleted profileIds {profileIdsString}");

                        // Cache pruning happens only after ExecuteUpdate has returned, so a failed
                        // delete leaves the cache intact.
                        foreach (var profileId in profileIds)
                        {
                            RemoveViewConfigFromCache(profileId, moduleId, configType, configTypeId);
                        }
                    }

                    // Returns true even when no profile had rows; false comes only after a logged
                    // exception.
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;

        }

        /// <summary>
        /// Deletes matching rows from the database only and never touches the cache, so cached rows
        /// stay until the next Initialize or an explicit removal. An exception stops the remaining
        /// ids, and the method still returns true.
        /// </summary>
        public static bool Clear(List<int> configTypeIds, ProfiledAttributesConfigTypes configType = ProfiledAttributesConfigTypes.Report, bool clearOnlyDefaultColumns = false)
        {
            try
            {
                var reportsFiltersList = new Dictionary<int, ReportsFilter>();
                // For views the incoming ids are default filter unique ids. They are resolved to
                // filter ids in one batch call and keyed by defaultFilterUniqueId for the loop
                // below.
                if (configType == ProfiledAttributesConfigTypes.View)
                {
                    var reportsFilters = ReportHelper.GetReportFiltersFromDefaultFilterUniqueIds(configTypeIds);
                    if (reportsFilters != null)
                    {
                        foreach (var reportsFilter in reportsFilters)
                        {
                            reportsFiltersList[reportsFilter.defaultFilterUniqueId] = reportsFilter;
                        }
                    }
                }
                foreach (var id in configTypeIds)
                {
                    var configTypeId = id;
                    if (configType == ProfiledAttributesConfigTypes.View)
                    {
                        if (reportsFiltersList.ContainsKey(id))
                        {
                            // For example, a unique id 5 whose filter row has filterId 120 deletes
                            // the rows with configTypeId 120.
                            configTypeId = reportsFiltersList[id].filterId;
                        }
                        else
                        {
                            // When no filter matches, configTypeId keeps the incoming id, and the
                            // delete below still runs with it.
                            Log.Warn($"Only Default filters selected columns can be modified. But the filterId passed {id} was not present in the reports filter table.");
                        }
                    }
                    // A separate session is opened for each id.
                    using (var session = DBService.GetSession(false))
                    {
                        string query1 = $"delete from ProfiledReportAttributes where configType={(int)configType} and configTypeId={configTypeId}";
                        // Limits the delete to the default profile's rows and leaves the users'
                        // own layouts in place.
                        if (clearOnlyDefaultColumns) query1 += " and profileId=0L";
                        var result = session.CreateQuery(query1);
                        var dsrc = result.ExecuteUpdate();
                        Log.Enabled($"Cleared report profile for type {configType} report:{configTypeId} cleardConfigCount:{dsrc}");
                    }
                }


            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return true;

        }

        /// <summary>
        /// Delete the user column customized user based columns by service account
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <returns></returns>
        public static bool DeleteUserBasedConfig(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            // A user's rows are matched by profile alone. For views, rows of the default profile 0
            // are matched as well, because the compact-data Put stores view layouts under
            // DefaultProfileId.
            string profId = $"profileId={profileId}";
            if (configType == ProfiledAttributesConfigTypes.View)
            {
                profId = $"(profileId={profileId} or profileId={DefaultProfileId})";
            }
            // A failed delete returns false before the cache is touched.
            using (var session = DBService.GetSession(false))
            {
                try
                {
                    string query1 = $"delete from ProfiledReportAttributes where {profId} and moduleId={moduleId} and configType={(int)configType} and configTypeId={configTypeId} ";
                    var result = session.CreateQuery(query1);
                    var rows = result.ExecuteUpdate();
                    Log.Enabled($"Deleted row count: {rows}");
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    return false;
                }
            }
            // Prunes only the user's branch; the default branch of a view is handled below.
            RemoveViewConfigFromCache(profileId, moduleId, configType, configTypeId);

            if (configType == ProfiledAttributesConfigTypes.View)
            {
                // The view's default rows were deleted from the table but are still cached. A row
                // with an active sort is saved again as a hidden row with priority 0 that keeps
                // its sorting and width. Every other row is removed from the cached dictionary, so
                // the default view keeps its sort order but has no visible columns. For example, a
                // default row with sortBy 1 and sortByPriority 1 is re-saved with priority 0,
                // while a row with sortBy 0 disappears.
                var viewConfigs = ExceptionUtil.JustTry(() => cache[DefaultProfileId][moduleId][(int)configType][configTypeId], null);
                if (viewConfigs is not null && viewConfigs.Count() > 0)
                {
                    // The loop reads entries with ElementAt because the dictionary is modified
                    // inside it. After a Remove, i-- makes the loop read the same position again,
                    // which now holds the next entry.
                    for (int i = 0; i < viewConfigs.Keys.Count; i++)
                    {
                        var viewAttribute = viewConfigs.ElementAt(i);
                        if (viewAttribute.Value.sortBy != 0 && viewAttribute.Value.sortByPriority > 0)
                        {
                            var pra = new ProfiledReportAttributes()
                            {
                                attributeId = viewAttribute.Value.attributeId,
                                configType = viewAttribute.Value.configType,
                                configTypeId = viewAttribute.Value.configTypeId,
                                moduleId = viewAttribute.Value.moduleId,
                                priority = 0,
                                profileId = viewAttribute.Value.profileId,
                                sortBy = viewAttribute.Value.sortBy,
                                sortByPriority = viewAttribute.Value.sortByPriority,
                                width = viewAttribute.Value.width,
                                clientTransformer = viewAttribute.Value.clientTransformer
                            };
                            // Put replaces the cached row at the same keys. The table row is gone,
                            // so it uses InsertIfUpdateFails to write the row back.
                            Put(pra, true, true);
                            Log.Enabled("Updated sorting rows: " + pra.ToJsonString());
                        }
                        else
                        {
                            viewConfigs.Remove(viewAttribute.Key);
                            i--;
                        }                        
                    }
                }
            }

            // Returns true once the delete succeeded, whatever happened to the re-saved rows,
            // since Put logs its own errors.
            return true;

        }

        public static List<ProfiledReportAttributes> TryGetAttributesFromCache(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            // Returns a new list over the cached objects, or null when any level is missing.
            // Changing an element changes the cached row, but adding to the list does not change
            // the cache.
            return ExceptionUtil.JustTry(() => cache[profileId][moduleId][(int)configType][configTypeId].Values.ToList(), null);
        }

        /// <summary>
        /// Check whether the profiledreportattributes cache has any entries relevant to the paramaters passed
        /// Columns can be fetched but for default configuration in case of user not passed to avoid adding profileId 0 everywhere in code (report/view)
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <returns></returns>
        public static bool HasEntriesInAttributesCache(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            // Gives true whenever the path down to the config id exists, even if its dictionary is
            // empty. That happens after DeleteUserBasedConfig or ResetUserPreference has removed
            // every row from it.
            var attributesCache = ExceptionUtil.JustTry(() => cache[profileId][moduleId][(int)configType][configTypeId].Values.ToList());
            return attributesCache != null;
        }

        /// <summary>
        /// Looks up one attribute row for the profile. When that path misses and
        /// returnDefaultOnKeyNotFound is true, it tries the same row under the default profile, and
        /// any other miss yields null. Only KeyNotFoundException is handled, so other exceptions
        /// reach the caller.
        /// </summary>
        public static ProfiledReportAttributes TryGetProfileIdBasedReportAttributes(long profileId, int moduleId, int configType, int configTypeId, int attributeId, bool returnDefaultOnKeyNotFound = true)
        {
            try
            {
                return cache[profileId][moduleId][configType][configTypeId][attributeId];
            }
            catch (KeyNotFoundException)
            {
                if (returnDefaultOnKeyNotFound)
                {
                    try
                    {
                        return cache[DefaultProfileId][moduleId][configType][configTypeId][attributeId];
                    }
                    catch (KeyNotFoundException)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Used when a user decides to reset their changes done to column settings or sorting
        ///
        /// </summary>
        /// <param name="userProfileId"></param>
        /// <param name="configTypeId"></param>
        /// <param name="configType"></param>
        /// <param name="moduleId"></param>
        /// <param name="sortingAlone">if true, removed only sorting params from Profiled Report Attributes Table</param>
        /// <returns></returns>
        public static bool ResetUserPreference(long userProfileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId, bool sortingAlone = false)
        {
            Log.Info($"Resetting the report preference for the report-{moduleId}/{configType.ToString()}/{configTypeId} for the user-{userProfileId}, sorting alone- {sortingAlone}");
            var userHasAttributesRow = HasEntriesInAttributesCache(userProfileId, moduleId, configType, configTypeId);
            var defaultConfigHasAttributesRow = false;
            // For locked filters - default configuration has rows even when users do not have.
            if (configType == ProfiledAttributesConfigTypes.View)
            {
                defaultConfigHasAttributesRow = HasEntriesInAttributesCache(DefaultProfileId, moduleId, configType, configTypeId);
            }

            // Rows under either the user or the default profile are enough to go ahead with the
            // reset.
            if (userHasAttributesRow || defaultConfigHasAttributesRow)
            {
                // A sorting-only reset of a view works on the default profile's rows, not the
                // user's, so it clears the sort of the shared default. For example, user 12
                // resetting view 120 updates profile 0's rows for view 120.
                if (sortingAlone)
                {
                    // Delete the sorting params, need to delete rows which has priority 0 and sortBy 1/2, as those rows don't record to store any attributes or their width preference
                    var sortingProfileId = configType == ProfiledAttributesConfigTypes.View ? DefaultProfileId : userProfileId;
                    string whereClause = $"where profileId={sortingProfileId} and moduleId={moduleId} and configType={(int)configType} and configTypeId={configTypeId}";
                    // This is the live cached dictionary, so the removals and zeroed fields below
                    // change the cache directly.
                    var viewConfigs = ExceptionUtil.JustTry(() => cache[sortingProfileId][moduleId][(int)configType][configTypeId], null);
                    // viewConfigs may be null here.
                    Log.Info($"Resetting the report inside sorting reset {viewConfigs.ToJsonString()} - {configType} - {configTypeId} - {ExceptionUtil.JustTry(() => cache[DefaultProfileId][moduleId][(int)configType], null).ToJsonString()}");
                    if (viewConfigs is not null && viewConfigs.Count() > 0)
                    {
                        // Rows with priority 0 only hold sorting, so they are deleted
                        // outright. Visible rows keep their width and order and have only their
                        // sort fields zeroed in memory. The update below zeroes them in the
                        // database.
                        for (int i = 0; i < viewConfigs.Keys.Count; i++)
                        {
                            var viewAttribute = viewConfigs.ElementAt(i);
                            if (viewAttribute.Value.priority == 0)
                            {
                                // Each sort-only row is deleted from the table one at a time and
                                // then removed from the cache. i-- keeps the loop on the entry
                                // that has moved into this position.
                                DBService.Delete(viewAttribute.Value);
                                viewConfigs.Remove(viewAttribute.Key);
                                i--;
                            }
                            else
                            {
                                // The fields are zeroed in place on the cached object without Put.
                                // The table is brought in line only by the HQL update that
                                // follows.
                                viewAttribute.Value.sortBy = 0;
                                viewAttribute.Value.sortByPriority = 0;
                            }
                        }
                    }
                    // The update runs even when no cached rows were found, and it covers every row
                    // of the config for that profile.
                    using (var session = DBService.GetSession(false))
                    {
                        try
                        {
                            string query1 = $"update from ProfiledReportAttributes set sortBy = 0, sortByPriority = 0 {whereClause}";
                            var sessionResult = session.CreateQuery(query1);
                            var rows = sessionResult.ExecuteUpdate();
                            Log.Enabled($"Updated row count: {rows}");
                            // Returns true only after the update succeeded; an exception is logged
                            // and the method falls through to return false.
                            return true;
                        }
                        catch (Exception e)
                        {
                            Log.Exception(e);
                        }
                    }
                }
                else
                {
                    // A full reset deletes the user's rows through DeleteUserBasedConfig, which
                    // for views also deletes the default rows.
                    return DeleteUserBasedConfig(userProfileId, moduleId, configType, configTypeId);
                }

            }
            // Also reached when neither the user nor the default profile had cached rows.
            return false;
        }

        /// <summary>
        /// check column has been altered or not for the particular user, comapre the filter details to the profile details for the customized filter
        /// </summary>
        /// <param name="tempAttributes"></param>
        /// <returns></returns>
        private static bool HasUserBasedColumns(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId,
                                        List<ProfiledReportAttributes> tempAttributes = null)
        {
            int profiledConfigTypeId = configTypeId;
            // The user's rows come in dictionary order. The default rows are sorted by priority
            // and become an empty list when none exist.
            var viewCacheData = ExceptionUtil.JustTry(() => cache[profileId][moduleId][(int)configType][profiledConfigTypeId].Values.ToList());
            var defaultCacheData = ExceptionUtil.JustTry(() => GetDefaultUserCache(moduleId, (int)configType, configTypeId).OrderBy(x => x.priority).ToList()) ?? new List<ProfiledReportAttributes>();
            // Rows are compared position by position, after sorting the user's rows by priority
            // too, and only when both sides have the same count. profileId is left out because the
            // two sides always differ in it. For example, two three-row lists that match except
            // for a width of 180 against 150 at the second position count as customized. Two empty
            // lists compare as equal and give false.
            if (viewCacheData is not null && viewCacheData.Count == defaultCacheData.Count)
            {
                var orderedProfiledAttributes = viewCacheData.OrderBy(x => x.priority).ToList();

                bool isBaseAttributesCustomized = false;
                // Compare the attributes
                for (int i = 0; i < orderedProfiledAttributes.Count; i++)
                {
                    bool hasSameProperties = orderedProfiledAttributes[i].moduleId == defaultCacheData[i].moduleId &&
                                            orderedProfiledAttributes[i].configType == defaultCacheData[i].configType &&
                                            orderedProfiledAttributes[i].configTypeId == defaultCacheData[i].configTypeId &&
                                            orderedProfiledAttributes[i].attributeId == defaultCacheData[i].attributeId &&
                                            orderedProfiledAttributes[i].priority == defaultCacheData[i].priority &&
                                            orderedProfiledAttributes[i].sortBy == defaultCacheData[i].sortBy &&
                                            orderedProfiledAttributes[i].width == defaultCacheData[i].width &&
                                            orderedProfiledAttributes[i].sortByPriority == defaultCacheData[i].sortByPriority &&
                                            orderedProfiledAttributes[i].clientTransformer == defaultCacheData[i].clientTransformer &&
                                            orderedProfiledAttributes[i].customAttributeName == defaultCacheData[i].customAttributeName;
                    if (!hasSameProperties)
                    {
                        isBaseAttributesCustomized = true;
                    }
                }

                return isBaseAttributesCustomized;
            }
            else if (tempAttributes is not null && tempAttributes.Count > 0)
            {
                // With unequal counts, unsaved rows decide first: any visible column, with
                // priority above 0, counts as customized.
                return tempAttributes.Any(x => x.priority > 0);
            }
            else if (viewCacheData is not null)
            {
                // Otherwise the user's saved rows decide in the same way.
                return viewCacheData.Any(x => x.priority > 0);
            }
            else
            {
                // Without user rows, only a view falls back to its default rows; a report or
                // scheduled report then returns false.
                if (configType == ProfiledAttributesConfigTypes.View)
                {
                    // take default filter
                    var defaultViewAttributes = ExceptionUtil.JustTry(() => cache[DefaultProfileId][moduleId][(int)configType][configTypeId].Values.ToList());
                    if (defaultViewAttributes != null)
                    {
                        return HasAnyColumns(defaultViewAttributes);
                    }

                }

            }
            return false;
        }

        /// <summary>
        /// check client transformers applied to column or not for the particular user, comapre the filter details to the profile details for the customized filter
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <returns>Client transformers by attributeId</returns>
        public static Dictionary<int, string> TryGetUserBasedClientTransformer(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            try
            {
                // User and default rows are paired by position in dictionary order, not by
                // attributeId, and only when the counts match. Each mismatched clientTransformer
                // is reported under the user row's attributeId.
                var profiledAttributes = ExceptionUtil.JustTry(() => cache[profileId][moduleId][(int)configType][configTypeId].Values.ToList());
                var defaultCacheData = GetDefaultUserCache(moduleId, (int)configType, configTypeId);
                var transformers = new Dictionary<int, string>();
                if (profiledAttributes is not null && profiledAttributes.Count == defaultCacheData.Count)
                {
                    for (int i = 0; i < profiledAttributes.Count; i++)
                    {
                        if (profiledAttributes[i].clientTransformer != defaultCacheData[i].clientTransformer)
                        {
                            transformers[(int)profiledAttributes[i].attributeId] = profiledAttributes[i].clientTransformer;
                        }
                    }
                }
                // The map is empty, not null, when the user has no rows or the counts differ.
                return transformers;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// check if column sorting is applied for the user  based on what they have and default columns
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <param name="tempAttributes"></param>
        /// <returns>Bool value</returns>
        private static bool HasColumnSorting(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId,
                                            List<ProfiledReportAttributes> tempAttributes = null)
        {
            // Unsaved rows are checked when given; otherwise the default profile's rows for this
            // config decide, and profileId is not consulted. A row counts as sorted when sortBy is
            // non-zero and sortByPriority is positive.
            if (tempAttributes is not null && tempAttributes.Count > 0)
            {
                return tempAttributes.Any(x => x.sortBy != 0 && x.sortByPriority > 0);
            }
            else
            {
                var defaultViewAttributes = ExceptionUtil.JustTry(() => cache[DefaultProfileId][moduleId][(int)configType][configTypeId].Values.ToList());
                if (defaultViewAttributes is not null)
                {
                    return defaultViewAttributes.Any(x => x.sortBy != 0 && x.sortByPriority > 0);
                }
            }
            return false;
        }


        /// <summary>
        /// Saves a layout sent as compact dictionaries, always storing view layouts under the
        /// default profile. A column's width is kept only when it differs from every known default.
        /// Cached rows that had a sort but are missing from the new data are added back with the
        /// sort cleared. Every resulting row goes through Put with persisting on, while cached rows
        /// that are absent and unsorted are left alone. Always returns true.
        /// </summary>
        public static bool Put(long profileId, int moduleId, int configType, int configTypeId, List<Dictionary<string, dynamic>> compactData, int reportId, int filterId = 0, int scheduledReportId = 0)
        {
            // isDefaultViewPut is true for reports. Together with isViewPutOperation it decides
            // which columns may keep a client width below.
            var configTypes = (ProfiledAttributesConfigTypes)configType;
            var isViewPutOperation = false;
            var isDefaultViewPut = configTypes == ProfiledAttributesConfigTypes.Report;
            if (configTypes == ProfiledAttributesConfigTypes.View)
            {
                profileId = DefaultProfileId;
                isViewPutOperation = true;
            }

            var newListAttributes = new List<ProfiledReportAttributes>();

            // attributes relative to user
            var tempAttributes = ExceptionUtil.JustTry(() => cache[profileId][moduleId][configType][configTypeId]);

            foreach (var item in compactData)
            {
                item.TryGetValue("priority", out object priority);
                item.TryGetValue("attributeId", out object attributeId);
                item.TryGetValue("sortBy", out object sortBy);
                item.TryGetValue("width", out object configWidth);
                // The client width is set aside and configWidth reset to 0, so 0 is stored unless
                // a rule below keeps a width. CompactResult later shows a stored 0 as the report's
                // width.
                var actualWidth = configWidth;
                configWidth = 0;
                item.TryGetValue("clientTransformer", out object clientTransformer);
                item.TryGetValue("customAttributeName", out object customAttributeName);
                item.TryGetValue("columnSettings", out object columnSettings);
                // The id is resolved as a regular attribute first, then as a dynamic column, then
                // as a merged header.
                var attribute = AttributesCache.GetAttributeObj(Convert.ToInt32(attributeId));
                DynamicColumns dynamicColumns = null;
                MergeColumns mergedHeaders = null;
                if (attribute == null)
                {
                    dynamicColumns = DynamicColumnsCache.GetDynamicColumn(Convert.ToInt32(attributeId));
                    if (dynamicColumns == null)
                    {
                        mergedHeaders = MergedHeadersCache.GetMergedColumn(Convert.ToInt32(attributeId));
                    }
                }
                var widthInDb = ReportsAttributesCache.GetReportsWidth(reportId, Convert.ToInt32(attributeId));

                // A dynamic column always stores its own configured width, and a merged header
                // always stores 0.
                if (dynamicColumns is not null)
                {
                    configWidth = dynamicColumns.width;
                }
                else if (mergedHeaders is not null)
                {
                    configWidth = 0;
                }
                else if (tempAttributes != null && tempAttributes.ContainsKey((long)attributeId) || tempAttributes == null && isDefaultViewPut || isViewPutOperation)
                {
                    // This branch runs for an attribute already cached, for a report with no
                    // cached rows, or for any view. The client width is stored only if it differs
                    // from the attribute's width, from the report width in ReportsAttributesCache,
                    // from 250 and from 0. For example, with attribute width 150 and report width
                    // 200, a client width of 180 is stored, while 200 is stored as 0. An id with
                    // no attribute object stores 0 here.
                    var actualWidthConverted = Convert.ToInt32(actualWidth);
                    //should not save in
                    if (attribute is not null && actualWidthConverted != attribute.width && actualWidthConverted != widthInDb && actualWidthConverted != 250 && actualWidthConverted != 0)
                    {
                        configWidth = actualWidth;
                    }
                }
                // sortByPriority is read as dynamic and set to 0 when the key is missing or null,
                // before conversion.
                item.TryGetValue("sortByPriority", out dynamic sortByPriority);
                if (sortByPriority is null)
                {
                    sortByPriority = 0;
                }
                var item1 =
                        new ProfiledReportAttributes(profileId, moduleId, configType, configTypeId, (long)Convert.ToInt32(attributeId), Convert.ToInt32(priority), Convert.ToInt32(sortBy), Convert.ToInt32(configWidth), Convert.ToInt32(sortByPriority), Convert.ToString(clientTransformer), Convert.ToString(customAttributeName), columnSettings.ToJsonString());
                newListAttributes.Add(item1);
            }
            // A cached row that has a sort but whose attribute is missing from the new data is
            // re-added with sortBy and sortByPriority set to 0, so Put updates it and the old sort
            // stops applying. Priority, width, transformer and column settings are copied. For
            // example, a cached attribute 9 with sortBy 1 that is absent from compactData becomes
            // an unsorted row for 9.
            if (tempAttributes != null && tempAttributes.Keys.Count > 0)
            {
                foreach (long attributeId in tempAttributes.Keys)
                {
                    ProfiledReportAttributes attributeData = tempAttributes[attributeId];
                    if (attributeData.sortBy != 0 && !newListAttributes.Any(x => x.attributeId == attributeId))
                    {
                        var item = new ProfiledReportAttributes()
                        {
                            profileId = attributeData.profileId,
                            moduleId = attributeData.moduleId,
                            configType = attributeData.configType,
                            configTypeId = attributeData.configTypeId,
                            attributeId = Convert.ToInt32(attributeData.attributeId),
                            sortBy = 0,
                            priority = Convert.ToInt32(attributeData.priority),
                            sortByPriority = 0,
                            width = Convert.ToInt32(attributeData.width),
                            clientTransformer = Convert.ToString(attributeData.clientTransformer),
                            columnSettings = Convert.ToString(attributeData.columnSettings)
                        };
                        newListAttributes.Add(item);
                    }
                }
            }

            // Put inserts the rows that are new to the cache and updates only those that differ
            // from the cached copy.
            foreach (var item in newListAttributes)
            {
                Put(item);
            }

            return true;
        }
        /// <summary>
        /// Returns the profile's rows for the config, or the default profile's rows when the
        /// profile path misses and returnDefaultOnKeyNotFound is true. Returns null when both are
        /// absent. Exceptions other than KeyNotFoundException reach the caller.
        /// </summary>
        private static List<ProfiledReportAttributes> GetUserCache(long profileId, int moduleId, int configType, int configTypeId, bool returnDefaultOnKeyNotFound = true)
        {
            List<ProfiledReportAttributes> cacheData = null;
            try
            {
                cacheData = cache[profileId][moduleId][configType][configTypeId].Values.ToList();
            }
            catch (KeyNotFoundException)
            {
                try
                {
                    if (returnDefaultOnKeyNotFound)
                    {
                        cacheData = GetDefaultUserCache(moduleId, configType, configTypeId);
                    }
                }
                catch (KeyNotFoundException)
                {
                    return cacheData;
                }
            }
            return cacheData ?? null;
        }

        /// <summary>
        /// Checks each level under the default profile before indexing and returns null for any
        /// missing one. When profile 0 has no entries at all, the first index throws, which is
        /// logged and also yields null.
        /// </summary>
        public static List<ProfiledReportAttributes> GetDefaultUserCache(int moduleId, int configType, int configTypeId)
        {
            try
            {
                if (cache[DefaultProfileId].ContainsKey(moduleId) && cache[DefaultProfileId][moduleId].ContainsKey(configType) && cache[DefaultProfileId][moduleId][configType].ContainsKey(configTypeId))
                    return cache[DefaultProfileId][moduleId][configType][configTypeId].Values.ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        private static ProfiledReportAttributes GetProfileBasedData(List<ProfiledReportAttributes> cacheData, int attributeId)
        {
            // A null list or a non-positive attributeId gives null. Otherwise the result is the
            // first row with that attribute, or null if there is none.
            if (cacheData is not null && attributeId > 0)
            {
                var reportAttributes = cacheData.FirstOrDefault(x => x.attributeId == attributeId);
                return reportAttributes;
            }
            return null;
        }

        /// <summary>
        /// this get details for particular attribute for specified user based on profileId
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <returns></returns>
        public static List<ProfiledReportAttributes> TryGetForUser(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            var intConfigType = (int)configType;
            List<ProfiledReportAttributes> cacheData;
            try
            {
                // Goes through GetUserCache, so a user without rows for this config gets the
                // default profile's rows; null when neither exists.
                cacheData = GetUserCache(profileId, moduleId, intConfigType, configTypeId);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                Log.Error("{0} {1} {2}".FormatWith(cache[profileId] == null, cache[profileId] == null && cache[profileId][moduleId] == null, cache[profileId] == null && cache[profileId][moduleId] == null && cache[profileId][moduleId][intConfigType] == null));
                return null;
            }
            return cacheData;
        }

        public static List<ProfiledReportAttributes> GetDefaultSelectedColumnsList(int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId, int reportId = 0)
        {
            var intConfigType = (int)configType;
            // Returns the default rows for the requested config first. Failing that, it returns
            // the default rows of the report config, with reportId falling back to configTypeId
            // when it is 0. For example, View 120 with reportId 0 and no default view rows looks
            // up Report 120.
            var list = ExceptionUtil.JustTry(() => cache[DefaultProfileId][moduleId][(int)configType][configTypeId].Values.ToList());
            if (list is not null)
            {
                return cache[DefaultProfileId][moduleId][intConfigType][configTypeId].Values.ToList();
            }
            else
            {
                reportId = reportId > 0 ? reportId : configTypeId;
                list = ExceptionUtil.JustTry(() =>
                {
                    return cache[DefaultProfileId][moduleId][(int)ProfiledAttributesConfigTypes.Report][reportId].Values.ToList();
                });
                if (list is not null)
                {
                    return cache[DefaultProfileId][moduleId][(int)ProfiledAttributesConfigTypes.Report][reportId].Values.ToList();
                }
            }
            return null;
        }

        /// <summary>
        /// A column is visible when its priority is above 0; an empty list has no visible column.
        /// </summary>
        private static bool HasAnyColumns(List<ProfiledReportAttributes> attributesList)
        {
            return attributesList.Any(x => x.priority > 0);
        }

        /// <summary>
        /// Get all selected columns for a user
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="configType"></param>
        /// <param name="configTypeId"></param>
        /// <param name="reportId"></param>
        /// <param name="tempAttributes"></param>
        /// <param name="addUserDetail"></param>
        /// <returns></returns>
        public static List<ProfiledReportAttributes> GetSelectedColumns(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId,
                                                                        int reportId = 0, List<ProfiledReportAttributes> tempAttributes = null,
                                                                        bool addUserDetail = false)
        {
            List<ProfiledReportAttributes> attributesList = null;

            // Rows for the requested config, which may be the default profile's rows through
            // TryGetForUser.
            var attributesUserList = TryGetForUser(profileId, moduleId, configType, configTypeId);
            // Report-level rows for the same profile, used below as the base when the config holds
            // only sort rows.
            var reportsUserList = TryGetForUser(profileId, moduleId, ProfiledAttributesConfigTypes.Report, reportId);

            // When the config has no rows, the report's rows are used instead.
            if (attributesUserList is null || attributesUserList.Count == 0)
            {
                attributesList = TryGetForUser(profileId, moduleId, ProfiledAttributesConfigTypes.Report, reportId);
            }
            else
            {
                attributesList = attributesUserList;
            }

            // Unsaved rows, when given, replace whatever was found.
            if (tempAttributes is not null && tempAttributes.Count > 0)
            {
                attributesList = tempAttributes;
            }

            if (attributesList is not null && attributesList.Count > 0)
            {
                // Check whether the attributes has all default values
                var hasAnyColumns = HasAnyColumns(attributesList);
                // Incase of those filters, which were already edited will have a profiled attributes record, but
                // default filters will be saved in a clean table, in such cases, we need to fetch from the default filter
                if (!hasAnyColumns)
                {
                    if (attributesUserList != null)
                    {
                        var hasAnyColumns1 = HasAnyColumns(attributesUserList);
                        if (hasAnyColumns1)
                        {
                            reportsUserList = attributesUserList;
                        }
                    }
                    attributesList = GetSortingAppliedAttributes(attributesList, reportsUserList);
                }
            }
            // If the list is still empty, the default profile's report columns are used.
            if (attributesList == null || attributesList.Count == 0)
            {
                attributesList = GetDefaultSelectedColumnsList(moduleId, ProfiledAttributesConfigTypes.Report, reportId);
            }

            // Extra aggregate columns are added only when there are no unsaved rows, and only for
            // a report request or a config with no rows of its own.
            if ((tempAttributes is null || tempAttributes.Count == 0) && (configType == ProfiledAttributesConfigTypes.Report || attributesUserList == null || attributesUserList.Count == 0))
            {
                // reportId 0 falls back to configTypeId before the report config is read.
                reportId = reportId != 0 ? reportId : configTypeId;
                var reportConfig = ReportConfigCache.Get(reportId);
                if (reportConfig.groupBy is not null && addUserDetail && (tempAttributes is null || tempAttributes.Count== 0))
                {
                    if (attributesList == null)
                    {
                        attributesList = new List<ProfiledReportAttributes>();
                    }
                    // Every list gathered above is a fresh ToList copy, so AddRange does not alter
                    // the cached dictionaries.
                    attributesList.AddRange(IntermediateViewGenerator.getMoreSelectedColumnForAggregateReport(profileId, moduleId, reportId, attributesList));
                }
            }
            return attributesList;
        }



        /// <summary>
        /// Picks the saved layout to use, trying scheduled report first, then the filter or grouped
        /// filters, then the report. It packs the columns and flags into one dictionary for the
        /// caller. configType and configTypeId record that choice, so the flags below are computed
        /// for the same config the columns came from.
        /// </summary>
        private static Dictionary<string, dynamic> GetProfiledAttributesTemp(long profileId, int moduleId, int reportId,
                                                                            int filterId = 0, int scheduledReportId = 0,
                                                                            List<ProfiledReportAttributes> tempAttributes = null,
                                                                            bool includeDynamicAttrs = false,
                                                                            List<int> filterIdList = null,
                                                                            bool addUserDetail = false,
                                                                            ReportDetails reportDetails = null,
                                                                            string tempPersistentModel = "")
        {

            List<ProfiledReportAttributes> attributesList = null;

            //// used when we directly navigate to report config page and no custom settings available for report
            Dictionary<string, dynamic> item = new Dictionary<string, dynamic>();

            var configType = ProfiledAttributesConfigTypes.Report;
            var configTypeId = reportId;

            // A scheduled report is used whenever TryGetForUser finds rows for it, including rows
            // of the default profile.
            if (scheduledReportId != 0)
            {
                // we don't handle scheduled reports for grouped users
                attributesList = TryGetForUser(profileId, moduleId, ProfiledAttributesConfigTypes.ScheduledReport, scheduledReportId);
                if (attributesList != null)
                {
                    configType = ProfiledAttributesConfigTypes.ScheduledReport;
                    configTypeId = scheduledReportId;
                }
            }

            // profile attributes
            if (attributesList == null)
            {
                // this is for grouped filters 
                List<ProfiledReportAttributes> tempViewAttributes = null;
                if (filterId != 0)
                {
                    // GetSelectedColumns may fall back to report or default columns, so a non-null
                    // result here does not mean the filter had rows of its own.
                    attributesList = GetSelectedColumns(profileId, moduleId, ProfiledAttributesConfigTypes.View, filterId, reportId, tempAttributes, addUserDetail);
                }
                // Grouped filters merge each filter's rows into attributesList, appending
                // attributes not yet present after the existing columns.
                if (filterIdList != null && filterIdList.Count() > 0)
                {
                    if (tempAttributes != null && tempAttributes.Count > 0)
                    {
                        // Unsaved rows are merged first, so their columns lead the order.
                        tempViewAttributes = tempAttributes;
                        attributesList = GetProfieldAttributesForGroupedFilters(tempViewAttributes, attributesList);

                        for (int i = 0; i < filterIdList.Count; i++)
                        {
                            // Each filter's rows are cloned through JSON, so the priority
                            // renumbering in GetProfieldAttributesForGroupedFilters does not reach
                            // cached rows.
                            tempViewAttributes = TryGetForUser(profileId, moduleId, ProfiledAttributesConfigTypes.View, (int)filterIdList[i]).CloneByJson<List<ProfiledReportAttributes>>();
                            attributesList = GetProfieldAttributesForGroupedFilters(tempViewAttributes, attributesList);
                        }


                    }
                    else
                    {
                        for (int i = 0; i < filterIdList.Count; i++)
                        {
                            tempViewAttributes = TryGetForUser(profileId, moduleId, ProfiledAttributesConfigTypes.View, (int)filterIdList[i]).CloneByJson<List<ProfiledReportAttributes>>();
                            attributesList = GetProfieldAttributesForGroupedFilters(tempViewAttributes, attributesList);
                        }

                        // Aggregate extras are added here only on the path without unsaved rows.
                        var reportConfig = ReportConfigCache.Get(reportId);
                        if (reportConfig.groupBy is not null && addUserDetail && attributesList is not null)
                            attributesList.AddRange(IntermediateViewGenerator.getMoreSelectedColumnForAggregateReport(profileId, moduleId, reportId, attributesList));
                    }

                }

                // configTypeId becomes filterId even when the rows came only from filterIdList,
                // where filterId may be 0.
                if (attributesList != null)
                {
                    configType = ProfiledAttributesConfigTypes.View;
                    configTypeId = filterId;
                }
            }
            // default attributes
            if (attributesList == null)
            {
                // On the report path, GetSelectedColumns handles the user, report and default
                // fallbacks.
                configTypeId = reportId;
                attributesList = new List<ProfiledReportAttributes>();

                // this is for grouped reports
                attributesList = GetSelectedColumns(profileId, moduleId, ProfiledAttributesConfigTypes.Report, configTypeId, reportId, tempAttributes, addUserDetail);
            }

            // Customization is judged on saved rows only; unsaved rows are judged separately
            // below.
            var isBaseColumnsModified = HasUserBasedColumns(profileId, moduleId, configType, configTypeId);
            string persistentModel = "";
            Dictionary<string, List<int>> thumbnailAttributes = null;
            if (!isBaseColumnsModified)
            {
                // Thumbnail groups are looked up only for layouts that match the defaults.
                persistentModel = ReportConfigCache.GetPersistentModelByReportBaseDetails(tempPersistentModel, filterId, reportId);
                if (!persistentModel.IsNullOrEmpty())
                {
                    var propGroupList = AttributesCache.GetPropGroupListforPersistentModel(GroupClassificationType.PropGroup, persistentModel);
                    if (propGroupList is not null)
                    {
                        // Keeps the prop groups of the persistent model that contain at least one
                        // attribute whose input type is thumbnail, compared through ToLower.
                        thumbnailAttributes = propGroupList.Where(kvp =>
                        {
                            var propGroups = AttributesCache.GetPropGroupAttributesList(GroupClassificationType.PropGroup, persistentModel, kvp.Key);
                            return propGroups != null && propGroups.Count > 0 && propGroups.Any(x => x != null && x.inputType.ToLower() == "thumbnail");
                        }).ToDictionary(x => x.Key, x => x.Value);
                    }
                }
            }
            // customizedConfigTypeId carries the config type chosen above, and configTypeId
            // carries its id.
            item.Add("isBaseColumnsModified", isBaseColumnsModified);
            item.Add("isBaseColumnsSortingModified", HasColumnSorting(profileId, moduleId, configType, configTypeId));
            item.Add("configTypeId", configTypeId);
            item.Add("customizedConfigTypeId", configType);
            // CompactResult removes entries from thumbnailAttributes as it flags columns, so this
            // call consumes the dictionary.
            item.Add("selectedColumnList", CompactResult(attributesList, reportId, includeDynamicAttrs, reportDetails, thumbnailAttributes));
            item.Add("dynamicColumnList", DynamicColumnsCache.GetDynamicColumnsByReportId(reportId));
            item.Add("mergedColumnList", MergedHeadersCache.GetMergedColumnsByReportId(reportId));
            item.Add("isClientTransformerApplied", IsCustomTransformerApplied(profileId, moduleId, configType, configTypeId));
            var unsavedColumnConfig = new Dictionary<string, bool>();
            // Flags for unsaved changes are set only when unsaved rows were given; otherwise the
            // entry is an empty dictionary.
            if (tempAttributes is not null && tempAttributes.Count > 0)
            {
                unsavedColumnConfig.Add("isBaseColumnsModified", HasUserBasedColumns(profileId, moduleId, configType, configTypeId, tempAttributes));
                unsavedColumnConfig.Add("isBaseColumnsSortingModified", HasColumnSorting(profileId, moduleId, configType, configTypeId, tempAttributes));
            }
            item.Add("unsavedColumnConfig", unsavedColumnConfig);
            return item;

        }

        public static bool IsCustomTransformerApplied(long profileId, int moduleId, ProfiledAttributesConfigTypes configType, int configTypeId)
        {
            // A null lookup result and an empty map both mean that no transformer differs from the
            // defaults.
            var clientTransformer = TryGetUserBasedClientTransformer(profileId, moduleId, configType, configTypeId);
            return clientTransformer != null && clientTransformer.Count > 0;
        }

        /// <summary>
        /// this get object for configType and configtypeId or object for default columns
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="reportId"></param>
        /// <param name="filterId"></param>
        /// <param name="attributeId"></param>
        /// <param name="scheduledReportId"></param>
        /// <returns></returns>
        public static ProfiledReportAttributes GetProfiledAttributesObject(long profileId, int moduleId, int reportId = 0, int filterId = 0, int attributeId = 0, int scheduledReportId = 0)
        {
            // Looks at the scheduled report, then the view, then the report config, each through
            // GetUserCache with its default-profile fallback. The next config is tried only when
            // the previous one returned no rows at all. Rows that exist but lack the attribute
            // therefore end the search with null. For example, a scheduled report with rows for
            // attributes 1 and 2 gives null for attribute 3 without checking the view.
            try
            {
                List<ProfiledReportAttributes> cacheData = null;
                ProfiledReportAttributes attributeObject = null;
                if (scheduledReportId != 0)
                {
                    cacheData = GetUserCache(profileId, moduleId, (int)ProfiledAttributesConfigTypes.ScheduledReport, scheduledReportId);
                    attributeObject = GetProfileBasedData(cacheData, attributeId);
                }
                if (cacheData == null && filterId != 0)
                {
                    cacheData = GetUserCache(profileId, moduleId, (int)ProfiledAttributesConfigTypes.View, filterId);
                    attributeObject = GetProfileBasedData(cacheData, attributeId);
                }
                if (cacheData == null)
                {
                    cacheData = GetUserCache(profileId, moduleId, (int)ProfiledAttributesConfigTypes.Report, reportId);
                    attributeObject = GetProfileBasedData(cacheData, attributeId);
                }
                return attributeObject;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;

        }

        /// <summary>
        /// To fetch the selected attributes and their corresponding client transformers based on ReportId
        /// </summary>
        /// <param name="returnDefaultOnKeyNotFound"></param>
        /// <returns>Dictionary<int, Dictionary<long, ClientTransformer>>, "int - reportId", "long - attributeId" </returns>
        public static Dictionary<int, Dictionary<long, ClientTransformer>> GetReportBasedAttributesObject(bool returnDefaultOnKeyNotFound = true)
        {

            try
            {
                // Always uses the Active_Directory module and the logged-in user, and returns all
                // of that user's report configs keyed by report id and attribute id. The default
                // profile's set is used only when the user has no report entries at all. A missing
                // default set ends in the outer catch and returns null.
                var moduleId = (int)ModulesEnum.Active_Directory;
                var profileId = AppAuthenticator.GetLoggedInUserId();

                try
                {
                    var reportAttributes1 = cache[profileId][moduleId][(int)ProfiledAttributesConfigTypes.Report];
                    return TransformReportAttributes(reportAttributes1);
                }
                catch (KeyNotFoundException)
                {
                    if (returnDefaultOnKeyNotFound)
                    {
                        var reportAttributes2 = cache[DefaultProfileId][moduleId][(int)ProfiledAttributesConfigTypes.Report];
                        return TransformReportAttributes(reportAttributes2);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        /// <summary>
        /// Transform the reporting attributes into a dictionary of client transformers.
        /// </summary>
        /// <param name="reportBasedAttrsObj">The report id based attributes to transform.</param>
        /// <returns>The transformed report attributes.</returns>
        private static Dictionary<int, Dictionary<long, ClientTransformer>> TransformReportAttributes(Dictionary<int, Dictionary<long, ProfiledReportAttributes>> reportBasedAttrsObj)
            => reportBasedAttrsObj.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToDictionary(innerKvp => innerKvp.Key, innerKvp => new ClientTransformer{ clientTransformer = innerKvp.Value.clientTransformer }));

        /// <summary>
        /// Appends each attribute from tempAttributes that attributesList lacks, giving it priority
        /// count + 1 so it follows the existing columns. For example, with three columns present
        /// the first new one gets 4 and the next 5, even if it had priority 0. Both the appended
        /// objects and attributesList are changed in place.
        /// </summary>
        private static List<ProfiledReportAttributes> GetProfieldAttributesForGroupedFilters(List<ProfiledReportAttributes> tempAttributes,
                                                                    List<ProfiledReportAttributes>? attributesList)
        {
            try
            {
                if (tempAttributes is not null && tempAttributes.Count() > 0)
                {
                    if (attributesList is not null && attributesList.Count() > 0)
                    {
                        foreach (var attributeObject in tempAttributes)
                        {
                            bool verifyAttribute = attributesList.Any(attr => attr.attributeId == attributeObject.attributeId);
                            if (!verifyAttribute)
                            {
                                attributeObject.priority = attributesList.Count() + 1;
                                attributesList.Add(attributeObject);
                            }
                        }
                    }
                    else
                    {
                        // When there is no existing list, tempAttributes itself is returned, so
                        // later merges append into that same list.
                        attributesList = tempAttributes;
                    }
                }
                return attributesList;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            // Returns null after a logged exception.
            return null;

        }

        /// <summary>
        /// Clones baseAttributes, then takes each temp row whose attributeId matches a clone. It
        /// copies the row's config type, config id, sortBy, sortByPriority and column settings onto
        /// that clone, and temp rows with no match are appended. Priority, width and transformer
        /// stay as in the base. For example, base attribute 4 with priority 2 and a temp row for 4
        /// with sortBy 1 give attribute 4 with priority 2 and sortBy 1. If either list is empty,
        /// the clones come back unchanged.
        /// </summary>
        private static List<ProfiledReportAttributes> GetSortingAppliedAttributes(List<ProfiledReportAttributes> tempAttributes, List<ProfiledReportAttributes> baseAttributes)
        {
            var baseAttributesTemp = new List<ProfiledReportAttributes>();
            // to make a clone as changes in baseAttributesTemp should not reflect in the cached data
            baseAttributes.ForEach(item =>
            {
                baseAttributesTemp.Add(new ProfiledReportAttributes(item.profileId,
                                                                    item.moduleId,
                                                                    item.configType,
                                                                    item.configTypeId,
                                                                    (long)Convert.ToInt32(item.attributeId),
                                                                    Convert.ToInt32(item.priority),
                                                                    Convert.ToInt32(item.sortBy),
                                                                    Convert.ToInt32(item.width),
                                                                    Convert.ToInt32(item.sortByPriority),
                                                                    Convert.ToString(item.clientTransformer),
                                                                    Convert.ToString(item.customAttributeName),
                                                                    Convert.ToString(item.columnSettings)));

            });
            // for sorting related configTypes should be saved for the filters altered columns which are configured in default filters
            if (baseAttributesTemp.Count > 0 && tempAttributes.Count > 0)
            {
                var newAttributes = new List<ProfiledReportAttributes>();
                foreach (var attribute in tempAttributes)
                {
                    var matchedAttribute = baseAttributesTemp.Find(x => x.attributeId == attribute.attributeId);
                    if (matchedAttribute != null)
                    {
                        //sort related
                        //these needs to be applied in view only
                        matchedAttribute.configType = attribute.configType;
                        matchedAttribute.configTypeId = attribute.configTypeId;
                        matchedAttribute.sortBy = attribute.sortBy;
                        matchedAttribute.sortByPriority = attribute.sortByPriority;
                        matchedAttribute.columnSettings = attribute.columnSettings;
                    }
                    else
                    {
                        newAttributes.Add(attribute);
                    }
                }
                if (newAttributes.Count > 0) baseAttributesTemp.AddRange(newAttributes);
            }
            return baseAttributesTemp;
        }
        /// <summary>
        /// Checks the logged-in user's report rows in the Active_Directory module. Because the
        /// lookup falls back to the default profile, a default row alone also gives true.
        /// </summary>
        public static bool CotainsProfileReportAttributes(int reportId, int attributeId)
        {
            var moduleId = (int)ModulesEnum.Active_Directory;
            var profileId = AppAuthenticator.GetLoggedInUserId();

            var profiledattribute = TryGetProfileIdBasedReportAttributes(profileId, moduleId, (int)ProfiledAttributesConfigTypes.Report, reportId, attributeId);
            return profiledattribute != null;

        }



        /// <summary>
        /// This method is being used in eastf, filter_controller, reportConfig
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="reportId"></param>
        /// <param name="reportDetails"></param>
        /// <param name="includeDynamicAttrs"></param>
        /// <returns></returns>
        public static List<Dictionary<string, dynamic>> GetProfiledAttributes(long profileId, int moduleId, int reportId,
                                                                            ReportDetails reportDetails, bool includeDynamicAttrs = false)
        {
            List<ProfiledReportAttributes> tempAttributes = null;
            // With customReportInfo, the profile id is shifted by 100 before any lookup. That
            // shifted id is also stored in the unsaved rows built from viewColumns.
            if (reportDetails.customReportInfo is not null)
                profileId += 100 ;
            if (reportDetails.viewColumns is not null)
            {
                // viewColumns from the client become unsaved rows that override the saved ones in
                // GetSelectedColumns.
                tempAttributes = GetprofiledAttributesByViewColumn(reportDetails.viewColumns, profileId, reportId,
                                                                            reportDetails.filterId, reportDetails.scheduledReportId);
            }
            // addUserDetail is true when no temporary persistent model is set; otherwise
            // IntermediateViewGenerator.AddUserDetail decides.
            bool addUserDetail = reportDetails is not null ? (reportDetails.tempPeristentModel.IsNullOrEmpty() ||
                                            IntermediateViewGenerator.AddUserDetail(reportDetails.tempPeristentModel)) : true;
            // filterIdList goes through a JSON round trip to become a List<int>.
            var item = GetProfiledAttributesTemp(profileId, moduleId, reportId, reportDetails.filterId,
                                                    reportDetails.scheduledReportId, tempAttributes, includeDynamicAttrs,
                                                    reportDetails.filterIdList.ToJsonString().DeserializeFromJson<List<int>>(true, false),
                                                    addUserDetail, reportDetails);
            // Only the column list is returned; the flags computed alongside it are dropped.
            var attributesList = (List<Dictionary<string, dynamic>>)item?["selectedColumnList"];

            return attributesList;
        }

        public static List<Dictionary<string, dynamic>> GetProfiledAttributesProcessed(long profileId, int moduleId, int reportId,
                                                                            ReportDetails reportDetails, bool includeDynamicAttrs = false)
        {
            var attributesList = GetProfiledAttributes(profileId, moduleId, reportId, reportDetails, includeDynamicAttrs);
            var visibleAttributesList = new List<Dictionary<string, dynamic>>();
            foreach (var attribute in attributesList)
            {
                // Columns with priority 0 are dropped and the rest are ordered by priority. For
                // example, priorities 0, 3 and 1 give the columns with 1 and 3.
                if (int.Parse(attribute["priority"].ToString()) != 0)
                {
                    visibleAttributesList.Add(attribute);
                }
            }
            var result = visibleAttributesList.OrderBy(x => x["priority"]).ToList();
            return result;
        }
        /// <summary>
        /// THis get values as List<Dictionary<string, dynamic>> and only selectedColumnList values are returned, rows having priority 0 is also returned
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="reportId"></param>
        /// <param name="filterId"></param>
        /// <param name="scheduledReportId"></param>
        /// <returns></returns>
        public static List<Dictionary<string, dynamic>> GetProfiledAttributes(long profileId, int moduleId, int reportId,
                                                                            int filterId = 0, int scheduledReportId = 0)
        {
            // Runs with no unsaved rows, with dynamic columns excluded and without aggregate
            // extras.
            var item = GetProfiledAttributesTemp(profileId, moduleId, reportId, filterId, scheduledReportId, null);
            var attributesList = (List<Dictionary<string, dynamic>>)item?["selectedColumnList"];

            return attributesList;
        }
        /// <summary>
        /// THis get values as Dictionary<string, dynamic> and values inside "selectedColumnList", rows having priority 0 is also returned
        /// </summary>
        /// <param name="profileId"></param>
        /// <param name="moduleId"></param>
        /// <param name="reportId"></param>
        /// <param name="filterId"></param>
        /// <param name="scheduledReportId"></param>
        /// <returns></returns>
        public static Dictionary<string, dynamic> GetProfiledAttributesWithLockedStatus(long profileId, int moduleId, int reportId,
                                                                            int filterId = 0, int scheduledReportId = 0,
                                                                            List<ProfiledReportAttributes> tempAttributes = null,
                                                                            List<int> filterIdList = null,
                                                                            bool addUserDetail = false,
                                                                            string tempPersistentModel = "")
        {
            // Returns the full dictionary with all flags, with dynamic columns included in the
            // column list.
            return GetProfiledAttributesTemp(profileId, moduleId, reportId, filterId, scheduledReportId, tempAttributes,
                                            true, filterIdList: filterIdList, addUserDetail: addUserDetail, tempPersistentModel: tempPersistentModel);
        }

        public static List<Dictionary<string, dynamic>> GetRawProfiledAttributes(long profileId, int moduleId,
                                                                                    ProfiledAttributesConfigTypes configType,
                                                                                    int configTypeId, int reportId = 0,
                                                                                    bool includeDynamicAttrs = false)
        {
            try
            {
                // Unlike GetSelectedColumns, this has no report fallback, only the default-profile
                // fallback of TryGetForUser; any exception gives null.
                var attributesList = TryGetForUser(profileId, moduleId, configType, configTypeId);
                if (attributesList != null) return CompactResult(attributesList, reportId, includeDynamicAttrs);
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Turns rows into client dictionaries ordered by priority. Dynamic columns are skipped
        /// unless includeDynamicAttrs is set. A stored width of 0 is replaced by the report's width
        /// for that config when reportId is known. A per-attribute transformer from
        /// ValueTransformer overrides the stored one. For example, a row with width 0 under
        /// reportId 5 gets its width from ReportsAttributesCache, while with reportId 0 the width
        /// stays 0.
        /// </summary>
        private static List<Dictionary<string, dynamic>> CompactResult(List<ProfiledReportAttributes> attributesInfo, int reportId, 
                bool includeDynamicAttrs = false, ReportDetails reportDetails = null, Dictionary<string, List<int>> thumbnailAttributes = null)
        {
            List<Dictionary<string, dynamic>> resultAttributes = new List<Dictionary<string, dynamic>>();
            var clientTransformerValues = ValueTransformer.ValueTransformer.GetUserBasedClientTransformer(reportDetails);
            // A null list becomes an empty result.
            attributesInfo = (attributesInfo ?? new List<ProfiledReportAttributes>()).OrderBy(kvp => kvp.priority).ToList();
            foreach (var kvp in attributesInfo)
            {
                bool isDynamicColumn = DynamicColumnsCache.IsAttributeExist(kvp.attributeId);
                if (!isDynamicColumn || isDynamicColumn && includeDynamicAttrs)
                {
                    var item = new Dictionary<string, dynamic>();
                    item.Add("attributeId", kvp.attributeId);
                    item.Add("sortBy", kvp.sortBy);
                    if (reportId != 0 && kvp.width == 0)
                    {
                        item.Add("width", ReportsAttributesCache.GetReportsWidth(reportId, (int)kvp.attributeId, kvp.configType, kvp.configTypeId));
                    }
                    else item.Add("width", kvp.width);

                    item.Add("priority", kvp.priority);
                    // The overrides are keyed by attributeId cast to int.
                    if (clientTransformerValues is not null && clientTransformerValues.TryGetValue((int)kvp.attributeId, out var updatedClientTransformer))
                        item.Add("clientTransformer", updatedClientTransformer);
                    else
                        item.Add("clientTransformer", kvp.clientTransformer);

                    item.Add("customAttributeName", kvp.customAttributeName);
                    item.Add("columnSettings", GetColumnSettingObj(kvp, thumbnailAttributes));
                    item.Add("sortByPriority", kvp.sortByPriority);
                    resultAttributes.Add(item);
                }
            }
            return resultAttributes;
        }

        /// <summary>
        /// Parses the stored JSON settings. A visible column whose settings lack thumbnailEnabled
        /// is marked when its attribute belongs to a thumbnail prop group. The group is then
        /// removed from the shared dictionary, so in one CompactResult pass only the first visible
        /// attribute of each group, in priority order, is marked. For example, attributes 8 and 9
        /// in one group at priorities 2 and 5 mark only 8. On a parse error the error is logged,
        /// and the settings built so far are returned, possibly empty.
        /// </summary>
        public static object? GetColumnSettingObj(ProfiledReportAttributes attributeInfo, Dictionary<string,List<int>> thumbnailAttributes)
        {
            var settingsObj = new Dictionary<string, dynamic>();
            try
            {
                if (!attributeInfo.columnSettings.IsNullOrEmpty())
                {
                    var tempObj = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(attributeInfo.columnSettings);
                    if (tempObj is not null) settingsObj = tempObj;
                }
                
                // for already saved user data which does not have thumbnail a
                if (thumbnailAttributes is not null && attributeInfo.priority != 0 && settingsObj.NotContainsKey("thumbnailEnabled"))
                {
                    // FirstOrDefault on a key/value pair yields a default pair with a null Key
                    // when no group matches, and the null check below handles that.
                    var thumbnailPropGroupName = (thumbnailAttributes.Where(kvp => kvp.Value.Contains((int)attributeInfo.attributeId))).FirstOrDefault().Key;
                    if (thumbnailPropGroupName is not null)
                    {
                        thumbnailAttributes.Remove(thumbnailPropGroupName);
                        settingsObj.Add("thumbnailEnabled", true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Error at Json Deserializetion for columnSettings for attributeId: {attributeInfo.attributeId} Error:{ex}");
            }
            return settingsObj;
        }
        
        /// <summary>
        /// Reads the logged-in user's GlobalSettings entry and converts it to a dynamic object
        /// through JSON; null when the entry is missing or any step fails.
        /// </summary>
        public static dynamic GetGlobalSettings()
        {
            try{
                var moduleId = default(ModulesEnum);
                var profileId = AppAuthenticator.GetLoggedInUserId();
                if (ProfileTypeAccountManager.TryGet("GlobalSettings", moduleId, profileId, out object attributesList) && attributesList is not null)
                    return JsonConvert.DeserializeObject<dynamic>(attributesList.ToJsonString());
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static dynamic GetGlobalDateSettings()
        {
            try
            {
                dynamic globalSettings = GetGlobalSettings();

                if (globalSettings != null && globalSettings["dateFormat"] != null)
                {
                    // The format comes from the label of the dateFormat entry. A label of System
                    // Default is reported as null, the same as an unset format.
                    string dateFormat = globalSettings["dateFormat"].label;
                    if (dateFormat != "System Default")
                        return dateFormat;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static dynamic GetGlobalTimeSettings()
        {
            try{
                dynamic globalSettings = GetGlobalSettings();

                if (globalSettings != null && globalSettings["timeFormat"] != null)
                {
                    // Follows the same rule as the date format: the label is returned unless it is
                    // System Default.
                    string timeFormat = globalSettings["timeFormat"].label;
                    if (timeFormat != "System Default")
                        return timeFormat;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }

        public static string GetGlobalStorageSettings()
        {
            try{
                dynamic globalSettings = GetGlobalSettings();

                if (globalSettings != null && globalSettings["storageUnit"] != null)
                {
                    // storageUnit is read as a plain string, not a label, and a value of Auto is
                    // reported as null.
                    string storageUnit = globalSettings["storageUnit"];
                    if (storageUnit != "Auto")
                        return storageUnit;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return null;
        }
    }
}
