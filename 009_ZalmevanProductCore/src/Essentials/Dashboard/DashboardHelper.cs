/*
 * Manages dashboards that are stored as configuration profiles: it maps between the client model
 * and the persisted DashboardModel, and it saves, clones, updates, deletes and lists boards. Most
 * client paths follow the same steps: build or load a DashboardModel, change it, persist it
 * through PreserveObject, then map it back with PrepareClientModel. At startup, Initialize
 * collects the config file paths and LoadJSONToDB reads each file. For each file, CopyDataToDB
 * deletes any internal board with the same clientMappingId, inserts a fresh one and records the
 * id; in dev mode, internal boards whose ids were not loaded are then deleted. The report-id
 * helpers read the dataSources JSON only from boards at or above the minimum schema version.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.IO;
using Zalmevan.ProductCore.AppEnvironment;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalmevan.ProductCore.Essentials.Dashboard.Database;
using System.Collections;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Essentials.Dashboard
{
    public class DashboardHelper
    {
        /// <summary>
        /// Minimum schemaVersion for which dataSources is parsed for report references. Boards
        /// below it are filtered out of the report-id queries and rejected by the private parser.
        /// </summary>
        private static readonly int dataSourcesValidSchemaVersion = 12;
        
        /// <summary>
        /// Only the client's content fields are copied. profileId is forced to 0 and isInternal to
        /// false, so a client-supplied id or internal flag never reaches the saved record; filters
        /// and version from the client are ignored here. Returns null when PreserveObject reports
        /// failure.
        /// </summary>
        public static ClientDashboardModel? SaveDashboardFromClient(ClientDashboardModel clientDashboardModel)
        {
            var localModel  = new DashboardModel
            {
                // These fields are not set from client side
                profileId = 0,
                isInternal = false,

                name = clientDashboardModel.name,
                isReadOnly = clientDashboardModel.isReadOnly,
                parentBoardId = clientDashboardModel.parentBoardId,
                acceptWidgets = clientDashboardModel.acceptWidgets,
                allowFloat = clientDashboardModel.allowFloat,
                easyFilterConfigIds = clientDashboardModel.easyFilterConfigIds,
                addedDataSources = clientDashboardModel.addedDataSources,
                schemaVersion = clientDashboardModel.schemaVersion,
                description = clientDashboardModel.description,
                children = clientDashboardModel.children,
                settings = clientDashboardModel.settings,
                dataSources = clientDashboardModel.dataSources
            };
            if (PreserveObject(localModel))
            {
                return PrepareClientModel(localModel);
            }
            return null;
        }
        /// <summary>
        /// Every save path in this class goes through here. It clears isVersionNeeded and stamps
        /// the profile type before persisting, and turns the store's result into a bool with
        /// Convert.ToBoolean.
        /// </summary>
        private static bool PreserveObject(DashboardModel dashboardModel)
        {
            dashboardModel.isVersionNeeded = false;
            dashboardModel.profileType = DashboardModel.GetProfileType();
            return Convert.ToBoolean(ConfigurationProfileInfo.PreserveObject(dashboardModel));
        }
        private static DashboardModel? GetDashboardModel(int profileId)
        {
            return ConfigurationProfileInfo.Get<DashboardModel>(profileId);
        }
        private static DashboardModel? CloneDashboardModel(int profileId)
        {
            return (DashboardModel?)ConfigurationProfileInfo.GetClone<DashboardModel>(profileId);
        }
        /// <summary>
        /// Fields such as clientMappingId, isDefault, lastUsedTime and numberOfTimesUsed are not
        /// copied to the client shape, so they are never sent back from these methods.
        /// </summary>
        private static ClientDashboardModel? PrepareClientModel(DashboardModel dashboardModel)
        {
            var clientDashboardModel = new ClientDashboardModel
            {
                name = dashboardModel.name,
                description = dashboardModel.description,
                isInternal = dashboardModel.isInternal,
                creationTime = dashboardModel.creationTime,
                profileId = dashboardModel.profileId,
                parentBoardId = dashboardModel.parentBoardId,
                isReadOnly = dashboardModel.isReadOnly,
                version = dashboardModel.version,
                schemaVersion = dashboardModel.schemaVersion,
                acceptWidgets = dashboardModel.acceptWidgets,
                allowFloat = dashboardModel.allowFloat,
                filters = dashboardModel.filters,
                easyFilterConfigIds = dashboardModel.easyFilterConfigIds,
                addedDataSources = dashboardModel.addedDataSources,
                children = dashboardModel.children,
                settings = dashboardModel.settings,
                dataSources = dashboardModel.dataSources
            };


            return clientDashboardModel;
        }
        /// <summary>
        /// Returns null when no board exists for profileId. boardName replaces the name only when
        /// it is non-empty; a null or "" name keeps the source board's name.
        /// </summary>
        public static ClientDashboardModel? CloneDashboard(int profileId, string? boardName)
        {

            var localDashboardModel = CloneDashboardModel(profileId);
            if (localDashboardModel == null)
            {
                return null;
            }
            if (!string.IsNullOrEmpty(boardName))
            {
                localDashboardModel.name = boardName;
            }
            
            //DAS-20578 - creating new dashboard rather than clonning chart dashboards
            localDashboardModel.clientMappingId = "";
            // Clearing clientMappingId and isInternal makes the copy an ordinary user board. The
            // config loader deletes only internal boards by clientMappingId, so a reload leaves
            // the copy alone.
            localDashboardModel.isInternal = false;
            localDashboardModel.isReadOnly = false;

            if (PreserveObject(localDashboardModel))
            {
                return PrepareClientModel(localDashboardModel);
            }

            return null;
        }

        /// <summary>
        /// Filters are written only to boards that are neither internal nor default. The method
        /// returns false for a missing board, a protected board or an exception, which is logged.
        /// </summary>
        public static bool SaveFilters(int profileId, string? filters)
        {
            try
            {
                DashboardModel? dashboardModel = GetDashboardModel(profileId);

                if (dashboardModel != null && !dashboardModel.isInternal && !dashboardModel.isDefault)
                {
                    dashboardModel.filters = filters;
                    return PreserveObject(dashboardModel);
                }

            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while saving filters to dashboard: {profileId}");
            }

            return false;
        }

        /// <summary>
        /// Usage statistics are written with DBService.Update directly instead of PreserveObject,
        /// so the version and profile-type flags set there are not touched. A missing board is
        /// silently ignored.
        /// </summary>
        public static void UpdateLastUsedTime(int profileId)
        {
            try
            {
                DashboardModel? dashboardModel = GetDashboardModel(profileId);
                if (dashboardModel == null)
                {
                    return;
                }
                dashboardModel.lastUsedTime = DateTime.Now;
                dashboardModel.numberOfTimesUsed += 1;
                DBService.Update(dashboardModel);
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }
        
        /// <summary>
        /// Applies a client edit to an existing user board. Scalar fields are overwritten first,
        /// then the widget list is edited in three passes: delete, replace, append. Missing,
        /// internal or default boards return false without any change.
        /// </summary>
        public static bool UpdateBoard(DashboardUpdateModel dashboardUpdateModel)
        {
            try
            {
                var clientModel = dashboardUpdateModel.dashboardModel;
                var profileId = clientModel.profileId;

                DashboardModel? localboard = GetDashboardModel(profileId);

                if (localboard != null &&
                    !localboard.isInternal &&
                    !localboard.isDefault)
                {
                    localboard.name = clientModel.name;
                    localboard.isReadOnly = clientModel.isReadOnly;
                    localboard.parentBoardId = clientModel.parentBoardId;
                    localboard.acceptWidgets = clientModel.acceptWidgets;
                    localboard.allowFloat = clientModel.allowFloat;
                    localboard.filters = clientModel.filters;
                    localboard.easyFilterConfigIds = clientModel.easyFilterConfigIds;
                    localboard.addedDataSources = clientModel.addedDataSources;
                    localboard.schemaVersion = clientModel.schemaVersion;
                    localboard.description = clientModel.description;
                    localboard.settings = clientModel.settings;
                    localboard.dataSources = clientModel.dataSources;
                    localboard.version = clientModel.version;

                    var updatedWidgets = dashboardUpdateModel.updatedWidgets;
                    var deletedWidgetIds = dashboardUpdateModel.deletedWidgetIds;
                    var addedWidgets = dashboardUpdateModel.addedWidgets;
                    
                    // The caller's deletedWidgetIds list is consumed in place. Each matched id is
                    // removed from it, so the loop can stop as soon as every requested id has been
                    // found.
                    if (deletedWidgetIds.Count > 0)
                    {

                        // After RemoveAt(i), the i-- keeps the index on the element that shifted
                        // into slot i. Example: children [1,2,3] with delete [2]: at i=1 the child
                        // matches and is removed, children become [1,3], the list is empty, and
                        // the loop breaks. Ids that match no child are ignored.
                        for (int i = 0; i < localboard.children.Count; i++)
                        {
                            if (deletedWidgetIds.Exists(id => id == localboard.children[i].id))
                            {

                                deletedWidgetIds.Remove(localboard.children[i].id);
                                localboard.children.RemoveAt(i);
                                i--;
                                if (deletedWidgetIds.Count == 0)
                                {
                                    break;
                                }
                            }

                        }

                    }
                    
                    // Each updated widget replaces the first child with the same id. Updates with
                    // no matching child are dropped rather than added. Because this runs after
                    // deletion, a widget that is both deleted and updated stays removed.
                    for (int i = 0; i < updatedWidgets.Count; i++)
                    {
                        for (int j = 0; j < localboard.children.Count; j++)
                        {
                            if (localboard.children[j].id == updatedWidgets[i].id)
                            {
                                localboard.children[j] = updatedWidgets[i];
                                break;
                            }

                        }
                    }

                    // Added widgets are appended with no id check. An added widget whose id is
                    // already present therefore sits beside the existing one.
                    foreach (var addedWidget in addedWidgets)
                    {
                        localboard.children.Add(addedWidget);
                    }

                    // None of the edits above reach storage unless PreserveObject succeeds; its
                    // result is returned as is.
                    return PreserveObject(localboard);
                }
                
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while trying to update dashboardModel for is {dashboardUpdateModel.dashboardModel.profileId}");
            }
            return false;
        }
        /// <summary>
        /// Returns whatever ConfigurationProfileInfo.Delete returns, or -1 when it throws, so an
        /// exception can be told apart from the store's own result.
        /// </summary>
        public static int DeleteBoard(int profileId, bool forceDeleteByProfileId = false)
        {
            try
            {
                return ConfigurationProfileInfo.Delete<DashboardModel>(profileId, forceDeleteByProfileId);
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while trying to delete dashboard with id {profileId}");
            }
            return -1;
        }

        /// <summary>
        /// UpdateDelegationRules receives the criteria before ordering and projection are added.
        /// Rows come back with the most recently used first. On error an empty list is returned, so
        /// failure looks the same as having no boards.
        /// </summary>
        public static IList<AllBoardDetails> GetAllBoardDetails()
        {
            try
            {
                var criteria = DBService.GetSession().CreateCriteria<DashboardModel>();
                DelegationRuleManager.UpdateDelegationRules(criteria);
                criteria.AddOrder(Order.Desc("lastUsedTime"));
                criteria.SetProjection(GetProjectionListForBoardDetails());
                // AliasToBean fills each AllBoardDetails property whose name equals a projection
                // alias. The aliases in GetProjectionListForBoardDetails must therefore match
                // those property names.
                criteria.SetResultTransformer(Transformers.AliasToBean<AllBoardDetails>());
                var result = criteria.List<AllBoardDetails>();
                
                return result;
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occured while fetching all dashboard details");
            }
            return new List<AllBoardDetails>();
        }

        /// <summary>
        /// Selects only these nine columns. Children, filters, settings and dataSources are not
        /// loaded for the summary list.
        /// </summary>
        private static ProjectionList GetProjectionListForBoardDetails()
        {
            return Projections.ProjectionList()
                .Add(Projections.Property("name"), "name")
                .Add(Projections.Property("description"), "description")
                .Add(Projections.Property("profileId"), "profileId")
                .Add(Projections.Property("isInternal"), "isInternal")
                .Add(Projections.Property("creationTime"), "creationTime")
                .Add(Projections.Property("version"), "version")
                .Add(Projections.Property("parentBoardId"), "parentBoardId")
                .Add(Projections.Property("clientMappingId"), "clientMappingId")
                .Add(Projections.Property("isReadOnly"), "isReadOnly");
        }
        /// <summary>
        /// Returns null both when no board has this id and when loading throws.
        /// </summary>
        public static ClientDashboardModel? FetchBoardForId(int profileId)
        {
            try
            { 
                var dashboardModel = GetDashboardModel(profileId);
                return dashboardModel != null ? PrepareClientModel(dashboardModel) : null;

            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error while trying to fetch dashboard with id {profileId}");
            }
            return null;
        }

        private static void DeleteDashboardWithClientMappingId(string clientMappingId)
        {
            try
            {
                // Matches only internal boards with this clientMappingId. User boards carrying the
                // same id are left alone.
                IEnumerable<DashboardModel>? dashboards = DBService.FetchDatabaseItems<DashboardModel>(Restrictions.Where<DashboardModel>(x => x.clientMappingId == clientMappingId && x.isInternal));
                if (dashboards != null)
                {
                    foreach (var dashboardData in dashboards)
                    {
                       // forceDeleteByProfileId is true here. Errors are logged and swallowed, so
                       // CopyDataToDB still goes on to insert the replacement board.
                       DeleteBoard(dashboardData.profileId, true);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }    

        /// <summary>
        /// configDirectory is joined to each subfolder name by plain concatenation, e.g. "conf/" +
        /// "boards" gives "conf/boards". The stored paths are subfolder-relative, like
        /// "boards/a.json", and are later resolved by plugin.ReadConfigFile. A missing subfolder
        /// makes Directory.GetFiles throw, which skips the whole load.
        /// </summary>
        public static void Initialize(string configDirectory,List<string> configDirectorys, Plugin pluginName, int serviceId)
        {            
            try
            {
                List<string> filePath = new List<string>();
                foreach(string configValue in configDirectorys)
                {
                    // GetFiles lists only the top level of each subfolder; nested folders are not
                    // searched.
                    string[] configFilePath = Directory.GetFiles(configDirectory+configValue);

                    foreach (string c in configFilePath)
                    {
                        filePath.Add(configValue + "/" + Path.GetFileName(c));
                    }
                }
                // The cache helper is initialized after the file list is built and before any
                // board is loaded.
                DashboardCacheHelper.Initialize();
                LoadJSONToDB(filePath, configDirectory, pluginName, serviceId);
                
            }
            catch (Exception e)
            {
                Log.Exception(e);
            } 
        }
        private static void LoadJSONToDB(List<string> filePath, string configDirectory, Plugin plugin, int serviceId)
        {
            try
            {
                if (filePath.Count < 1)
                {
                    Log.Info($"No dashboard files available to load into DB");
                    return;
                }
                // The internal boards are snapshotted before any file is processed. Pruning below
                // compares this pre-load state against the ids loaded in this run.
                List<DashboardModel> dbBoardList = DBService.FetchDatabaseItems<DashboardModel>(Restrictions.Eq("isInternal", true)).ToList();

               var dbList = new List<string>();
                foreach (var file in filePath)
                {
                    // Each file is read as a loose dictionary of JSON values. Files that read back
                    // as null are skipped without logging.
                    Dictionary<string, object>? boardDetails = plugin.ReadConfigFile<Dictionary<string, object>>(file);

                    if (boardDetails != null)
                    {
                        CopyDataToDB(boardDetails, dbBoardList, dbList, serviceId);
                    }
                }

                // Outside dev mode, pruning is skipped, so internal boards whose config file was
                // removed stay in the database.
                if (!AppConfig.IsDevMode)
                {
                    return;
                }

                List<string> configMappingIds = dbBoardList.Select(x => x.clientMappingId).ToList();

                //We are rmoving all dashboard which are all removed from the config
                if (dbList.Count < configMappingIds.Count)
                {
                     List<string> intdif = configMappingIds.Except(dbList).ToList();

                     foreach (var MappingId in intdif)
                     {
                         DeleteDashboardWithClientMappingId(MappingId);
                     }
                }
             



            }
            catch (Exception e)
            {
                Log.Exception(e, $"Custom Dashboard: Error while trying to insert dasboarddata into DB");
            }
        }

        /// <summary>
        /// Builds an internal, default, read-only board whose profileId equals the numeric
        /// clientMappingId. The keys name, parentBoardId, clientMappingId, description,
        /// schemaVersion, acceptWidgets, allowFloat, filters, easyFilterConfigIds, addedDataSources
        /// and children are all required. A missing key, a null value for a ToString field, or a
        /// non-bool for the casts throws; the exception is logged and the board is not saved.
        /// </summary>
        private static void InsertDefaultDashboard(Dictionary<string, object> boardDetails, int clientMappingIdAsNumber)
        {
            try
            {
                // Nested JSON values such as filters are re-serialized to strings, so the stored
                // fields hold JSON text rather than objects.
                DashboardModel dashboardModel = new DashboardModel
                {
                    profileId = clientMappingIdAsNumber,
                    isInternal = true,
                    isDefault = true,

                    draftId = 0,
                    version = 0,
                    hasDraft = false,
                    isDraft = false,
                    isReadOnly = true,

                    name = boardDetails["name"].ToString(),
                    
                    parentBoardId = boardDetails["parentBoardId"].ToString(), 

                    clientMappingId = boardDetails["clientMappingId"].ToString(),
                    description = boardDetails["description"].ToString(),
                    schemaVersion = Convert.ToInt32(boardDetails["schemaVersion"]),
                    
                    acceptWidgets = (bool)boardDetails["acceptWidgets"],
                    allowFloat = (bool)boardDetails["allowFloat"],

                    filters = JsonConvert.SerializeObject(boardDetails["filters"]),
                    easyFilterConfigIds = JsonConvert.SerializeObject(boardDetails["easyFilterConfigIds"]),
                    addedDataSources = JsonConvert.SerializeObject(boardDetails["addedDataSources"]),

                    settings = default,
                    dataSources = default
                };
                //settings not exists in all dashboards, since what we send from backend. for db schemaVersion is sufficient and no need to use this.
                if (boardDetails.ContainsKey("settings"))
                {
                    // settings and dataSources are optional. They keep their default value when
                    // the key is absent or holds null.
                    object? settings = boardDetails["settings"];
                    if (settings != null)
                    {
                        dashboardModel.settings = JsonConvert.SerializeObject(settings);
                    }
                }
                if (boardDetails.ContainsKey("dataSources"))
                {
                    object? dataSources = boardDetails["dataSources"];
                    if (dataSources != null)
                    {
                        dashboardModel.dataSources = JsonConvert.SerializeObject(dataSources);
                    }
                }
                var childrenModel = new List<WidgetModel>();
                // The cast requires children to be a JSON array. Each item must carry
                // visualObject, generalProperties, version, id, x, y, w and h. One malformed
                // widget aborts the whole board, not just that widget.
                var children = (JArray)boardDetails["children"];
                var childrendict = children.ToObject<List<Dictionary<string, object>>>();
                foreach (var childdict in childrendict)
                {
                        WidgetModel widgetmodel = new WidgetModel()
                        {
                            visualObject = JsonConvert.SerializeObject(childdict["visualObject"]),
                            generalProperties = JsonConvert.SerializeObject(childdict["generalProperties"]),
                            version = childdict["version"].ToString(),
                            id = Convert.ToInt32(childdict["id"]),
                            x = Convert.ToDouble(childdict["x"]),
                            y = Convert.ToDouble(childdict["y"]),
                            w = Convert.ToDouble(childdict["w"]),
                            h = Convert.ToDouble(childdict["h"]),
                        };
                        childrenModel.Add(widgetmodel);

                }
                dashboardModel.children = childrenModel;
       
                // The save result is only logged. CopyDataToDB carries on as if the insert
                // happened either way.
                if (PreserveObject(dashboardModel))
                {
                    Log.Info($"Custom Dashboard: Internal dashboard with clientMappingId {dashboardModel.clientMappingId} is successfully updated");
                }
                else
                {
                    Log.Info($"Custom Dashboard: Error with preserving dashboard with clientMappingId {dashboardModel.clientMappingId}");
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        /// <summary>
        /// Handles one config file. A missing or empty clientMappingId is skipped silently, while
        /// non-numeric or non-positive ids are logged and skipped. Examples: "0012" passes and
        /// parses to 12, "-5" fails the digit check, and "0" parses but fails the greater-than-zero
        /// check.
        /// </summary>
        private static void CopyDataToDB(Dictionary<string, object> boardDetails, List<DashboardModel> boardsList, List<string> existingClinetMappingIds, int serviceId)
        {
            try
            {
                if (boardDetails.ContainsKey("clientMappingId"))
                {
                    string customClientMappingId = boardDetails["clientMappingId"]?.ToString() ?? "";

                    if (customClientMappingId.Length < 1)
                        return;

                    if (!TryParseClientMappingIdIfNumeric(customClientMappingId, out var parsedClientMappingId))
                    {
                        Log.Error("clientMappingId - " + customClientMappingId + " is not a numeric one, so skipping this dashboard from loading");
                        return;
                    }

                    if (!(parsedClientMappingId > 0))
                    {
                        Log.Error($"clientMappingId - {parsedClientMappingId} should be greater than 0, so skipping this dashboard from loading");
                        return;
                    }

                    // Delete-then-insert replaces any existing internal board for this id. The
                    // delete matches the raw string, so "0012" removes only boards stored with
                    // "0012".
                    DeleteDashboardWithClientMappingId(customClientMappingId);

                    InsertDefaultDashboard(boardDetails, parsedClientMappingId);

                    // The raw string id is recorded for pruning. If two files share an id, it is
                    // recorded once, and the later file's board replaces the earlier one.
                    if (!existingClinetMappingIds.Contains(customClientMappingId))
                    {
                        existingClinetMappingIds.Add(customClientMappingId);
                    }

                    // Runs after the insert attempt, with the parsed numeric id and the caller's
                    // serviceId.
                    DashboardConfigCache.UpdateDependentReportItemsFromCustomDashboard(parsedClientMappingId, serviceId);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Error occured while trying to load a dashboard from config");
            }
        }
        /// <summary>
        /// An id is available only when no config metadata claims it for any service and no
        /// internal database board stores its decimal string. Any exception returns false, so
        /// errors read as "taken".
        /// </summary>
        public static bool IsDashboardClientMappingIdAvailable(int clientMappingId)
        {
            try
            {
                // Check in config metadata
                var dashboardConfig = DashboardConfigCache.GetConfigIrrespectiveOfServiceId(clientMappingId);
                if (dashboardConfig != null)
                {
                    return false;
                }

                // Check in normal custom dashboards or value changed internal customdashboards
                AbstractCriterion uniqueCriteria = Restrictions.And(Restrictions.Eq("clientMappingId", clientMappingId.ToString()), Restrictions.Eq("isInternal", true));
                // The database match uses clientMappingId.ToString(), which has no leading zeros,
                // so 12 does not match a board stored as "0012".
                DashboardModel? dashboard = DBService.FetchDatabaseFirstItem<DashboardModel>(uniqueCriteria);

                return dashboard == null;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Common method to find all report references from a dashboard
        /// </summary>
        /// <returns></returns>
        public static (bool dashboardExists, HashSet<int> reportIds) GetReportIdsFromDashboard(int profileId)
        {
            // A board below the minimum schema version is reported as not existing. When nothing
            // matches, the set is empty.
            var dashboard = DBService.FetchDatabaseFirstItem<DashboardModel>(
                Restrictions.And(
                    Restrictions.Eq("profileId", profileId),
                    Restrictions.Ge("schemaVersion", dataSourcesValidSchemaVersion)
                )
            );
        
            var reportIds = dashboard != null ? GetReportIdsFromDashboard(dashboard) : new HashSet<int>();
            return (dashboard != null, reportIds);
        }
        
        /// <summary>
        /// Expects dataSources to be a JSON array of objects with integer values, each holding
        /// reportId. Example: [{"reportId":5},{"reportId":5},{"reportId":7}] gives {5,7}. A null
        /// dataSources returns an empty set. A missing reportId key or a non-integer value throws,
        /// is logged, and leaves only the ids gathered before the failure.
        /// </summary>
        private static HashSet<int> GetReportIdsFromDashboard(DashboardModel? dashboard)
        {
            var reportIds = new HashSet<int>();
            try
            {
                // Check it is latest version
                if (dashboard.schemaVersion < dataSourcesValidSchemaVersion)
                {
                    Log.Error($"Dashboard (id = {dashboard.profileId}) schemaVersion is not latest. Update it");
                    return reportIds;
                }
                
                // The null-conditional chain short-circuits to null when dataSources is null, and
                // the "is not {}" pattern then returns the empty set.
                if (dashboard?.dataSources?.DeserializeFromJson<JArray>() is not {} dataSources)
                {
                    return reportIds;
                }
                if (dataSources.ToObject<List<Dictionary<string, int>>>() is not {} dataSourcesToReportIdMaps)
                {
                    return reportIds;
                }

                foreach (var item in dataSourcesToReportIdMaps)
                {
                    reportIds.Add(item["reportId"]);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Error getting reportIds from dashboard id = {dashboard.profileId}");
            }

            return reportIds;
        }
        
        /// <summary>
        /// Find all grouped report references from all dashboards
        /// </summary>
        /// <returns></returns>
        public static List<int> GetAllAggregatedDashboardReportIds()
        {
            var reportIds = new HashSet<int>();
            try
            {
                // Get the dashboards from db - taking only schema version 12 or above(As new changes to allow multi data source from same report)
                foreach (var dashboard in DBService.FetchDatabaseItems<DashboardModel>(
                             Restrictions.Ge("schemaVersion", dataSourcesValidSchemaVersion)))
                {
                    if (dashboard == null)
                    {
                        continue;
                    }

                    var reportIdsInDashboard = GetReportIdsFromDashboard(dashboard);
                    foreach (var reportId in reportIdsInDashboard)
                    {
                        // An exception partway through the loop still returns the ids collected
                        // from earlier boards.
                        if (ReportConfigCache.Get(reportId, 0)?.groupBy != null)
                        {
                            reportIds.Add(reportId);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return reportIds.ToList();
        }
        
        /// <summary>
        /// Check if String is a numeric and not blank. And try parse it to int
        /// </summary>
        /// <param name="id"></param>
        /// <param name="parsedNumber"></param>
        /// <returns></returns>
        private static bool TryParseClientMappingIdIfNumeric(string id, out int parsedNumber)
        {

            // The regex rejects signs, spaces and decimals, and int.TryParse then rejects values
            // beyond int range. For example, "99999999999" matches the regex but fails the parse,
            // so the method returns false with 0.
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrEmpty(id) && Regex.IsMatch(id, @"^\d+$") && int.TryParse(id, out parsedNumber))
                return true;

            parsedNumber = 0; // If parsing fails, set to a default value of 0
            return false;
        }
        
        /// <summary>
        /// Queries the profileIds of internal boards only in dev mode. Otherwise it returns an
        /// empty list, so GetAllAvailableDashboardIds falls back to config ids alone.
        /// </summary>
        private static List<int>? GetProfileIdsOfInternalDashboards()
        {
            if (AppConfig.IsDevMode)
            {
                var criteria = DBService.GetSession().CreateCriteria<DashboardModel>();
                criteria.Add(Restrictions.Eq("isInternal", true));
                criteria.SetProjection(Projections.ProjectionList()
                    .Add(Projections.Property("profileId"), "profileId"));
                var result = criteria.List<int>();
                return result.ToList();
            }

            return new List<int>();
        }

        /// <summary>
        /// Merges config ids with the database ids, removes duplicates and sorts ascending.
        /// Example: config [5,3] and database [3,9] give [3,5,9]. Returns null on exception, unlike
        /// the empty lists returned by other methods here.
        /// </summary>
        public static List<int>? GetAllAvailableDashboardIds()
        {
            try
            {
                
                var dashboardIdsFromConfigs = DashboardConfigCache.GetAllDashboardIdsIrrespectiveOfServiceId();
                var dashboardIdsFromDb = GetProfileIdsOfInternalDashboards();
                var allDashboardIds = dashboardIdsFromConfigs.Concat(dashboardIdsFromDb).ToList();
                var uniqueDashboardIds = new HashSet<int>(allDashboardIds);
                var sortedDashboardIds = uniqueDashboardIds.ToList();
                sortedDashboardIds.Sort();
                return sortedDashboardIds;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }
    }

    /// <summary>
    /// Groups three projection lists that are built separately. Each starts empty in the
    /// constructor, so callers can add to any of them without null checks.
    /// </summary>
    public class SeparateProjectionsListForCategoricalMapping
    {
        public ProjectionList groupByList;
        public ProjectionList simpleAggregateList;
        public ProjectionList multiValueProjectionsList;

        public SeparateProjectionsListForCategoricalMapping()
        {
            groupByList = Projections.ProjectionList();
            simpleAggregateList = Projections.ProjectionList();
            multiValueProjectionsList = Projections.ProjectionList();
        }
    }
    
    /// <summary>
    /// Groups three result lists. Each is initialized empty, so the object can be read safely even
    /// when a query fills only some of them.
    /// </summary>
    public class MultiFacetResultDBObject
    {
        public IList<object[]> simpleMultiGrpByOrAggrResult;
        public IList<object[]> multiValTransformerResult;
        public IList<object> groupByResultsForSingleGroupByAttrAlone;

        public MultiFacetResultDBObject()
        {
            simpleMultiGrpByOrAggrResult = new List<object[]>();
            multiValTransformerResult = new List<object[]>();
            groupByResultsForSingleGroupByAttrAlone = new List<object>();
        }
    }
}
