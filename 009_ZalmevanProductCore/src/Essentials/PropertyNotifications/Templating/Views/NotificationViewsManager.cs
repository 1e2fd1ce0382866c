/*
 * Builds and registers the reports and views that list property-change notifications for a client
 * persistent type. Both report setups make sure the object usage monitor has an id-mapper table
 * for the client type. They then pass the list [id-mapper type, NotificationDetailedView, client
 * type] to CreateDpmIfNotExist, which builds or reuses a merged dynamic view, and
 * PopulateColumnViewConfig relies on that list order. The view is then registered as a
 * ReportConfig with optional filters, and its columns go through AddAttributeToSelectedColList,
 * ordered by viewColumnOrderList. The two static tables filled by the static constructor are the
 * only shared state, and the cleanup methods remove the column rows and filters keyed by a
 * template's ids.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems;
using Zalmevan.ProductCore.Essentials.Delegation.DelegationDependentItems.Enums;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Config;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Filter;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ComparisonOperator = Zalmevan.Common.Constants.ComparisonOperator;
using Schema = Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views
{
    /// <summary>
    /// Every member is static, so the class is used without instances; its only shared state is the
    /// two lookup tables built once by the static constructor.
    /// </summary>
    public class NotificationViewsManager
    {
        /// <summary>
        /// Maps a property's CLR type to a pair of view column names: index 0 holds the current
        /// value and index 1 the old value. CreateOrLoadPolicyReport reads both positions, so each
        /// list must keep that order and have two entries.
        /// </summary>
        public static Dictionary<Type, List<string>> attributeTypeToColumnMapping;

        /// <summary>
        /// Order in which columns are added to a report or sample view; the running priority rises
        /// once per entry. Entries equal to one of the placeholder strings get special expansion,
        /// and the rest are looked up by name among the merged view's columns.
        /// </summary>
        public static List<string> viewColumnOrderList;
        /// <summary>
        /// Marker values compared against the entries of viewColumnOrderList; they must not match a
        /// real column name, or that column would get the placeholder's special handling.
        /// </summary>
        public static string NOTIFICATION_ID_PLACE_HOLDER = "id";
        public static string PERSISTENT_NAME_PLACE_HOLDER = "persistentNameColumn";
        public static string PROPERTY_COL_PLACE_HOLDER = "propertyColumn";

        /// <summary>
        /// Runs before any static member is first used, so both tables are ready for every method.
        /// Static field initializers run before this body, so the placeholder strings already hold
        /// their values when the order list copies them.
        /// </summary>
        static NotificationViewsManager()
        {
            // Each pair lists the current-value column first and the previous-value column second,
            // matching the positions read later.
            var intDataTypes = new List<string> { "propertyValueInt32", "oldValueInt32" };
            var intLongTypes = new List<string> { "propertyValueInt64", "oldValueInt64" };
            var dblCurrTypes = new List<string> { "propertyValueDouble", "oldValueDouble" };
            var boolTypes = new List<string> { "propertyValueBool", "oldValueBool" };
            var dateTimeTypes = new List<string> { "propertyValueDateTime", "oldValueDateTime" };
            var strTypes = new List<string> { "propertyValueStr", "oldValueStr" };
            // Only these six types are keyed; any other property type, such as decimal, falls back
            // to the string pair in GetPropertyColumnForView.
            attributeTypeToColumnMapping = new Dictionary<Type, List<string>>
                    {
                        {typeof(Int32), intDataTypes },
                        {typeof(Int64), intLongTypes },
                        { typeof(Double), dblCurrTypes },
                        { typeof(Boolean), boolTypes },
                        { typeof(DateTime), dateTimeTypes },
                        { typeof(string), strTypes }
                    };
            // The placeholders stand for the notification id, the client's name column and the
            // notified property columns; the other three names must exist verbatim as columns of
            // the merged view.
            viewColumnOrderList = new List<string>
                {NOTIFICATION_ID_PLACE_HOLDER, "notifiedTime", PERSISTENT_NAME_PLACE_HOLDER, "triggerName",
                    "notificationMessage", PROPERTY_COL_PLACE_HOLDER};
        }


        /// <summary>
        /// The assignee reminder report is set up first, then each default template loads or
        /// creates its policy report and is stored in TableCache.
        /// </summary>
        public static void InitializeDefaultReports()
        {
            // Initializing the default templates.
            InitializeReminderByAssigneeReport();

            foreach (NotifierTemplate template in NTemplateHandler.GetDefaultTemplates())
            {
                template.CreateOrLoadPolicyReport(false);
                TableCache.Put(template, true);
            }
        }

        /// <summary>
        /// Rebuilds the column selection config for every merged reminder view already stored. The
        /// parent relations of each view are passed to PopulateColumnViewConfig, which reads
        /// positions 0 to 2, so each view needs at least three parents.
        /// </summary>
        public static void LoadColumnConfigsForReminders()
        {
            // Like with a trailing % is a prefix match, so it covers every view name that
            // CreateDpmIfNotExist builds, whatever client type name follows the prefix.
            List<DynamicTableMetaDataInfo> reminderViews = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Like("persistentModel", AutomatedDataCollection.Constants.DynamicClassesNamespace + ".NotificationDetailedView"+"%"))
                                    .ToList();

            foreach (DynamicTableMetaDataInfo viewInfo in reminderViews)
            {
                // Sorting by parentOrder puts the parent models into the positions that
                // PopulateColumnViewConfig treats as first, second and third.
                List<PersistentModelRelation> metaInfos = DBService.FetchDatabaseItems<PersistentModelRelation>(Restrictions.Eq("persistentModel", viewInfo.persistentModel))
                    .OrderBy(x => x.parentOrder).ToList();

                if (metaInfos != null)
                {
                    PopulateColumnViewConfig(metaInfos.Select(x => x.parentPersistentModel).ToList(),
                        viewInfo.persistentModel);
                }
            }
        }

        /// <summary>
        /// The template's policyViewId serves both as the configTypeId of view column rows and as
        /// the filterId of its ReportsFilter, so one id clears both. The report's own columns are
        /// deleted only for a template with parentId 0; templates with any other parentId leave
        /// templateReportId's columns in place.
        /// </summary>
        public static void CleanUpReportAndViewsForTemplate(NotifierTemplate template)
        {
            DeleteColumnConfigsForReport(template.policyViewId);
            DBService.DeleteDatabaseItems<ReportsFilter>(Restrictions.Eq("filterId", template.policyViewId));

            if (template.parentId == 0)
                DeleteColumnConfigsForReport(template.templateReportId);

        }

        /// <summary>
        /// Only configTypeId restricts the delete, so every ProfiledReportAttributes row with this
        /// id goes, whether it was stored as a Report or a View config.
        /// </summary>
        public static void DeleteColumnConfigsForReport(int configTypeId)
        {
            DBService.DeleteDatabaseItems<ProfiledReportAttributes>(Restrictions.Eq("configTypeId", configTypeId));
        }

        /// <summary>
        /// Returns the current/old column pair for a property, or null when propertyInfo is null.
        /// Nullable wrappers are removed first, so int? maps like int. Example: a DateTime?
        /// property gives ["propertyValueDateTime", "oldValueDateTime"], and a decimal property
        /// gives the string pair.
        /// </summary>
        public static List<string> GetPropertyColumnForView(PropertyInfo propertyInfo)
        {
            if (propertyInfo != null)
            {
                Type type = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;

                return attributeTypeToColumnMapping.ContainsKey(type) ? attributeTypeToColumnMapping[type] : attributeTypeToColumnMapping[typeof(string)];
            }
            else
                return null;
        }


        /// <summary>
        /// Sets up the fixed report 120100 over ProductUser. It registers the monitor meta info
        /// when it is missing, builds the merged view, caches a ReportConfig and links it to the
        /// filter whose defaultFilterUniqueId is 26. When no default columns exist yet, it copies
        /// them from report 112001.
        /// </summary>
        public static void InitializeReminderByAssigneeReport()
        {
            Log.Info("Initializing Assignee Report");
            Type clientPersistentType = typeof(ProductUser);
            ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(new NotificationDetailedView());
            // If there is no config, or it has no id-mapper entry for ProductUser, the meta info
            // is added and the config fetched again, because the earlier reference would not show
            // the new entry.
            if (config == null || !config.IdMapperTablesPersistentType.ContainsKey(clientPersistentType.FullName))
            {
                ObjectUsageMonitorMetaInfo.AddMetaInfo(typeof(NotificationDetailedView).FullName,
                        new HashSet<string> { clientPersistentType.FullName },
                        new HashSet<string>(), Schema.MonitoringType.Manual, false, false, true, true);

                config = ObjectUsageMonitorConfig.GetConfig(new NotificationDetailedView());
            }

            Type idMapperTablePersistentType = config.IdMapperTablesPersistentType[clientPersistentType.FullName];
            if(idMapperTablePersistentType != null)
            {
                // Position matters: [0] is the id-mapper type and becomes the primary parent, [1]
                // is the notification view and [2] the client type. CreateDpmIfNotExist and
                // PopulateColumnViewConfig index by these positions.
                List<string> persistentModels = new List<string>
                        {
                            idMapperTablePersistentType.FullName, typeof(NotificationDetailedView).FullName, clientPersistentType.FullName
                        };

                string createdDpmPersistentModel = CreateDpmIfNotExist(persistentModels, clientPersistentType, config);
                if( createdDpmPersistentModel != null)
                {
                    // Each filter maps a column name to [operator code as int, operand]; this
                    // report gets id < 0 as its stored filter.
                    Dictionary<string, List<object>> filters = new Dictionary<string, List<object>>{
                        { "id", new List<object> { (int)ComparisonOperator.LessThan, 0} }};

                    // The report id, name, pack and profile are fixed here, and persistentModel
                    // points the report at the merged view just built.
                    ReportConfig rc = new ReportConfig()
                    {
                        reportId = 120100,
                        reportName = "Action Reminders By Assignee",
                        persistentModel = createdDpmPersistentModel,
                        profileId = 0,
                        filters = filters,
                        packName = "Free"

                    };

                    // The report is cached before it is linked to a filter or given columns; the
                    // log line uses ?. so a missing classType does not throw here.
                    ReportConfigCache.Put(rc);
                    Log.Info($"ReportConfig classtype - {rc.reportId}; module - {rc.classType?.Module};");

                    // The report-to-filter link is inserted only when the lookup finds none, so
                    // repeated startups add no duplicate link. Nothing is linked when no filter
                    // with defaultFilterUniqueId 26 exists.
                    ReportsFilter reportsFilter = DBService.FetchDatabaseFirstItem<ReportsFilter>(Restrictions.Eq("defaultFilterUniqueId", 26));
                    if(reportsFilter != null)
                    {
                        ReportsToFilter reportFilter = DBService.FetchDatabaseFirstItem<ReportsToFilter>(Restrictions.And(Restrictions.Eq("reportId", 120100), Restrictions.Eq("filterId", reportsFilter.filterId)));
                        if(reportFilter == null)
                        {
                            reportFilter = new ReportsToFilter();
                            reportFilter.reportId = 120100;
                            reportFilter.filterId = reportsFilter.filterId;
                            DBService.Insert(reportFilter);
                        }
                    }

                    // Load Column Configs For Report 120100
                    List<ProfiledReportAttributes> selectedColumns = ExceptionUtil.JustTry(
                        () => ProfiledReportAttributesCache.GetDefaultSelectedColumnsList(1, ProfiledAttributesConfigTypes.Report, 120100), null);
                    // A null result means report 120100 has no default column selection yet,
                    // either because none was returned or because the call failed and JustTry gave
                    // the null fallback; only then are columns seeded.
                    if (selectedColumns == null)
                    {
                        // The seed columns are the selection stored for report 112001, read with
                        // the same module and config type.
                        selectedColumns = ProfiledReportAttributesCache.GetSelectedColumns(0, 1, ProfiledAttributesConfigTypes.Report, 112001, 112001);
                        foreach(ProfiledReportAttributes col in selectedColumns)
                        {
                            DynamicPersistentModelUsageTracker.updateUsageInfo("reportId:" + 120100.ToString(), null, createdDpmPersistentModel);
                            // Each copied column keeps its source priority, transformer and width
                            // but is keyed to report 120100 as a Report config; a width of 0 or
                            // less becomes 300 in AddAttributeToSelectedColList.
                            AddAttributeToSelectedColList(col.priority, 120100, col.attributeId, col.clientTransformer, col.width, ProfiledAttributesConfigTypes.Report);
                        }
                    }
                }
                else
                {
                    Log.Error("IdMapperTable persistent type returned is null for - " + clientPersistentType.Name);
                }
            }
        }

        /// <summary>
        /// Builds a map from model name to the attribute ids the merged view should expose. The
        /// first model contributes only its "Category" attribute, and the second and third
        /// contribute all their attribute ids. A model whose attribute map is null is left out.
        /// Example: client attributes with ids 10 and 11 give an entry [10, 11]. The config is
        /// pushed to DynamicPersistentModelConfigs only when no column selection exists for the
        /// view name, but the map is returned either way.
        /// </summary>
        public static Dictionary<string, List<int>> PopulateColumnViewConfig(List<string> persistentModels, string persistentModelName)
        {
            Dictionary<string, List<int>> columnsConfig = new Dictionary<string, List<int>>();

            if (AttributesCache.GetAttributesesByIdMap(persistentModels[0]) != null)
                columnsConfig[persistentModels[0]] = new List<int> { AttributesCache.GetAttributeInfo(persistentModels[0], "Category", true).attributeId };
            Dictionary<long, Attributes> attributesByIdMap = AttributesCache.GetAttributesesByIdMap(persistentModels[1]);
            // Attribute ids are long keys; Convert.ToInt32 throws OverflowException for any id
            // outside the int range.
            if (attributesByIdMap != null)
                columnsConfig[persistentModels[1]] = attributesByIdMap.Keys.ToList().ConvertAll(x => Convert.ToInt32(x));
            attributesByIdMap = AttributesCache.GetAttributesesByIdMap(persistentModels[2]);
            if (attributesByIdMap != null)
                columnsConfig[persistentModels[2]] = attributesByIdMap.Keys.ToList().ConvertAll(x => Convert.ToInt32(x));

            if(!AttributesCache.columnSelection.ContainsKey(persistentModelName))
                DynamicPersistentModelConfigs.PopulateSelectiveColumnViewConfig(persistentModelName, columnsConfig);

            return columnsConfig;
        }

        /// <summary>
        /// Returns the name of the merged view of the id-mapper table, the notification view and
        /// the client model, creating or repairing it when needed. The notification view is joined
        /// on its productType and id properties. The client model is joined on each primary key
        /// attribute that has a matching id-mapper property.
        /// </summary>
        public static string CreateDpmIfNotExist(List<string> persistentModels, Type clientPersistentType, ObjectUsageMonitorConfig objUsageMapConfig)
        {
            Dictionary<string, Dictionary<string, string>> constraints = new Dictionary<string, Dictionary<string, string>>
                            { { persistentModels[1], new Dictionary<string, string> { {"productType", "productType"}, {"id","id"} } } };
            Dictionary<string, string> clientConstraints = new Dictionary<string, string>();
            // For each client primary key, the id-mapper property on the UsedOn side is looked up.
            // Keys without one are skipped, so clientConstraints can end up empty.
            foreach (Attributes attr in AttributesCache.GetPrimaryKeyAttributeList(clientPersistentType.FullName))
            {
                string clintPropName = objUsageMapConfig.GetIdMapperTablePropertyInfo(clientPersistentType.FullName, attr.attributeName, Schema.ObjectType.UsedOn)?.PropertyName;
                if (!clintPropName.IsNullOrEmpty())
                    clientConstraints[clintPropName] = attr.attributeName;
            }
            constraints[persistentModels[2]] = clientConstraints;

            DynamicTableInputInfo dynamicInput = new DynamicTableInputInfo()
            {
                primaryParent = persistentModels[0],
                constraints = constraints
            };

            // The name depends only on the client type's short Name. For ProductUser it ends in
            // ".NotificationDetailedViewProductUser", the same name the prefix search in
            // LoadColumnConfigsForReminders finds.
            string dpmPersistentModel = AutomatedDataCollection.Constants.DynamicClassesNamespace + ".NotificationDetailedView" + clientPersistentType.Name;

            // The column config is built before DynamicTableInfo because it is passed into its
            // constructor along with the join constraints.
            Dictionary<string, List<int>> columnsConfig = PopulateColumnViewConfig(persistentModels, dpmPersistentModel);

            Log.Info("Checking Reminder DPM Existence");
            bool persisted = false;
            DynamicTableInfo dynamicTableInfo = new DynamicTableInfo(persistentModels[0], constraints, dpmPersistentModel, false, true, false, columnsConfig);
            // When no type is known for the name, both the type and the database view are created,
            // and persisted reflects whether that succeeded.
            if(ReportConfigCache.GetPersistentModelType(dpmPersistentModel, true) == null)
            {
                persisted = DynamicPersistentModelHelper.CreateTypeAndView(dynamicTableInfo.viewInfo);
            }
            else
            {
                // The view name checked is the second dot-separated segment of the model name,
                // converted from camel case to underscore case. Only a missing view is rebuilt,
                // with an inner join. An existing type counts as persisted either way.
                if(!DBService.CheckViewExists(StringUtil.CamelCaseToUnderscroreCase(dpmPersistentModel.Split(".").ToList()[1])))
                {
                    DynamicPersistentModelHelper.RecreateViewOfMergePersistentModel(dpmPersistentModel, SqlJoinsEnum.innerJoin, false);
                }
                persisted = true;
            }

            // The caches are filled only once the type and view exist; persistentModel is set on
            // the input at this point, just before it is cached.
            if (persisted)
            {
                dynamicInput.persistentModel = dpmPersistentModel;
                DynamicPersistentModelHelper.PersistDynamicPersistentModelCaches(persistentModels, dynamicTableInfo.viewInfo, dynamicInput, null, false, DynamicPersistentModelCategory.MergedView, true);
            }
            Log.Info("Creating RDPM - " + dpmPersistentModel);
            Log.Info($"NDPM - {dpmPersistentModel}; module - {ReportConfigCache.GetPersistentModelType(dpmPersistentModel, true)?.Module}");
            return dpmPersistentModel.IsNullOrEmpty() == true ? null : dpmPersistentModel;
        }

        /// <summary>
        /// Builds or loads the notification report for one policy or template over the client type
        /// of reportId. It returns the report id used and a filter id, or null when no named
        /// attribute is a column of the merged view, when setup stops early, or when any exception
        /// is thrown, which is logged and swallowed. isTemp builds a sample view filtered by the
        /// given attributes, and isTemplate skips filter creation. A templateReportId of 0 asks for
        /// a new custom report id.
        /// </summary>
        public static NotificationViewManagerResponse CreateOrLoadPolicyReport(List<string> clientPersistentAttrNames, int reportId, string reportName,
                    int templateReportId, int policyId, bool isTemplate, bool isTemp = false, int profileId = 0)
        {

            try
            {
                // The client type is the persistent type behind reportId's model, so the report
                // must already be known to ReportConfigCache.
                Type clientPersistentType = ReportConfigCache.GetPersistentModelType(ReportConfigCache.GetPersistentModel(reportId), true);

                ObjectUsageMonitorConfig config = ObjectUsageMonitorConfig.GetConfig(new NotificationDetailedView());
                if (config == null || !config.IdMapperTablesPersistentType.ContainsKey(clientPersistentType.FullName))
                {
                    // Properties named partitionId, in any letter case, are registered as UsedOn
                    // object-id properties. When none exist, null is passed instead of an empty
                    // list.
                    Dictionary<Schema.ObjectType, List<string>> objectIdProperties = new Dictionary<Schema.ObjectType, List<string>>
                    {
                        [Schema.ObjectType.UsedOn] = new List<string>()
                    };
                    HashSet<Schema.PropertyInfo> objectIdsPropertyInfo = ObjectInfoProvider.GetObjectIdsPropertyInfo(clientPersistentType);
                    List<Schema.PropertyInfo> partitionProperties = objectIdsPropertyInfo
                        .Where(x => x.PropertyName.Equals("partitionId", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (partitionProperties.Count > 0)
                    {
                        foreach (Schema.PropertyInfo partitionProperty in partitionProperties)
                            objectIdProperties[Schema.ObjectType.UsedOn].Add(partitionProperty.PropertyName);
                    }
                    else
                    {
                        objectIdProperties = null;
                    }

                    ObjectUsageMonitorMetaInfo.AddMetaInfo(typeof(NotificationDetailedView).FullName,
                            new HashSet<string> { clientPersistentType.FullName },
                            new HashSet<string>(), Schema.MonitoringType.Manual, false, false, true, true, objectIdProperties);

                    config = ObjectUsageMonitorConfig.GetConfig(new NotificationDetailedView());
                }

                // Checked again after a possible registration; if the entry is still absent, the
                // method falls through to return null without logging.
                if(config != null && config.IdMapperTablesPersistentType.ContainsKey(clientPersistentType.FullName))
                { 
                    Type idMapperTablePersistentType = config.IdMapperTablesPersistentType[clientPersistentType.FullName];
                    if (idMapperTablePersistentType != null)
                    {
                        List<string> persistentModels = new List<string>
                        {
                            idMapperTablePersistentType.FullName,typeof(NotificationDetailedView).FullName,  clientPersistentType.FullName
                        };

                        string createdDpmPersistentModel = CreateDpmIfNotExist(persistentModels, clientPersistentType, config);
                        if (createdDpmPersistentModel != null)
                        {
                            // Attribute names not present among the merged view's columns are
                            // dropped silently. Example: ["status", "owner"] where only status is
                            // a column leaves one property column, and if none remain the method
                            // logs and returns null.
                            Dictionary<string, Attributes> columns = AttributesCache.GetAttributesesByNameMap(createdDpmPersistentModel);

                            int configColPriority = 1;
                            List<Attributes> notifPropertyCols = new List<Attributes>();
                            foreach (string attributeName in clientPersistentAttrNames)
                            {
                                if (columns.ContainsKey(attributeName))
                                    notifPropertyCols.Add(columns[attributeName]);
                            }

                            if (notifPropertyCols.Count == 0)
                            {
                                Log.Error("View not created - "+ clientPersistentAttrNames.ToJsonString() +" not present in " + persistentModels[1]);
                                return null;
                            }

                            int attributeIdField = AttributesCache.GetAttributeInfo(typeof(NotificationDetailedView).FullName, "attributeId", false).attributeId;

                            // Unlike the assignee report, these filters keep id > 0 and limit rows
                            // to the attribute ids of the selected property columns.
                            Dictionary<string, List<object>> filters = new Dictionary<string, List<object>>{
                        { "id", new List<object> { (int)ComparisonOperator.GreaterThan, 0} },
                        { "attributeId", new List<object> { (int)ComparisonOperator.In, notifPropertyCols.Select(x => x.attributeId)} }};

                            bool mainReportNeedToBePersisted = false;
                            // A report must be written when a new custom id is issued, or when an
                            // existing report has no default column selection, with a failed
                            // lookup counting as none.
                            if (templateReportId == 0)
                            {
                                templateReportId = ReportConfig.GetCustomReportId();
                                mainReportNeedToBePersisted = true;
                            }
                            else
                            {
                                List<ProfiledReportAttributes> selectedColumns = ExceptionUtil.JustTry(
                                        () => ProfiledReportAttributesCache.GetDefaultSelectedColumnsList(1, ProfiledAttributesConfigTypes.Report, templateReportId), null);
                                if (selectedColumns == null)
                                    mainReportNeedToBePersisted = true;
                            }

                            ReportConfig rc = new ReportConfig()
                            {
                                reportId = templateReportId,
                                persistentModel= createdDpmPersistentModel,
                                profileId = 0,
                                filters = filters,
                                packName = "Free"

                            };

                            // A non-template report keeps the cached report's name when it is
                            // non-empty and falls back to reportName otherwise; a template always
                            // takes reportName.
                            if (!isTemplate)
                            {
                                ReportConfig reportConfig = ReportConfigCache.Get(templateReportId);
                                if (!reportConfig.reportName.IsNullOrEmpty())
                                {
                                    rc.reportName = reportConfig.reportName;
                                }
                                else
                                {
                                    rc.reportName = reportName;
                                }
                            }
                            else
                            {
                                rc.reportName = reportName;
                            }

                            Log.Info($"ReportConfig classtype - {rc.reportId}; module - {rc.classType.Module};");
                            // Temporary sample runs do not put their ReportConfig in the cache.
                            if (!isTemp)
                                ReportConfigCache.Put(rc);

                            // Sample view columns are needed only when a new sample filter is
                            // created below. For templates or a policyId of 0, the unsaved
                            // ReportsFilter created here is kept and its filterId is returned as
                            // it stands.
                            bool viewNeedToBePersited = false;
                            ReportsFilter reportsFilter = new ReportsFilter();
                            if (policyId != 0)
                            {
                                if (isTemp)
                                {
                                    // The sample filter matches the selected attribute ids and,
                                    // for a non-zero profileId, also templateId == profileId. Its
                                    // name joins the attribute names, e.g. ["status", "owner"]
                                    // gives "status & owner Sample Reminders". An existing filter
                                    // with that name on the same view only has its rules
                                    // rewritten; otherwise a new one is created under the sample
                                    // reports id.
                                    List<ReportRule> filterRules = new List<ReportRule>
                                    {
                                        ReportRule.CreateWithType(typeof(NotificationDetailedView), "attributeId", ComparisonOperator.In,
                                        notifPropertyCols.Select(x => x.attributeId))
                                    };
                                    if (profileId != 0)
                                        filterRules.Add(ReportRule.CreateWithType(typeof(NotificationDetailedView), "templateId", ComparisonOperator.EqualTo, profileId));
                                    string filters2 = JsonConvert.SerializeObject(filterRules);
                                    string filterName = String.Join(" & ", clientPersistentAttrNames);
                                    filterName += " Sample Reminders";
                                    
                                    Conjunction conditions = new Conjunction();
                                    conditions.Add(Restrictions.Eq("persistentModel", createdDpmPersistentModel));
                                    conditions.Add(Restrictions.Eq("filterName", filterName));
                                    reportsFilter = DBService.FetchDatabaseFirstItem<ReportsFilter>(conditions);

                                    if (reportsFilter == null)
                                    {
                                        reportsFilter = ReportHelper.createReportFilter(filterName, "Notification Filters",
                                            filters2, 1,
                                        NTemplateHandler.SAMPLE_NOTIFS_REPORT_ID, persistentModels[1], false, 0, 0, createdDpmPersistentModel, "", false, true);
                                        viewNeedToBePersited = true;
                                    }
                                    else
                                    {
                                        reportsFilter.filters = filters2;
                                        DBService.Update(reportsFilter, true);
                                    }

                                }
                                else if (!isTemplate)
                                {
                                    // For a real policy, the filter matches templateId == policyId
                                    // and is created under the report without looking for an
                                    // existing one; no view columns are added for it.
                                    var filterRules = new List<ReportRule> { ReportRule.CreateWithType(typeof(NotificationDetailedView), "templateId", ComparisonOperator.EqualTo, policyId) };
                                    string filters2 = JsonConvert.SerializeObject(filterRules);
                                    reportsFilter = ReportHelper.createReportFilter(reportName, "Notification Filters",
                                        filters2, 1,
                                        templateReportId, persistentModels[1], false, 0, 0, createdDpmPersistentModel, "", false, true);

                                }
                            }

                            // Columns are added in viewColumnOrderList order. Report columns are
                            // keyed by templateReportId as Report configs, and sample view columns
                            // by the new filter's id as View configs.
                            if (mainReportNeedToBePersisted || viewNeedToBePersited)
                            {
                                if (mainReportNeedToBePersisted)
                                    DynamicPersistentModelUsageTracker.updateUsageInfo("reportId:" + templateReportId.ToString(), null, createdDpmPersistentModel);
                                // Add Columns to view
                                foreach (string attribute in viewColumnOrderList)
                                {
                                    if (attribute == PERSISTENT_NAME_PLACE_HOLDER)
                                    {
                                        // The client's name attribute may appear in the merged
                                        // view under its plain name or with its attribute id
                                        // appended, e.g. "name" with id 42 becomes "name42". Both
                                        // forms are tried before an error is logged.
                                        Attributes nameProp = AttributesCache.GetNamePropertyInfo(persistentModels[2]);
                                        if (nameProp == null)
                                            Log.Error("Name column for persistent model " + persistentModels[2] + " not defined.");
                                        else
                                        {
                                            Attributes nameAttr = columns.ContainsKey(nameProp.attributeName) ? columns[nameProp.attributeName] : null;
                                            if (nameAttr == null)
                                            {
                                                nameAttr = columns.ContainsKey(string.Format("{0}{1}", nameProp.attributeName, nameProp.attributeId)) ? columns[string.Format("{0}{1}", nameProp.attributeName, nameProp.attributeId)] : null;
                                            }
                                            if (nameAttr != null)
                                            {
                                                if (mainReportNeedToBePersisted)
                                                    AddAttributeToSelectedColList(configColPriority, templateReportId, nameAttr.attributeId, nameAttr.clientTransformer, nameAttr.width, ProfiledAttributesConfigTypes.Report);
                                                if (viewNeedToBePersited)
                                                    AddAttributeToSelectedColList(configColPriority, reportsFilter.filterId, nameAttr.attributeId, nameAttr.clientTransformer, nameAttr.width, ProfiledAttributesConfigTypes.View);
                                            }
                                            else
                                            {
                                                Log.Error("Name column info for persistent model " + persistentModels[2] + " not present.");
                                            }
                                        }
                                    }
                                    else if (attribute == PROPERTY_COL_PLACE_HOLDER)
                                    {
                                        foreach (Attributes colInfo in notifPropertyCols)
                                        {
                                            // The property is found on the client type by
                                            // case-insensitive reflection, public or not, and its
                                            // type selects the column pair. The current-value
                                            // column carries the attribute's display name.
                                            List<string> propertyViewColumns = GetPropertyColumnForView(clientPersistentType.GetProperty(colInfo.attributeName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase));
                                            Attributes primaryPropColumn = columns[propertyViewColumns[0]];
                                            if (mainReportNeedToBePersisted)
                                                AddAttributeToSelectedColList(configColPriority, templateReportId, primaryPropColumn.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.Report, colInfo.attributeDisplayName);
                                            if (viewNeedToBePersited)
                                                AddAttributeToSelectedColList(configColPriority, reportsFilter.filterId, primaryPropColumn.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.View, colInfo.attributeDisplayName);

                                            // Change-style notification types also get the
                                            // previous-value column with "(Previous)" appended.
                                            // Its post-increment moves the counter, e.g. at
                                            // priority 6 with only the report written, current and
                                            // previous both get 6 and the counter becomes 7 before
                                            // the loop's own increment.
                                            if (colInfo.notificationTypes.Any(x => x.EqualsAnyOf(NotificationType.Onchange, NotificationType.Criteria, NotificationType.Onincrement, NotificationType.Ondecrement)))
                                            {
                                                Attributes prevPropColumn = columns[propertyViewColumns[1]];
                                                if (mainReportNeedToBePersisted)
                                                    AddAttributeToSelectedColList(configColPriority++, templateReportId, prevPropColumn.attributeId, colInfo.clientTransformer,
                                                       colInfo.width, ProfiledAttributesConfigTypes.Report, colInfo.attributeDisplayName + "(Previous)");
                                                if (viewNeedToBePersited)
                                                    AddAttributeToSelectedColList(configColPriority++, reportsFilter.filterId, prevPropColumn.attributeId, colInfo.clientTransformer,
                                                       colInfo.width, ProfiledAttributesConfigTypes.View, colInfo.attributeDisplayName + "(Previous)");
                                            }
                                        }
                                    }
                                    else if(attribute == NOTIFICATION_ID_PLACE_HOLDER)
                                    {
                                        // The id column is the NotificationDetailedView attribute
                                        // with the fixed id 815000, not a name lookup in the
                                        // merged view.
                                        Attributes colInfo = AttributesCache.GetAttributeInfo(typeof(NotificationDetailedView).FullName, 815000);
                                        if (mainReportNeedToBePersisted)
                                                AddAttributeToSelectedColList(configColPriority, templateReportId, colInfo.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.Report);
                                        if (viewNeedToBePersited)
                                                AddAttributeToSelectedColList(configColPriority, reportsFilter.filterId, colInfo.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.View);
                                    }
                                    else
                                    {
                                        // Plain entries such as notifiedTime, triggerName and
                                        // notificationMessage are read directly from the merged
                                        // view's columns by name.
                                        Attributes colInfo = columns[attribute];
                                        if (colInfo != null)
                                        {
                                            if (mainReportNeedToBePersisted)
                                                AddAttributeToSelectedColList(configColPriority, templateReportId, colInfo.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.Report);
                                            if (viewNeedToBePersited)
                                                AddAttributeToSelectedColList(configColPriority, reportsFilter.filterId, colInfo.attributeId, colInfo.clientTransformer, colInfo.width, ProfiledAttributesConfigTypes.View);
                                        }
                                    }
                                    // One step per order entry, so without previous-value columns
                                    // the priorities are id 1, notifiedTime 2, name 3, triggerName
                                    // 4, message 5 and property columns 6.
                                    configColPriority++;
                                }

                                if (mainReportNeedToBePersisted)
                                {
                                    // The dependency on the source report is registered only for a
                                    // newly written main report, after all its columns are stored.
                                    RegisterDefaultReportMapping(policyId, templateReportId);
                                }
                            }

                            return new NotificationViewManagerResponse()
                            {
                                templateReportId = templateReportId,
                                filterId = reportsFilter.filterId,
                            };

                        }
                        else
                        {
                            Log.Error("IdMapperTable persistent type returned is null for - " + clientPersistentType.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while preparing views");
            }
            return null;
        }

        /// <summary>
        /// Records the report as a dependent of the main report of the model linked to the report's
        /// view at parentOrder 3, in the NotifierTemplate partition. The write runs inside the
        /// product context resolved for the policy through GetProductIdForCPI(8, policyId). Any
        /// failure is logged and not rethrown, so callers continue.
        /// </summary>
        public static void RegisterDefaultReportMapping(int policyId, int reportId)
        {
            try
            {
                ReportConfig rc = ReportConfigCache.Get(reportId);
                // The map is new and holds only this report, so the loop below runs once.
                Dictionary<string, HashSet<int>> reportMap = new Dictionary<string, HashSet<int>>();
                if (!reportMap.ContainsKey(rc.persistentModel))
                    reportMap[rc.persistentModel] = new HashSet<int>();

                reportMap[rc.persistentModel].Add(reportId);

                foreach (KeyValuePair<string, HashSet<int>> reportDpm in reportMap)
                {
                    Conjunction conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Eq("persistentModel", reportDpm.Key));
                    conjunction.Add(Restrictions.Eq("parentOrder", 3));
                    PersistentModelRelation relation = DBService.FetchDatabaseFirstItem<PersistentModelRelation>(conjunction);
                    if (relation != null)
                    {
                        PersistentModelInfo persistentModelInfo = PersistentModelInfo.Get(relation.parentPersistentModel);
                        if (persistentModelInfo != null)
                        {
                            ConfigurationProfileServiceIdMap productIdMap = ConfigurationProfileServiceIdMap.GetProductIdForCPI(8, policyId);
                            // The product context covers only the dependency build and Persist,
                            // and it is disposed when the using block ends.
                            using (MicroserviceContext.ForProduct(productIdMap.ServiceId))
                            {
                                BoardItemDependentBuilder.CreateForPartition(BoardItemPartitionType.NotifierTemplate)
                                                            .ForSource(Zalmevan.Configurations.Enums.FeatureType.Report, persistentModelInfo.mainReport)
                                                            .AddDependent(Zalmevan.Configurations.Enums.FeatureType.Report, reportDpm.Value)
                                                            .Persist();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Reminder Report Dependency Registrations failed");
            }
        }
        /// <summary>
        /// Stores one column selection row for profile 0 and module 1. filterId fills configTypeId,
        /// so it is a report id for Report configs and a filter id for View configs. A width of 0
        /// or less becomes 300, e.g. width 0 gives 300 and width 150 stays 150. customAttributeName
        /// overrides the displayed header when given.
        /// </summary>
        public static void AddAttributeToSelectedColList(int priority, int filterId, long attributeId, string clientTransformer, int width, ProfiledAttributesConfigTypes configType,
            string customAttributeName = null)
        {
            ProfiledReportAttributes col = new ProfiledReportAttributes()
            {
                profileId = 0,
                moduleId = 1,
                configType = (int)configType,
                configTypeId = filterId,
                attributeId = attributeId,
                priority = priority,
                width = width > 0 ? width : 300,
                clientTransformer = clientTransformer,
                customAttributeName=customAttributeName
            };

            ProfiledReportAttributesCache.Put(col, true);

        }
    }
}
