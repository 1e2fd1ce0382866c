/*
 * Scores how well database indexes serve a report's query shape (sort, group-by or aggregation,
 * filters, easy filters, subqueries and view joins) and turns gaps into index suggestions or
 * CREATE INDEX statements. getReposcoreNew scores the dictionaries given to the long constructor
 * into a ReportScoreNew, which PerformanceStats flattens. calculateAndExportReportScore reads the
 * cached report config into a ReportScoreDetails and a CSV row. Every instance shares static
 * caches: tableStats holds per-table columns and indexes read from the PostgreSQL catalogs,
 * AdvanceReportScoring gathers suggestions across reports, and indexCreator keeps per-report
 * column lists. PutTableIndexDetails must fill tableStats before any lookup, and batch runs clear
 * stored rows, score, then export.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Dashboard;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources.ExcelSource;
using Zalmevan.ProductCore.NewDBperformance;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using CsvHelper;
using Newtonsoft.Json;
using NHibernate.Persister.Entity;
using NHibernate.Transform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.NewDbperformace
{
    /// <summary>
    /// Each instance carries the scoring state of one report run: parsed criteria, running scores
    /// and a ReportScoreNew accumulator. Static members are process-wide caches that every instance
    /// reads and writes. Create a fresh instance for each scoring because the instance fields are
    /// only ever added to, never reset.
    /// </summary>
    public class DbPerformance
    {
        /// <summary>
        /// The numeric values equal the percentage thresholds that getReposcoreNew applies through
        /// literal comparisons (100, 80, 50, 25). default(ReportStatus) is bad because bad is the
        /// member with value 0.
        /// </summary>
        public enum ReportStatus
        {
            Excellent = 100,
            Good = 80,
            Statisfactory = 50,
            belowAverage = 25,
            bad = 0
        }

        /// <summary>
        /// Used as keys for per-criterion contributions, as the tag inside suggestion tuples and as
        /// the per-index usage counter key. ExportReportScoreNew counts SORT and JOIN tuples
        /// separately when it aggregates suggestions.
        /// </summary>
        public enum IndexSuggestionType
        {
            JOIN,
            SORT,
            FILTER,
            EASYFILTER,
            SUBQUERY,
            PREAGGREGATION
        }

        /// <summary>
        /// Flat result object returned by getPerformancScore and getDashBoardPerformanceScore. The
        /// parameterless constructor gives an all-default instance when scoring throws: status is
        /// then bad, every collection is null and every number is 0.
        /// </summary>
        public class PerformanceStats
        {
            public int reportId;

            public string peristentModel;

            public ReportStatus status;

            /// <summary>
            /// Text form of status through the enum's ToString, for example "Good" or
            /// "belowAverage".
            /// </summary>
            public string reportStatus { get { return status.ToString(); } }

            public Dictionary<string, int> totalScoreContrtibution;

            public Dictionary<string, int> actualScoreContribution;

            /// <summary>
            /// Inverted form of ReportScoreNew.suggestedIndexQuery. Here the key is a table name
            /// and the value lists the index suffix queries (" on table ( cols ) ") suggested for
            /// that table.
            /// </summary>
            public Dictionary<string, List<string>> suggestedIndexQuery;

            public List<string> indexUsed;

            /// <summary>
            /// True only when the percentage came out below 25. A default-constructed instance also
            /// reports true, because its status defaults to bad.
            /// </summary>
            public bool isPoorCondition { get { return status == ReportStatus.bad; } }

            public List<string> suggestion;

            public int totalScore;

            public int positiveScoreEarned;

            public int negativeScoreEarned;

            /// <summary>
            /// Adds the two stored values as they are. getReposcoreNew stores the negative part as
            /// a non-negative penalty amount.
            /// </summary>
            public int netScore { get { return positiveScoreEarned + negativeScoreEarned; } }

            public Dictionary<string, string> similarIndexes;

            public Dictionary<string, string> availableIndex;

            public int scorePercentage;

            public int exectionTimeInMs;

            public PerformanceStats()
            {

            }

            /// <summary>
            /// Copies the scalar results and regroups suggestions by table. Dictionaries and lists
            /// are assigned by reference, so later changes to the source ReportScoreNew show
            /// through here.
            /// </summary>
            public PerformanceStats(ReportScoreNew reportScoreNew)
            {
                this.reportId = reportScoreNew.reportId;

                this.peristentModel = reportScoreNew.persistentName;

                this.status = reportScoreNew.reportStatus;

                this.totalScoreContrtibution = reportScoreNew.overAllScoreContribution;

                this.actualScoreContribution = reportScoreNew.positiveScoreContribution;

                if (reportScoreNew.suggestedIndexQuery != null)
                {
                    try
                    {
                        this.suggestedIndexQuery = new Dictionary<string, List<string>>();

                        foreach (var val in reportScoreNew.suggestedIndexQuery)
                        {
                            string queryPath = val.Key;

                            // Takes the table name of the first tuple whose score gain is
                            // non-zero. Example: [("orders",SORT,0),("customers",JOIN,20)] yields
                            // "customers". When every gain is 0, FirstOrDefault returns the
                            // default tuple, whose Item1 is null, and that suffix query is
                            // dropped.
                            string firstCaseThatIndexShouldCreate = val.Value.Where(x => x.Item3 != 0).FirstOrDefault().Item1;

                            if (firstCaseThatIndexShouldCreate != null)
                            {
                                // Several suffix queries for the same table collect under one key
                                // in the order the source dictionary yields them.
                                if (!this.suggestedIndexQuery.ContainsKey(firstCaseThatIndexShouldCreate)) this.suggestedIndexQuery[firstCaseThatIndexShouldCreate] = new List<string>();

                                this.suggestedIndexQuery[firstCaseThatIndexShouldCreate].Add(queryPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while regrouping is logged and not rethrown.
                        // suggestedIndexQuery keeps the entries added before the failure, and the
                        // remaining fields are still copied.
                        Log.Exception(ex);
                    }
                }

                // Null when no index usage was recorded. Otherwise it holds the index names in the
                // dictionary's enumeration order; the per-criterion counts are not copied.
                this.indexUsed = reportScoreNew.indexUsed?.Values?.Select(x => x.IndexName).ToList();

                this.suggestion = reportScoreNew.suggestions;

                this.totalScore = reportScoreNew.totalScore;

                this.positiveScoreEarned = reportScoreNew.positiveScore;

                this.negativeScoreEarned = reportScoreNew.negativeScore;

                similarIndexes = reportScoreNew.similarIndex;

                availableIndex = reportScoreNew.availableIndex;

                scorePercentage = reportScoreNew.scoredPercentage;

            }
        }

        /// <summary>
        /// Accumulator filled by getReposcoreNew and the scoring helpers it calls. Each collection
        /// is created lazily on its first add, so a criterion that never contributed leaves its
        /// collection null. ExportReportScoreNew writes "-" for those.
        /// </summary>
        public class ReportScoreNew
        {

            public int uniqueId { get; set; }
            public int reportId { get; set; }
            public int positiveScore { get; set; }

            public string persistentName { get; set; }
            public int negativeScore { get; set; }
            public int totalScore { get; set; }

            public ReportStatus reportStatus { get; set; }

            public bool isInPoorCondtion { get { return reportStatus == ReportStatus.bad; } }

            /// <summary>
            /// Statement label mapped to the maximum points that criterion can give, for example
            /// "SORT" to 40. The points actually earned go into actualScoreContribution.
            /// </summary>
            public Dictionary<string, int> positiveScoreContribution { get; set; }
            public Dictionary<string, int> negativeScoreContribution { get; set; }

            /// <summary>
            /// Points earned per criterion, set by addActualPositviveContribution. A second add for
            /// the same type replaces the first value rather than summing.
            /// </summary>
            public Dictionary<IndexSuggestionType, int> actualScoreContribution { get; set; }

            public Dictionary<string, int> overAllScoreContribution { get; set; }

            public int scoredPercentage { get; set;}

            public List<string> suggestions { get; set; }

            private List<string> mostlyGoingToBeUsedIndexNames { get; set; }

            /// <summary>
            /// The key is the index suffix query built by getSuffixIndexQuery. Each tuple holds
            /// (table, criterion, score gain if the index existed), so one suffix suggested by
            /// several criteria keeps one tuple per suggestion.
            /// </summary>
            public Dictionary<string, List<(string,IndexSuggestionType,int)>> suggestedIndexQuery { get; set; }

            public Dictionary<string, IndexUsed> indexUsed { get; set; }

            public Dictionary<string, string> similarIndex { get; set; }

            public Dictionary<string, string> availableIndex { get; set; }

            /// <summary>
            /// Lazily creates both levels and appends. Calling twice with the same suffix and the
            /// same arguments stores two identical tuples; nothing is deduplicated.
            /// </summary>
            public void addSuggestedQuery (string tableName, string suffixIndexQuery, IndexSuggestionType indexSuggestion, int score = 0)
            {
                if (suggestedIndexQuery == null) suggestedIndexQuery = new Dictionary<string, List<(string, IndexSuggestionType, int)>>();

                if (!suggestedIndexQuery.ContainsKey(suffixIndexQuery)) suggestedIndexQuery[suffixIndexQuery] = new List<(string, IndexSuggestionType, int)>();

                suggestedIndexQuery[suffixIndexQuery].Add((tableName, indexSuggestion, score));
            }

            /// <summary>
            /// Plain overwrite by key, so the last contribution recorded under a label wins.
            /// </summary>
            public void addPositiveScoreContribution(string statement, int scoreContribution)
            {
                if(positiveScoreContribution == null) positiveScoreContribution = new Dictionary<string, int>();

                positiveScoreContribution[statement] = scoreContribution;
            }

            public void addActualPositviveContribution(IndexSuggestionType indexSuggestionType, int scoreContribution)
            {
                if(actualScoreContribution == null) actualScoreContribution = new Dictionary<IndexSuggestionType, int>();
                actualScoreContribution[indexSuggestionType] = scoreContribution;
            }

            public void addNegativeScoreContribution(string statememt, int scoreContribution)
            {
                if (negativeScoreContribution == null) negativeScoreContribution = new Dictionary<string, int>();

                negativeScoreContribution[statememt] = scoreContribution;
            }

            /// <summary>
            /// Appends without deduplication. The list is private and only written here.
            /// </summary>
            public void addMostlyGoingTobeUsedIndex(string indexName)
            {
                if (mostlyGoingToBeUsedIndexNames == null) mostlyGoingToBeUsedIndexNames = new List<string>();

                mostlyGoingToBeUsedIndexNames.Add(indexName);
            }

            /// <summary>
            /// Creates the IndexUsed entry on first sight of an index name, then increments that
            /// index's counter for the given criterion.
            /// </summary>
            public void updateIndexStats(IndexSuggestionType indexSuggestionType, string indexName)
            {
                if (indexUsed == null) indexUsed = new Dictionary<string, IndexUsed>();

                if (!indexUsed.ContainsKey(indexName)) indexUsed[indexName] = new IndexUsed(indexName);

                indexUsed[indexName].updateIndexUsedCount(indexSuggestionType);
            }

            /// <summary>
            /// Converts the index names the scoring helpers recorded in a ReportScoreDetails into
            /// indexUsed counts. Sort contributes its single name. Filter names are deduplicated
            /// first. Join names are not, so a join index recorded twice counts 2 under JOIN.
            /// Easy-filter, group-by and subquery names are not carried over.
            /// </summary>
            public void addIndexUsedFromOldREportScore(ReportScoreDetails reportScore)
            {
                var mappedIndex = new Dictionary<IndexSuggestionType, List<string>>();

                if (!string.IsNullOrEmpty(reportScore.indexNameSortBy)) mappedIndex[IndexSuggestionType.SORT] = new List<string> { reportScore.indexNameSortBy };

                if (reportScore.indexNameFilter?.Count > 0) mappedIndex[IndexSuggestionType.FILTER] = reportScore.indexNameFilter.Distinct().ToList();

                if (reportScore.indexNameJoin?.Count > 0) mappedIndex[IndexSuggestionType.JOIN] = new List<string>(reportScore.indexNameJoin);

                foreach (KeyValuePair<IndexSuggestionType, List<string>> values in mappedIndex)
                {
                    IndexSuggestionType indexType = values.Key;

                    foreach(string now in values.Value)
                    {
                        updateIndexStats(indexType, now);
                    }
                }
            }

            public void addSuggestions(string suggestions)
            {
                if(this.suggestions == null) this.suggestions = new List<string>();

                this.suggestions.Add(suggestions);
            }

            public List<string> getSuggestions() { 
            
                return suggestions;
            }
        }

        /// <summary>
        /// Usage counter for one index: how many times each criterion chose it during a scoring
        /// run.
        /// </summary>
        public class IndexUsed
        {
            string TableName { get; set; }
            public string IndexName { get; set; }

            public Dictionary<IndexSuggestionType,int> indexUsedCasesWithCount { get; set; }

            public IndexUsed(string indexName)
            {
                IndexName = indexName;
            }

            public void updateIndexUsedCount (IndexSuggestionType indexSuggestionType)
            {
                if (indexUsedCasesWithCount == null) indexUsedCasesWithCount = new Dictionary<IndexSuggestionType, int>();

                // GetValueOrDefault gives 0 for a missing key, so the first call stores 1 and each
                // later call adds 1.
                indexUsedCasesWithCount[indexSuggestionType] = indexUsedCasesWithCount.GetValueOrDefault(indexSuggestionType) + 1;
            }
        }

        /// <summary>
        /// Each export builds its path as this folder plus a backslash plus the file name.
        /// </summary>
        private static readonly string EXPORT_FILE_LOCATION = ProductFolder.tempRoot;


        private static readonly string INDEX_CREATIONSUGGESTION1_FILENAME = "IndexCreationSuggestion1.csv";

        private static readonly string INDEX_CREATIONSUGGESTION2_FILENAME = "IndexCreationSuggestion2.csv";
        private static readonly string TABLE_STATS_FILENAME = "tableIndexStats.csv";

        private static readonly string REPORTS_SCORE_FILENAME = "reoportScore.csv";
        /// <summary>
        /// Suggestion aggregate shared across all reports. The key is the table name concatenated
        /// directly with the comma-joined column list, so the same columns on the same table merge
        /// into one entry. checkorder and the Join branch of AddIndexColumn write to it; the CSV
        /// exports read it.
        /// </summary>
        public static IDictionary<string, PersitentUsageInReportDetails> AdvanceReportScoring = new ConcurrentDictionary<string, PersitentUsageInReportDetails>();

        /// <summary>
        /// Per-table cache keyed by lower-case table name, holding column names and an
        /// IndexDetailsList keyed by index name. PutTableIndexDetails adds an entry once; nothing
        /// in this class removes or refreshes an entry afterwards.
        /// </summary>
        public static IDictionary<string, TableDetails> tableStats = new ConcurrentDictionary<string, TableDetails>();

        /// <summary>
        /// Keeps the first ReportScoreDetails stored for each report id. Later runs for the same id
        /// are not written because of the ContainsKey check.
        /// </summary>
        public static IDictionary<int, ReportScoreDetails> reportStats = new ConcurrentDictionary<int, ReportScoreDetails>();

        /// <summary>
        /// Memo for isColumnIndexed, keyed as "reportId,columnName". false results are cached too.
        /// </summary>
        private static ConcurrentDictionary<string, bool> isColumnIndexCache = new ConcurrentDictionary<string, bool>();
        
        /// <summary>
        /// Guards the one-time load of view metadata. Some callers set it after loading, others
        /// before, so the order matters if the load throws.
        /// </summary>
        public static bool viewMetaDataLoaded = false;

        /// <summary>
        /// Process-wide failure counter for calculateAndExportReportScore. It is only incremented
        /// inside the log message and never reset here.
        /// </summary>
        private static int errorCount = 0;

        private string status;

        public static Dictionary<string, List<string>> reportJoinSuggestion = new Dictionary<string, List<string>>();
        /// <summary>
        /// A report's inner dictionary is replaced with an empty one at the start of each scoring
        /// run. calculateReportScoreAndCreateIndex replaces the whole outer dictionary, dropping
        /// every other report's entries. Keys may carry a third comma part holding a view
        /// resolution path.
        /// </summary>
        public static Dictionary<int, Dictionary<string, List<string>>> indexCreator = new Dictionary<int, Dictionary<string, List<string>>>();         //[reportid][table,criteriaType,[columnName]]

        /// <summary>
        /// Filled by the one-time reflection scan in checkIsPeriodicAggregationClass. Only the keys
        /// matter; the stored value is true.
        /// </summary>
        public static ConcurrentDictionary<string, bool> periodicAggregationClasses = new ConcurrentDictionary<string, bool>();

        private static bool isPeriodicAggrgeationTableCacheLoaded = false;

        private int uniqueId;

        private bool isView;

        /// <summary>
        /// The fields down to subQueryScore hold the points earned per criterion on the
        /// config-driven path and are summed into overallscore.
        /// </summary>
        private float joinScore = 0;

        private float penaltyScore = 0;
        /// <summary>
        /// Accumulates the maximum points of criteria the report does not use.
        /// updatePerformanceScores subtracts it so that absent criteria do not lower the report's
        /// grade.
        /// </summary>
        private float addONScore = 0;
        private float sortbyscore = 0;
        private scoreResult sortOrGroupByScore = null;


        private float groupbyscore = 0;

        private float filterscore = 0;

        private float easyfilterscore = 0;

        private float subQueryScore = 0;
        /// <summary>
        /// The static weights down to belowAverage drive getReposcoreNew. The sort criterion is
        /// worth between 25 and 40 points when an index helps; the filter criterion between 5 and
        /// 10.
        /// </summary>
        private static int sortMaxScore = 40;
        private static int sortMinScore = 25;

        private static int filterScoreMax = 10;

        private static int filterMinScore = 5;

        private static int easyFilterBoostScore = 5;

        private static int subQueryPenaltyScore = 15;

        private static int groupByOrAggregationHead = 50;

        /// <summary>
        /// Evaluates to (int)(0.8 * 50) = 40. This is the credit given to grouped or aggregated
        /// reports that read from pre-aggregated tables.
        /// </summary>
        private static int preAggregationBootScore = (int)(0.8 * groupByOrAggregationHead);

        private static int sortByHeadForGroupOrAggregationReport = 5;

        private static int ExecellentPercentage = 100;

        private static int GoodPercentage = 80;

        private static int Sastisfactory = 50;

        private static int JoinPenaltyScore = 10;
        private static int belowAverage = 25;

        /// <summary>
        /// Condition codes that getEligibleFilters accepts; each is compared directly with
        /// ReportRule.condition.
        /// </summary>
        public static HashSet<int> elgibleBtreeComparisonOperator = new HashSet<int> { 0, 3, 4, 5, 2, 21, 7, 23, 43, 42, 29 };

        private string actualTableName;

        /// <summary>
        /// Set to 10 when no index serves the sort. setScoreToReportDetails adds it to the negative
        /// score.
        /// </summary>
        private int sortPenalityScore = 0;

        /// <summary>
        /// Set to 20 when the join check fails. setScoreToReportDetails adds it to the negative
        /// score.
        /// </summary>
        private int joinPenaltyScore = 0;

        public List<ReportRule> filters;

        /// <summary>
        /// The four strings below are free-form " label : value" logs built by concatenation. They
        /// are copied to ReportScoreDetails for the CSV and are not parsed anywhere here.
        /// </summary>
        private string totalScoreContribution = "";

        private string actualScoreContribution = "";

        private string actualPositiveScoreContribution = "";

        private string actualNegativeScoreContribution = "";

        private IndexDetails indexStatsUpdateter;

        private ReportConfig reportConfig;

        private Type classType;

        /// <summary>
        /// sortBy and sortByOrder are parallel lists: the property names and their direction values
        /// (the same values prepareColumnNames checks for -1), taken from one dictionary's Keys and
        /// Values.
        /// </summary>
        private List<string> sortBy = new List<string>();

        private List<int> sortByOrder = new List<int>();

        private List<string> groupBy = new List<string>();

        private List<string> aggColumn = new List<string>();

        /// <summary>
        /// Easy-filter property names only. setQueryParametersFromReportConfig reads them from the
        /// keys of the "easyFilter" query parameter.
        /// </summary>
        private List<string> easyFilter = new List<string>();

        /// <summary>
        /// Subquery columns for the config-driven path. Only config entries whose first value is
        /// the empty string contribute their second value.
        /// </summary>
        private List<string> subQuery = new List<string>();

        private int reportId;

        public List<ReportRule> easyFilters;

        public Dictionary<string, List<object>> easyFilterDict;

        public Dictionary<string, List<object>> filterDict;

        private Dictionary<string, List<object>> subQueryDict = new Dictionary<string, List<object>>();

        private Dictionary<string, List<object>> filter = new Dictionary<string, List<object>>();

        private int sortCount = 0;

        /// <summary>
        /// Suffix added to the indexCreator keys built by checkorder, checkGroupByAndSortBy and
        /// CheckSortAndSubquery. It stays empty unless some other code assigns it.
        /// </summary>
        private string sortPathTracker = "";

        private string sortFirstColumnTableName = "";

        /// <summary>
        /// Per-instance copy of the maximum and threshold values. updatePerformanceScores and the
        /// subquery branch change excellentscore and the thresholds for this report only.
        /// </summary>
        private DbPerformanceConstants dbPerformanceConstants = new DbPerformanceConstants();

        /// <summary>
        /// Result record of the config-driven path. It also collects the names of the indexes each
        /// criterion chose.
        /// </summary>
        private ReportScoreDetails reportDetails = new ReportScoreDetails();

        private TableDetails tableDetail = new TableDetails();

        private List<string> tableNames = new List<string>();

        /// <summary>
        /// Set when the sort or group-by analysis decides the report needs an easy filter. If the
        /// report has none, 20 penalty points follow.
        /// </summary>
        private bool mandatoryEasyFilterBool = false;

        /// <summary>
        /// Every helper called during getReposcoreNew writes into this object. A second
        /// getReposcoreNew call on the same instance appends suggestions again to the same object.
        /// </summary>
        private ReportScoreNew reportScoreNew = new ReportScoreNew(); 

        /// <summary>
        /// Minimal constructor for the config-driven path and for isColumnIndex. Those callers set
        /// reportConfig, actualTableName and the criteria themselves before scoring.
        /// </summary>
        public DbPerformance(int reportId)
        {
            this.reportId = reportId;
        }

        /// <summary>
        /// Builds a scoring instance from the cached report config. Missing filter and aggregate
        /// maps become empty dictionaries; groupBy and subQuery are passed through as they are and
        /// may be null.
        /// </summary>
        public static DbPerformance createDbPerformanceForReportId(int reportId)
        {
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);

            var easyFilterDict = reportConfig.filters != null ? reportConfig.filters : new Dictionary<string, List<object>>();

            // Built only when queryParams is non-null, from the rules
            // GetReportRulesFromDefaultEasyFilters derives from the config. Each rule becomes an
            // alternating [condition, value] entry under its property name.
            Dictionary<string, List<object>> filterDict = reportConfig.queryParams != null ? convertReportRuleToFilters(IntermediateViewGenerator.GetReportRulesFromDefaultEasyFilters(reportConfig)) : new Dictionary<string, List<object>>();

            var groupBy = reportConfig.groupBy;

            Dictionary<string, int> sortOption = reportConfig.sortBy;

            var subQuery = reportConfig.subQuery;

            var aggColumns = reportConfig.aggreagateColumns != null ? reportConfig.aggreagateColumns : new Dictionary<string, string>();

            // In the constructor's positional order, the dictionary from the default easy-filter
            // rules lands in easyFilterDict and reportConfig.filters lands in filterDict. The
            // report id is passed as both uniqueId and reportId.
            return new DbPerformance(sortOption, filterDict, easyFilterDict, groupBy, aggColumns.Keys.ToList(), subQuery, ReportConfigCache.GetPersistentModelTypeForFullName(reportConfig.persistentModel), reportConfig.reportId, reportConfig.reportId);
        }

        /// <summary>
        /// Same as the one-argument form, except that the caller's sort options replace the
        /// config's sortBy. A null map gives empty sort lists.
        /// </summary>
        public static DbPerformance createDbPerformanceForReportId(int reportId, Dictionary<string, int> sortOption)
        {
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);

            var easyFilterDict = reportConfig.filters != null ? reportConfig.filters : new Dictionary<string, List<object>>();

            Dictionary<string, List<object>> filterDict = reportConfig.queryParams != null ? convertReportRuleToFilters(IntermediateViewGenerator.GetReportRulesFromDefaultEasyFilters(reportConfig)) : new Dictionary<string, List<object>>();

            var groupBy = reportConfig.groupBy;

            var subQuery = reportConfig.subQuery;

            var aggColumns = reportConfig.aggreagateColumns != null ? reportConfig.aggreagateColumns : new Dictionary<string, string>();


            return new DbPerformance(sortOption, filterDict, easyFilterDict, groupBy, aggColumns.Keys.ToList(), subQuery, ReportConfigCache.GetPersistentModelTypeForFullName(reportConfig.persistentModel), reportConfig.reportId, reportConfig.reportId);
        }

        /// <summary>
        /// Any exception, whether in construction or scoring, is logged and turned into an empty
        /// PerformanceStats. Callers therefore get a bad status instead of an error.
        /// </summary>
        public static PerformanceStats getPerformancScore(int reportId, ReportDetails reportDetails)
        {
            PerformanceStats performanceStats;

            try
            {
                performanceStats = new PerformanceStats(createDbPerformanceForReportId(reportId, reportDetails.sortOptions, reportDetails.easyFilterForServer).getReposcoreNew());
            }
            catch(Exception ex)
            {
                Log.Exception(ex);

                performanceStats = new PerformanceStats();
            }

            return performanceStats;
        }

        /// <summary>
        /// Scores a dashboard request. The request's easy filters are the only filters; aggregated
        /// reports get no subquery. Sort options come from the sort values set on the group-by and
        /// aggregate columns.
        /// </summary>
        public static PerformanceStats getDashBoardPerformanceScore(GroupByAggregationRequestBodyFormat groubyAggregationRequestBody)
        {
            
            PerformanceStats performanceStats;

            try
            {
                var reportDetails = groubyAggregationRequestBody.reportDetails;

                var reportId = groubyAggregationRequestBody.reportDetails.reportId;

                var reportConfig = ReportConfigCache.Get(reportId);

                string persistentModelName = reportConfig.persistentModel;

                // The request's easy-filter rules fill the constructor's first filter slot; the
                // second slot gets an empty dictionary.
                var easyFilterDict = convertReportRuleToFilters(reportDetails.easyFilterForServer); 

                var groupByColumns = getGroupByOrAggregation(groubyAggregationRequestBody.groupByAggregation?.groupByColumns, persistentModelName);

                var aggregateColumns = getGroupByOrAggregation(groubyAggregationRequestBody.groupByAggregation?.aggregateColumns, persistentModelName);

                var sortByOption = groubyAggregationRequestBody.groupByAggregation != null ? getSortOptions(groubyAggregationRequestBody.groupByAggregation, persistentModelName) : new Dictionary<string, int>();

                // The persistent type is resolved with GetPersistentModelType here, whereas the
                // factory methods use GetPersistentModelTypeForFullName.
                var dbPerformance = new DbPerformance(sortByOption, easyFilterDict, new Dictionary<string, List<object>>(), groupByColumns, aggregateColumns, new Dictionary<string, List<object>>(), ReportConfigCache.GetPersistentModelType(reportConfig.persistentModel), reportId, reportId);

                performanceStats = new PerformanceStats(dbPerformance.getReposcoreNew());
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                performanceStats = new PerformanceStats();
            }
            
            return performanceStats;
            
        }

        /// <summary>
        /// Maps attribute ids to attribute names within the given persistent model. A null input
        /// list yields an empty list, which getReposcoreNew treats as no group-by.
        /// </summary>
        public static List<string> getGroupByOrAggregation(List<GroupByAggregationAttrObject> groupByorAggColumns, string persistentModelName)
        {
            var reportIndexColumns = new List<string>();

            if (groupByorAggColumns != null)
            {
                foreach (var column in groupByorAggColumns)
                {
                    reportIndexColumns.Add(AttributesCache.GetAttributeseName(column.attributeId, persistentModelName));
                }
            }

            
            return reportIndexColumns;
        }

        /// <summary>
        /// Group-by columns are added first and aggregate columns second. When the same attribute
        /// appears in both, the aggregate column's sort value is the one kept.
        /// </summary>
        public static Dictionary<string, int> getSortOptions(CustomGroupByAggregationObject customGroupByObject, string persitentModelName)
        {
            var sortOptions = new Dictionary<string, int>();

            addSortOptionFromGroupByORAggregateColumns(customGroupByObject.groupByColumns, sortOptions, persitentModelName);

            addSortOptionFromGroupByORAggregateColumns(customGroupByObject.aggregateColumns, sortOptions, persitentModelName);

            return sortOptions;
        }

        public static void addSortOptionFromGroupByORAggregateColumns(List<GroupByAggregationAttrObject> groupByAggregationAttrObjects, Dictionary<string, int> sortOptions, string persistentModelName)
        {
            if (groupByAggregationAttrObjects != null)
            {
                foreach (var column in groupByAggregationAttrObjects)
                {
                    // Columns whose sort value is None are left out. The stored int is the enum
                    // value, which prepareColumnNames checks for -1 to mark a descending column.
                    if (column.sortValue != Essentials.ReportChart.SortOrder.None) sortOptions[AttributesCache.GetAttributeseName(column.attributeId, persistentModelName)] = (int)column.sortValue;
                }
            }
        }
        /// <summary>
        /// Replaces easyFilterDict after construction. The rules derived from the default easy
        /// filters that the factory placed there are discarded in favour of the caller's rules.
        /// </summary>
        public static DbPerformance createDbPerformanceForReportId(int reportId, Dictionary<string, int> sortOptions, List<ReportRule> easyFilters)
        {
            var dbPerformance = createDbPerformanceForReportId(reportId, sortOptions);

            dbPerformance.easyFilterDict = convertReportRuleToFilters(easyFilters);

            return dbPerformance;
        }

        public static ReportScoreNew getReportScoreForReportId (int reportId, ReportDetails reportDetails)
        {
            return createDbPerformanceForReportId(reportId, reportDetails.sortOptions, reportDetails.easyFilterForServer).getReposcoreNew();
        }

        /// <summary>
        /// Batch run over every configured report on the config-driven path. The step order
        /// matters: deleting rows comes first so the exports' inserts do not duplicate this
        /// version, and exportReportScore fills tableStats and AdvanceReportScoring, which the
        /// three later exports read. An exception stops the remaining steps; it is logged and
        /// "Completed" is returned anyway.
        /// </summary>
        public static string GetReportsScore()
        {
            try
            {
                CleanTableData();
                if (!viewMetaDataLoaded)
                    DbPerformanceConstants.LoadMetaDetaFOrViews();
                // The flag is raised after the load, so the next call skips it. It is also raised
                // even though the load above ran only when the flag was false.
                viewMetaDataLoaded = true;

                exportReportScore();

                exportTableStats();

                exportIndexCreationSuggestion1();

                exportIndexCreationSuggestion2();
            }
            catch (Exception ex)
            {
                Log.Error($"the error is {ex}");
            }

            return "Completed";
        }
        /// <summary>
        /// Same sequence as the parameterless overload, limited to the given report ids. It returns
        /// a fixed hint string whatever the outcome.
        /// </summary>
        public static string GetReportsScore(List<int> reportIds)
        {
            try
            {
                CleanTableData();

                if (!viewMetaDataLoaded)
                    DbPerformanceConstants.LoadMetaDetaFOrViews();

                viewMetaDataLoaded = true;

                exportReportScore(reportIds);

                exportTableStats();

                exportIndexCreationSuggestion1();

                exportIndexCreationSuggestion2();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return "See the table Table index Suggestion 1";
        }

        /// <summary>
        /// Memoizes per report and column. isColumnIndex catches its own errors and returns false,
        /// so a transient failure is cached as false for that key for the life of the process.
        /// </summary>
        public static bool isColumnIndexed(int reportId, string columnName)
        {
            try
            {
                var key = reportId.ToString() + "," + columnName;

                if (isColumnIndexCache.ContainsKey(key)) return isColumnIndexCache[key];

                // The assignment expression both stores the value in the cache and returns it.
                return isColumnIndexCache[key] = isColumnIndex(reportId, new List<string> { columnName });

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }

        /// <summary>
        /// True only when some index on the table holding the first column lists exactly the
        /// prepared column names in the same order. Example: for a non-string property the prepared
        /// list is its converted column name, which must equal a single-column index; a string
        /// property becomes "lower(x)" and matches only an expression index on lower(x).
        /// </summary>
        public static bool isColumnIndex(int reportId, List<string> columnNames)
        {
            try
            {
                ReportConfig reportConfig = ReportConfigCache.Get(reportId);

                string tableName = PersistentManager.NHibernatePersistentManager.GetTableName(reportConfig.classType).ToLower();

                DbPerformance dbPerformance = new DbPerformance(reportId);

                dbPerformance.reportConfig = reportConfig;

                dbPerformance.actualTableName = tableName;

                bool isView = CheckIsView(tableName);

                // A view is expanded to its base tables; a mapped class yields its own table plus
                // those of mapped base classes.
                var tableNames = isView ? getTableNamesUsedInView(tableName) : GetTableName(reportConfig.classType);

                // Must run before the tableStats lookup below, because it loads index metadata for
                // any table not yet cached.
                PutTableIndexDetails(tableNames);

                string sortFirstColumnTableName = isView ? dbPerformance.getSortFirstColumnTableNameFromView(columnNames) : getSortFirstColumnTableNameFromTable(tableNames, columnNames?.First());

                // Called without sort orders, so no ".Desc" suffix is added and the comparison
                // ignores direction.
                columnNames = dbPerformance.prepareColumnNames(columnNames);

                // An empty prepared name comes from an entry of the form "prop," left when a view
                // column could not be resolved, and the result is then false.
                if (columnNames.Where(x => x.IsNullOrEmpty()).Count() > 0) return false;

                foreach (IndexDetails indexDetails in tableStats[sortFirstColumnTableName].IndexDetailsList.Values)
                {
                    if (columnNames.SequenceEqual(indexDetails.indexedColumnName)) return true;
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }
        /// <summary>
        /// Scores the given reports on the getReposcoreNew path, writes one CSV row per report and
        /// merges their index suggestions by suffix query. The merged suggestions replace this
        /// product version's rows in the first suggestion table. Returns the number of reports that
        /// threw, as a string.
        /// </summary>
        public static string ExportReportScoreNew(List<int> reportIds)
        {
            var FILE_TO_WRITE = EXPORT_FILE_LOCATION + @"\" + "ReportScoreNew.csv";
            // This local counter shadows the static errorCount, so failures here are counted per
            // call.
            int errorCount = 0;

            var suggestionPair = new Dictionary<string, IndexCreationSuggestion1>();

            // Clean already present data in Table for the same version
            using (var session = DBService.GetSession())
            {
                // List() only executes the DELETE; its result is ignored.
                session.CreateSQLQuery("delete from productcore_dbperformance_index_creation_suggestion1 where product_version = :productVersion").SetParameter("productVersion", InstallationConfig.productVersion).List();
            }

            if (!viewMetaDataLoaded)
                DbPerformanceConstants.LoadMetaDetaFOrViews();

            using (var outpuStreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outpuStreamWriter))
                {
                    csvWriter.WriteField($"ReportId");
                    csvWriter.WriteField($"ReportName");
                    csvWriter.WriteField($"Total Score");
                    csvWriter.WriteField($"Positive Score");
                    csvWriter.WriteField($"Negative Score");
                    csvWriter.WriteField($"Overall Score");
                    csvWriter.WriteField($"Total Positive Score Contribution");
                    csvWriter.WriteField($"Total Negatve Score Contribution");
                    csvWriter.WriteField($"Actual Score Contribution");
                    csvWriter.WriteField($"Score Percentage");
                    csvWriter.WriteField($"Report Status");

                    foreach (var id in reportIds)
                    {
                        // Ends the header row on the first pass and the previous report's row
                        // afterwards. A report that throws midway leaves its row short.
                        csvWriter.NextRecord();
                        try
                        {
                            var reportScore = createDbPerformanceForReportId(id).getReposcoreNew();
                            var reportConfig = ReportConfigCache.Get(id);

                            csvWriter.WriteField(id);
                            csvWriter.WriteField(reportConfig.reportName);
                            csvWriter.WriteField(reportScore.totalScore);
                            csvWriter.WriteField(reportScore.positiveScore);
                            csvWriter.WriteField(reportScore.negativeScore);
                            // Overall is the plain sum of the stored positive and negative values.
                            csvWriter.WriteField(reportScore.positiveScore + reportScore.negativeScore);

                            var positiveScoreContribtioncontributions = reportScore.positiveScoreContribution;

                            if (positiveScoreContribtioncontributions != null)
                            {
                                // Flattens the contribution dictionary into "label:value;" pairs,
                                // for example "SORT:40;FILTER:10;". A null dictionary writes "-".
                                var ousputString = new StringBuilder();

                                foreach (var positives in positiveScoreContribtioncontributions)
                                {
                                    ousputString.Append(positives.Key);
                                    ousputString.Append(":");
                                    ousputString.Append(positives.Value);
                                    ousputString.Append(";");
                                }

                                csvWriter.WriteField(ousputString.ToString());
                            }
                            else
                            {
                                csvWriter.WriteField("-");
                            }

                            var negativeScoreContribtion = reportScore.negativeScoreContribution;

                            if (negativeScoreContribtion != null)
                            {
                                var outputString = new StringBuilder();


                                foreach (var negative in negativeScoreContribtion)
                                {
                                    outputString.Append(negative.Key);
                                    outputString.Append(":");
                                    outputString.Append(negative.Value);
                                    outputString.Append(";");
                                }

                                csvWriter.WriteField(outputString.ToString());
                            }
                            else
                            {
                                csvWriter.WriteField("-");
                            }

                            var actualScoreContribtion = reportScore.actualScoreContribution;

                            if (actualScoreContribtion != null)
                            {
                                var outputString = new StringBuilder();

                                foreach (var scoreContributed in actualScoreContribtion)
                                {
                                    outputString.Append(scoreContributed.Key.ToString());
                                    outputString.Append(":");
                                    outputString.Append(scoreContributed.Value);
                                    outputString.Append(";");
                                }

                                csvWriter.WriteField(outputString.ToString());
                            }
                            else
                            {
                                csvWriter.WriteField("-");
                            }

                            int negatviveScore = reportScore.negativeScore;

                            csvWriter.WriteField(reportScore.scoredPercentage);
                            csvWriter.WriteField(reportScore.reportStatus);

                            if (reportScore.suggestedIndexQuery != null)
                            {
                                foreach (var item in reportScore.suggestedIndexQuery)
                                {
                                    var queryPath = item.Key;
                                    foreach (var itemState in item.Value)
                                    {
                                        (string tableName, IndexSuggestionType indexSuggestion, int addingScore) = itemState;

                                        // The first report to suggest a suffix creates the entry.
                                        // That report's table name and a fresh random GUID as the
                                        // index name are kept even when later reports suggest the
                                        // same suffix.
                                        if (!suggestionPair.ContainsKey(queryPath))
                                        {
                                            suggestionPair[queryPath] = new IndexCreationSuggestion1();
                                            suggestionPair[queryPath].PersistentName = tableName;
                                            suggestionPair[queryPath].ProductVersion = InstallationConfig.productVersion;
                                            // The quoted GUID is the index name, and the stored
                                            // suffix (" on table ( cols ) ") completes the CREATE
                                            // INDEX statement.
                                            suggestionPair[queryPath].IndexQuery = $@"Create Index ""{RandomUtil.Guid()}""" + queryPath;
                                        }

                                        // Gains add up across reports and criteria. Example:
                                        // report 7 suggesting a sort index worth 32 and report 9
                                        // the same index for a join worth 20 gives a total of 52,
                                        // a sort/group count of 1, a join count of 1 and an
                                        // affected count of 2.
                                        suggestionPair[queryPath].TotalScoreContribution += addingScore;
                                        if (indexSuggestion == IndexSuggestionType.SORT) suggestionPair[queryPath].ReportsAffectedBySortOrGroupby++;

                                        if (indexSuggestion == IndexSuggestionType.JOIN) suggestionPair[queryPath].ReportsAffectedByJoin++;

                                        suggestionPair[queryPath].ReportsAffectedCount++;

                                        var kv = suggestionPair[queryPath];

                                        // Appends "reportId:CRITERION:gain;" for each tuple, for
                                        // example "7:SORT:32;".
                                        kv.ReportIdAndContribution += id.ToString() + ":" + indexSuggestion.ToString() + ":" + addingScore + ";";
                                    }
                                }
                            }


                        }
                        catch (Exception ex)
                        {
                            errorCount++;
                            Log.Exception(ex, $"Error count is {errorCount} and ReportId is {id}");
                        }
                    }
                }
            }

            // Inserted after the CSV file is closed: one row per distinct suffix query.
            foreach (var item in suggestionPair)
            {
                DBService.Insert(item.Value);
            }

            return errorCount.ToString();
        }

        /// <summary>
        /// Loads view metadata at most once. This method raises the flag before the load, so a load
        /// that throws is not retried through this method.
        /// </summary>
        public static void loadMetadataForViews()
        {
            if (!viewMetaDataLoaded)
            {
                viewMetaDataLoaded = true;

                DbPerformanceConstants.LoadMetaDetaFOrViews();
            }
        }
        /// <summary>
        /// Reads AdvanceReportScoring, so it is meaningful only after scoring runs have filled it.
        /// Header and rows come from the IndexCreationSuggestion1 helpers.
        /// </summary>
        public static void exportIndexCreationSuggestion1()
        {
            var FILE_TO_WRITE = EXPORT_FILE_LOCATION + @"\" + INDEX_CREATIONSUGGESTION1_FILENAME;

            using (var outpuStreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outpuStreamWriter))
                {
                    IndexCreationSuggestion1.addHeadersForCsv(csvWriter);
                    IndexCreationSuggestion1.exportToCsv(csvWriter, AdvanceReportScoring);
                }
            }

        }

        /// <summary>
        /// Same as exportIndexCreationSuggestion1, but the IndexCreationSuggestion2 helpers lay out
        /// one row per report per suggestion.
        /// </summary>
        public static void exportIndexCreationSuggestion2()
        {
            var FILE_TO_WRITE = EXPORT_FILE_LOCATION + @"\" + INDEX_CREATIONSUGGESTION2_FILENAME;

            using (var outpuStreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outpuStreamWriter))
                {
                    IndexCreationSuggestion2.addHeadersForCsv(csvWriter);
                    IndexCreationSuggestion2.exportToCsv(csvWriter, AdvanceReportScoring);
                }
            }
        }

        /// <summary>
        /// Exports the tableStats cache, with per-index usage counters, through the TableStats
        /// helpers.
        /// </summary>
        public static void exportTableStats()
        {
            var FILE_TO_WRITE = EXPORT_FILE_LOCATION + @"\" + TABLE_STATS_FILENAME;

            using (var outpuStreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outpuStreamWriter))
                {
                    TableStats.addHeadersForCsv(csvWriter);
                    TableStats.exportToCsv(csvWriter, tableStats);
                }
            }

        }

        /// <summary>
        /// Scores every report in the inner dictionary that ReportConfigCache.reportsById holds
        /// under key 0, skipping id 0. Each report's row is written as it is scored.
        /// </summary>
        public static void exportReportScore()
        {

            Log.Info($"{ReportConfigCache.reportsById.Keys.First()}");

            // Indexes the outer dictionary with 0; that key must be present or this throws.
            Dictionary<int, ReportConfig> keys = ReportConfigCache.reportsById[0];

            List<int> reportIds = keys.Keys.ToList();


            Log.Info($"the key count {reportIds.Count}");

            var FILE_TO_WRITE = ProductFolder.tempRoot + @"\" + REPORTS_SCORE_FILENAME;

            using (var outputSttreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outputSttreamWriter))
                {
                    ReportScore.addHeadersForCsv(csvWriter);
                    foreach (var key in reportIds)
                    {
                        // A new instance per report keeps per-report fields from leaking between
                        // reports. The static caches are still shared.
                        if (key != 0) new DbPerformance(key).calculateAndExportReportScore(csvWriter);
                    }
                }
            }
        }

        public static void exportReportScore(List<int> reportIds)
        {
            var FILE_TO_WRITE = ProductFolder.tempRoot + @"\" + REPORTS_SCORE_FILENAME;

            using (var outputSttreamWriter = new StreamWriter(new FileStream(FILE_TO_WRITE, FileMode.OpenOrCreate), Encoding.UTF8))
            {
                using (var csvWriter = getCsvWriter(outputSttreamWriter))
                {
                    ReportScore.addHeadersForCsv(csvWriter);

                    foreach (var id in reportIds)
                    {
                        if (id != 0) new DbPerformance(id).calculateAndExportReportScore(csvWriter);
                    }
                }
            }
        }

        /// <summary>
        /// Scores one report on the config-driven path without writing CSV, then runs CREATE INDEX
        /// statements for the SortBy and Join column lists it recorded. The whole indexCreator
        /// dictionary is replaced first, which discards the entries of every other report.
        /// </summary>
        public static void calculateReportScoreAndCreateIndex(int reportId)
        {
            DbPerformance dbPerformance = new DbPerformance(reportId);

            if (!viewMetaDataLoaded)
                DbPerformanceConstants.LoadMetaDetaFOrViews();
            viewMetaDataLoaded = true;

            indexCreator = new Dictionary<int, Dictionary<string, List<string>>>();

            dbPerformance.calculateAndExportReportScore();

            // If scoring failed before registering this report's entry, this lookup throws;
            // calculateAndExportReportScore only logs its own errors.
            var criteriaTowidthTableList = indexCreator[reportId];

            // IndexCreator's value 1 selects the SortBy entries and value 6 the Join entries.
            IndexCreator(reportId);
            IndexCreator(reportId, 6);


        }

        #region Type 2 constructor
        /// <summary>
        /// Main constructor for getReposcoreNew. It splits the sort map into parallel key and
        /// direction lists; Keys and Values of one Dictionary enumerate in the same order, so index
        /// i of each belongs to the same column.
        /// </summary>
        public DbPerformance(Dictionary<string, int> sortByDict, Dictionary<string, List<object>> easyFilters, Dictionary<string, List<object>> filtersDict, List<string> groupby, List<string> aggColumn, Dictionary<string, List<object>> subquery, Type persistentType, int uniqueId, int reportId)
        {

            sortBy = sortByDict != null ? sortByDict.Keys.ToList() : new List<string>();

            sortByOrder = sortByDict != null ? sortByDict.Values.ToList() : new List<int>();

            easyFilterDict = easyFilters;

            filterDict = filtersDict;

            groupBy = groupby;

            this.aggColumn = aggColumn;

            subQueryDict = subquery;

            classType = persistentType;

            this.uniqueId = uniqueId;

            this.reportId = reportId;

            reportConfig = ReportConfigCache.Get(reportId);

            // Takes the mapped table name from NHibernate's class metadata and lower-cases it. A
            // type without mapping metadata makes the cast null and this line throws, which the
            // public callers catch.
            actualTableName = (PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(classType) as AbstractEntityPersister).TableName.ToLower();

            // Cut to 63 characters, the length PostgreSQL keeps for identifiers, so the name
            // matches catalog entries such as information_schema.views.
            actualTableName = actualTableName.Substring(0, Math.Min(63, actualTableName.Length));




        }
        #endregion
        /// <summary>
        /// Returns the accumulated score. The grouped/aggregated criterion and the sort criterion
        /// exclude each other. Filters and easy filters are scored together, a subquery adds a
        /// penalty, and view joins without full index coverage add 10 penalty points. totalscore
        /// gathers the maximum points of applicable criteria, and the percentage of positive minus
        /// penalty over that total sets the status.
        /// </summary>
        public ReportScoreNew getReposcoreNew()
        {
            int negativeScore = 0;

            int positiveScore = 0;

            string sortFirstColumnTableName = "";

            // Must happen before any helper that calls AddIndexColumn, because those write into
            // this report's entry and throw if it is missing.
            indexCreator[reportConfig.reportId] = new Dictionary<string, List<string>>();

            // Also loads the view's metadata as a side effect when the table turns out to be a
            // view.
            isView = CheckIsView(actualTableName);

            // The helpers called below record their chosen index names in this record; at the end
            // they become reportScoreNew.indexUsed.
            ReportScoreDetails reportScore = new ReportScoreDetails(); //For preserving old data for comparison

            reportScoreNew.reportId = reportId;
            reportScoreNew.uniqueId = uniqueId;
            reportScoreNew.persistentName = actualTableName;
            
            // Views are expanded to their base tables; a plain mapped class yields its table plus
            // any mapped base-class tables.
            var tableNames= isView ? getTableNamesUsedInView(actualTableName) : GetTableName(classType);

            this.tableNames = tableNames;

            // Loads column and index metadata for each table not yet cached. The tableStats
            // lookups below depend on it.
            PutTableIndexDetails(tableNames);

            int totalscore = 0;

            if (isView)
            {
                // For views only: any join column group on the base tables without a full index
                // costs 10 points and records a JOIN suggestion.
                if (!checkJoinConditionForView(reportScore, actualTableName))
                {
                    negativeScore += JoinPenaltyScore;

                    reportScoreNew.addNegativeScoreContribution("JoinPenaltyScore", JoinPenaltyScore);

                }
            }

            // Group-by or aggregation takes precedence, so sort is not scored at all for such
            // reports. The 50 maximum points can only be earned through pre-aggregated tables (40)
            // and indexed easy filters (at most 5).
            if (groupBy?.Count > 0 || aggColumn?.Count > 0)
            {
                totalscore += groupByOrAggregationHead;

                reportScoreNew.addPositiveScoreContribution("groupyOrAggregationHeadScore", groupByOrAggregationHead);

                if (checkIsAggregateTables(tableNames))
                {
                    reportScoreNew.addActualPositviveContribution(IndexSuggestionType.PREAGGREGATION, preAggregationBootScore);

                    positiveScore += preAggregationBootScore;

                }

                // Only an empty, non-null easy-filter map gives the suggestion. Otherwise easy
                // filters are scored with 5 for full index coverage and 5/2 = 2 (integer division)
                // for partial coverage.
                if (easyFilterDict?.Count == 0)
                {
                    reportScoreNew.addSuggestions($"Try to have dateFilter as easyFitler or Use PurRule or Periodic Aggregation for faster retrival");
                }
                else
                {
                    // Easy filters are passed as a filter dictionary, so the operator-aware filter
                    // overlap check is used for them.
                    int scoreForEasyFilter = (int)CheckFilterCiteria(easyFilterDict, tableNames, easyFilterBoostScore, easyFilterBoostScore/2, reportScore);

                    positiveScore += scoreForEasyFilter;

                    reportScoreNew.addActualPositviveContribution(IndexSuggestionType.EASYFILTER, scoreForEasyFilter);

                }

            }
            else if (sortBy?.Count > 0)
            {
                // Sort is worth 40 at most. checkSoryByColumnNew returns 40 for an index covering
                // every sort column in order, 25 plus a share for a partial prefix, and 0 when no
                // index starts with the first sort column.
                totalscore += sortMaxScore;

                // For views this resolves the sort entries to base columns and mutates sortBy in
                // place, appending ",baseColumn" to the entries it resolves; prepareColumnNames
                // later reads that second part.
                string sortByTableName = !isView ? getSortFirstColumnTableNameFromTable(tableNames, sortBy?.First()) : getSortFirstColumnTableNameFromView(sortBy);

                // The sort is scored only against indexes of the table that holds the first sort
                // column.
                var SortByResults = checkSoryByColumnNew(sortBy, tableStats[sortByTableName].IndexDetailsList.Values.ToList(), sortByTableName,sortMaxScore, sortMinScore, sortByOrder);

                reportScoreNew.addActualPositviveContribution(IndexSuggestionType.SORT, SortByResults.Item1);
                positiveScore += SortByResults.Item1;

                // Records the maximum available for sort; the points actually earned were stored
                // as the actual contribution just above.
                reportScoreNew.addPositiveScoreContribution(IndexSuggestionType.SORT.ToString(), sortMaxScore);

                // Item2 is true when some index scored; Item3 names that index, which is then
                // counted as used.
                if (SortByResults.Item2)
                {
                    tableStats[sortByTableName].IndexDetailsList[SortByResults.Item3].UpdateMostUsedIndexStats("sortBy");

                    reportScoreNew.addMostlyGoingTobeUsedIndex(SortByResults.Item3);

                    reportScoreNew.updateIndexStats(IndexSuggestionType.SORT, SortByResults.Item3);
                }
            }


            // Filters and easy filters are scored together as one criterion worth 10 at most and 5
            // for partial coverage. The local dictionary shadows the filter field.
            if (easyFilterDict?.Count > 0 || filterDict?.Count > 0)
            {
                totalscore += filterScoreMax;

                reportScoreNew.addPositiveScoreContribution(IndexSuggestionType.FILTER.ToString(), filterScoreMax);

                Dictionary<string, List<object>> filter = new Dictionary<string, List<object>>();

                if (easyFilterDict != null)
                {
                    foreach (KeyValuePair<string, List<object>> easyFilter in easyFilterDict)
                    {
                        if (!filter.ContainsKey(easyFilter.Key))
                        {
                            filter[easyFilter.Key] = new List<object>();
                        }

                        // For duplicate keys the value lists are concatenated. Example: easy
                        // {status:[c1,v1]} and filter {status:[c2,v2]} give status:[c1,v1,c2,v2];
                        // checkIsIndexSupportedFilterOperation reads the even positions as
                        // operators.
                        filter[easyFilter.Key].AddRange(easyFilter.Value);
                    }
                }

                if (filterDict != null)
                {
                    foreach (KeyValuePair<string, List<object>> FilterFilter in filterDict)
                    {
                        if (!filter.ContainsKey(FilterFilter.Key))
                        {
                            filter[FilterFilter.Key] = new List<object>();
                        }

                        filter[FilterFilter.Key].AddRange(FilterFilter.Value);
                    }
                }


                // The per-table scores are averaged; the result is truncated to int for both the
                // positive score and the recorded contribution.
                float scoreForFilters = CheckFilterCiteria(filter, tableNames, filterScoreMax, filterMinScore,reportScore);

                positiveScore += (int)scoreForFilters;

                reportScoreNew.addActualPositviveContribution(IndexSuggestionType.FILTER, (int)scoreForFilters);

            }

            if(subQueryDict?.Count > 0)
            {
                // checkSubQuery returns penalty points between 0 and 15: the full 15 for grouped
                // or aggregated subquery columns or columns spread over several tables, otherwise
                // 15 scaled by how many columns no index covers.
                int score = checkSubQuery(subQueryDict,tableNames);

                if(score != 0) reportScoreNew.addNegativeScoreContribution("SubqueryPenaltyScore", negativeScore);

                negativeScore += score;

                
            }

            reportScoreNew.positiveScore = positiveScore;

            reportScoreNew.negativeScore = negativeScore;

            int net = positiveScore - negativeScore;
            // No applicable criterion gives 100, or 50 when a penalty applied; otherwise (net /
            // total) * 100, truncated and floored at 0. Example: sort only, two sort columns with
            // an index matching the first gives 25 + 1 * 7.5 = 32.5, stored as 32; 32 / 40 = 80
            // percent, which is Good.
            int scorePercentage = totalscore == 0 ? negativeScore != 0 ? 50 : 100 : Math.Max((int)(((double)net / totalscore) * 100), 0);

            reportScoreNew.scoredPercentage = scorePercentage;

            var status = ReportStatus.bad;

            // The thresholds equal the ReportStatus values: 100 or more is Excellent, 80 to 99
            // Good, 50 to 79 Statisfactory, 25 to 49 belowAverage, and below 25 bad.
            if (scorePercentage >= 100) status = ReportStatus.Excellent;
            else if (scorePercentage >= 80) status = ReportStatus.Good;
            else if (scorePercentage >= 50) status = ReportStatus.Statisfactory;
            else if (scorePercentage >= 25) status = ReportStatus.belowAverage;


            reportScoreNew.totalScore = totalscore;

            reportScoreNew.reportStatus = status;

            // Moves the sort, filter and join index names recorded in the local record into
            // reportScoreNew.indexUsed.
            reportScoreNew.addIndexUsedFromOldREportScore(reportScore);

            return reportScoreNew;
        }

        /// <summary>
        /// True when any of the tables maps to a class that is a PuRule table, a periodic
        /// aggregation class or a crunched-stats target. Tables without a mapped class are skipped.
        /// </summary>
        public static bool checkIsAggregateTables(List<string> tableNames)
        {
            foreach (var entityName in tableNames)
            {
                string modelName = PersistentManager.NHibernatePersistentManager.GetClassForTableName(entityName);

                if (!modelName.IsNullOrEmpty() && (checkIsPuRuleTale(modelName) || checkIsPeriodicAggregationClass(modelName) || checkIsCrunchedStatsTable(modelName))) return true;
            }

            return false;
        }

        public static bool checkIsPuRuleTale(string classFullName)
        {
            if (PuRulesCache.puRuleTableConfigs.ContainsKey(classFullName)) { return true; }

            return false;
        }

        /// <summary>
        /// On its first call it scans every type in the loaded plugin assemblies to build the
        /// cache, then answers by key lookup. The flag is raised after the scan, so assemblies
        /// loaded after the first call are not scanned.
        /// </summary>
        public static bool checkIsPeriodicAggregationClass (string classFullName)
        {
            if (!isPeriodicAggrgeationTableCacheLoaded)
            {
                Type attributeType = typeof(PeriodicAggregationAttribute);

                Type aggregationAttributeType = typeof(AggregationPeriodTypesAttribute);

                Type projectionMappingClassType = typeof(ProjectionMapping<>);

                BindingFlags memberFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;


                foreach (var assembly in PluginManager.LoadedAssemblies)
                {
                    foreach (var type in assembly.GetTypes())
                    {

                        // A type qualifies through the type-level aggregation period attribute, or
                        // through the periodic aggregation attribute on any field, property or
                        // method, public or not, instance or static.
                        bool hasAggreagationAttribute = type.GetCustomAttributes(aggregationAttributeType, true).Any();
                        hasAggreagationAttribute = hasAggreagationAttribute || type.GetFields(memberFlags).Any(f => f.GetCustomAttributes(attributeType, true).Any());

                        hasAggreagationAttribute = hasAggreagationAttribute || type.GetProperties(memberFlags).Any(p => p.GetCustomAttributes(attributeType, true).Any());

                        hasAggreagationAttribute = hasAggreagationAttribute || type.GetMethods(memberFlags).Any(m => m.GetCustomAttributes(attributeType, true).Any());

                        bool isProjectionMappingClass = IsSubclassOfGeneric(type, projectionMappingClassType);

                        if (hasAggreagationAttribute)
                        {
                            periodicAggregationClasses[type.FullName] = true;
                        }
                        else if (isProjectionMappingClass)
                        {
                            // For a projection mapping, the immediate base type's first generic
                            // argument is the class recorded. Example: a class deriving directly
                            // from ProjectionMapping<Sales> marks Sales' full name. If the
                            // immediate base is not generic, the name is null and the class is
                            // skipped.
                            var tableName = type.BaseType?.GetGenericArguments().FirstOrDefault()?.FullName;

                            if (!tableName.IsNullOrEmpty()) periodicAggregationClasses[tableName] = true;
                        }
                    }
                }

                isPeriodicAggrgeationTableCacheLoaded = true;
            }
            bool res = periodicAggregationClasses.ContainsKey(classFullName);

            return res;
        }


        /// <summary>
        /// Walks the chain of base types and compares each generic base's open definition with
        /// genericBaseType. The starting type itself is not compared, only its ancestors.
        /// </summary>
        public static bool IsSubclassOfGeneric(Type derivedType, Type genericBaseType)
        {
            Type baseType;

            while (derivedType != null && derivedType != typeof(object))
            {
                baseType = derivedType.BaseType;

                if (baseType != null && baseType.IsGenericType && baseType.GetGenericTypeDefinition() == genericBaseType)
                {
                    return true;
                }

                derivedType = baseType;
            }

            return false;
        }

        /// <summary>
        /// Matches the class full name, case-insensitively, against every target entity listed in
        /// the crunched-stats source-to-target map. A null map means false.
        /// </summary>
        private static bool checkIsCrunchedStatsTable(string classFullName)
        {
            var crunchedMappings = CrunchedStatSourceMapperProvider.sourceToTargetPairs;

            if (crunchedMappings != null)
            {
                foreach (var entities in crunchedMappings.Values)
                {
                    foreach (var entity in entities)
                    {
                        if (entity.FullName.Equals(classFullName, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Returns penalty points. Grouped or aggregated projections and columns split across
        /// tables cost the full 15 at once. Otherwise each column carries 15 / count points
        /// (integer division), and the columns not covered by the best index are charged. Example:
        /// 3 columns give 5 each; if the best index covers 2 of them, the penalty is 5 and an index
        /// adding 10 is suggested.
        /// </summary>
        public int checkSubQuery(Dictionary<string, List<object>> subquery, List<string> tableNames)
        {
            foreach (var upar in subquery)
            {
                var fieldName = upar.Key;

                // Value[0] and Value[1] of each subquery entry are passed to
                // ReportHelper.GetProjection; a single grouped or aggregated entry ends the check
                // with the full penalty.
                bool isGroupedOrAggregate = ReportHelper.GetProjection(upar.Value[0].ToString(), upar.Value[1].ToString()).IsGrouped
                    || ReportHelper.GetProjection(upar.Value[0].ToString(), upar.Value[1].ToString()).IsAggregate;

                if (isGroupedOrAggregate)
                {
                    return subQueryPenaltyScore;
                }
            }

            var subQueryOrder = subquery.Keys.ToList();

            string tableName = tableNames.First();

            if (isView)
            {

                // Resolves the subquery names through the view, appending ",baseColumn" to the
                // entries it resolves and "," to the others.
                tableName = getSortFirstColumnTableNameFromView(subQueryOrder);

                // An entry without a non-empty part after the first comma could not be resolved to
                // a base column, and that earns the full penalty.
                if (subQueryOrder.Exists(propertyName => !(!string.IsNullOrEmpty(propertyName) && propertyName.Split(',').Length >= 2 && !string.IsNullOrEmpty(propertyName.Split(',')[1])))) return subQueryPenaltyScore;
            }
            else if (tableNames.Count > 0)
            {
                // For plain tables every subquery column must live in the same table as the first
                // one; the first mismatch returns the full penalty.
                string prevTableName = getSortFirstColumnTableNameFromTable(tableNames, subQueryOrder.First());

                for (int i = 1; i < subQueryOrder.Count(); i++)
                {
                    string currentTableName = getSortFirstColumnTableNameFromTable(tableNames, subQueryOrder[i]);

                    if (!prevTableName.Equals(currentTableName)) return subQueryPenaltyScore;

                    prevTableName = currentTableName;
                }
            }

            int maxScorePerColumn = subQueryPenaltyScore / subQueryOrder.Count;

            // View columns are mapped through the alias dictionaries to their base column names;
            // table columns only go through ConvertIntoColumnName.
            var columnNames = subQueryOrder.Select(x => isView ? GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], tableName, DbPerformanceConstants.viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(x).Split(':')[0]][1], new List<string>()).Split(",")[0] : ConvertIntoColumnName(x)).ToList();

            int maxScore = 0;
            string indexName = "";

            var tableStatsParsible = tableStats[tableName];

            // Column order is ignored here: checkUnorderFilter counts how many subquery columns
            // appear anywhere in the index.
            foreach (var indexDetails in tableStatsParsible.IndexDetailsList.Select(x => x.Value))
            {
                var score = checkUnorderFilter(columnNames, indexDetails);

                maxScore = Math.Max(score, maxScore);

                if (maxScore != 0) indexName = indexDetails.indexname;
            }

            int finalSubQueryMinusScore = (subQueryOrder.Count() - maxScore) * maxScorePerColumn;
            // Suggests an index only when no index covers every column. The recorded gain is 15
            // minus the remaining penalty.
            if (maxScore != subQueryOrder.Count())
            {
                var suffixNamingQuery = getSuffixIndexQuery(tableName, columnNames);

                reportScoreNew.addSuggestedQuery(tableName, suffixNamingQuery, IndexSuggestionType.SUBQUERY, (subQueryPenaltyScore - finalSubQueryMinusScore) );
            }

            if (!indexName.IsNullOrEmpty())
            {
                tableStatsParsible.IndexDetailsList[indexName].UpdateMostUsedIndexStats("subQuery");
                reportScoreNew.updateIndexStats(IndexSuggestionType.SUBQUERY, indexName);
            }

            return finalSubQueryMinusScore;
        }

        /// <summary>
        /// Flattens rules into alternating [condition, value] pairs per property. Example: two
        /// rules on "amount" give amount:[c1,v1,c2,v2]. Null rules and rules without a property
        /// name are skipped; a null list yields an empty map.
        /// </summary>
        public static Dictionary<string, List<object>> convertReportRuleToFilters(List<ReportRule> reportRules)
        {
            Dictionary<string, List<object>> filters = new Dictionary<string, List<object>>();

            if (reportRules != null)
            {
                foreach (var reportRule in reportRules.Where(x => x != null && !string.IsNullOrEmpty(x!.propertyName)))
                {
                        if (!filters.ContainsKey(reportRule.propertyName)) filters[reportRule.propertyName] = new List<object>();
                        filters[reportRule.propertyName].Add(reportRule.condition);
                        filters[reportRule.propertyName].Add(reportRule.value);
                }

            }
            return filters;
        }

        /// <summary>
        /// Same flattening for dashboard default filters, with attribute ids turned into names
        /// through the filter's own persistent model. Entries with id 0 are skipped.
        /// </summary>
        public static Dictionary<string, List<object>> convertDefaultFilterToFilters(List<CustomDashBoardReportScore.DefaultFilter> reportRules)
        {
            Dictionary<string, List<object>> filters = new Dictionary<string, List<object>>();

            if (reportRules != null)
            {
                foreach (var reportRule in reportRules.Where(x => x != null && x.id != 0))
                {
                    var fieldName = AttributesCache.GetAttributeseName(reportRule.id,reportRule.persistentModel);
                    if (!filters.ContainsKey(fieldName)) filters[fieldName] = new List<object>();
                    filters[fieldName].Add(reportRule.condition);
                    filters[fieldName].Add(reportRule.value);
                }

            }
            return filters;
        }

        public List<ReportRule> getEligibleFilters(List<ReportRule> filters)
        {
            List<ReportRule> eligibleFilters = new List<ReportRule>();

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    // A null rule maps to -1, which is not in the set, so it is left out.
                    if (elgibleBtreeComparisonOperator.Contains(filter?.condition ?? -1))
                        eligibleFilters.Add(filter);
                }
            }

            return eligibleFilters;

        }

        /// <summary>
        /// Config-driven scoring. It loads criteria from the report config, scores join, sort,
        /// group-by, subquery, easy filter and filter, adjusts the grade thresholds for unused
        /// criteria, applies multi-table and missing-easy-filter penalties, stores the result and
        /// optionally writes a CSV row. Any exception is logged with the report id, and the report
        /// then has no row.
        /// </summary>
        public void calculateAndExportReportScore(CsvWriter csvWriter = null)
        {
            try
            {
                reportConfig = ReportConfigCache.Get(reportId);

                reportDetails.id = reportId;

                reportDetails.description = reportConfig?.reportDescription;

                reportDetails.persistantName = reportConfig?.persistentModel;

                // Registers this report's empty column-list map; AddIndexColumn and checkorder
                // write into it later in this run.
                indexCreator[reportConfig.reportId] = new Dictionary<string, List<string>>();
                Type t = reportConfig.classType;

                string className = reportConfig.persistentModel;

                actualTableName = (PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(t) as AbstractEntityPersister).TableName.ToLower();

                Log.Info("the entity name is" + actualTableName);

                isView = CheckIsView(actualTableName);

                // Views expand to their base tables, plain classes to their mapped inheritance
                // tables. The count is reported as tables used.
                tableNames = isView ? getTableNamesUsedInView(actualTableName) : GetTableName(t);

                reportDetails.tablesUsedCount = tableNames.Count;

                PutTableIndexDetails(tableNames);

                // Fills sortBy, sortByOrder, groupBy, aggColumn, easyFilter, filter and subQuery
                // from the config; every branch below reads those fields.
                setQueryParametersFromReportConfig();

                // Defaults to the report's own table. With a sort, the table holding the first
                // sort column is used instead, and for views sortBy is rewritten with resolved
                // base columns.
                sortFirstColumnTableName = actualTableName;

                if (sortBy.Count > 0)
                {
                    sortFirstColumnTableName = isView ? getSortFirstColumnTableNameFromView(sortBy) : getSortFirstColumnTableNameFromTable(tableNames, sortBy.First());
                }

                // Joins are only checked when more than one table is involved: several base tables
                // behind a view, or a class mapped over several inheritance tables.
                if (tableNames.Count > 1)
                {
                    // A view passes only if every join column group is fully indexed. Plain tables
                    // tolerate one table whose foreign-key columns lack a full index.
                    bool isJoinCondition = isView ? checkJoinConditionForView(reportDetails, actualTableName) : checkJoinCondtionForTable(tableNames, reportDetails);

                    joinScore = dbPerformanceConstants.joinScore;

                    if (!isJoinCondition)
                    {
                        penaltyScore += dbPerformanceConstants.joinScorePenalty;

                        joinPenaltyScore = 20;

                        actualScoreContribution += $" joinPenaltyScore : {-dbPerformanceConstants.joinScorePenalty}";

                        actualNegativeScoreContribution += $" join : {dbPerformanceConstants.joinScorePenalty}";
                    }
                    else
                    {
                        reportDetails.joinScore = 20;

                        actualPositiveScoreContribution += $"JoinScore : {dbPerformanceConstants.joinScore}";
                    }
                }

                if (sortBy.Count > 0)
                {
                    string sortFirstColumnTable = sortFirstColumnTableName;

                    // Sorting on an aggregate column earns no sort or group-by points and makes an
                    // easy filter mandatory, because no index can serve that ordering.
                    if (CheckSortByIsAggregate(sortBy, aggColumn))
                    {
                        mandatoryEasyFilterBool = true;
                        totalScoreContribution += $" sort by : {dbPerformanceConstants.sortByMaxScore}";
                        totalScoreContribution += $" group by : {dbPerformanceConstants.groupByMaxScore}";

                        sortbyscore = 0;
                        groupbyscore = 0;
                    }
                    else if (subQuery.Count > 0)
                    {
                        // With a subquery the group-by maximum leaves the achievable total, while
                        // the penalty that CheckSortAndSubquery returns in scores[2] is added back
                        // to it.
                        dbPerformanceConstants.excellentscore -= dbPerformanceConstants.groupByMaxScore;
                        float[] scores = CheckSortAndSubquery(sortBy, sortByOrder, subQuery, sortFirstColumnTable, reportDetails);

                        sortbyscore = scores[0];

                        subQueryScore = scores[1];

                        dbPerformanceConstants.excellentscore += scores[2];

                        // Zero penalty means the sort shared a prefix with the subquery, so the
                        // contribution log uses the combined sort-with-subquery maxima.
                        if (scores[2] is 0)
                        {
                            totalScoreContribution += $" sort by  :{dbPerformanceConstants.sortByWithSubQueryMaxScore}" ;
                            totalScoreContribution += $" subQuery : {dbPerformanceConstants.subQueryWithSortByMaxScore}";
                        }
                        else
                        {
                            totalScoreContribution += $" sort by  : {dbPerformanceConstants.sortByMaxScore}";
                            totalScoreContribution += $" subQUery  : {dbPerformanceConstants.subQueryMaxScore}";
                        }

                        actualScoreContribution += $" subQuery: {subQueryScore}";
                        actualPositiveScoreContribution += $"subQuery : {subQueryScore}";

                    }
                    else
                    {
                        totalScoreContribution += $" sortBy by  :{dbPerformanceConstants.sortByMaxScore}";

                        Log.Info($"The function is arrived here {reportConfig.reportId}");

                        if (groupBy.Count > 0)
                        {
                            totalScoreContribution += $" groupby score  :{dbPerformanceConstants.groupByMaxScore}";

                            // Sort and group-by are scored together on the table of the first sort
                            // column.
                            sortOrGroupByScore = checkGroupByAndSortBy(sortBy, groupBy, dbPerformanceConstants.sortByMaxScore, dbPerformanceConstants.sortByMinScore, sortFirstColumnTableName,sortByOrder);

                            groupbyscore = 0;

                            if (sortOrGroupByScore.score > 0)
                            {
                                mandatoryEasyFilterBool = true;
                                // Full sort credit with every sort column also grouped earns full
                                // group-by credit and lifts the easy-filter requirement. Any
                                // smaller positive score earns the group-by minimum and keeps the
                                // requirement.
                                if (sortOrGroupByScore.score == dbPerformanceConstants.sortByMaxScore && !sortBy.Except(groupBy).Any())
                                {
                                    mandatoryEasyFilterBool = false;
                                    groupbyscore = dbPerformanceConstants.groupByMaxScore;
                                }
                                else if (sortOrGroupByScore.score > 0)
                                {
                                    groupbyscore = dbPerformanceConstants.groupByMinScore;
                                }

                                indexStatsUpdateter = tableStats[sortFirstColumnTableName].IndexDetailsList[sortOrGroupByScore.name];

                                indexStatsUpdateter.UpdateGroupByIndexStats();

                                reportDetails.AddIndexNameGroupBy(sortOrGroupByScore.name);
                            }

                            actualScoreContribution += $" group by : {groupbyscore} ";
                            actualPositiveScoreContribution += $"group by : {groupbyscore}";

                        }
                        else
                        {
                            // Sort without group-by: scored on its own, and the group-by maximum
                            // joins addONScore because that criterion does not apply.
                            sortOrGroupByScore = CheckSortBy(sortBy, tableStats[sortFirstColumnTableName].IndexDetailsList.Values.ToList(), sortFirstColumnTableName, dbPerformanceConstants.sortByMaxScore, dbPerformanceConstants.sortByMinScore, sortByOrder);

                            addONScore = dbPerformanceConstants.groupByMaxScore;
                        }

                        // For both sub-branches the chosen index is counted as used for sorting
                        // and recorded as the report's sort and most-used index.
                        sortbyscore = sortOrGroupByScore.score;

                        if (sortbyscore > 0)
                        {
                            indexStatsUpdateter = tableStats[sortFirstColumnTableName].IndexDetailsList[sortOrGroupByScore.name];

                            indexStatsUpdateter.UpdateMostUsedIndexStats("sortBy");

                            reportDetails.AddIndexNameSortBy(sortOrGroupByScore.name);

                            reportDetails.AddMostUsedIndex(sortOrGroupByScore.name);
                        }
                    }

                    // No sort index at all costs 10 penalty points, added to the negative score in
                    // setScoreToReportDetails.
                    if (sortbyscore == 0)
                    {

                        sortPenalityScore = 10;

                        actualNegativeScoreContribution += $"sort by : {sortPenalityScore}";
                    }


                    actualPositiveScoreContribution += $"sort By : {sortbyscore}";

                    actualScoreContribution += $" sort By: {sortbyscore}";
                }
                else if (groupBy.Count > 0)
                {
                    totalScoreContribution += $" group by : {dbPerformanceConstants.sortByMaxScore}";

                    // Group-by without sort: the sort maximum is not added to addONScore here,
                    // while the group-by maximum is, and the group-by is scored against the sort
                    // maxima.
                    addONScore += dbPerformanceConstants.groupByMaxScore;

                    // Uses the table holding the first group-by column; for views this also
                    // rewrites groupBy with resolved base columns.
                    var tableName = isView ? getSortFirstColumnTableNameFromView(groupBy) : getSortFirstColumnTableNameFromTable(tableNames, groupBy.First());
                    TableDetails td = tableStats[tableName];
                    List<IndexDetails> details = td.IndexDetailsList.Values.ToList();
                    sortOrGroupByScore = CheckGroupBy(groupBy, details, tableName, dbPerformanceConstants.sortByMaxScore, dbPerformanceConstants.sortByMinScore);

                    if (sortOrGroupByScore.score > 0)
                    {
                        indexStatsUpdateter = tableStats[tableName].IndexDetailsList[sortOrGroupByScore.name];

                        indexStatsUpdateter.UpdateMostUsedIndexStats("groupBy");

                        reportDetails.AddIndexNameGroupBy(sortOrGroupByScore.name);

                        reportDetails.AddMostUsedIndex(sortOrGroupByScore.name);
                    }

                    groupbyscore = sortOrGroupByScore.score;


                    actualPositiveScoreContribution += $"group by {groupbyscore}";
                    actualScoreContribution += $" group by {groupbyscore}";
                }
                else
                {
                    // Neither sort nor group-by: both maxima join addONScore so they are removed
                    // from the achievable total.
                    addONScore += dbPerformanceConstants.sortByMaxScore + dbPerformanceConstants.groupByMaxScore;
                }



                if (easyFilter.Count > 0)
                {
                    totalScoreContribution += $" easyFilter : {dbPerformanceConstants.easyByFilterMaxScore}";
                    easyfilterscore = CheckEasyFilterCriteria(easyFilter, tableNames, dbPerformanceConstants.easyByFilterMaxScore, dbPerformanceConstants.easyByFilterMinScore, reportDetails);



                    actualPositiveScoreContribution += $"$easyfilter : {easyfilterscore}";
                    actualScoreContribution += $" easyfilter : {easyfilterscore}";
                }
                else
                {
                    // No easy filter where one was required costs 20 points in penaltyScore. The
                    // easy-filter maximum is still removed from the achievable total.
                    if (mandatoryEasyFilterBool)
                    {
                        penaltyScore += 20;
                        actualScoreContribution += $" easyFilterPenaltyScore : {-dbPerformanceConstants.easyFilterScorePenalty}";
                    }

                    addONScore += dbPerformanceConstants.easyByFilterMaxScore;
                }

                if (filter.Count > 0)
                {
                    totalScoreContribution += $" filter : {dbPerformanceConstants.filterMaxScore}";
                    // Filters scored across all tables and averaged: full credit when some index
                    // covers every filtered column of a table, the minimum for partial coverage.
                    filterscore = CheckFilterCiteria(filter, tableNames, dbPerformanceConstants.filterMaxScore, dbPerformanceConstants.filterMinScore, reportDetails);

                    actualScoreContribution += $" filter : {filterscore}";
                    actualPositiveScoreContribution += $"filter : {filterscore}";
                }
                else
                {
                    addONScore += dbPerformanceConstants.filterMaxScore;
                }


                // Sum of the earned points; any join score is added separately to the positive
                // score.
                float overallscore = sortbyscore + filterscore + easyfilterscore + groupbyscore + subQueryScore;

                reportDetails.positiveScore = overallscore + reportDetails.joinScore;
                // Must come after every addONScore addition above, since it computes the
                // achievable total from it.
                updatePerformanceScores();


                // Only scores below the good threshold are charged for extra tables: 5 per table
                // beyond the first. Example: 3 tables cost 10 points.
                if (overallscore < dbPerformanceConstants.goodScore)
                {
                    overallscore = overallscore - (5 * (tableNames.Count - 1));

                    if (5 * (tableNames.Count - 1) > 0)
                    {
                        actualScoreContribution += $" multipletablepenaltyScore : {-(5 * (tableNames.Count - 1))}";

                        actualNegativeScoreContribution += $"multitablepenaltyScore : {(5 * (tableNames.Count - 1))}";


                        reportDetails.negativeScore += (5 * (tableNames.Count - 1));
                    }

                }
                // Grades the score against the thresholds that updatePerformanceScores set for
                // this report.
                status = getStatus(overallscore, dbPerformanceConstants);

                Log.Info($"THe ovearall score is {overallscore}out of {dbPerformanceConstants.excellentscore}");

                // A score of exactly 0 is stored as -1 here; setScoreToReportDetails later
                // recomputes score from the positive and negative totals.
                reportDetails.score = overallscore - penaltyScore;

                if (reportDetails.score == 0)
                {
                    reportDetails.score = -1;
                }

                reportDetails.reportStatus = status;

                if (!reportStats.ContainsKey(reportId))
                    reportStats.Add(reportId, reportDetails);

                setScoreToReportDetails();

                if (csvWriter != null) ReportScore.ExportToCsv(reportDetails, csvWriter);
            }
            catch (Exception ex)
            {
                Log.Preview($" Find the log 1689 {ex},{reportConfig?.persistentModel},{reportConfig?.reportId},{errorCount++}");
            }
        }

        /// <summary>
        /// Loads the config-driven criteria. Each field is replaced only when the matching config
        /// value is non-null, so defaults stay empty lists or the constructor's values.
        /// </summary>
        private void setQueryParametersFromReportConfig()
        {
            if (ReportConfigCache.Get(reportId).queryParams != null)
            {
                try
                {
                    // Round-trips the "easyFilter" query parameter through JSON to read its keys
                    // as easy-filter names. Any failure, such as a missing key or an unreadable
                    // value, leaves easyFilter unchanged.
                    var reportRuleList = JsonConvert.DeserializeObject<Dictionary<string, object>>(ReportConfigCache.Get(reportId)?.queryParams["easyFilter"].ToJsonString());

                    easyFilter = reportRuleList.Keys.ToList();
                }
                catch
                { }
            }

            if (ReportConfigCache.Get(reportId).filters != null)
            {
                filter = ReportConfigCache.Get(reportId).filters;
            }

            if (ReportConfigCache.Get(reportId).sortBy != null)
            {
                sortBy = ReportConfigCache.Get(reportId).sortBy.Keys.ToList();
                sortByOrder = reportConfig.sortBy.Values.ToList();
            }

            if (ReportConfigCache.Get(reportId).groupBy != null)
            {
                // Group-by entries may carry a suffix after ':'; only the part before it is kept
                // as the property name.
                groupBy = ReportConfigCache.Get(reportId).groupBy.Select(x => x.Split(':')[0]).ToList();
            }

            if (ReportConfigCache.Get(reportId).aggreagateColumns != null)
            {
                aggColumn = ReportConfigCache.Get(reportId).aggreagateColumns.Keys.ToList();
            }

            if (reportConfig.subQuery != null)
            {
                var queryModel = ReportConfigCache.Get(reportId).subQuery;

                foreach (var upar in queryModel)
                {
                    // Only entries whose first value is the empty string contribute; their second
                    // value is taken as a subquery column.
                    if (upar.Value[0].ToString().Equals(""))
                    {
                        subQuery.Add(upar.Value[1].ToString());
                    }
                }

            }
        }

        /// <summary>
        /// Finalises the record. Join and sort penalties join the negative score, score becomes
        /// positive minus negative, and the percentage is score over the achievable total plus any
        /// join score, truncated to int.
        /// </summary>
        private void setScoreToReportDetails()
        {
            reportDetails.sortNegativeScore = sortPenalityScore;

            reportDetails.joinNegativeScore = joinPenaltyScore;

            reportDetails.negativeScore += joinPenaltyScore + sortPenalityScore;

            reportDetails.score = (reportDetails.positiveScore - reportDetails.negativeScore);

            reportDetails.acutualPositiveScoreContribution = actualPositiveScoreContribution;

            reportDetails.actualNegativeScoreContribution = actualNegativeScoreContribution;

            reportDetails.totalScore = dbPerformanceConstants.excellentscore + joinScore;

            reportDetails.scorePercentage = (int)((reportDetails.score / reportDetails.totalScore) * 100);

            reportDetails.actualScoreContribution = actualScoreContribution;

            reportDetails.totalScoreContribution = totalScoreContribution;

            reportDetails.reportName = reportConfig.reportName;

            reportDetails.workLoadType = Enum.GetName(typeof(WorkloadType), reportConfig.workloadType);
        }

        /// <summary>
        /// Rescales the grade thresholds when only filter criteria remain. The achievable total is
        /// excellentscore minus the maxima of unused criteria. If that equals filter plus
        /// easy-filter maxima, or one of them alone, excellent and the lower thresholds are set
        /// from those maxima and minima; otherwise excellent simply drops by addONScore.
        /// </summary>
        public void updatePerformanceScores()
        {
            if ((dbPerformanceConstants.excellentscore - addONScore) == (dbPerformanceConstants.filterMaxScore + dbPerformanceConstants.easyByFilterMaxScore))
            {
                dbPerformanceConstants.excellentscore = dbPerformanceConstants.filterMaxScore + dbPerformanceConstants.easyByFilterMaxScore;

                dbPerformanceConstants.goodScore = dbPerformanceConstants.easyByFilterMinScore + dbPerformanceConstants.easyByFilterMaxScore;

                dbPerformanceConstants.sastisfactory = dbPerformanceConstants.easyByFilterMinScore + dbPerformanceConstants.filterMinScore;
                dbPerformanceConstants.belowAverageScore = dbPerformanceConstants.filterMinScore;
            }
            else if ((dbPerformanceConstants.excellentscore - addONScore) == (dbPerformanceConstants.filterMaxScore))
            {
                dbPerformanceConstants.excellentscore = dbPerformanceConstants.filterMaxScore;
                dbPerformanceConstants.goodScore = dbPerformanceConstants.filterMinScore;
                dbPerformanceConstants.sastisfactory = dbPerformanceConstants.filterMinScore / 2;
                dbPerformanceConstants.belowAverageScore = dbPerformanceConstants.filterMinScore / 3;

            }
            else if ((dbPerformanceConstants.excellentscore - addONScore) == (dbPerformanceConstants.easyByFilterMaxScore))
            {
                dbPerformanceConstants.excellentscore = dbPerformanceConstants.easyByFilterMaxScore;
                dbPerformanceConstants.goodScore = dbPerformanceConstants.easyByFilterMinScore;
                dbPerformanceConstants.sastisfactory = dbPerformanceConstants.easyByFilterMinScore / 2;
                dbPerformanceConstants.belowAverageScore = dbPerformanceConstants.easyByFilterMinScore / 3;
            }
            else
            {
                dbPerformanceConstants.excellentscore -= addONScore;
            }

        }
        /// <summary>
        /// The CSV delimiter comes from the "csvDelimiter" setting, defaulting to a comma.
        /// Regex.Unescape turns an escaped value such as "\t" into a real tab. CurrentCulture also
        /// decides how numbers are formatted in the file.
        /// </summary>
        public static CsvWriter getCsvWriter(TextWriter txtWriter)
        {
            var csvConfig = new CsvHelper.Configuration.CsvConfiguration(CultureInfo.CurrentCulture);

            var csvDelimiter = AppConfig.ReadConfig<string>("csvDelimiter") ?? ",";
            csvConfig.Delimiter = Regex.Unescape(csvDelimiter);
            return new CsvWriter(txtWriter, csvConfig);
        }

        /// <summary>
        /// Excellent needs exact equality with excellentscore; a score above it falls through to
        /// the good test. Below belowAverageScore, "bad" is returned.
        /// </summary>
        public static string getStatus(float overAllScore, DbPerformanceConstants dbPerformanceConstants)
        {
            if (overAllScore == dbPerformanceConstants.excellentscore)
            {
                return "excellent";
            }
            else if (overAllScore >= dbPerformanceConstants.goodScore)
            {
                return "good";
            }
            else if (overAllScore >= dbPerformanceConstants.sastisfactory)
            {
                return "sastisfactory";
            }
            else if (overAllScore >= dbPerformanceConstants.belowAverageScore)
            {
                return "below average";
            }

            return "bad";
        }

        /// <summary>
        /// Looks the name up in information_schema.views, where names are stored as given, so
        /// callers pass lower-case names. Every positive answer also reloads that view's metadata.
        /// </summary>
        public static bool CheckIsView(string tableName)
        {
            string query = "select table_name from information_schema.views  where table_name = :tableName";
            List<string> results = getSqlQueryResults<string>(query, "tableName", tableName);
            if (results.Count == 0)
            {
                return false;
            }
            else
            {
                
                DbPerformanceConstants.LoadMetaDetaFOrViews(tableName);
                return true;
            }
        }

        public static void loadVoidLoadMetaDataForViewa()
        {

        }

       /// <summary>
       /// Expands a view recursively to its base tables: nested views are replaced by their own
       /// base tables and duplicates are dropped by the HashSet. Each nested view also has its
       /// metadata loaded through CheckIsView.
       /// </summary>
       public static List<string> getTableNamesUsedInView(string viewName)
       {
            var tableNames = new HashSet<string>();
            string query = "select table_name from information_schema.view_table_usage vtu where view_name = :viewName";

            List<string> tableName = getSqlQueryResults<string>(query, "viewName", viewName);

            foreach (var table in tableName)
            {
                if (!CheckIsView(table))
                {
                    tableNames.Add(table);
                }
                else
                {
                    foreach (var table1 in getTableNamesUsedInView(table))
                    {
                        tableNames.Add(table1);
                    }
                }
            }

           return tableNames.ToList();
        }

        /// <summary>
        /// Returns only the view's direct dependencies, without expanding nested views; the name is
        /// lower-cased before the query.
        /// </summary>
        public static List<string> getViewTableUsed(string tableName)
        {
            string query = "select table_name from information_schema.view_table_usage vtu where view_name = :viewName";
            Log.Info("the query is " + query);
            return getSqlQueryResults<string>(query, "viewName", tableName.ToLower());

        }

        /// <summary>
        /// Reads the table's live columns from the PostgreSQL catalogs in ordinal order. attnum
        /// &gt; 0 excludes system columns and attisdropped excludes dropped ones. Only the public
        /// schema is searched.
        /// </summary>
        public static List<string> getTableColumnNames(string tableName)
        {
                string query = @"  SELECT a.attname
            FROM pg_attribute a
            JOIN pg_class t on a.attrelid = t.oid
            JOIN pg_namespace s on t.relnamespace = s.oid
            WHERE a.attnum > 0
            AND NOT a.attisdropped
            AND t.relname = :tableName -- << replace with the name of the MV
            AND s.nspname = 'public'-- << change to the schema your MV is in 
            ORDER BY a.attnum; ";

                return getSqlQueryResults<string>(query, "tableName", tableName);            
        }

        /// <summary>
        /// Opens a new session per call; the raw SQL runs as given, with no parameters.
        /// </summary>
        public static List<T> getSqlQueryResults<T>(string query)
        {
            using (var session = DBService.GetSession())
            {
                return (List<T>)session.CreateSQLQuery(query).List<T>();
            }
        }

        private static List<T> getSqlQueryResults<T>(string query, string parameterName, string parameterValue)
        {
            using (var session = DBService.GetSession())
            {
                return (List<T>)session.CreateSQLQuery(query).SetParameter(parameterName, parameterValue).List<T>();
            }
        }

        /// <summary>
        /// Scores a sort against each index of the table. It counts how many leading sort columns
        /// the index lists in the same positions and keeps the best candidate. Full coverage earns
        /// max; otherwise min + matched * (max - min) / sortCount. Example: sort [a,b,c] with max
        /// 40 and min 25 gives steps of 5; an index (a,b,x) matches 2 and scores 35.
        /// </summary>
        public (int,bool,string,string) checkSoryByColumnNew(List<string> orderby, List<IndexDetails> indexDetails, string tableName, float max, float min, List<int> order)
        {
            int reportId = reportConfig.reportId;

            // Prepared names carry lower() for string properties and ".Desc" for descending
            // columns; the loop compares the part before the first dot with the index's column
            // text.
            List<string> columnName = prepareColumnNames(orderby, order);

            int sortOrder = 1;

            float score = 0;

            string bestIndex = "";

            string removedColumnName = "";

            int maxCount = 0;

            int maxCountTotal = 0;

            int countDiff = 0;

            string actualType;

            string[] columnNamee = orderby.First().Split(',');

            if (reportConfig.propertyInfo[columnNamee[0]].PropertyType.Equals(typeof(string)))
            {
                actualType = columnNamee.Count() > 1 ? "lower(" + ConvertIntoColumnName(columnNamee[1]) + ")" : "lower(" + ConvertIntoColumnName(columnNamee[0]) + ")";

            }
            else
            {
                actualType = columnNamee.Count() > 1 ? ConvertIntoColumnName(columnNamee[1]) : ConvertIntoColumnName(columnNamee[0]);

            }

            int maxSameString = 0;

            // Empty prepared names mark view columns that could not be resolved; they are excluded
            // from the column count used for suggestions.
            var columnNameString = columnName.Where(x => !x.Equals("")).ToList();

            bool lastCompleteString = false;

            float diff = (max - min) / orderby.Count();

            Dictionary<string, string> indexSuggestionConverter = new Dictionary<string, string>();
            foreach (IndexDetails details in indexDetails)
            {
                int i = 0;
                // Every index's column list is kept so that it can be reported as an available
                // index when none scores.
                indexSuggestionConverter[details.indexname] = details.indexedColumnName.Join(",");
                while (i < orderby.Count && i < details.indexedColumnName.Count)
                {
                    int indexOrderValue = 1;

                    actualType = columnName[i].Split('.')[0];
                    if (order != null && order.Count > i)
                    {
                        indexOrderValue = order[i] * sortOrder;
                    }
                    int indexedOrderValue = 1;
                    if (details.indexedColumnSortOrder.Equals("Desc"))
                    {
                        indexedOrderValue = -1;
                    }

                    // Matching stops at the first position where the index column differs from the
                    // prepared sort column, so only a leading prefix counts.
                    if (!details.indexedColumnName[i].Equals(actualType))
                    {
                        break;
                    }
                    if (indexedOrderValue != indexOrderValue && i != 0 )
                    {
                        break;
                    }

                    if (i == 0 )
                    {
                        if (!(indexOrderValue.Equals(indexedOrderValue)))
                        {
                            sortOrder = -1;
                        }

                    }

                    if (i >= columnNameString.Count())
                    {
                        lastCompleteString = true;
                    }
                    i++;

                    if (i != orderby.Count)
                    {
                        columnNamee = orderby[i].Split(',');

                        if (reportConfig.propertyInfo[columnNamee[0]].PropertyType.Equals(typeof(string)))
                        {
                            actualType = columnNamee.Count() > 1 ? "lower(" + ConvertIntoColumnName(columnNamee[1]) + ")" : "lower(" + ConvertIntoColumnName(columnNamee[0]) + ")";
                        }
                        else
                        {
                            actualType = columnNamee.Count() > 1 ? ConvertIntoColumnName(columnNamee[1]) : ConvertIntoColumnName(columnNamee[0]);
                        }
                    }

                    maxSameString = Math.Max(maxSameString, i);
                }


                // An index becomes the best candidate when it matches at least as many columns as
                // the current best, is at least as long as it, and matches at least one column.
                // Example: after (a) matched 1 of [a,b], an index (a,b,c) matching 2 replaces it.
                if (i >= maxCount && maxCountTotal<= details.indexedColumnName.Count() && i != 0)
                {

                    maxCountTotal = details.indexedColumnName.Count();

                    maxCount = i;

                    // A full match earns max. A partial match replaces the choice only while no
                    // full match has been found.
                    if (!(maxCount < orderby.Count))
                    {
                        bestIndex = details.indexname;

                        score = max;
                    }
                    else if (!(score == max))
                    {
                        bestIndex = details.indexname;

                        score = min;

                        score += i * diff;
                    }
                }

                countDiff++;
            }

            if (score < max)
            {
                // Suggests an index when more prepared columns exist than any index matched. The
                // recorded gain is min + count * diff, which equals max when every column is
                // present; with 3 columns and 25/40 that is 40.
                if (columnNameString.Count() > maxSameString)
                {
                    reportScoreNew.addSuggestedQuery(tableName, getSuffixIndexQuery(tableName, columnName), IndexSuggestionType.SORT, (int)(min + columnNameString.Count() * diff));
                }
            }

            // When no index scored, the similar-index and available-index maps are attached so the
            // result can show what exists.
            if (bestIndex.IsNullOrEmpty())
            {
                reportScoreNew.similarIndex = getSimilarIndex(indexDetails, orderby);
                reportScoreNew.availableIndex = indexSuggestionConverter;

            }

            (int,bool,string,string) scoreResult = ((int)score, !bestIndex.IsNullOrEmpty(), bestIndex, removedColumnName);
            return scoreResult;
        }

        public Dictionary<string, string> getSimilarIndex(List<IndexDetails> indexDetails, List<string> orderby)
        { 
            SortedList<int, IndexDetails> similarIndex = new SortedList<int, IndexDetails>(Comparer<int>.Create((a, b) => b.CompareTo(a)));

            int maxScore = 0;

            foreach (var item in indexDetails)
            {
                var columnOrder = prepareColumnNames(orderby, Enumerable.Repeat(1, orderby.Count).ToList());

                foreach(var columnName in orderby)
                {
                    string temp = columnName.Split('.')[0];

                    if (item.indexedColumnName.Contains(temp)) maxScore++;
                }

                if(maxScore <0 )
                {
                    similarIndex.Add(maxScore,item);
                }
            }
            Dictionary<string, string> indexSuggestionConverter = new Dictionary<string, string>();
            foreach (var item in similarIndex)
            {
                indexSuggestionConverter[item.Value.indexname] = item.Value.indexedColumnName.Join(",");
            }
            return indexSuggestionConverter;
        }
        /// <summary>
        /// Config-driven counterpart of checkSoryByColumnNew without interpolation: a full prefix
        /// match earns max and a partial one min. It also records the prepared columns in
        /// indexCreator under "table,GroupBy" or "table,SortBy" and adds a suggestion to
        /// AdvanceReportScoring when the score falls short.
        /// </summary>
        public scoreResult checkorder(List<string> orderby, List<IndexDetails> indexDetails, string tableName, float max, float min, List<int> order = null, bool groupBy = false)
        {

            int reportId = reportConfig.reportId;

            // With groupBy set, string columns after the first are not wrapped in lower(), so
            // group-by column lists compare against plain index columns.
            List<string> columnName = prepareColumnNames(orderby, order, groupBy);

            scoreResult scoreDetails = new scoreResult();

            int sortOrder = 1;

            scoreDetails.score = 0;

            scoreDetails.name = "";

            int i;

            int maxCount = 0;

            int maxCountTotal = 0;

            int countDiff = 0;

            string actualType;

            string[] columnNamee = orderby.First().Split(',');

            if (reportConfig.propertyInfo[columnNamee[0]].PropertyType.Equals(typeof(string)))
            {
                actualType = columnNamee.Count() > 1 ? "lower(" + ConvertIntoColumnName(columnNamee[1]) + ")" : "lower(" + ConvertIntoColumnName(columnNamee[0]) + ")";

            }
            else
            {
                actualType = columnNamee.Count() > 1 ? ConvertIntoColumnName(columnNamee[1]) : ConvertIntoColumnName(columnNamee[0]);

            }

            int maxSameString = 0;

            var columnNameString = columnName.Where(x => !x.Equals("")).ToList();

            bool lastCompleteString = false;

            foreach (IndexDetails details in indexDetails)
            {
                i = 0;
                while (i < orderby.Count && i < details.indexedColumnName.Count)
                {
                    int indexOrderValue = 1;

                    actualType = columnName[i].Split('.')[0];
                    if (order != null && order.Count > i)
                    {
                        indexOrderValue = order[i] * sortOrder;
                    }
                    int indexedOrderValue = 1;
                    if (details.indexedColumnSortOrder.Equals("Desc"))
                    {
                        indexedOrderValue = -1;
                    }

                    if (!details.indexedColumnName[i].Equals(actualType))
                    {
                        break;
                    }
                    if (indexedOrderValue != indexOrderValue && i != 0)
                    {
                        break;
                    }

                    if (i == 0)
                    {
                        if (!(indexOrderValue.Equals(indexedOrderValue)))
                        {
                            sortOrder = -1;
                        }

                    }

                    if (i >= columnNameString.Count())
                    {
                        lastCompleteString = true;
                    }
                    i++;

                    if (i != orderby.Count)
                    {
                        columnNamee = orderby[i].Split(',');

                        if (!groupBy && reportConfig.propertyInfo[columnNamee[0]].PropertyType.Equals(typeof(string)))
                        {
                            actualType = columnNamee.Count() > 1 ? "lower(" + ConvertIntoColumnName(columnNamee[1]) + ")" : "lower(" + ConvertIntoColumnName(columnNamee[0]) + ")";
                        }
                        else
                        {
                            actualType = columnNamee.Count() > 1 ? ConvertIntoColumnName(columnNamee[1]) : ConvertIntoColumnName(columnNamee[0]);
                        }
                    }

                    maxSameString = Math.Max(maxSameString, i);
                }
                if (i >= maxCount && maxCountTotal <= details.indexedColumnName.Count() && i != 0)
                {

                    maxCountTotal = details.indexedColumnName.Count();

                    maxCount = i;

                    // A full match sets max and may be replaced later only by another full match
                    // on an index at least as long; a partial match sets min only while max has
                    // not been reached.
                    if (!(maxCount < orderby.Count))
                    {
                        scoreDetails.name = details.indexname;

                        scoreDetails.score = max;
                    }
                    else if (!(scoreDetails.score == max))
                    {
                        scoreDetails.name = details.indexname;

                        scoreDetails.score = min;


                    }
                }

                countDiff++;
            }

            string grpkey = groupBy ? tableName + ",GroupBy" : tableName + ",SortBy";

            grpkey = string.IsNullOrEmpty(sortPathTracker) ? grpkey : grpkey + "," + sortPathTracker;

            // Overwrites the entry for the same key on each call, so a later scoring of the same
            // criterion and table replaces the earlier column list.
            indexCreator[reportId][grpkey] = columnNameString;



            // Suggestions are recorded only when some score was missed, and not at all when max is
            // 10.
            if (scoreDetails.score < max && max != 10)
            {
                string key = tableName + string.Join(",", columnNameString);

                // If some prepared names are empty, the reference maximum drops to min, so the
                // recorded gain is smaller.
                max = columnNameString.Count() == columnName.Count() ? max : min;

                if (columnNameString.Count() > maxSameString)
                {
                    // The suggestion key is the table name plus the comma-joined columns; a new
                    // entry is created only when no sort column position ran past the usable
                    // names.
                    if (!AdvanceReportScoring.ContainsKey(key) && lastCompleteString == false)
                    {
                        AdvanceReportScoring[key] = new PersitentUsageInReportDetails();

                        AdvanceReportScoring[key].persistentTableName = tableName;

                        AdvanceReportScoring[key].columntoIndex = string.Join(",", columnNameString);
                    }

                    // When the passed max is exactly 17.5, the reference becomes 35 if sort orders
                    // were given and 27.5 otherwise, and the criterion label becomes "subQuery".
                    if (max == 17.5)
                    {
                        if (order != null)
                        {
                            max = 35f;
                        }
                        else
                        {
                            max = 27.5f;
                        }

                        grpkey = "subQuery";

                    }
                    if (lastCompleteString == false)
                    {
                        // Each report entry is stored as "reportId:Criterion:gain" and the report
                        // name is appended in step, so ExportAdvanceReport2 can pair reportIds[i]
                        // with reportsName[i].
                        AdvanceReportScoring[key].reportIds.Add(reportConfig.reportId + ":" + grpkey.Split(',')[1] + ":" + (max - scoreDetails.score));

                        AdvanceReportScoring[key].reportsName.Add(reportConfig.reportName);

                        AdvanceReportScoring[key].totalSoreBoostByindex += (max - scoreDetails.score);

                        AdvanceReportScoring[key].queryToCreateIndex = IndexQueryCreator(columnName, tableName);
                    }
                }
            }

            return scoreDetails;
        }

        /// <summary>
        /// Picks the index covering the most filter columns, with column order ignored. Coverage is
        /// counted by CheckForFilter when filterInfo is given, otherwise by CheckForEasyFilter. max
        /// is given when coverage equals columnCount, min for a lesser best.
        /// </summary>
        public scoreResult checkunorder(List<IndexDetails> details, float max, float min, int columnCount, Dictionary<string, List<object>> filterInfo = null, List<string> filter = null)
        {

            scoreResult scoreDetails = new scoreResult();

            scoreDetails.score = 0;

            scoreDetails.name = "";

            int columnOverlaps = 0;

            int prevcolumnOverlaps = 0;

            int prevcount = 0;

            foreach (IndexDetails detail in details)
            {
                columnOverlaps = 0;
                if (filterInfo == null)
                {
                    columnOverlaps = CheckForEasyFilter(filter, detail);
                }
                else
                {
                    columnOverlaps = CheckForFilter(filterInfo, detail);
                }

                // An index replaces the current choice when it covers more columns, or covers at
                // least as many and lists more columns than the current choice.
                if (prevcolumnOverlaps < columnOverlaps || (prevcolumnOverlaps <= columnOverlaps && detail.indexedColumnName.Count() > prevcount))
                {
                    prevcolumnOverlaps = columnOverlaps;

                    if (prevcolumnOverlaps == columnCount)
                    {
                        scoreDetails.score = max;

                        scoreDetails.name = detail.indexname;

                        prevcount = detail.indexedColumnName.Count();
                    }
                    else if (!(scoreDetails.score == max))
                    {
                        scoreDetails.score = min;

                        scoreDetails.name = detail.indexname;

                        prevcount = detail.indexedColumnName.Count();
                    }
                }
            }

            return scoreDetails;
        }

        /// <summary>
        /// Counts how many operators at the even positions of an alternating [condition, value,
        /// ...] list are supported for indexed filtering. Example: [c1,v1,c2,v2] gives 0, 1 or 2.
        /// </summary>
        public static int checkIsIndexSupportedFilterOperation(List<object> filterInfo)
        {
            int result = 0;

            for (int i = 0; i < filterInfo.Count; i += 2)
            {
                if (DbPerformanceConstants.OperatorsSupportForFilter.Contains(Convert.ToInt32(filterInfo[i])))
                {
                    result++;
                }
            }

            return result;

        }
        /// <summary>
        /// Counts the filtered columns with at least one supported operator that appear anywhere in
        /// the index. The count is returned only when one of them is the index's leading column, or
        /// the index leads with partition_id; otherwise 0. Example: index (customer_id, created_at)
        /// with filters on both gives 2, with only created_at gives 0.
        /// </summary>
        public int CheckForFilter(Dictionary<string, List<object>> filterInfo, IndexDetails indDetail)
        {
            int columnOverlaps = 0;

            bool check = false;
            int result;
            List<string> details = indDetail.indexedColumnName;

            foreach (KeyValuePair<string, List<object>>  filter in filterInfo)
            {
                string columnName = filter.Key;

                List<object> filterInfor = filter.Value;

                result = checkIsIndexSupportedFilterOperation(filterInfor);

                if (result != 0)
                {
                    if (details.Contains(ConvertIntoColumnName(columnName)))
                    {
                        columnOverlaps++;
                    }

                    if (details.First().Equals(ConvertIntoColumnName(columnName)) || details.First().Equals("partition_id", StringComparison.OrdinalIgnoreCase))
                    {
                        check = true;
                    }
                }
            }

            if (check)
            {
                return columnOverlaps;
            }


            return 0;
        }

        /// <summary>
        /// Same leading-column rule as CheckForFilter, without the operator check: every
        /// easy-filter name counts when present in the index.
        /// </summary>
        public static int CheckForEasyFilter(List<string> filterInfo, IndexDetails details)
        {
            int columnOverlaps = 0;

            int check = 0;
            List<string> indexedColumnName = details.indexedColumnName;

            foreach (string columnName in filterInfo)
            {
                if (indexedColumnName.Contains(ConvertIntoColumnName(columnName)))
                {
                    columnOverlaps++;
                }

                if (indexedColumnName.First().Equals(ConvertIntoColumnName(columnName)) || indexedColumnName.First().Equals("partition_id", StringComparison.OrdinalIgnoreCase))
                {
                    check += 1;
                }
            }

            if (check > 0)
                return columnOverlaps;

            return 0;
        }

        /// <summary>
        /// Counts filter columns that appear among the index columns.
        /// </summary>
        public static int checkUnorderFilter(List<string> filters, IndexDetails details)
        {
            int columnOverlaps = 0;
            var val = details.indexedColumnName;
            // Both sides go through ConvertIntoColumnName. There is no leading-column requirement
            // here, and a filter name listed twice counts twice.
            var newConvertedIndex = details.indexedColumnName.Select(x => ConvertIntoColumnName(x)).ToList();
            foreach (string columnName in filters)
            {
                if (newConvertedIndex.Contains(ConvertIntoColumnName(columnName))) columnOverlaps++;
            }


            return columnOverlaps;
        }
        /// <summary>
        /// Turns property entries into index-comparable column text. Example: a string property N
        /// and a property A with orders [1,-1] give ["lower(n)", "a.Desc"] in converted form. An
        /// entry "prop,col" uses col for the name but prop for the type lookup; an entry "prop,"
        /// becomes "".
        /// </summary>
        public List<string> prepareColumnNames(List<string> orderby, List<int> sortOrder = null, bool groupBy = false)
        {
            List<string> prepandedColumnNames = new List<string>();

            string columnName = "";

            for (int i = 0; i < orderby.Count; i++)
            {
                var element = orderby[i];
                string[] original = element.Split(',');

                if (original.Length > 1 && original[1].Equals(""))
                {
                    prepandedColumnNames.Add("");
                    continue;
                }

                if (i == 0)
                {
                    // The type lookup needs the property name as a key of
                    // reportConfig.propertyInfo; an unknown name throws KeyNotFoundException.
                    if (reportConfig.propertyInfo[original[0]].PropertyType.Equals(typeof(string)))
                    {
                        columnName = original.Count() > 1 ? "lower(" + ConvertIntoColumnName(original[1]) + ")" : "lower(" + ConvertIntoColumnName(original[0]) + ")";
                    }
                    else
                    {
                        columnName = original.Count() > 1 ? ConvertIntoColumnName(original[1]) : ConvertIntoColumnName(original[0]);

                    }
                    if (sortOrder != null && i < sortOrder.Count)
                    {
                        if (sortOrder[i] == -1)
                            columnName += ".Desc";
                    }
                }
                else
                {
                    // For group-by lists only the first column keeps its lower() wrapper.
                    if (reportConfig.propertyInfo[original[0]].PropertyType.Equals(typeof(string)) && !groupBy)
                    {
                        columnName = original.Count() > 1 ? "lower(" + ConvertIntoColumnName(original[1]) + ")" : "lower(" + ConvertIntoColumnName(original[0]) + ")";
                    }
                    else
                    {
                        columnName = original.Count() > 1 ? ConvertIntoColumnName(original[1]) : ConvertIntoColumnName(original[0]);

                    }

                    if (sortOrder != null && i < sortOrder.Count)
                    {
                        if (sortOrder[i] == -1)
                            columnName += ".Desc";
                    }
                }
                prepandedColumnNames.Add(columnName);
            }

            return prepandedColumnNames;
        }

        /// <summary>
        /// Loads one table's index metadata from the PostgreSQL catalogs: one row per index column,
        /// ordered by index name and position. Consecutive rows with the same index name become one
        /// IndexDetails. tableStats[tabName] must already exist, which PutTableIndexDetails
        /// guarantees.
        /// </summary>
        public static void AddTableStats(string tabName)
        {
            List<IndexListResult> indexInfos;

            List<IndexDetails> indexDetails = new List<IndexDetails>();

            IndexDetails detail = new IndexDetails();

            string indexOrder;

            using (var session = DBService.GetSession())
            {
                // pg_get_indexdef with a column number returns that column's definition text,
                // which may be an expression; indoption gives that column's sort flags. The table
                // is matched by lower-case name in any schema.
                string query = @"SELECT b.relname AS indexName,
   pg_get_indexdef(i.indexrelid, k.n, true) AS columnName, i.indoption[k.n - 1] AS columnSortOrder
FROM    pg_index i
JOIN    pg_class b 
        ON b.oid = i.indexrelid
JOIN    generate_series(1, i.indnatts) AS k(n) ON true
WHERE    i.indrelid = (
        SELECT oid FROM pg_class c
         WHERE lower(c.relname) = :tableName 
                    LIMIT 1
    )
ORDER BY b.relname,k.n;";

                indexInfos = (List<IndexListResult>)session.CreateSQLQuery(query).SetParameter("tableName", tabName.ToLower()).SetResultTransformer(Transformers.AliasToBean<IndexListResult>()).List<IndexListResult>();

                List<string> columnNames = getTableColumnNames(tabName);

                tableStats[tabName].columnsName = columnNames;

                if (indexInfos != null && indexInfos.Count > 0)

                {
                    detail.indexname = indexInfos[0].indexname;

                    // "::text" casts are stripped, and parentheses too unless the column is a
                    // lower() expression. This keeps stored names comparable with prepared names
                    // such as "lower(name)" or plain column names.
                    string temp = indexInfos[0].columnname.Replace("::text","");

                    if (!temp.Contains("lower("))
                    {
                        temp = temp.Replace("(", "");
                        temp = temp.Replace(")", "");
                    }
                    detail.indexedColumnName.Add(temp);

                    indexOrder = CheckSortOrder(indexInfos[0].columnsortorder);
                    detail.indexedColumnSortOrder.Add(indexOrder);


                    for (int i = 1; i < indexInfos.Count; i++)
                    {
                        // A change of index name closes the current IndexDetails and starts a new
                        // one; the last one is stored after the loop.
                        if (!indexInfos[i].indexname.Equals(indexInfos[i - 1].indexname))
                        {
                            tableStats[tabName].IndexDetailsList.Add(detail.indexname, detail);

                            detail = new IndexDetails();

                            detail.indexname = indexInfos[i].indexname;
                        }

                        temp = indexInfos[i].columnname.Replace("::text", "");

                        if (!temp.Contains("lower("))
                        {
                            temp = temp.Replace("(", "");
                            temp = temp.Replace(")", "");
                        }
                        detail.indexedColumnName.Add(temp);

                        indexOrder = CheckSortOrder(indexInfos[i].columnsortorder);
                        detail.indexedColumnSortOrder.Add(indexOrder);
                    }

                    tableStats[tabName].IndexDetailsList[detail.indexname] = detail;

                }
            }
        }

        /// <summary>
        /// Only the first sort column is compared with the aggregate columns. A match also
        /// increments sortCount.
        /// </summary>
        public bool CheckSortByIsAggregate(List<string> sortBy, List<string> aggColumn)
        {
            if (aggColumn.Count > 0)
            {
                if (aggColumn.Contains(sortBy.First()))
                {
                    Log.Info("the sort by score is 0 since the sort by is an aggregate column there is no suggestion for index");
                    Log.Info("The group by 0 since the sort by is in the aggregate column there is no suggestion for index");

                    sortCount++;

                    return true;
                }

            }

            return false;
        }

        /// <summary>
        /// Compares sort and group-by columns position by position, wrapping string sort columns in
        /// lower(). If every sort column matches a group-by column at the same position, the
        /// group-by list is scored as a whole. A partial overlap scores the sort list alone with
        /// fixed 20 and 10; no overlap leaves the score at 0.
        /// </summary>
        public scoreResult checkGroupByAndSortBy(List<string> sortBy, List<string> groupBy, float max, float min, string tableName,List<int> sortByorder = null)
        {

            string viewTableName = tableName;

            if (isView)
            {
                List<string> tableNames = new List<string>();

                tableNames.Add(tableName);

                // For views, the comparison runs only when the first group-by column resolves to
                // the same base table as the sort.
                viewTableName = getSortFirstColumnTableNameFromView(groupBy);

            }

            scoreResult options = new scoreResult();
            int sameCount = 0;

            int tableNameSameCount = 0;

            Log.Info("the table name is " + tableName) ;

            List<IndexDetails> details = tableStats[tableName].IndexDetailsList.Values.ToList();

            if (tableName.Equals(viewTableName))
            {
                int i = 0;

                for (; i < sortBy.Count && i < groupBy.Count; i++)
                {

                  var   sortCol = sortBy[i].Split(',')[0];
                    if (reportConfig.propertyInfo[sortCol].PropertyType.Equals(typeof(string)))
                    {
                        sortCol = "lower(" + sortCol + ")";
                    }

                    string sortName = sortBy[i].Split(',').Length > 1 ? sortCol + "," + sortBy[i].Split(',')[1] : sortCol;
                    if (groupBy[i].Split(',')[0].Equals(sortCol))
                    {
                        sameCount++;
                    }
                    else if (i == 0)
                    {
                        // A first sort column that differs from the first group-by column and is
                        // not among the group-by columns ends the comparison.
                        if (!groupBy.Contains(sortName))
                        {
                            break;
                        }
                    }

                    if (groupBy.Contains(sortCol))
                    {
                        tableNameSameCount++;
                    }
                }
            }


            if (sameCount == sortBy.Count)
            {
                // Scored as a group-by (groupBy flag set) with the sort directions, so that one
                // index serving both counts.
                options = checkorder(groupBy, details, tableName, max, min, sortByorder,true);
                string key = tableName + ",GroupBy";
                string key2 = tableName + ",SortBy";

                key = string.IsNullOrEmpty(sortPathTracker) ? key : key + "," + sortPathTracker;
                key2 = string.IsNullOrEmpty(sortPathTracker) ? key2 : key2 + "," + sortPathTracker;

                // Copies the first sortBy.Count recorded group-by columns as the SortBy column
                // list, so a later SortBy index creation uses the same leading columns.
                var dummyvalue = indexCreator[reportConfig.reportId][key].GetRange(0, sortBy.Count);
                indexCreator[reportConfig.reportId][key2] = dummyvalue;


                string indexTrackKey = tableName + string.Join(",", indexCreator[reportConfig.reportId][key].GetRange(0, sortBy.Count));

                Log.Info("The sort of the ");

                if (options.score == 35f)
                {
                    Log.Info($"the report sastisfies the sort by criteria  and the score is {max}");
                    Log.Info($"The report sastisfies the group by criteria and the score is {5}");

                    return options;
                }
            }
            else if (sameCount > 0 || tableNameSameCount >0)
            {
                options = checkorder(sortBy, details, tableName, 20f, 10f, sortByorder);
            }



            if (options.score == 35f)
            {
                Log.Info($"the report sastisfies the sort by criteria  and the score is {max}");
                Log.Info($"The report satisfies the minimum criteria in the group by criteria try to have index on all the group by column  or as possible in the order of the sort by column and if the column in the sort by column is string try to add the columns in the group by column as lower(colunmn name) and make sure to index the column in lower() and try to index all group by index of the {tableName} in  the same way and the group by criteria score is {max/7f}");



            }
            else if (options.score > 0)
            {
                Log.Info($"The report sastisfies the minimum criteria in the sort by criteria  try to index all the column if the column is sort in lower try to index it in lower() and if there is group by column try to add the columns that you have to sort in lower() in the group by column  and the sort by criteria score is {min}");
                Log.Info($"The report satisfies the minimum criteria in the group by criteria try to have index on all the group by column  or as possible in the order of the sort by column and if the column in the sort by column is string try to add the columns in the group by column as lower(colunmn name) and make sure to index the column in lower() and try to index all group by index of the {tableName} in  the same way and the group by criteria score is {min/10}");


            }
            else
            {
                sortCount++;
                Log.Info($"The report is  in the poor condtion in the sort by criteria  try to index all the column if the column is sort in lower try to index it in lower() and if there is group by column try to add the columns that you have to sort in lower() in the group by column  and the sort by criteria score is {0}");
                Log.Info($"THe report is in poor condition in the group by criteria try to have index on all the group by column  or as possible in the order of the sort by column and if the column in the sort by column is string try to add the columns in the group by column as lower(colunmn name) and make sure to index the column in lower() and try to index all group by index of the {tableName} in  the same way and the group by criteria score is {0}");
            }

            return options;
        }


        /// <summary>
        /// Group-by scoring: checkorder with no sort orders and the groupBy flag set, then a log
        /// line for full, minimum or no credit.
        /// </summary>
        public scoreResult CheckGroupBy(List<string> groupBy, List<IndexDetails> details, string tableName, float max, float min)
        {
            scoreResult temp = checkorder(groupBy, details, tableName, max, min, null, true);

            if (temp.score == max)
            {
                Log.Info("The report sastisfies the group by criteria ");
            }
            else if (temp.score == min)
            {
                Log.Info($" The report sastisfies the minimum criteria in the group by criteria and  the score is {temp.score}");
            }
            else
            {
                Log.Info($"The report is in poor condition in group by criteria try to add som the group by criteria and the score is {0}");
            }

            return temp;
        }

        /// <summary>
        /// Sort scoring through checkorder, then a log line for full, minimum or no credit.
        /// </summary>
        public scoreResult CheckSortBy(List<string> sortBy, List<IndexDetails> details, string tableName, float max, float min, List<int> sortOrder = null)
        {
            scoreResult temp = checkorder(sortBy, details, tableName, max, min, sortOrder);

            if (temp.score == max)
            {
                Log.Info("The report sastisfies the sort by criteria ");
            }
            else if (temp.score == min)
            {
                Log.Info("The report sastisfies the minimum criteria in the sort by criteria try to have some multicolum index on all columns are as much as possible in the same sort order mentioned in the report");
            }
            else
            {
                Log.Info("The report is in poor condition in the sort by criteria try to have some multicolumn index on all columns are as much as possible in the same sort order mention in the report  ");
            }

            return temp;
        }

        public float CheckEasyFilterCriteria(List<string> easyFilter, List<string> tableNames, float max, float min, ReportScoreDetails reportDetails)
        {
            float score = CheckEasyFilterOrFilterCriteria(tableNames, max, min, reportDetails, "easy filter", null, easyFilter);

            return score;
        }

        public float CheckFilterCiteria(Dictionary<string, List<object>> filter, List<string> tableNames, float max, float min, ReportScoreDetails reportDetails)
        {
            float score = 0;

            score = CheckEasyFilterOrFilterCriteria(tableNames, max, min, reportDetails, "filter", filter);

            return score;
        }

        /// <summary>
        /// Scores filters table by table and returns the average over tables that hold at least one
        /// filtered column. A table that is itself a view is scored through its own mapping and
        /// counted only when it does not return -1. Example: two tables scoring 10 and 5 give 7.5;
        /// a third table without filtered columns is ignored.
        /// </summary>
        public float CheckEasyFilterOrFilterCriteria(List<string> tableNames, float max, float min, ReportScoreDetails reportDetails, string criteriaType, Dictionary<string, List<object>> filters = null, List<string> easyFilters = null)
        {
            Dictionary<string, List<object>> newFilter = new Dictionary<string, List<object>>();

            List<string> newEasyFilter = new List<string>();

            int columnCount = 0;

            IndexDetails indexDetails;

            List<string> filtOrEasyFilt;


            if (filters != null)
            {
                filtOrEasyFilt = filters.Keys.ToList();
            }
            else
            {
                filtOrEasyFilt = easyFilters;
            }

            scoreResult temp;

            string tname;

            float scoreSum = 0;
            float count = 0;

            foreach (string tableName in tableNames)
            {
        
                tname = tableName;
                // View-local aliases are replaced with the real table name before the lookups.
                if(DbPerformanceConstants.tablesAliasNames.ContainsKey(actualTableName))
                {
                    if(DbPerformanceConstants.tablesAliasNames[actualTableName].ContainsKey(tname))
                    {
                        tname = DbPerformanceConstants.tablesAliasNames[actualTableName][tname];
                    }
                }
                if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(tname))
                {
                    float score;
                    if(filters == null)
                    {
                        score = CheckEasyFilterForViewInView(easyFilters,tableName,reportDetails);
                    }
                    else
                    {
                        score = CheckFilterForViewInView(filters, tableName,reportDetails);
                    }

                    if (score != -1)
                    {
                        scoreSum += score;
                        count++;
                    }
                }
                else
                {
                    List<string> columnNames = tableStats[tname].columnsName;

                    if (!isView)
                    {
                        // For plain tables, filter names are converted to column names and matched
                        // against the table's live columns.
                        filtOrEasyFilt = filtOrEasyFilt.ConvertAll(x => ConvertIntoColumnName(x));

                        columnCount = columnNames.Intersect(filtOrEasyFilt).ToList().Count;

                        if(filters != null)
                        {
                            foreach (KeyValuePair<string, List<object>> filterKeyPair in filters)
                            {
                                if (columnNames.Contains(ConvertIntoColumnName(filterKeyPair.Key)))
                                {
                                    newFilter[filterKeyPair.Key] = filters[filterKeyPair.Key];
                                }
                            }
                        }
                        else
                        {
                            newEasyFilter = columnNames.Intersect(filtOrEasyFilt).ToList();
                        }
                    }
                    else
                    {
                        if (filters != null)
                        {
                            // For views, filters are mapped to the source columns of the current
                            // table through the view's column dictionary.
                            newFilter = getViewsColumnFilter(filters, tname);
                            columnCount = newFilter.Count;
                        }
                        else
                        {
                            newEasyFilter = getViewsColumnForEasyFilter(easyFilters, tableName);
                            columnCount = newEasyFilter.Count;
                        }

                    }

                    if (columnCount != 0)
                    {

                        if (filters != null)
                        {
                            // The chosen columns are also recorded in indexCreator for this report
                            // under the criterion, with no resolution path.
                            temp = checkunorder(tableStats[tname].IndexDetailsList.Values.ToList(), max, min, columnCount, newFilter, null);
                            AddIndexColumn(newFilter, "Filter", tname);
                        }
                        else
                        {
                            temp = checkunorder(tableStats[tname].IndexDetailsList.Values.ToList(), max, min, columnCount, null, newEasyFilter);
                            AddIndexColumn(newEasyFilter, "EasyFilter", tname);
                        }

                        if (temp.score != 0)
                        {
                            indexDetails = tableStats[tname].IndexDetailsList[temp.name];

                            if (filters == null)
                            {
                                indexDetails.UpdateEasyFilterIndexStats();
                                reportDetails.AddIndexNameEasyFilter(temp.name);
                            }
                            else
                            {
                                indexDetails.UpdateFilterIndexStats();
                                reportDetails.AddIndexNameFilterName(temp.name);
                            }
                        }

                        if (temp != null)
                        {
                            scoreSum += temp.score;
                        }

                        count++;
                    }
                }

            }

            float toReturn;
            if (!(count == 0))
            {
                toReturn = scoreSum / count;
            }
            else
                toReturn = scoreSum;

            return toReturn;
        }

        /// <summary>
        /// Wraps string-typed property names in lower(), in place. Every name must be a key of
        /// reportConfig.propertyInfo.
        /// </summary>
        public void caseInsensitiveConvetor(List<string> columnNames)
        {
            for (int i = 0; i < columnNames.Count; i++)
            {
                if (reportConfig.propertyInfo[columnNames[i]].PropertyType.Equals(typeof(string)))
                {
                    columnNames[i] = "lower(" + columnNames[i] + ")";
                }
            }
        }

        /// <summary>
        /// Removes "lower(" and every ")" from each name, in place.
        /// </summary>
        public void CheckGroupByForViews(List<string> columnNames)
        {
            for (int i = 0; i < columnNames.Count; i++)
            {
                if (columnNames[i].Contains("lower("))
                {
                    columnNames[i] = columnNames[i].Replace("lower(", "").Replace(")", "");
                }
            }

            columnNames = columnNames.Distinct().ToList();
        }

        /// <summary>
        /// Scores a sort combined with a subquery. i is the length of their shared prefix, ending
        /// at the first differing or descending column. Returns [sort score, subquery score,
        /// penalty]. Example: sort [a,b] with subquery [a] gives i = 1, so the sort is scored with
        /// the sort-with-subquery maxima.
        /// </summary>
        public float[] CheckSortAndSubquery(List<string> sortBy, List<int> sortByOrder, List<string> subQuery, string tableName, ReportScoreDetails reportDetails)
        {

            var tableNamesParsible = new List<string>();

            tableNamesParsible.Add(tableName);

            var viewTableName = isView ? getSortFirstColumnTableNameFromView(subQuery) : "";

            float sortscore = 0;

            float subQueryScore1 = 0;

            float penaltyscore = 0;

            scoreResult options;

            DbPerformanceConstants constants = new DbPerformanceConstants();

            List<IndexDetails> details = tableStats[tableName].IndexDetailsList.Values.ToList();

            int i = 0;
            if (tableName != null)
            {
                while (i < sortBy.Count && i < subQuery.Count)
                {
                    if (!sortBy[i].Equals(subQuery[i]) || sortByOrder[i] == -1)
                    {
                        break;
                    }

                    i++;
                }
            }

            if (i == subQuery.Count && !(subQuery.Count > sortBy.Count))
            {
                options = CheckSortBy(sortBy, details, tableName, constants.sortByWithSubQueryMaxScore, constants.sortByWithSubQueryMinScore, sortByOrder);

                sortscore = options.score;
            }
            else if (i > 0)
            {
                options = CheckGroupBy(subQuery, details, tableName, constants.sortByWithSubQueryMaxScore, constants.sortByWithSubQueryMinScore);

                if (options.score > 0)
                {
                    sortscore = constants.sortByWithSubQueryMinScore;

                    if (i == sortBy.Count)
                    {

                        if (checkSortByAndSubQuery(options.name, tableName, sortBy))
                        {
                            sortscore = constants.sortByWithSubQueryMaxScore;
                        }

                    }
                }
            }
            else
            {
                // No shared prefix: 10 penalty points, the subquery scored alone, and the GroupBy
                // column list that checkorder just recorded is moved under a SubQuery key.
                penaltyscore = 10;

                sortCount++;

                options = CheckGroupBy(subQuery, details, tableName, constants.subQueryMaxScore, constants.subQueryMinScore);

                string key = tableName + ",GroupBy";

                key = string.IsNullOrEmpty(sortPathTracker) ? key : key + "," + sortPathTracker;

                var pastList = indexCreator[reportConfig.reportId][key];

                indexCreator[reportConfig.reportId].Remove(key);

                string newKey = tableName + ",SubQuery";

                newKey = string.IsNullOrEmpty(sortPathTracker) ? newKey : newKey + "," + sortPathTracker;

                key = newKey;

                newKey = key;

                indexCreator[reportConfig.reportId][newKey] = pastList;

                subQueryScore1 = options.score;
            }

            // The chosen index counts as a sort and subquery index when a prefix was shared,
            // otherwise only as a subquery index.
            if (options.score > 0)
            {
                subQueryScore1 = options.score;

                IndexDetails indice = tableStats[tableName].IndexDetailsList[options.name];

                if (i != 0)
                {
                    indice.UpdateMostUsedIndexStats("subQuery");
                    reportDetails.AddIndexNameSortBy(options.name);
                }
                else
                {
                    indice.UpdateSubQueryIndexStats();
                }
                reportDetails.AddIndexNameSubQuery(options.name);

            }

            float[] scores = { sortscore, subQueryScore1, penaltyscore };

            return scores;
        }

        /// <summary>
        /// Finds the first table holding the first sort column, through the view's column mapping
        /// when one exists. It then appends ",mappedColumn" to the leading sort entries that map
        /// into that table and ", " to the rest. Returns the table found, or the last one examined.
        /// </summary>
        public string GetViewColumntableName(List<string> tableNames, List<string> sortBy)
        {

            string DesiredViewname = actualTableName;

            List<string> tableColumns = new List<string>();
            string temp = "";

            foreach (string tableName in tableNames)
            {

                temp = tableName;

                Log.Info("here the table " + temp);

                tableColumns = tableStats[temp].columnsName;

                if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(DesiredViewname))
                {
                    Dictionary<string, List<string>> viewColumnMapper = DbPerformanceConstants.viewAliasColumnDictionary[DesiredViewname];

                    if (viewColumnMapper.ContainsKey(ConvertIntoColumnName(sortBy.First())))
                    {
                        string tbdlName = viewColumnMapper[ConvertIntoColumnName(sortBy.First())][1];

                        if (tableColumns.Contains(tbdlName))
                        {
                            break;
                        }

                    }
                    else
                    {
                        if (tableColumns.Contains(ConvertIntoColumnName(sortBy.First())))
                        {
                            break;
                        }
                        continue;
                    }
                }

                if (tableColumns.Contains(ConvertIntoColumnName(sortBy.First())))
                {
                    break;
                }
            }

            int i = 0;

            i = 0;
            for (; i < sortBy.Count; i++)
            {
                if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(DesiredViewname))
                {
                    Dictionary<string, List<string>> viewColumnMapper = DbPerformanceConstants.viewAliasColumnDictionary[DesiredViewname];

                    if (viewColumnMapper.ContainsKey(ConvertIntoColumnName(sortBy[i])))
                    {
                        string tbdlName = viewColumnMapper[ConvertIntoColumnName(sortBy[i])][1];

                        if (!tableColumns.Contains(ConvertIntoColumnName(tbdlName)))
                        {
                            break;
                        }

                        sortBy[i] += "," + tbdlName;
                    }
                    else
                    {
                        if (tableColumns.Contains(ConvertIntoColumnName(sortBy[i])))
                        {
                            break;
                        }

                        continue;
                    }
                }
            }

            for (int k = i; k < sortBy.Count; k++)
            {
                sortBy[k] += ", ";
            }

            return temp;
        }

        /// <summary>
        /// Follows a column through nested views until a base table is reached and returns
        /// "column,table". Example: alias "o" mapping to base table orders, column "amount", gives
        /// "amount,orders". Each table name met is appended to pathTracker, and callers group
        /// columns by that path.
        /// </summary>
        public static string GetRealTableNameAndColumnName(Dictionary<string,string> tableALiasNameToTableName        ,  string tableName, string realName, List<string> pathTracker)
        {

            IDictionary<string, Dictionary<string, List<string>>> viewColumnMapper = DbPerformanceConstants.viewAliasColumnDictionary;

            pathTracker.Add(tableName);

            tableName = tableALiasNameToTableName.ContainsKey(tableName)? tableALiasNameToTableName[tableName]:tableName;

            if (viewColumnMapper.ContainsKey(tableName))
            {

                if (viewColumnMapper[tableName].ContainsKey(realName))
                {
                    var maper = viewColumnMapper[tableName][realName];

                    // Recursion uses the nested view's own alias map and its [sourceAlias,
                    // sourceColumn] mapping for the column.
                    realName = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[tableName], maper[0], maper[1], pathTracker);

                    tableName = realName.Split(',')[1];

                    realName = realName.Split(',')[0];
                }
            }

            return realName + "," + tableName;
        }

        /// <summary>
        /// Resolves the leading sort columns that share the first column's source alias in the
        /// view, appending ",baseColumn" to each resolved entry and "," to the rest. It stops when
        /// a column's resolution path differs from the first. Returns the base table of the last
        /// resolved column; callers read the suffixes afterwards.
        /// </summary>
        public string getSortFirstColumnTableNameFromView(List<string> sortBy)
        {
            var pathTracker = new List<string>();

            string tableName;

            string actualColumn = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(sortBy.First())][0];

            var temp = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];

            int samecount = 0;
            foreach (var element in sortBy)
            {
                // Counts how many leading entries come from the same source alias as the first
                // sort column.
                if (!temp[ConvertIntoColumnName(element).Split(':')[0]][0].Equals(actualColumn))
                {
                    break;
                }
                samecount++;
            }

            for (int i = 0; i < samecount; i++)
            {
                if (i == 0)
                {
                    tableName = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], actualColumn, DbPerformanceConstants.viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(sortBy[i]).Split(':')[0]][1], pathTracker);
                    sortPathTracker = $"{sortPathTracker}";
                }

                else
                {
                    var tempPathTracker = new List<string>();
                    tableName = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], actualColumn, DbPerformanceConstants.viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(sortBy[i])][1], tempPathTracker);

                    if (!pathTracker.SequenceEqual(tempPathTracker))
                    {
                        break;
                    }
                }

                var previousColumnName = new List<string> { sortBy[i] };
                sortBy[i] = sortBy[i] + "," + tableName.Split(',')[0];
                if (i > 0 && actualColumn.Equals(tableName.Split(',')[1]))
                {
                    break;
                }

                actualColumn = tableName.Split(',')[1];
            }

            for (int i = samecount; i < sortBy.Count; i++)
            {
                sortBy[i] = sortBy[i] + ",";
            }
            return actualColumn;
        }

        /// <summary>
        /// Lists the source columns of the easy filters that come from the given source alias.
        /// Every easy filter must be a mapped column of the view, or the lookup throws.
        /// </summary>
        public List<string> getViewsColumnForEasyFilter(List<string> easyFilter, string tableName)
        {
            List<string> columns = new List<string>();

            string columnName = "";

            Dictionary<string, List<string>> viewColumnMapper = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];

            foreach (string element in easyFilter)
            {
                if (viewColumnMapper[ConvertIntoColumnName(element)][0].Equals(tableName))
                {
                    string column = viewColumnMapper[ConvertIntoColumnName(element)][1];

                    columns.Add(column);
                }
            }

            return columns;
        }

        public int getSortCount()
        {
            return sortCount;
        }

        /// <summary>
        /// Re-keys filters by their source column for the given source alias. Filters that are not
        /// mapped, or that come from another alias, are skipped.
        /// </summary>
        public Dictionary<string, List<object>> getViewsColumnFilter(Dictionary<string, List<object>> filter, string tableName)
        {
            Dictionary<string, List<object>> columns = new Dictionary<string, List<object>>();

            Dictionary<string, List<string>> viewColumnMapper = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];

            foreach (string element in filter.Keys.ToList())
            {
                if (viewColumnMapper.ContainsKey(ConvertIntoColumnName(element)) && viewColumnMapper[ConvertIntoColumnName(element)][0].Equals(tableName))
                {
                    string column = viewColumnMapper[ConvertIntoColumnName(element)][1];

                    columns[column] = filter[element];
                }
            }

            return columns;
        }

        /// <summary>
        /// Handles easy filters whose source is a nested view. Matching names are removed from the
        /// caller's list so later tables do not count them again; the rest are resolved to base
        /// columns and grouped by resolution path. Each group is scored and the average returned,
        /// or -1 when nothing matched so the caller skips this table.
        /// </summary>
        public float CheckEasyFilterForViewInView(List<string> easyFilter, string tableName, ReportScoreDetails reportDetails)
        {

            float sum = 0;
            DbPerformanceConstants constant = new DbPerformanceConstants();
            Dictionary<string, List<string>> viewColumMapper = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];
            string tablename;
            Dictionary<string, List<string>> grpList = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> grpList2 = new Dictionary<string, List<string>>();
            List<string> temp = new List<string>(easyFilter);

            foreach (string key in temp)
            {
                if (viewColumMapper[key][0].Equals(tableName))
                {
                    easyFilter.Remove(key);
                    List<string> pathTracker = new List<string>();

                    string namee = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], tableName, viewColumMapper[ConvertIntoColumnName(key)][1], pathTracker);

                    tablename = namee.Split(',')[1];
                    namee = namee.Split(',')[0];

                    if (grpList.ContainsKey(string.Join("", pathTracker)))
                    {
                        grpList[string.Join("", pathTracker)].Add(namee);
                    }
                    else
                    {
                        // Each group's list starts with the table name passed in, followed by the
                        // resolved column names; the scoring loop reads them back in that layout.
                        grpList[string.Join("", pathTracker)] = new List<string> { tableName, namee };
                    }
                }
            }

            foreach (var pair in grpList)
            {
                tableName = pair.Value.First();

                List<string> tableValues = pair.Value.GetRange(1, pair.Value.Count - 1);

                scoreResult scoreResult = checkunorder(tableStats[tableName].IndexDetailsList.Values.ToList(), constant.easyByFilterMaxScore, constant.easyByFilterMinScore, tableValues.Count, null, tableValues);

                AddIndexColumn(tableValues, "EasyFilter", tableName, pair.Key);
                if (scoreResult.score > 0)
                {
                    tableStats[tableName].IndexDetailsList[scoreResult.name].UpdateEasyFilterIndexStats();
                    reportDetails.indexNameEasyFilter.Add(scoreResult.name);

                    sum += scoreResult.score;
                }


                Log.Info($"the report is in poor condition in the table try have muliple column index in the columns in the table {string.Join(",", tableValues)} in the table and the score is {scoreResult.score}");

            }

            if(grpList.Count == 0) return -1;

            return (sum / grpList.Count);
        }

        /// <summary>
        /// List-based variant of the nested-view scoring. It mirrors CheckEasyFilterForViewInView
        /// and uses the instance's reportDetails field to record chosen indexes.
        /// </summary>
        public float CheckFilterForViewInView(List<string> easyFilter, string tableName)
        {

            float sum = 0;
            DbPerformanceConstants constant = new DbPerformanceConstants();
            Dictionary<string, List<string>> viewColumMapper = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];
            string tablename;
            Dictionary<string, List<string>> grpList = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> grpList2 = new Dictionary<string, List<string>>();
            List<string> temp = new List<string>(easyFilter);

            foreach (string key in temp)
            {
                if (viewColumMapper[key][0].Equals(tableName))
                {
                    easyFilter.Remove(key);
                    List<string> pathTracker = new List<string>();

                    string namee = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], tableName, viewColumMapper[ConvertIntoColumnName(key)][1], pathTracker);

                    tablename = namee.Split(',')[1];
                    namee = namee.Split(',')[0];

                    if (grpList.ContainsKey(string.Join("", pathTracker)))
                    {
                        grpList[string.Join("", pathTracker)].Add(namee);
                    }
                    else
                    {
                        grpList[string.Join("", pathTracker)] = new List<string> { tableName, namee };
                    }
                }
            }

            foreach (var pair in grpList)
            {
                tableName = pair.Value.First();

                List<string> tableValues = pair.Value.GetRange(1, pair.Value.Count - 1);

                scoreResult scoreResult = checkunorder(tableStats[tableName].IndexDetailsList.Values.ToList(), constant.easyByFilterMaxScore, constant.easyByFilterMinScore, tableValues.Count, null, tableValues);

                AddIndexColumn(tableValues, "EasyFilter", tableName, pair.Key);
                if (scoreResult.score > 0)
                {
                    tableStats[tableName].IndexDetailsList[scoreResult.name].UpdateEasyFilterIndexStats();
                    reportDetails.indexNameEasyFilter.Add(scoreResult.name);

                    sum += scoreResult.score;
                }


                Log.Info($"the report is in poor condition in the table try have muliple column index in the columns in the table {string.Join(",", tableValues)} in the table and the score is {scoreResult.score}");

            }

            if (grpList.Count == 0) return -1;

            return (sum / grpList.Count);
        }

        /// <summary>
        /// Nested-view scoring for filters with operators. Resolved columns are grouped by
        /// resolution path together with their condition lists and scored with the operator-aware
        /// overlap. The grouped base table is recorded per path. Returns the average, or -1 when no
        /// filter came from this table.
        /// </summary>
        public float CheckFilterForViewInView(Dictionary<string, List<object>> filters, string tableName, ReportScoreDetails reportDetails)
        {

            float sum = 0;
            DbPerformanceConstants constant = new DbPerformanceConstants();
            Dictionary<string, List<string>> viewColumMapper = DbPerformanceConstants.viewAliasColumnDictionary[actualTableName];
            string tablename;
            Dictionary<string, string> grpList = new Dictionary<string, string>();

            Dictionary<string, Dictionary<string, List<object>>> grpList2 = new Dictionary<string, Dictionary<string, List<object>>>();

            foreach (string key in filters.Keys.ToList())
            {
                if (viewColumMapper[key][0].Equals(tableName))
                {

                    List<string> pathTracker = new List<string>();
                    string namee = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[actualTableName], tableName, viewColumMapper[ConvertIntoColumnName(key)][1], pathTracker);

                    tablename = namee.Split(',')[1];
                    namee = namee.Split(',')[0];

                    if (grpList2.ContainsKey(string.Join("", pathTracker)))
                    {
                        grpList2[string.Join("", pathTracker)][namee] = filters[key];
                        grpList[string.Join("", pathTracker)] = tablename;
                    }
                    else
                    {
                        grpList2[string.Join("", pathTracker)] = new Dictionary<string, List<object>>();

                        grpList2[string.Join("", pathTracker)][namee] = filters[key];

                        grpList[string.Join("", pathTracker)] = tablename;
                    }
                }
            }

            foreach (var pair in grpList2)
            {
                Dictionary<string, List<object>> namee = pair.Value;

                string tablename1 = grpList[pair.Key];

                scoreResult scoreResult = checkunorder(tableStats[tablename1].IndexDetailsList.Values.ToList(), constant.filterMaxScore, constant.filterMinScore, namee.Count, namee, null);
                AddIndexColumn(namee.Keys.ToList(), "Filter", tablename1, pair.Key);


                if (scoreResult.score > 0)
                {
                    tableStats[tablename1].IndexDetailsList[scoreResult.name].UpdateEasyFilterIndexStats();
                    reportDetails.indexNameEasyFilter.Add(scoreResult.name);

                    sum += scoreResult.score;
                }
            }

            if (grpList2.Count == 0) return -1;
            return (sum / grpList2.Count);
        }

        /// <summary>
        /// Variant of the view join check without a report record parameter. It records chosen join
        /// indexes in the instance's reportDetails field and recurses into nested views through
        /// checkJoinConditionForView.
        /// </summary>
        public bool checkJoinConditionForViewNew(string entityName, HashSet<string> visited = null)
        {
            if (visited == null)
                visited = new HashSet<string>();

            var temp = new HashSet<string>();

            string tableName;

            List<string> firstColumnValuesList = new List<string>();

            bool isJoinCondition = true;

            DbPerformanceConstants constants = new DbPerformanceConstants();

            visited.Add(entityName);

            Dictionary<string, Dictionary<string, List<string>>> columnTableConstant = new Dictionary<string, Dictionary<string, List<string>>>();

            Log.Info("Here the entitty " + entityName);
            foreach (var or in DbPerformanceConstants.joinCondtionsForViews[entityName].Values)
            {
                Dictionary<string, List<string>> columnList = new Dictionary<string, List<string>>();

                foreach (string elem in or)
                {
                    if (elem.Contains("<>"))
                    {
                        continue;
                    }
                    string[] splitElem = elem.Split('=');

                    string firstTable = splitElem[0].Split(new[] { "::" }, StringSplitOptions.None)[0];

                    string secondTable = splitElem[1].Split(new[] { "::" }, StringSplitOptions.None)[0];

                    string[] splitFirstTableColumn = firstTable.Split('.');

                    tableName = splitFirstTableColumn[0];
                    if (DbPerformanceConstants.tablesAliasNames[entityName].ContainsKey(splitFirstTableColumn[0]))
                    {
                        tableName = DbPerformanceConstants.tablesAliasNames[entityName][splitFirstTableColumn[0]];
                    }

                    if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(tableName))
                    {
                        temp.Add(tableName);
                    }

                    List<string> conventer = new List<string>();
                    string ss = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[entityName], splitFirstTableColumn[0].Replace("lower", ""), splitFirstTableColumn[1], conventer);
                    string temptableName = ss.Split(',')[1];

                    string realEntityName = ss.Split(',')[0];

                    if (!temptableName.Equals(sortFirstColumnTableName))
                    {
                        if (splitFirstTableColumn[0].Contains("lower"))
                        {
                            realEntityName = "lower(" + realEntityName + ")";
                        }

                        if (!columnList.ContainsKey(string.Join("", conventer)))
                        {
                            columnList[string.Join("", conventer)] = new List<string> { temptableName, realEntityName };
                        }
                        else
                        {
                            columnList[string.Join("", conventer)].Add(realEntityName);
                        }
                    }


                    string[] splitTable2 = secondTable.Split('.');

                    if (splitTable2.Count() > 1)
                    {
                        List<string> conventer1 = new List<string>();
                        string sss = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[entityName], splitTable2[0].Replace("lower", ""), splitTable2[1], conventer1);

                        temptableName = sss.Split(',')[1];

                        realEntityName = sss.Split(',')[0];

                        if (!temptableName.Equals(sortFirstColumnTableName))
                        {
                            if (splitTable2[0].Contains("lower"))
                            {
                                realEntityName = "lower(" + realEntityName + ")";
                            }

                            if (!columnList.ContainsKey(string.Join("", conventer1)))
                            {
                                columnList[string.Join("", conventer1)] = new List<string> { temptableName, realEntityName };
                            }
                            else
                            {
                                columnList[string.Join("", conventer1)].Add(realEntityName);
                            }

                            tableName = splitTable2[0];
                            if (DbPerformanceConstants.tablesAliasNames[entityName].ContainsKey(splitTable2[0]))
                            {
                                tableName = DbPerformanceConstants.tablesAliasNames[entityName][splitTable2[0]];
                            }
                            if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(tableName))
                            {
                                temp.Add(tableName);
                            }
                        }
                    }
                }

                foreach (var pair in columnList)
                {
                    string name = pair.Value.First();

                    List<string> values = pair.Value.GetRange(1, pair.Value.Count - 1);

                    scoreResult scoreResult = checkunorder(tableStats[name].IndexDetailsList.Values.ToList(), constants.filterMaxScore, constants.filterMinScore, values.Count, null, values);

                    if (scoreResult.score < constants.filterMaxScore)
                    {
                        AddIndexColumn(values, "Join", name);
                        isJoinCondition = false;
                    }
                    else
                    {
                        reportDetails.AddJoinFilter(scoreResult.name);

                        tableStats[name].IndexDetailsList[scoreResult.name].UpdateMostUsedIndexStats("Join");
                    }
                }
            }

            foreach (var item in temp)
            {
                if (!visited.Contains(item))
                {
                    bool check = checkJoinConditionForView(reportDetails, item, visited);
                    isJoinCondition = isJoinCondition ? check : isJoinCondition;

                    Log.Info(" the temp is called " + item);
                }
            }

            return isJoinCondition;
        }
        /// <summary>
        /// Checks that each view join has full index coverage. Each equality condition is split on
        /// '=', casts after "::" are dropped, and both sides are resolved to base table columns.
        /// Columns are grouped by resolution path, each group must be fully indexed, and nested
        /// views are checked recursively.
        /// </summary>
        public bool checkJoinConditionForView(ReportScoreDetails reportDetails, string entityName, HashSet<string> visited = null)
        {
            if (visited == null)
                visited = new HashSet<string>();

            var temp = new HashSet<string>();

            string tableName;

            List<string> firstColumnValuesList = new List<string>();

            bool isJoinCondition = true;

            DbPerformanceConstants constants = new DbPerformanceConstants();

            visited.Add(entityName);

            Dictionary<string, Dictionary<string, List<string>>> columnTableConstant = new Dictionary<string, Dictionary<string, List<string>>>();
            // Each value is one set of join condition strings for the view; a view without an
            // entry makes this lookup throw.
            foreach (var or in DbPerformanceConstants.joinCondtionsForViews[entityName].Values)
            {

                Dictionary<string, List<string>> columnList = new Dictionary<string, List<string>>();

                foreach (string elem in or)
                {

                    // Inequality predicates are skipped; only equality joins are checked.
                    if (elem.Contains("<>"))
                    {
                        continue;
                    }
                    string[] splitElem = elem.Split('=');

                    string firstTable = splitElem[0].Split(new[] { "::" }, StringSplitOptions.None)[0];

                    string secondTable = splitElem[1].Split(new[] { "::" }, StringSplitOptions.None)[0];

                    string[] splitFirstTableColumn = firstTable.Split('.');

                    tableName = splitFirstTableColumn[0];
                    if (DbPerformanceConstants.tablesAliasNames[entityName].ContainsKey(splitFirstTableColumn[0]))
                    {
                        tableName = DbPerformanceConstants.tablesAliasNames[entityName][splitFirstTableColumn[0]];
                    }

                    if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(tableName))
                    {
                        temp.Add(tableName);
                    }

                    List<string> conventer = new List<string>();
                    string ss = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[entityName], splitFirstTableColumn[0].Replace("lower", ""), splitFirstTableColumn[1], conventer);
                    string temptableName = ss.Split(',')[1];

                    string realEntityName = ss.Split(',')[0];

                    // Columns on the table holding the first sort column are excluded, so that
                    // table's join columns are never suggested here.
                    if (!temptableName.Equals(sortFirstColumnTableName))
                    {
                        // A "lower" prefix on the alias side marks a lower() join, and the
                        // resolved column is wrapped the same way so it compares with expression
                        // indexes.
                        if (splitFirstTableColumn[0].Contains("lower"))
                        {
                            realEntityName = "lower(" + realEntityName + ")";
                        }

                        if (!columnList.ContainsKey(string.Join("", conventer)))
                        {
                            columnList[string.Join("", conventer)] = new List<string> { temptableName, realEntityName };
                        }
                        else
                        {
                            columnList[string.Join("", conventer)].Add(realEntityName);
                        }
                    }


                    string[] splitTable2 = secondTable.Split('.');

                    if (splitTable2.Count() > 1)
                    {
                        List<string> conventer1 = new List<string>();
                        string sss = GetRealTableNameAndColumnName(DbPerformanceConstants.tablesAliasNames[entityName], splitTable2[0].Replace("lower", ""), splitTable2[1], conventer1);

                        temptableName = sss.Split(',')[1];

                        realEntityName = sss.Split(',')[0];

                        if (!temptableName.Equals(sortFirstColumnTableName))
                        {
                            if (splitTable2[0].Contains("lower"))
                            {
                                realEntityName = "lower(" + realEntityName + ")";
                            }

                            if (!columnList.ContainsKey(string.Join("", conventer1)))
                            {
                                columnList[string.Join("", conventer1)] = new List<string> { temptableName, realEntityName };
                            }
                            else
                            {
                                columnList[string.Join("", conventer1)].Add(realEntityName);
                            }

                            tableName = splitTable2[0];
                            if (DbPerformanceConstants.tablesAliasNames[entityName].ContainsKey(splitTable2[0]))
                            {
                                tableName = DbPerformanceConstants.tablesAliasNames[entityName][splitTable2[0]];
                            }
                            if (DbPerformanceConstants.viewAliasColumnDictionary.ContainsKey(tableName))
                            {
                                temp.Add(tableName);
                            }
                        }
                    }
                }

                foreach (var pair in columnList)
                {
                    string name = pair.Value.First();

                    List<string> values = pair.Value.GetRange(1, pair.Value.Count - 1);

                    scoreResult scoreResult = checkunorder(tableStats[name].IndexDetailsList.Values.ToList(), constants.filterMaxScore, constants.filterMinScore, values.Count, null, values);

                    // A group without full coverage records a Join suggestion and fails the check;
                    // a fully covered group counts its index as used for joins.
                    if (scoreResult.score < constants.filterMaxScore)
                    {
                        AddIndexColumn(values, "Join", name);
                        isJoinCondition = false;
                    }
                    else
                    {
                        reportDetails.AddJoinFilter(scoreResult.name);

                        tableStats[name].IndexDetailsList[scoreResult.name].UpdateMostUsedIndexStats("Join");
                    }
                }
            }

            // visited holds every view already checked, so each view in the nested graph is
            // processed once. One failing nested view makes the whole result false.
            foreach (var item in temp)
            {
                if (!visited.Contains(item))
                {
                    bool check = checkJoinConditionForView(reportDetails, item, visited);
                    isJoinCondition = isJoinCondition && check;
                }
            }

            return isJoinCondition;
        }

        /// <summary>
        /// Records converted, non-empty column names for later index creation under
        /// "table,criterion". For joins it also adds a suggestion with a fixed gain of 20 to
        /// AdvanceReportScoring and reportScoreNew. The key is table plus criterion only, so a
        /// later call for the same table and criterion replaces the list.
        /// </summary>
        public void AddIndexColumn(List<string> indexColumns, string criteriaType, string tableName,string pathChecker = null)
        {
            int reportId = this.reportId;

            List<string> columnNames = new List<string>();

            foreach (string column in indexColumns)
            {
                if (!column.Equals(""))
                    columnNames.Add(ConvertIntoColumnName(column));
            }
            string key = tableName + string.Join(",", columnNames);

            if (criteriaType.Equals("Join"))
            {

                if (!AdvanceReportScoring.ContainsKey(key))
                {
                    AdvanceReportScoring[key] = new PersitentUsageInReportDetails();

                    AdvanceReportScoring[key].persistentTableName = tableName;

                    AdvanceReportScoring[key].columntoIndex = string.Join(",", columnNames);
                }

                AdvanceReportScoring[key].reportIds.Add(reportConfig.reportId + ":" + criteriaType + ":20");

                AdvanceReportScoring[key].reportsaffectedByJoin++;

                AdvanceReportScoring[key].reportsName.Add(reportConfig.reportName);

                AdvanceReportScoring[key].totalSoreBoostByindex += 20;

                AdvanceReportScoring[key].queryToCreateIndex = IndexQueryCreator(columnNames, tableName);


                string suffixName = getSuffixIndexQuery(tableName, columnNames);

                reportScoreNew.addSuggestedQuery(tableName, suffixName, IndexSuggestionType.JOIN, 20);
            }
            tableName = tableName + "," + criteriaType;

            indexCreator[reportId][tableName] = columnNames;
        }
        /// <summary>
        /// Keeps only filter columns with at least one supported operator. The path is appended to
        /// the key when given, and nothing is recorded when no column qualifies.
        /// </summary>
        public void  AddIndexColumn(Dictionary<string, List<object>> indexColumns, string criteriaType, string tableName, string pathChecker = null)
        {
            List<string> columnNames = new List<string>();

            int reportId = this.reportId;

            foreach (KeyValuePair<string, List<object>> filter in indexColumns)
            {
                string columnName = filter.Key;

                List<object> filterInfo = filter.Value;

                if (checkIsIndexSupportedFilterOperation(filterInfo) != 0)
                {

                    if (!columnName.Equals(""))
                        columnNames.Add(ConvertIntoColumnName(columnName));
                }
            }

            tableName = tableName + "," + criteriaType;
            if(pathChecker != null)
            {
                tableName = tableName + "," + pathChecker;
            }

            if(columnNames.Count > 0)
            indexCreator[reportId][tableName] = columnNames;
        }

        /// <summary>
        /// Writes one CSV row and inserts one TableStats row per cached index. Each row joins this
        /// process's usage counters with the database's own counters from pg_stat_all_indexes. An
        /// exception within a table, such as an index missing from the statistics, skips that
        /// table's remaining indexes.
        /// </summary>
        public static void ExportTableDetails(CsvWriter csvWriter)
        {
            var FILE_TO_WRITE = EXPORT_FILE_LOCATION + @"\" + TABLE_STATS_FILENAME;

            foreach (var pair in tableStats)
            {
                Dictionary<string, List<string>> check = new Dictionary<string, List<string>>();

                string name = pair.Key;

                TableDetails detail = pair.Value;

                Log.Info($" the table name {name},{detail.IndexDetailsList.Count}");

                // cast(:tableName as regclass) resolves the name through the current search path.
                string query = "select indexrelname , idx_scan ,idx_tup_read ,idx_tup_fetch from pg_stat_all_indexes where relid =  cast(:tableName as regclass)";

                List<object[]> results = getSqlQueryResults<object[]>(query, "tableName", name);

                foreach (object[] result in results)
                {
                    Log.Info("the key is " + result[0].ToString());

                    check[result[0].ToString()] = new List<string> { result[1].ToString(), result[2].ToString(), result[3].ToString() };

                }
                try
                {
                    foreach (var innerPair in detail.IndexDetailsList)
                    {
                        TableStats tableStats1 = new TableStats();
                        csvWriter.WriteField(InstallationConfig.productVersion);
                        tableStats1.ProductVersion = InstallationConfig.productVersion;
                        csvWriter.WriteField(name);
                        tableStats1.TableName = name;
                        string indexName = innerPair.Key;
                        csvWriter.WriteField(indexName);
                        tableStats1.IndexName = indexName;
                        csvWriter.WriteField(innerPair.Value.filtercount > 0 ? $"{innerPair.Value.filtercount}" : "");
                        tableStats1.FilterCount = innerPair.Value.filtercount;
                        csvWriter.WriteField(innerPair.Value.easyfiltercount > 0 ? $"{innerPair.Value.easyfiltercount}" : "");
                        tableStats1.EasyFilterCount = innerPair.Value.easyfiltercount;
                        csvWriter.WriteField(innerPair.Value.sortByCount > 0 ? $"{innerPair.Value.sortByCount}" : "");
                        tableStats1.SortCount = innerPair.Value.sortByCount;
                        csvWriter.WriteField(innerPair.Value.groupByCount > 0 ? $"{innerPair.Value.groupByCount}" : "");
                        tableStats1.SortCount = innerPair.Value.sortByCount;
                        csvWriter.WriteField(innerPair.Value.subQueryCount > 0 ? $"{innerPair.Value.subQueryCount}" : "");
                        tableStats1.SubQueryCount = innerPair.Value.subQueryCount;
                        csvWriter.WriteField(innerPair.Value.joinCount > 0 ? $"{innerPair.Value.joinCount}" : "");
                        tableStats1.JoinCount = innerPair.Value.joinCount;
                        csvWriter.WriteField(innerPair.Value.mostUsedCount > 0 ? $"{innerPair.Value.mostUsedCount}" : "");
                        tableStats1.MostUsedCount = innerPair.Value.mostUsedCount;
                        csvWriter.WriteField(innerPair.Value.overallCount > 0 ? $"{innerPair.Value.overallCount}" : "");
                        tableStats1.OverallCount = innerPair.Value.overallCount;
                        csvWriter.WriteField(check[indexName][0]);
                        tableStats1.IndexScans = long.Parse(check[indexName][0]);
                        csvWriter.WriteField(check[indexName][1]);
                        tableStats1.IndexTupReads = long.Parse(check[indexName][1]);
                        csvWriter.WriteField(check[indexName][2]);
                        tableStats1.IndexTableReads = long.Parse(check[indexName][2]);
                        string indexColumns = string.Join(",", innerPair.Value.indexedColumnName);
                        csvWriter.WriteField(indexColumns);
                        tableStats1.IndexColumns = indexColumns;
                        csvWriter.WriteField(innerPair.Value.indexedColumnName.Count);
                        tableStats1.IndexColumnCount = innerPair.Value.indexedColumnName.Count;
                        int prediction = 1;
                        // Prediction -1 flags an index the database has scanned, with a non-zero
                        // scan count, that no scored report chose; every other index gets 1.
                        if (innerPair.Value.overallCount == 0 && !check[indexName][0].Equals("0"))
                        {
                            prediction = -1;
                        }
                        tableStats1.Prediction = prediction;
                        csvWriter.WriteField(prediction);

                        DBService.Insert(tableStats1);
                        csvWriter.NextRecord();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes one CSV field per report property and stores the same value on a ReportScore row,
        /// so the CSV column order and the inserted row stay aligned. NextRecord comes last and
        /// closes the row.
        /// </summary>
        public static void Export(ReportScoreDetails reportDetails, CsvWriter csvWriter)
        {
            string output;

            ReportScore reportScore = new ReportScore();
          
            csvWriter.WriteField(InstallationConfig.productVersion);
            reportScore.ProductVersion = InstallationConfig.productVersion;
            csvWriter.WriteField(reportDetails.id);
            reportScore.ReportId = reportDetails.id;
            csvWriter.WriteField(reportDetails.reportName);
            reportScore.ReportName = reportDetails.reportName;
            csvWriter.WriteField(reportDetails.description);
            reportScore.ReportDescription = reportDetails.description;
            csvWriter.WriteField(reportDetails.persistantName);
            reportScore.PersisitentName = reportDetails.persistantName;
            csvWriter.WriteField(reportDetails.workLoadType);
            reportScore.WorkSheetName = reportDetails.workLoadType;
            csvWriter.WriteField(reportDetails.sortNegativeScore);
            reportScore.NegativeScoreForSort = reportDetails.sortNegativeScore;
            csvWriter.WriteField(reportDetails.joinNegativeScore);
            reportScore.NegativeScoreForJoin = reportDetails.joinNegativeScore;
            csvWriter.WriteField(reportDetails.positiveScore);
            reportScore.PositivePointScored = reportDetails.positiveScore;
            csvWriter.WriteField(reportDetails.negativeScore);
            reportScore.NegativePointScored = reportDetails.negativeScore;
            csvWriter.WriteField(reportDetails.score);
            reportScore.TotalPointScored= reportDetails.score;
            csvWriter.WriteField(reportDetails.totalScore);
            reportScore.MaximumScore = reportDetails.totalScore;
            csvWriter.WriteField(reportDetails.scorePercentage);
            reportScore.ScorePercentage = reportDetails.scorePercentage;
            csvWriter.WriteField(reportDetails.reportStatus);
            reportScore.ReportStatus = reportDetails.reportStatus;
            csvWriter.WriteField(reportDetails.tablesUsedCount);
            reportScore.TablesUsed = reportDetails.tablesUsedCount;
            csvWriter.WriteField(reportDetails.indexNameSortBy);
            reportScore.IndexUsedForSortByFilter = reportDetails.indexNameSortBy;
            csvWriter.WriteField(reportDetails.indexNameGroupBy);
            reportScore.IndexUsedForGroupbyFilter = reportDetails.indexNameGroupBy;
             output = string.Join(",", reportDetails.indexNameFilter);
            csvWriter.WriteField(output);
            reportScore.IndexUsedForFilter = output;
             output = string.Join(",", reportDetails.indexNameEasyFilter);
            csvWriter.WriteField(output);
            reportScore.IndexUsedForEasyFilter = output;
             output = string.Join(",", reportDetails.indexNameSubQuery);
            csvWriter.WriteField(output);
            reportScore.IndexUsedForSubQueryFilter = output;
             output = string.Join(",", reportDetails.indexNameJoin);
            csvWriter.WriteField(output);
            reportScore.IndexUsedForJoin = output;
            csvWriter.WriteField(reportDetails.mostUsedIndex);
            reportScore.MostUsedIndex = reportDetails.mostUsedIndex;
            csvWriter.WriteField(reportDetails.acutualPositiveScoreContribution);
            reportScore.ActualPositiveScoreContribution = reportDetails.acutualPositiveScoreContribution;
            csvWriter.WriteField(reportDetails.actualNegativeScoreContribution);
            reportScore.ActualNegativeScoreContribution = reportDetails.actualNegativeScoreContribution;

            csvWriter.WriteField(reportDetails.totalScoreContribution);
            reportScore.MaximumScoreContribution = reportDetails.totalScoreContribution;

            DBService.Insert(reportScore);

            csvWriter.NextRecord();

        }

       

        /// <summary>
        /// One CSV row and one inserted row per suggestion. Sort or group-by count is derived as
        /// total affected reports minus those affected by joins.
        /// </summary>
        public static void ExportAdvanceReport(CsvWriter csvWriter)
        {
            foreach (var pair in AdvanceReportScoring.Values)
            {
                string output;
                IndexCreationSuggestion1 indexCreationSuggestion1 = new IndexCreationSuggestion1();
                csvWriter.WriteField(InstallationConfig.productVersion);
                indexCreationSuggestion1.ProductVersion = InstallationConfig.productVersion;
                csvWriter.WriteField(pair.persistentTableName);
                indexCreationSuggestion1.PersistentName = pair.persistentTableName;
                csvWriter.WriteField(pair.columntoIndex);
                indexCreationSuggestion1.ColumnToIndex = pair.columntoIndex;
                csvWriter.WriteField(pair.reportIds.Count);
                indexCreationSuggestion1.ReportsAffectedCount = pair.reportIds.Count;
                csvWriter.WriteField(pair.reportsaffectedByJoin);
                indexCreationSuggestion1.ReportsAffectedByJoin = pair.reportsaffectedByJoin;
                csvWriter.WriteField(pair.reportIds.Count - pair.reportsaffectedByJoin);
                indexCreationSuggestion1.ReportsAffectedBySortOrGroupby = pair.reportIds.Count - pair.reportsaffectedByJoin;
                output = string.Join(",", pair.reportIds);
                csvWriter.WriteField(output);
                indexCreationSuggestion1.ReportIdAndContribution = output;
                output = string.Join(",", pair.reportsName);
                csvWriter.WriteField(output);
                indexCreationSuggestion1.ReportNames = output;
                csvWriter.WriteField(pair.queryToCreateIndex);
                indexCreationSuggestion1.IndexQuery = pair.queryToCreateIndex;
                csvWriter.WriteField(pair.totalSoreBoostByindex);
                indexCreationSuggestion1.TotalScoreContribution = pair.totalSoreBoostByindex;
                DBService.Insert(indexCreationSuggestion1);
                csvWriter.NextRecord();
            }

        }

        /// <summary>
        /// One row per report entry of each suggestion. Each "reportId:Criterion:gain" entry is
        /// split into id, criterion and boost, and reportsName[i] is paired with reportIds[i] by
        /// position.
        /// </summary>
        public static void ExportAdvanceReport2(CsvWriter csvWriter)
        {
            foreach (var pair in AdvanceReportScoring.Values)
            {
                for (int i = 0; i < pair.reportIds.Count; i++)
                {
                    IndexCreationSuggestion2 indexCreationSuggestion2 = new IndexCreationSuggestion2();
                    csvWriter.WriteField(InstallationConfig.productVersion);
                    indexCreationSuggestion2.ProductVersion = InstallationConfig.productVersion;
                    csvWriter.WriteField(pair.persistentTableName);
                    indexCreationSuggestion2.PersistantName = pair.persistentTableName;
                    csvWriter.WriteField(pair.columntoIndex);
                    indexCreationSuggestion2.ColumnToIndex = pair.columntoIndex;
                    csvWriter.WriteField(pair.reportIds.Count);
                    indexCreationSuggestion2.ReportsAffectedCount = pair.reportIds.Count;
                    csvWriter.WriteField(pair.reportIds[i].Split(':')[0]);
                    indexCreationSuggestion2.ReportId = int.Parse(pair.reportIds[i].Split(':')[0]);
                    csvWriter.WriteField(pair.reportIds[i].Split(':')[1]);
                    indexCreationSuggestion2.CriteriaType = pair.reportIds[i].Split(':')[1];
                    csvWriter.WriteField(pair.reportIds[i].Split(':')[2]);
                    indexCreationSuggestion2.ScoreBoost = float.Parse(pair.reportIds[i].Split(':')[2]);
                    csvWriter.WriteField(pair.reportsName[i]);
                    indexCreationSuggestion2.ReportNames = pair.reportsName[i];
                    csvWriter.WriteField(pair.queryToCreateIndex);
                    indexCreationSuggestion2.IndexQuery = pair.queryToCreateIndex;
                    csvWriter.WriteField(pair.totalSoreBoostByindex);
                    indexCreationSuggestion2.TotalScoreContribution = pair.totalSoreBoostByindex;
                    DBService.Insert(indexCreationSuggestion2);
                    csvWriter.NextRecord();
                }
            }

        }

        /// <summary>
        /// Runs raw SQL and logs the first cell; an empty result makes that log line throw.
        /// </summary>
        public static List<object[]> newQueryCreator(string query)
        {
            using (var session = DBService.GetSession())
            {
                var result = (List<object[]>)session.CreateSQLQuery(query).List<object[]>();

                Log.Info("the result is " + result[0][0].ToString());

                return result;
            }
        }

        /// <summary>
        /// Walks the class and its base classes while NHibernate has class metadata for them,
        /// collecting their lower-case table names. Example: an entity whose mapped base class has
        /// its own table yields [entity table, base table]. The walk stops at the first unmapped
        /// type.
        /// </summary>
        public static List<string> GetTableName(Type classType)
        {
            List<string> tableName = new List<string>();
            while (true)
            {
                AbstractEntityPersister tempTableMetadata = (PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(classType) as AbstractEntityPersister);
                if (tempTableMetadata != null)
                {
                    tableName.Add(tempTableMetadata.TableName.ToLower());
                }
                else
                {
                    break;
                }
                classType = classType.BaseType;
            }

            return tableName;
        }

        /// <summary>
        /// Returns the first table whose cached columns include the converted name, falling back to
        /// the first table, or "" for an empty list. tableStats must already hold every listed
        /// table.
        /// </summary>
        public static string getSortFirstColumnTableNameFromTable(List<string> tableNames, string sort)
        {
            sort = ConvertIntoColumnName(sort);

            foreach (string tableName in tableNames)
            {
                if (tableStats[tableName].columnsName.Contains(sort))
                {
                    return tableName;
                }
            }

            return tableNames.Count > 0 ? tableNames.First():"";
        }

        /// <summary>
        /// Normalises a property or column name by converting it to camel case and back to
        /// underscores, then lower-casing it, so differently written names compare equal.
        /// </summary>
        public static string ConvertIntoColumnName(string columnName)
        {
            return StringUtil.CamelCaseToUnderscroreCase(StringUtil.UnderscoreToCamelCase(columnName)).ToLower();
        }

        /// <summary>
        /// An even flag value gives "Asc" and an odd one "Desc"; C# keeps the sign, so -1 % 2 is -1
        /// and gives "Desc".
        /// </summary>
        public static string CheckSortOrder(int order)
        {
            if (order % 2 == 0)
                return "Asc";
            return "Desc";
        }

        /// <summary>
        /// Checks each table's foreign-key columns from information_schema against its indexes;
        /// only full coverage (score 5) passes. The first failing table is tolerated and a second
        /// makes the result false. Example: 3 tables with 2 lacking coverage give false.
        /// </summary>
        public bool checkJoinCondtionForTable(List<string> tableNames, ReportScoreDetails reportDetails)
        {
            bool iscrt = true;

            int diffCount = 0;

            foreach (string tableName in tableNames)
            {

                string query = @"SELECT kcu.column_name FROM information_schema.referential_constraints rc 
                               LEFT JOIN information_schema.key_column_usage kcu  ON rc.constraint_catalog = kcu.constraint_catalog
                               AND rc.constraint_schema = kcu.constraint_schema
                               AND rc.constraint_name = kcu.constraint_name
                               LEFT JOIN information_schema.key_column_usage rcu --referenced columns
                               ON rc.unique_constraint_catalog = rcu.constraint_catalog
                               AND rc.unique_constraint_schema = rcu.constraint_schema
                               AND rc.unique_constraint_name = rcu.constraint_name
                               AND rcu.ordinal_position = kcu.position_in_unique_constraint
                               where kcu.table_name = :tableName";
                List<string> columnNames = getSqlQueryResults<string>(query, "tableName", tableName);
                // With no foreign-key columns, columnCount is 0; any index with columns then
                // reaches the max score, while a table without indexes counts as failing.
                scoreResult scoreList = checkunorder(tableStats[tableName].IndexDetailsList.Values.ToList(), 5, 2, columnNames.Count, null, columnNames);
                if (!scoreList.score.Equals(5))
                {
                    diffCount++;
                    if (diffCount > 1)
                    {
                        iscrt = false;
                    }
                    continue;
                }
                else
                {
                    reportDetails.AddJoinFilter(scoreList.name);

                    tableStats[tableName].IndexDetailsList[scoreList.name].UpdateMostUsedIndexStats("Join");
                }

            }

            return iscrt;
        }

        /// <summary>
        /// Adds the empty TableDetails before loading, because AddTableStats writes into that
        /// entry. If loading throws, the empty entry stays cached and is not retried.
        /// </summary>
        public static void PutTableIndexDetails(List<string> tableNames)
        {
            Dictionary<string, List<IndexDetails>> linkedListDetails = new Dictionary<string, List<IndexDetails>>();

            foreach (string tableName in tableNames)
            {
                if (!tableStats.ContainsKey(tableName))
                {
                    TableDetails table = new TableDetails();

                    tableStats[tableName] = table;

                    AddTableStats(tableName);
                }
            }
        }

        public static void CreateIndex(int id)
        {
            Dictionary<string, List<string>> indexMapper = indexCreator[id];

            foreach (KeyValuePair<string, List<string>> item in indexMapper)
            {
                string[] splitCriteria = item.Key.Split(',');
            }

        }

        /// <summary>
        /// True only when the index lists exactly the converted sort names in order. Sort names are
        /// not wrapped in lower() here, so a lower() expression index on a string column does not
        /// match.
        /// </summary>
        public static bool checkSortByAndSubQuery(string indexName, string tableName, List<string> sortby)
        {
            List<string> details = tableStats[tableName].IndexDetailsList[indexName].indexedColumnName;

            List<string> actualColumn = sortby.ConvertAll(x => ConvertIntoColumnName(x));

            return details.SequenceEqual(actualColumn);
        }

        /// <summary>
        /// Regroups this report's column lists from "table,criterion[,path]" into criterion, then
        /// table with optional path, then columns. It then runs the branch chosen by value: 1
        /// SortBy, 2 EasyFilter, 3 Filter, 4 GroupBy, 5 SubQuery, 6 Join, 7 combined sort index.
        /// Example: "orders,SortBy" becomes ["SortBy"]["orders"].
        /// </summary>
        public static void IndexCreator(int reportId, int value = 1)
        {
            int count = 0;
            Dictionary<string, Dictionary<string, List<string>>> newIndexCreatorStats = new Dictionary<string, Dictionary<string, List<string>>>();

            Dictionary<string, List<string>> originalindexCreatorStats = indexCreator[reportId];

            Log.Info("the new json is " + originalindexCreatorStats.ToJsonString());

            foreach (var pair in originalindexCreatorStats)
            {
                string[] splitTable = pair.Key.Split(',');
                string tableName = splitTable[0];
                string criteriaType = splitTable[1];

                if(splitTable.Count() > 2)
                {
                    // A path part is kept after the table name so different resolution paths of
                    // one table stay separate.
                    tableName = tableName + "," + splitTable[2];
                }

                if (!newIndexCreatorStats.ContainsKey(criteriaType))
                {
                    newIndexCreatorStats[criteriaType] = new Dictionary<string, List<string>>();
                }

                newIndexCreatorStats[criteriaType][tableName] = pair.Value;
            }

            if (value == 1)
            {
                if (CheckCriteriaExists(newIndexCreatorStats,"SortBy"))
                {
                    createIndex(newIndexCreatorStats["SortBy"], reportId, count);
                }
                else
                {
                    indexCreatorLogPrinter(reportId, "sortBy");
                }
            }

            if (value == 2)
            {
                if (CheckCriteriaExists(newIndexCreatorStats, "EasyFilter"))
                {
                    createIndex(newIndexCreatorStats["EasyFilter"], reportId, count);

                }
                else
                {
                    indexCreatorLogPrinter(reportId, "EasyFilter");
                }
            }

            if (value == 3)
            {
                if (CheckCriteriaExists(newIndexCreatorStats, "Filter"))
                {

                    createIndex(newIndexCreatorStats["Filter"], reportId, count);

                }
                else
                {
                    indexCreatorLogPrinter(reportId, "Filter");
                }
            }

            if (value == 4)
            {
                if (CheckCriteriaExists(newIndexCreatorStats, "GroupBy"))
                {

                    createIndex(newIndexCreatorStats["GroupBy"], reportId, count);

                }
                else
                {
                    indexCreatorLogPrinter(reportId, "GroupBy");
                }
            }

            if (value == 5)
            {
                if (CheckCriteriaExists(newIndexCreatorStats, "SubQuery"))
                {
                    createIndex(newIndexCreatorStats["SubQuery"], reportId, count);
                }
                else
                {
                    indexCreatorLogPrinter(reportId, "SubQuery");
                }
            }

            if(value == 6)
            {
                if (CheckCriteriaExists(newIndexCreatorStats, "Join"))
                {
                    createIndex(newIndexCreatorStats["Join"], reportId, count);
                }
                else
                {
                    indexCreatorLogPrinter(reportId, "Join");
                }
            }

            if (value == 7)
            {
                if (CheckCriteriaExists(newIndexCreatorStats,"SortBy"))
                {
                    advanceIndexCreator(newIndexCreatorStats,reportId,count);
                }
            }
        }

        public static bool CheckCriteriaExists(Dictionary<string,Dictionary<string,List<string>>> newIndexCreatorStats,string key)
        {
            if (newIndexCreatorStats.ContainsKey(key)) return true;

            return false;
        }

        /// <summary>
        /// Deletes the current product version's rows from the four result tables so a rerun does
        /// not duplicate them; other versions' rows stay.
        /// </summary>
        public static void CleanTableData()
        {
            using (var session = DBService.GetSession())
            {
                session.CreateSQLQuery("delete from productcore_dbperformance_index_creation_suggestion1 where product_version = :productVersion").SetParameter("productVersion", InstallationConfig.productVersion).List();

                session.CreateSQLQuery("delete from productcore_dbperformance_index_creation_suggestion2 where product_version = :productVersion").SetParameter("productVersion", InstallationConfig.productVersion).List();

                session.CreateSQLQuery("delete from productcore_dbperformance_report_score where product_version = :productVersion").SetParameter("productVersion", InstallationConfig.productVersion).List();

                session.CreateSQLQuery("delete from productcore_dbperformance_table_stats where product_version = :productVersion").SetParameter("productVersion", InstallationConfig.productVersion).List();
            }
        }

        public static void indexCreatorLogPrinter(int reportId, string key)
        {
            Log.Info($"indexing {key} column is not useful or the report {reportId}does have the criteria ");
        }

        /// <summary>
        /// Builds the part of CREATE INDEX after the name. Each prepared name is split on '.', so a
        /// ".Desc" suffix becomes a direction word. Example: table orders with ["lower(name)",
        /// "created_at.Desc"] gives " on orders  ( lower(name) ,created_at Desc ) ". The text also
        /// serves as the dictionary key for suggestions.
        /// </summary>
        public static string getSuffixIndexQuery(string tableName, List<string> columnNames)
        {
            StringBuilder query = new StringBuilder();

            query.Append($" on {tableName} ");

            string dummyName = "";

            string ascOrDesc = "";

            query.Append(" ( ");
            for (int i = 0; i < columnNames.Count; i++)
            {
                string indexValues = columnNames[i];
                string[] splitValues = indexValues.Split('.');
                string tempvalues = splitValues[0];
                string order = splitValues.Count() > 1 ? " " + splitValues[1] : " ";
                query.Append(tempvalues + order);

                if (i != columnNames.Count - 1)
                    query.Append(",");
            }

            query.Append(" ) ");
            return query.ToString();
        }

        /// <summary>
        /// Executes one CREATE INDEX per table entry, named table + reportId + counter. Example:
        /// orders, report 12, counter 0 gives orders120, then orders121. The counter is local to
        /// the call, so calling again for the same report reuses the names.
        /// </summary>
        public static void createIndex(Dictionary<string, List<string>> newIndexCreatorStats, int reportId, int count)
        {
            foreach (var pair in newIndexCreatorStats)
            {
                // Any path part after the first comma is dropped; only the table name is used in
                // the statement.
                string tableName = pair.Key.Split(',')[0];

                Log.Info(" the result is " + pair.Value.First());

                string dummyName = "";

                foreach (string element in pair.Value)
                {
                    string[] splitValues = element.Split('.');

                    string tempvalues = splitValues[0];

                    string order = splitValues.Count() > 1 ? " " + splitValues[1] : " ";

                    dummyName = dummyName + tempvalues + order + ",";

                }

                string actualIndexName = tableName + reportId.ToString() + count.ToString();

                count++;

                string result = $"Create  index  {actualIndexName}  on {tableName} ({dummyName.Remove(dummyName.Length - 1, 1)})";

                getSqlQueryResults<string>(result);

            }
        }

        /// <summary>
        /// Builds a full CREATE INDEX statement named after its columns. Example: ["lower(name)",
        /// "created_at.Desc"] on orders gives "Create  index  lowername_created_atDesc  on orders
        /// (lower(name) ,created_at Desc)". An empty list makes the trailing-comma removal throw.
        /// </summary>
        public static string IndexQueryCreator(List<string> columnNames, string tableName)
        {


            string suffixName = "";
            string indexValueDummy = "";

            foreach (string indexValues in columnNames)
            {
                string[] splitValues = indexValues.Split('.');
                string indexValue = splitValues[0];
                string order = splitValues.Count() > 1 ? " " + splitValues[1] : " ";
                indexValueDummy = indexValueDummy + indexValue + order + ",";
            }

            suffixName = string.Join("_", columnNames);
            suffixName = suffixName.Replace("(", "");
            suffixName = suffixName.Replace(")", "").Replace(".", "");

            string result = $"Create  index  {suffixName}  on {tableName} ({indexValueDummy.Remove(indexValueDummy.Length - 1, 1)})";

            return result;
        }
        /// <summary>
        /// Builds one combined index for the first SortBy entry. Its columns come first with their
        /// directions, then columns recorded under the same key by other criteria are added, with
        /// duplicates dropped by the HashSet. Directions are assigned by position to the first
        /// names only.
        /// </summary>
        public static void advanceIndexCreator(Dictionary<string, Dictionary<string, List<string>>> newIndexCreatorStats, int reportId, int count)
        {
            int i = 0;

            string dummyName = "";

            string key = newIndexCreatorStats["SortBy"].Keys.ToList().First();

            List<string> columnNames = newIndexCreatorStats["SortBy"][key];

            List<string> sortOrder = new List<string>();

            HashSet<string> hash = new HashSet<string>();

            AddValuesTotheHashset(columnNames, hash,sortOrder);

            var tableName = key.Split(',')[0];

            foreach (Dictionary<string, List<string>> column in newIndexCreatorStats.Values)
            {
                if (column.ContainsKey(key))
                {
                    columnNames = column[key];
                    AddValuesTotheHashset(columnNames, hash);
                }
            }

            foreach (var val in hash)
            {
                string order = "";
                if (sortOrder.Count > 0 && i < sortOrder.Count )
                {
                    order = sortOrder[i];
                    i++;
                }



                dummyName = dummyName + val + " " +order +",";
            }

                string actualIndexName = tableName+reportId.ToString() + count.ToString();

                string result = $"Create  index  {actualIndexName}  on {tableName} ({dummyName.Remove(dummyName.Length - 1, 1)})";

                getSqlQueryResults<string>(result);
        }

        /// <summary>
        /// Adds the part before the first '.' to the set. The direction after the dot is collected
        /// only when a list is supplied, in input order, including names the set already held.
        /// </summary>
        public static void AddValuesTotheHashset(List<string> columnNames, HashSet<string> hashSet,List<string> sortOrder = null)
        {
            foreach (string value in columnNames)
            {
                string[] tempValue = value.Split('.');

                var add = tempValue[0];

                if(tempValue.Count() > 1 && sortOrder!=null)
                {
                    sortOrder.Add(tempValue[1]);
                }

                hashSet.Add(add);

            }

        }

        /// <summary>
        /// Receives the catalog query rows through AliasToBean. PostgreSQL folds unquoted aliases
        /// such as indexName to lower case, so the property names are lower case to match.
        /// </summary>
        public class IndexListResult
        {
            public string columnname
            {
                get;
                set;
            }

            public string indexname
            {
                get;
                set;
            }

            public int columnsortorder
            {
                get;
                set;
            }

            public IndexListResult()
            {

            }
        }

        /// <summary>
        /// Result of one index-matching check: the score earned and the name of the chosen index.
        /// The checking methods start it at 0 and "".
        /// </summary>
        public class scoreResult
        {
            public float score
            {
                get;
                set;
            }

            public string name
            {
                get;
                set;
            }

            public scoreResult()
            {

            }
        }

        public enum ConditionCases
        {
            SORTBYCASE,
            GROUPBYORAGGREGATECASE,
            SORTANDAGGREGATECASE,
            FILTERONLYCASE
        }
    }
}
