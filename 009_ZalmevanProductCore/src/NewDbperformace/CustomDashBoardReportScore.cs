/*
 * Scores the queries behind every custom dashboard and stores one result row per scored query.
 * `parseAllDashBoardJson` reads saved dashboards and deserializes their widget, data-source and
 * easy-filter JSON. It fills three static dictionaries keyed by a Guid it makes up for each
 * dashboard in that run. `GetCustomDashboardReportScore` then walks those dictionaries and turns
 * each query's projections and filters into group-by, aggregation, sort and filter inputs. It
 * scores them through `DbPerformance` and inserts a `CustomDashBoardScore` row, mapped to its
 * table by `CustomDashBoardScoreMap`. The parse must run before scoring, because the scorer reads
 * only the dictionaries the parse just rebuilt.
 */
using Zalmevan.ProductCore.DataBase;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.NewDbperformace;
using Zalmevan.ProductCore.NewDBperformance;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.Dashboard.Database;
using NHibernate.Mapping.ByCode.Conformist;
using static Zalmevan.ProductCore.NewDbperformace.DbPerformance;

namespace Zalmevan.ProductCore.NewDbperformace
{
    /// <summary>
    /// Holds the JSON shapes read from dashboard configuration, the static state shared between
    /// parsing and scoring, and the persisted score entity with its NHibernate mapping.
    /// </summary>
    public class CustomDashBoardReportScore
    {
        public class Column
        {
            public long attributeId;
            public string aggregationType;
            public string attributeDisplayName;
        }

        /// <summary>
        /// Projection list used by both the `categorical` and `single` query shapes; the scorer
        /// reads its `column` list as the query's attributes.
        /// </summary>
        public class Projections_
        {
            public List<Attribute> column;
        }


        /// <summary>
        /// Projection set of the `categorical_v2` query shape; the scorer appends `value`, `xAxis`
        /// and `yAxis` attributes in that order, skipping any that are null.
        /// </summary>
        public class Proj1
        {
            public List<Attribute> value;
            public List<Attribute> xAxis;
            public List<Attribute> yAxis;
        }

        public class ChartProjecion {

        }
        public class Single
        {
            public Projections_ projections;
        }
        public class Categorical_v2
        {
            public Proj1 projections;
        }

        public class Categorical
        {
            public Projections_ projections;
        }
        /// <summary>
        /// Report reference inside a dashboard `dataSources` entry, whose `reportId` becomes the
        /// target of that data source's id.
        /// </summary>
        public class Report
        {
            public long reportId { get; set; }
            public object reportFilterView { get; set; }
        }

        /// <summary>
        /// One entry of a dashboard's `dataSources` JSON array; `id` is the data-source id that
        /// queries point at through `Queries.dataSourceId`.
        /// </summary>
        public class Item
        {
            public long id { get; set; }
            public Report report { get; set; }
        }

        /// <summary>
        /// One projected or sort attribute of a query. `aggregationType` decides whether it is
        /// grouped or aggregated, and a non-zero `sortValue` adds it to the sort options.
        /// </summary>
        public class Attribute
        {
            public string aggregationType;
            public string attributeDisplayName;
            public int sortValue;
            public long attributeId;
        }

        /// <summary>
        /// Attribute lists of a report-backed query; only `sortAttribute` is read, and its presence
        /// does not by itself switch the query to report-based scoring.
        /// </summary>
        public class AttributeObjects
        {
            public List<Attribute> attributes;
            public List<Attribute> sortAttribute;
        }
        public class ReportModel
        {
            public AttributeObjects attributeObjects;
        }

        /// <summary>
        /// Widget visual JSON for a child widget: where its queries come from and which visual
        /// title properties may name it.
        /// </summary>
        public class VisualObject
        {
            public ReportSource reportSource;
            public VisualProperties visualPropertiesConfig;
        }
        /// <summary>
        /// Deserialized from a widget's `generalProperties` JSON; `title.titleText` is the widget's
        /// starting title before visual properties can override it.
        /// </summary>
        public class GeneralProperties{
            public Title title;            
        }
        /// <summary>
        /// Title candidates checked in order `header`, `title`, `mainTitle` by `process`; the first
        /// non-empty `title` string wins.
        /// </summary>
        public class VisualProperties {
            public Title title;
            public Title mainTitle;
            public Title header;
        }

        public class Title
        {
            public string title;
            public string titleText;
        }

        public class EmbeddedWidgets {

            public List<ChildComponet> widgets;
            public List<ChildComponet> statCards;
        }

        /// <summary>
        /// Top-level deserialized `visualObject` of a dashboard widget, which can take one of three
        /// shapes: nested `components`, a direct `reportSource`, or `embeddedWidgets`.
        /// </summary>
        public class Widgets
        {
            public List<Component> components;
            public ReportSource reportSource;
            public VisualProperties visualPropertiesConfig;
            public EmbeddedWidgets embeddedWidgets;
        }

        /// <summary>
        /// A widget nested inside a component or embedded list; an `id` of 0 means it has no id of
        /// its own and inherits one during parsing.
        /// </summary>
        public class ChildComponet 
        {
            public int id;   
            public VisualObject visualObject;
            public GeneralProperties generalProperties;
        }

        public class Component
        {
            public List<ChildComponet> childWidgets;
        }

        /// <summary>
        /// Filter as stored in dashboard JSON; `id` is an attribute id looked up in the
        /// `persistentModel` attribute map when turned into a `ReportRule`.
        /// </summary>
        public class DefaultFilter
        {
            public int id;
            public int condition;
            public string value;
            public string persistentModel;
        }
        public class DashaboradEasyFilter
        {
            public DefaultFilter defaultFilter;
        }
        /// <summary>
        /// One data query of a widget. `reportModel` marks it as scored from its saved report.
        /// Otherwise one of `categorical_v2`, `categorical` or `single` supplies projections,
        /// checked in that order. `report.reportId` or, failing that, `dataSourceId` identifies the
        /// report config.
        /// </summary>
        public class Queries
        {
            public string uid;
            public ReportModel reportModel;
            public Categorical categorical;
            public Categorical_v2 categorical_v2;
            public List<DefaultFilter> filters;
            public Single single;
            public Report1 report;
            public long dataSourceId;
        }

        /// <summary>
        /// Direct report reference of a query; a missing or zero `reportId` sends the scorer to the
        /// dashboard's data-source map instead.
        /// </summary>
        public class Report1 {
            public int reportId;
        }
        public class ReportSource
        {
            public List<Queries> queries;
        }

        /// <summary>
        /// Per-dashboard tuple of (dashboard name, widget titles, widget ids, queries). Items 2, 3
        /// and 4 are parallel lists kept index-aligned by `process`: entry i of each belongs to
        /// query i.
        /// </summary>
        public static Dictionary<Guid, (string, List<string>, List<int>, List<Queries>)> queriesUsedInDashBoard = new Dictionary<Guid, (string, List<string>, List<int>, List<Queries>)>();        

        /// <summary>
        /// Per dashboard, maps a data-source id to the report id taken from the dashboard's
        /// `dataSources` JSON.
        /// </summary>
        public static Dictionary<Guid, Dictionary<long,long>> dataSourceIdToReportIdInDashboard = new Dictionary<Guid, Dictionary<long, long>>();
        /// <summary>
        /// Per dashboard, the easy-filter default rules, later narrowed to the rules whose
        /// `objectName` equals the scored report's persistent model.
        /// </summary>
        public static Dictionary<Guid, List<ReportRule>> easyFiltersForDashboard = new();
        /// <summary>
        /// Rebuilds all three static dictionaries from scratch, so each call discards the previous
        /// run's Guids and entries. Dashboards are fetched with `top: 1000`.
        /// </summary>
        public static void parseAllDashBoardJson() {
            queriesUsedInDashBoard = new Dictionary<Guid, (string, List<string>, List<int>, List<Queries>)>();
            dataSourceIdToReportIdInDashboard = new Dictionary<Guid, Dictionary<long, long>>();
            easyFiltersForDashboard = new();
            foreach (DashboardModel dashboardModel in DBService.FetchDatabaseItems<DashboardModel>(top: 1000))
            {
                // The key is random on every run, so it only ties together the three dictionaries
                // within one parse and cannot identify a dashboard across runs.
                Guid guid = RandomUtil.Guid();
                List<WidgetModel> queries = dashboardModel.children;

                // The easy-filter JSON is deserialized only when its text contains
                // "defaultFilter"; otherwise, and when it is null or empty, the dashboard gets an
                // empty rule list.
                List<DashaboradEasyFilter> easyFilterConfigIds = (!dashboardModel.easyFilterConfigIds.IsNullOrEmpty() && dashboardModel.easyFilterConfigIds.Contains("defaultFilter")) ? dashboardModel.easyFilterConfigIds.DeserializeFromJson<List<DashaboradEasyFilter>>(true, false) : new List<DashaboradEasyFilter>();
                // `propertyName` falls back to "" when the filter's id is not in the attribute map
                // of its persistent model; entries without a `defaultFilter` are dropped.
                List<ReportRule> rules = easyFilterConfigIds.Where(x => x.defaultFilter != null).Select(x => new ReportRule() { id = x.defaultFilter.id, condition = x.defaultFilter.condition, value = x.defaultFilter.value, 
                    objectName = x.defaultFilter.persistentModel, 
                    propertyName = AttributesCache.GetAttributesesByIdMap(x.defaultFilter.persistentModel).ContainsKey(x.defaultFilter.id) ? AttributesCache.GetAttributesesByIdMap(x.defaultFilter.persistentModel)[(long)x.defaultFilter.id].attributeName : "" }).ToList();
                easyFiltersForDashboard[guid] = rules;
                foreach (WidgetModel query in queries)
                {
                    string visualObject = query.visualObject;

                    // Starting title for all queries of this widget. `process` may replace it
                    // through the ref parameter, and a replacement carries over to later children
                    // of the same widget.
                    string title = query.generalProperties.DeserializeFromJson<GeneralProperties>(true, false)?.title?.titleText;
                    int widgetId = query.id;
                    // An empty or null `visualObject` becomes an empty `Widgets`, so the null
                    // checks below run without exceptions and only the warning fires.
                    Widgets widgets = (visualObject.IsNullOrEmpty() ? null : visualObject.DeserializeFromJson<Widgets>(true, false)) ?? new Widgets();
                    List<Component> components = widgets.components;
                    // Logs widgets that match none of the three shapes; such widgets add nothing
                    // to the dictionaries.
                    if (widgets.components == null && widgets.reportSource == null && (widgets.embeddedWidgets == null || widgets.embeddedWidgets.widgets == null)) {
                        Log.Warn("Null widget found : " + visualObject?.ToJsonString(false));
                    }
                    // Only the first matching shape is processed: `components` wins over
                    // `reportSource`, which wins over `embeddedWidgets`.
                    if (components != null)
                    {
                        foreach (Component component in components)
                        {
                            List<ChildComponet> childWidgets = component.childWidgets;

                            if (childWidgets != null)
                            {
                                foreach (ChildComponet childWidget in childWidgets)
                                {
                                    // A child with id 0 keeps the current `widgetId`, which may
                                    // already be the previous child's id. For example, children
                                    // with ids 7, 0, 9 are recorded as 7, 7, 9.
                                    widgetId = childWidget.id != 0 ? childWidget.id : widgetId;
                                    process(childWidget?.visualObject?.reportSource, childWidget?.visualObject?.visualPropertiesConfig, guid, dashboardModel.name, widgetId, ref title);
                                }
                            }
                        }
                    }
                    else if (widgets.reportSource != null)
                    {
                        process(widgets.reportSource, widgets.visualPropertiesConfig, guid, dashboardModel.name, widgetId , ref title);
                    }
                    else if (widgets.embeddedWidgets != null && widgets.embeddedWidgets.widgets != null)
                    {
                        foreach (ChildComponet childWidget in widgets.embeddedWidgets.widgets)
                        {
                            // Embedded widgets all use the outer widget's id; unlike components,
                            // their own `id` is not consulted.
                            process(childWidget?.visualObject?.reportSource, childWidget?.visualObject?.visualPropertiesConfig, guid, dashboardModel.name, widgetId, ref title);
                        }
                    }
                }
                

                // A null `dataSources` leaves no map entry for this dashboard, and the scorer then
                // keeps whatever report id the query itself carries.
                string dataSources = dashboardModel.dataSources;
                if (dataSources != null)
                {
                    Dictionary<long, long> dataSourceIDToReportId = new Dictionary<long, long>();
                    List<Item> items = dataSources.DeserializeFromJson<List<Item>>(true, false);
                    foreach (Item item in items)
                    {
                        long? variableName = item?.id;
                        long? reportId = item?.report?.reportId;
                        // Entries lacking either an id or a `report.reportId` are skipped; a
                        // repeated id keeps the last report id seen.
                        if (variableName.HasValue && reportId.HasValue)
                        {
                            dataSourceIDToReportId[variableName.Value] = reportId.Value;
                        }
                    }
                    dataSourceIdToReportIdInDashboard[guid] = dataSourceIDToReportId;
                }
            }
            Log.Info(queriesUsedInDashBoard.ToJsonString(false));
            Log.Info(dataSourceIdToReportIdInDashboard.ToJsonString(false));
        }        
        /// <summary>
        /// Records one widget's queries under the dashboard key and may update the caller's title
        /// from the visual properties. It creates the dashboard's tuple on first use even when
        /// `queries` is null, so dashboards without queries still appear with empty lists.
        /// </summary>
        public static void process(ReportSource reportSource, VisualProperties visualProperties, Guid uniqueId, string dashBoardName, int widgetId , ref string title)
        {

            List<Queries> queries = reportSource?.queries;

            if(visualProperties!=null)
            {
                Log.Info("The visual properties are " + visualProperties.ToJsonString(false));
                // Header title takes precedence, then the plain title, then the main title; an
                // empty string at each level falls through to the next.
                if (visualProperties?.header?.title != null && !visualProperties.header.title.IsNullOrEmpty())
                    title = visualProperties?.header?.title; 
                else if (visualProperties?.title?.title != null && !visualProperties.title.title.IsNullOrEmpty())
                    title = visualProperties?.title?.title; 
                else if (visualProperties?.mainTitle?.title != null && !visualProperties.mainTitle.title.IsNullOrEmpty()) {
                    title = visualProperties.mainTitle.title;
                }
            } 
            
            if (!queriesUsedInDashBoard.ContainsKey(uniqueId))
                queriesUsedInDashBoard[uniqueId] = (dashBoardName,new List<string>(),new List<int>(), new List<Queries>());
            if (queries!=null)
            {
                // Queries are appended first, then one title and one widget id per query. This
                // keeps the three lists the same length, which the scorer's index-based read
                // depends on.
                queriesUsedInDashBoard[uniqueId].Item4.AddRange(queries);
                for (int i = 0; i < queries.Count; i++)
                {
                    // A null title falls back to the dashboard name; an empty string is kept as
                    // is.
                    queriesUsedInDashBoard[uniqueId].Item2.Add(title==null?dashBoardName:title);
                    queriesUsedInDashBoard[uniqueId].Item3.Add(widgetId);
                }
            } 
            
        }
        /// <summary>
        /// Parses all dashboards, then scores each recorded query and inserts one
        /// `CustomDashBoardScore` per scored query. Each query is wrapped in its own try block so
        /// one failure does not stop the rest. The returned count is the number of failures logged,
        /// counting both per-query and per-dashboard exceptions.
        /// </summary>
        public static int GetCustomDashboardReportScore()
        {
            parseAllDashBoardJson();            
            // View metadata is loaded only on the first call while `viewMetaDataLoaded` is false;
            // the flag is then set so later calls skip the load.
            if (!viewMetaDataLoaded)
                DbPerformanceConstants.LoadMetaDetaFOrViews();
            viewMetaDataLoaded = true;
            Dictionary<Guid, List<ReportScoreNew>> reportScores = new();
            
            Dictionary<Guid, List<string>> DashBoardToQueries = new Dictionary<Guid, List<string>>();
            int count = 0;
            // Each entry is one dashboard from the latest parse; Item4 drives the loop and Item2
            // and Item3 are read at the same index.
            foreach (KeyValuePair<Guid, (string, List<string>, List<int>, List<Queries>)> keyValuePair in queriesUsedInDashBoard)
            {
                try
                {
                    Guid uniqueId = keyValuePair.Key;
                    String dashBoardName = keyValuePair.Value.Item1;
                    int? reportId = null;
                    Queries query = null;
                    String title = "";
                    for (int index = 0; index < keyValuePair.Value.Item4.Count(); index++)
                    {
                        try
                        {
                            query = keyValuePair.Value.Item4[index];
                            title = keyValuePair.Value.Item2[index];
                            int widgetId = keyValuePair.Value.Item3[index];
                            // Fresh per-query collections: groupings, aggregations, sorts and both
                            // filter kinds are never shared between queries. `subQueryDictionary`
                            // is passed on empty.
                            Dictionary<string, int> sortByDictionary = new Dictionary<string, int>();
                            List<string> groupyBy = new List<string>();
                            List<string> aggregation = new List<string>();
                            Dictionary<string, List<object>> easyFilterDictionary = new Dictionary<string, List<object>>();
                            Dictionary<string, List<object>> filterDictionary = new Dictionary<string, List<object>>();
                            List<Attribute> attribute = new();
                            Dictionary<string, List<object>> subQueryDictionary = new Dictionary<string, List<object>>();
                            // True when the query has a `reportModel`; such queries are scored
                            // from their saved report config rather than from the collected
                            // projections.
                            bool logic = false;
                            if (query.reportModel != null)
                            {
                                if (query.reportModel.attributeObjects != null && query.reportModel.attributeObjects.sortAttribute != null) {
                                    attribute.AddRange(query.reportModel.attributeObjects.sortAttribute);
                                }
                                logic = true;
                            }
                            // Only the first non-null projection shape contributes attributes, in
                            // the order `categorical_v2`, `categorical`, `single`. Sort attributes
                            // from `reportModel` are added before them.
                            if (query.categorical_v2 != null)
                            {
                                if(query.categorical_v2.projections.value!=null)
                                    attribute.AddRange(query.categorical_v2.projections.value);
                                if(query.categorical_v2.projections.xAxis!=null)
                                    attribute.AddRange(query.categorical_v2.projections.xAxis);
                                if(query.categorical_v2.projections.yAxis!=null)
                                    attribute.AddRange(query.categorical_v2.projections.yAxis);
                            }
                            else if (query.categorical != null)
                            {
                                if (query.categorical.projections != null && query.categorical.projections.column != null)
                                    attribute.AddRange(query.categorical.projections.column);
                            }
                            else if (query.single != null)
                            {
                                if (query.single.projections != null && query.single.projections.column != null)
                                    attribute.AddRange(query.single.projections.column);
                            }
                            // Converted filters are merged by key, so two filters on the same key
                            // append their values into one list.
                            if (query.filters != null)
                            {
                                Dictionary<string, List<object>> filterDic = DbPerformance.convertDefaultFilterToFilters(query.filters);
                                foreach (KeyValuePair<string, List<object>> kv in filterDic)
                                {
                                    if(!filterDictionary.ContainsKey(kv.Key))
                                        filterDictionary[kv.Key] = new List<object>();
                                    filterDictionary[kv.Key].AddRange(kv.Value);
                                }
                                
                            }
                            reportId = query.report?.reportId;
                            // Skips queries that would score nothing: no attributes, no filters
                            // and not report-backed.
                            if (attribute.Count() == 0 && filterDictionary.Count()==0 && !logic)
                            {
                                continue;
                            }
                            // The query's own report id wins unless it is null or 0. In that case
                            // `dataSourceId` is looked up in the dashboard map; an id absent from
                            // the map throws and is logged by the catch below.
                            if (dataSourceIdToReportIdInDashboard.ContainsKey(uniqueId))
                            {
                                reportId = (!reportId.HasValue || reportId.Value == 0) ? (int?)dataSourceIdToReportIdInDashboard[uniqueId][query.dataSourceId] : reportId;
                            }
                            // A null report id passes this check and throws at the `(int)` cast
                            // further down, which the catch logs and counts.
                            if (reportId.HasValue && reportId == 0) {
                                Log.Info("No reportId is found "); 
                                continue;
                            }
                            ReportConfig reportConfig = ReportConfigCache.Get((int)reportId, 0);
                            string persistentModleName = reportConfig.persistentModel;
                            if (easyFiltersForDashboard.ContainsKey(uniqueId))
                            {
                                // Only easy-filter rules whose `objectName` matches this report's
                                // persistent model apply; rules for other models are ignored for
                                // this query.
                                Dictionary<string, List<object>> easyFilterConfigIds = convertReportRuleToFilters(easyFiltersForDashboard[uniqueId].Where(x => x.objectName.Equals(persistentModleName)).ToList());
                                foreach (KeyValuePair<string, List<object>> kv in easyFilterConfigIds)
                                {
                                    if (!easyFilterDictionary.ContainsKey(kv.Key))
                                        easyFilterDictionary[kv.Key] = new();
                                    easyFilterDictionary[kv.Key].AddRange(kv.Value);
                                }
                            }
                            // Fills `groupyBy`, `aggregation` and `sortByDictionary` from the
                            // collected attributes, resolving attribute names against this report
                            // id.
                            getGroupAggregateAndSortOptionFromAttributeList(attribute, (int)reportId, ref groupyBy, ref aggregation, ref sortByDictionary);
                            // Report-backed queries are scored from the report, with the collected
                            // sorts overriding the config's `sortBy` only when at least one was
                            // found. Other queries build a `DbPerformance` from the collected
                            // parts and the report's persistent model type.
                            ReportScoreNew reportScores1 = logic ? createDbPerformanceForReportId((int)reportId, sortByDictionary.Count() > 0 ? sortByDictionary : reportConfig.sortBy).getReposcoreNew()  : new DbPerformance(sortByDictionary, easyFilterDictionary, filterDictionary, groupyBy, aggregation, subQueryDictionary, ReportConfigCache.GetPersistentModelTypeForFullName(reportConfig.persistentModel, true), reportConfig.reportId, reportConfig.reportId).getReposcoreNew();
                            if (!reportScores.ContainsKey(uniqueId))
                                reportScores[uniqueId] = new List<ReportScoreNew>();
                            if (!DashBoardToQueries.ContainsKey(uniqueId))
                                DashBoardToQueries[uniqueId] = new List<string>();
                            reportScores[uniqueId].Add(reportScores1);
                            CustomDashBoardScore customDashBoardScore = new CustomDashBoardScore();
                            // Every row gets a new Guid, which is its primary key and the basis of
                            // its equality.
                            customDashBoardScore.uniqueId = RandomUtil.Guid();
                            customDashBoardScore.queryId = query.uid;
                            customDashBoardScore.dashBoardName = dashBoardName;
                            customDashBoardScore.widgetTitle = title;
                            customDashBoardScore.widgetSatus = reportScores1.reportStatus.ToString();
                            // Net score is positive minus negative; for example, positive 30 and
                            // negative 10 give 20.
                            customDashBoardScore.score = reportScores1.positiveScore - reportScores1.negativeScore;
                            customDashBoardScore.scorePercentage = reportScores1.scoredPercentage;
                            customDashBoardScore.totalScore = reportScores1.totalScore;
                            // Records the sort actually used. Report-backed queries with no
                            // collected sorts show the config's `sortBy`; all others show the
                            // collected dictionary.
                            customDashBoardScore.sortBy = (logic && sortByDictionary != null && sortByDictionary.Count() == 0) ? reportConfig.sortBy.ToJsonString(false) : sortByDictionary.ToJsonString(false);
                            customDashBoardScore.easyFilter = easyFilterDictionary.ToJsonString(false);
                            // For report-backed queries the stored filter, grouping, aggregation
                            // and sub-query text come from the report config, since those are what
                            // were scored.
                            customDashBoardScore.filter = logic ? reportConfig.filters.ToJsonString(false) : filterDictionary.ToJsonString(false);
                            customDashBoardScore.groupyBy = logic ? reportConfig.groupBy.ToJsonString(false) : groupyBy.ToJsonString(false);
                            customDashBoardScore.agg = logic ? reportConfig.aggreagateColumns.ToJsonString(false) : aggregation.ToJsonString(false);
                            customDashBoardScore.subQuery = logic ? reportConfig.subQuery.ToJsonString(false) : subQueryDictionary.ToJsonString(false);
                            customDashBoardScore.peristentName = reportConfig.persistentModel;
                            customDashBoardScore.reportId = reportConfig.reportId;
                            customDashBoardScore.widgetId = widgetId;
                            // Contributions are joined as "Key:Value" pairs separated by ", ", for
                            // example "A:3, B:5"; the first pair is written without a separator.
                            if (reportScores1.actualScoreContribution != null)
                            {
                                foreach (KeyValuePair<IndexSuggestionType, int> keyValueSugg in reportScores1.actualScoreContribution)
                                {
                                    if (customDashBoardScore.actualScoreContribution.IsNullOrEmpty())
                                        customDashBoardScore.actualScoreContribution = keyValueSugg.Key + ":" + keyValueSugg.Value;
                                    else
                                    {
                                        customDashBoardScore.actualScoreContribution = customDashBoardScore.actualScoreContribution + ", " + keyValueSugg.Key + ":" + keyValueSugg.Value;
                                    }
                                }
                            }
                            if (reportScores1.positiveScoreContribution != null)
                            {
                                foreach (KeyValuePair<string, int> key in reportScores1.positiveScoreContribution)
                                {
                                    if (customDashBoardScore.positiveScoreContribution.IsNullOrEmpty())
                                        customDashBoardScore.positiveScoreContribution = key.Key + ":" + key.Value;
                                    else
                                    {
                                        customDashBoardScore.positiveScoreContribution = customDashBoardScore.positiveScoreContribution + ", " + key.Key + ":" + key.Value;
                                    }
                                }
                            }
                            if (reportScores1.negativeScoreContribution != null)
                            {
                                foreach (KeyValuePair<string, int> keyValuePair1 in reportScores1.negativeScoreContribution)
                                {
                                    if (customDashBoardScore.negativeScoreContribution.IsNullOrEmpty())
                                        customDashBoardScore.negativeScoreContribution = keyValuePair1.Key + ":" + keyValuePair1.Value;
                                    else
                                    {
                                        customDashBoardScore.negativeScoreContribution = customDashBoardScore.negativeScoreContribution + ", " + keyValuePair1.Key + ":" + keyValuePair1.Value;
                                    }
                                }
                            }
                            // Each suggested index key is followed by "; ". Concatenating onto the
                            // initially null property yields just the appended text, because
                            // string concatenation treats null as empty.
                            if (reportScores1.suggestedIndexQuery != null)
                            {
                                foreach (KeyValuePair<string, List<(string, IndexSuggestionType, int)>> keyValueIndexSugg in reportScores1.suggestedIndexQuery)
                                {
                                    customDashBoardScore.indexSuggestions = customDashBoardScore.indexSuggestions + keyValueIndexSugg.Key + "; ";
                                }
                            }
                            // Each suggestion is followed by ", ", so the stored text ends with a
                            // trailing separator.
                            if (reportScores1.getSuggestions() != null)
                            {
                                foreach (String sugg in reportScores1.getSuggestions())
                                {
                                    customDashBoardScore.suggestions = customDashBoardScore.suggestions + sugg + ", ";
                                }
                            }
                            DashBoardToQueries[uniqueId].Add(title);
                            // The row is inserted immediately, so rows for queries scored before a
                            // later failure remain stored.
                            DBService.Insert(customDashBoardScore, false);
                        }
                        catch (Exception e)
                        {
                            // `count++` inside the message both numbers the log entry and raises
                            // the failure count returned by this method.
                            Log.Exception(e, "Exception message" + dashBoardName + "," + title + "," + (count++));
                            Log.Info("reportId is : " + reportId.GetValueOrDefault()
                                    + "query is :" + query?.ToJsonString(false));

                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                    count++;
                }
            }
            Log.Info("The result scores for dashboard is " + reportScores.ToJsonString(false));
            Log.Info("The wiget names is " + DashBoardToQueries.ToJsonString(false));
            return count;
        }

        /// <summary>
        /// Splits attributes into aggregations and group-bys as "attributeName:aggregationType"
        /// strings, and records a sort direction per attribute name. Attributes unknown for the
        /// report are logged and skipped. A later attribute with the same name overwrites an
        /// earlier sort value.
        /// </summary>
        public static void getGroupAggregateAndSortOptionFromAttributeList(List<Attribute> attributeList, int reportId, ref List<string> groupby, ref List<string> aggregation, ref Dictionary<string, int> sortOption)
        {
            foreach (Attribute attribute in attributeList)
            {
                Attributes attributes = AttributesCache.GetAttributeInfo(reportId, (int)attribute.attributeId);
                if (attributes == null)
                {
                    Log.Info($"Attribute is null for report {reportId} and {attribute.attributeId}");
                    continue;
                }
                // Any non-empty type other than "groupBy" (case-insensitive) is an aggregation,
                // for example "amount:sum". "groupBy" and empty types group, giving
                // "status:groupBy" or "status:".
                if (!attribute.aggregationType.IsNullOrEmpty() && !attribute.aggregationType.Equals("groupBy", StringComparison.OrdinalIgnoreCase))
                {
                    aggregation.Add(attributes.attributeName + ":" + attribute.aggregationType);
                }
                else
                {
                    groupby.Add(attributes.attributeName + ":" + attribute.aggregationType);
                }
                if (attribute.sortValue != 0) sortOption[attributes.attributeName] = attribute.sortValue;
            }
        }

        /// <summary>
        /// Persisted result of scoring one dashboard query; the members are virtual, as NHibernate
        /// needs them to be to create proxies.
        /// </summary>
        public class CustomDashBoardScore
        {
            public virtual string dashBoardName { get; set; }
            public virtual string widgetTitle { get; set; }
            public virtual int reportId { get; set; }

            public virtual string queryId { get; set; }
            public virtual Guid uniqueId { get; set; }
            public virtual string suggestions { get; set; }
            public virtual string indexSuggestions { get; set; }
            public virtual string widgetSatus { get; set; }
            public virtual string positiveScoreContribution { get; set; }
            public virtual string actualScoreContribution { get; set; }
            public virtual string negativeScoreContribution { get; set; }
            public virtual int totalScore { get; set; }
            public virtual string groupyBy { get; set; }
            public virtual string sortBy { get; set; }
            public virtual string filter { get; set; }
            public virtual string easyFilter { get; set; }
            public virtual string subQuery { get; set; }
            public virtual string agg { get; set; }
            public virtual string peristentName { get; set; }
            public virtual int widgetId { get; set; }

            public virtual int scorePercentage { get; set; }
            public virtual int score { get; set; }
            /// <summary>
            /// Hash and equality use only `uniqueId`, so two rows compare equal exactly when their
            /// Guids match, whatever their other fields.
            /// </summary>
            public override int GetHashCode() => uniqueId.GetHashCode();

            public override bool Equals(object reportScore)
            {
                if (reportScore is CustomDashBoardScore dashBoardScore)
                {
                    return dashBoardScore.uniqueId.Equals(this.uniqueId);
                }
                else
                    return false;

            }
        }

        /// <summary>
        /// NHibernate by-code mapping of `CustomDashBoardScore` to a table whose name combines
        /// `ReportScore.TablePrefix` with the underscore form of the class name.
        /// </summary>
        public class CustomDashBoardScoreMap : ClassMapping<CustomDashBoardScore>
        {
            public static string tableName = $"{ReportScore.TablePrefix}{StringUtil.CamelCaseToUnderscroreCase(typeof(CustomDashBoardScore).Name)}";
            public CustomDashBoardScoreMap()
            {
                Table(tableName);
                // The Guid key is assigned in code before insert, and
                // `GetCustomDashboardReportScore` sets it for every row.
                Id<Guid>(x => x.uniqueId);

                // Free-text and serialized columns are sized to `DB.CHAR_MAX_SIZE`; `widgetSatus`,
                // `queryId` and the numeric columns use default mapping.
                Property(x => x.dashBoardName,
                    mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.widgetTitle, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.suggestions, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.indexSuggestions, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.widgetSatus);
                Property(x => x.positiveScoreContribution, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.actualScoreContribution, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.negativeScoreContribution, mapping =>
                {
                    mapping.Length(DB.CHAR_MAX_SIZE);
                });
                Property(x => x.score);
                Property(x => x.totalScore);
                Property(x => x.scorePercentage);
                Property(x => x.reportId);
                Property(x => x.queryId);
                Property(x => x.widgetId);
                Property(x => x.sortBy, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.groupyBy, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.subQuery, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.agg, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.easyFilter, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.filter, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
                Property(x => x.peristentName, mapping => { mapping.Length(DB.CHAR_MAX_SIZE); });
            }
        }
    }
}
