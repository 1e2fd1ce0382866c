/*
 * Decides whether a report built over an intermediate view can take its columns straight from the
 * view's parent persistent model, and rewrites the report's projection list when it can.
 * canUseOriginalPersistantModelForCharts gathers every column the report uses and requires each
 * one to be an unaliased attribute of the parent model. getAlternativeProjectionList then builds a
 * mapper instance tied to the report. Each plain projection goes through a registered transformer
 * given that mapper, whose getALternativeColumn consults isParentPersistantModelColumn against the
 * report's group-by and aggregate settings. A failure anywhere falls back to the original
 * projections.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.NewEngine;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

//this maps the intermediate view with the column that is present inside the parent model type

namespace Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources
{
    using ProductCore.Essentials.Configurations.Attributes;
    using Zalmevan.Common.Extensions;

    public class IntermediateViewToParentPersistantSourceMapper : AbstractSourceMapper
    {
        /// <summary>
        /// Maps lower-case aggregation names to AggregationType. It is shared by all instances and
        /// filled once by the static constructor. Lookups lowercase the configured name first, so
        /// "Sum" and "SUM" both resolve to Sum.
        /// </summary>
        private static Dictionary<string, AggregationType> aggregationTypeMap;

        /// <summary>
        /// Set only by the report-id constructor. With the two-type constructor it stays null, so
        /// isParentPersistantModelColumn throws inside its try and reports false.
        /// </summary>
        public ReportConfig reportInfo;

        static IntermediateViewToParentPersistantSourceMapper() {
            aggregationTypeMap = new Dictionary<string, AggregationType>();
            addAggregationMap("max", AggregationType.Max);
            addAggregationMap("min", AggregationType.Min);
            addAggregationMap("sum", AggregationType.Sum);
            addAggregationMap("count", AggregationType.Count);
            addAggregationMap("countdistinct", AggregationType.CountDistinct);
            addAggregationMap("avg", AggregationType.Avg);
        }

        /// <summary>
        /// Chains to the base with the parent model as source and the view as target, then loads
        /// the report settings that the column checks read.
        /// </summary>
        public IntermediateViewToParentPersistantSourceMapper(int reportId, Type parentPersistantModel, Type intermediateViewType): this(parentPersistantModel, intermediateViewType) {
            reportInfo= ReportConfigCache.Get(reportId);
        }
        public IntermediateViewToParentPersistantSourceMapper(Type sourceClass, Type targetClass) : base(sourceClass, targetClass)
        {

        }

        /// <summary>
        /// Returns true when the property is a group-by column or a configured aggregate column,
        /// and puts the aggregation to use in the out value.
        /// </summary>
        public bool isParentPersistantModelColumn(String propertyName, out AggregationType alternativeAggregationType) 
        {
            alternativeAggregationType = AggregationType.None;
            try
            {
               
                // The aggregate test in the else branch does not depend on the entry, so an
                // aggregate column is decided at the first entry. With an empty groupBy list
                // nothing is checked and the result is false.
                foreach (String groupByColumn in reportInfo.groupBy)
                {
                    // Group-by entries may carry a suffix after a colon. Only the part before the
                    // first colon is compared, case-sensitively, so "region:asc" matches "region".
                    if (groupByColumn.Split(':')[0].Equals(propertyName))
                    {
                        if (reportInfo.aggreagateColumns != null && reportInfo.aggreagateColumns.Count() > 0 && reportInfo.aggreagateColumns.ContainsKey(propertyName))
                        {
                            String aggregateType = reportInfo.aggreagateColumns[propertyName].Split(',')[0].ToLower();
                            alternativeAggregationType = aggregationTypeMap[aggregateType];
                        }
                        // Any group-by match is reported as Group.
                        alternativeAggregationType = AggregationType.Group;
                        return true;
                    }
                    else if (reportInfo.aggreagateColumns != null && reportInfo.aggreagateColumns.Count() > 0 && reportInfo.aggreagateColumns.ContainsKey(propertyName))
                    {
                        // Aggregate settings are comma-separated with the function first, so
                        // "Avg,avgPrice" gives "avg" and then Avg. A name missing from the map
                        // throws KeyNotFoundException, which is caught below and turned into
                        // false.
                        String aggregateType = reportInfo.aggreagateColumns[propertyName].Split(',')[0].ToLower();
                        alternativeAggregationType = aggregationTypeMap[aggregateType];
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                //swallow this and return false
            }
            return false;
        }
        /// <summary>
        /// This mapper has no integrity rules, so the check always passes.
        /// </summary>
        public override bool checkIntegrity()
        {
            return true;
        }

        /// <summary>
        /// Column names are the same on both models, so a matching column maps to itself. Null
        /// tells the caller the column cannot come from the parent model.
        /// </summary>
        public override IAlterntiveColumn getALternativeColumn(IAlternativeColumnInput alternaiveColumnInput)
        {
            AggregationType aggregationType= AggregationType.None;
            String columnName = alternaiveColumnInput.getColumnName();
            if (isParentPersistantModelColumn(columnName, out aggregationType))
            {
                return new AlterntiveColumnOutput() {
                    sourceColumnName = columnName,
                    targetColumnName = columnName,
                    alternativeAggregationType =aggregationType
                };
            }
            else
                return null;
        }

        /// <summary>
        /// This mapper adds, removes and requires no filters; each of the three methods returns a
        /// fresh empty list.
        /// </summary>
        public override List<ICriterion> getFilersToBeAdded()
        {
            return new List<ICriterion>();
        }

        public override List<ICriterion> getFilersTobeRemoved()
        {
            return new List<ICriterion>();
        }

        public override List<ICriterion> getFiltersShouldBePresent()
        {
            return new List<ICriterion>();
        }

        /// <summary>
        /// Uses indexer assignment, so registering an existing key replaces its value instead of
        /// throwing.
        /// </summary>
        public static void addAggregationMap(String key, AggregationType value) {
            aggregationTypeMap[key]=value;
        }

        //this is used to get the alternative projection list to be used with the original persistent model
        public static ProjectionList getAlternativeProjectionList(ProjectionList projections, ReportDetails reportDetails, ReportConfig reportInfo, Type dynamicClassType, out Boolean isSucess, Dictionary<String, int> sortOption= null)
        {
            // isSucess becomes true only when every plain projection was rewritten. On every other
            // path the caller gets the input list back unchanged.
            isSucess = false;
            try
            {
                if (canUseOriginalPersistantModelForCharts(reportInfo , reportDetails, projections)) {

                    int reportId = reportInfo.reportId;
                    // The parent model type is resolved from the cached report config by id, and
                    // the mapper built from it reads the same cached settings.
                    Type classType = ReportConfigCache.GetPersistentModelTypeForFullName(ReportConfigCache.Get(reportId).persistentModel, true);
                    ProjectionList list = Projections.ProjectionList();
                    IntermediateViewToParentPersistantSourceMapper sourceMapper = new IntermediateViewToParentPersistantSourceMapper(reportId,
                        classType, dynamicClassType);

                    ICriteriaTransFormer transFormer = new ICriteriaTransFormer(sourceMapper);
                    for (int i = 0; i < projections.Length; i++)
                    {
                        // Grouped and aggregate projections are copied unchanged; only plain
                        // property projections are rewritten.
                        if ((projections[i].IsGrouped == false && projections[i].IsAggregate == false))
                        {

                            // The transformer is chosen by the projection's runtime class name. A
                            // class with no registered transformer throws, which is logged below
                            // and yields the original list.
                            ProjectionOutput output = RegisterProjectionTransformerFunctions.projectionTransformers[projections[i].GetType().Name](new ProjectionInput() { abstractSourceMapper = sourceMapper, criteriaTransformer = transFormer, projection = projections[i] });
                            // One column that cannot be rewritten abandons the partial new list,
                            // and the original projections are returned with isSucess still false.
                            if (output.isSucess == false)
                                return projections; //we will go with the old functionality if something goes wrong while using original persistent model for one or more column
                            else
                                list.Add(output.alternativeProjection);
                        }
                        else {
                            list.Add(projections[i]);
                        }
                    }
                    isSucess = true;
                    return list;
                }
               

                
            }
            catch (Exception e)
            {
                Log.Exception(e, "error occured while getting alternative projection ");
            }
            return projections;
        }

        /// <summary>
        /// Returns false when the report's model has no intermediate persistent model, when any
        /// used column is aliased or absent from the parent model's attributes, or when an
        /// exception is thrown and logged.
        /// </summary>
        public static Boolean canUseOriginalPersistantModelForCharts(ReportConfig reportInfo, ReportDetails reportDetails, ProjectionList projection= null, Dictionary<String, int> sortOption=null) {
            try
            {
                Type classType = reportInfo.classType;
                List<string> columns = new List<string>();
                // The report model's name leads to its intermediate model, and that model's parent
                // is what the columns are checked against.
                String pPModel = IntermediateViewTrackerCache.GetIntermediatePersistentModelWithKnownPersistentModel(classType.FullName);
                if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(pPModel))
                {
                    pPModel = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(pPModel).parentPersistentModel;
                    if (pPModel.IsNullOrEmpty() == false)
                    {
                        List<Attributes> attributes = AttributesCache.GetAttributesesByIdMap(pPModel).Values.ToList();
                        List<String> groupMby = reportInfo.groupBy;
                        Type persistantModelClass = CommonUtils.getTableClassTypeFromClassName(pPModel);
                        if (projection != null)
                        {
                            
                            // Projection property names can be comma-joined, so each is split into
                            // single columns.
                            List<ProjectionDetails> projectionDetails = ICriteriaTransFormer.getProjectionDetails(projection, persistantModelClass);
                            foreach(ProjectionDetails p in projectionDetails)
                            {
                                columns.AddRange(p.propertyName.Split(','));
                            }
                        }
                        // Computed report rules, sub-query keys and explicit sort keys also count
                        // as used columns.
                        columns.AddRange(reportDetails.GetComputedReportRules().Select(x=> AttributesCache.GetAttributeseName(x.id, "")));
                        if (reportInfo.subQuery != null && reportInfo.subQuery.Count() > 0)
                        {
                            columns.AddRange(reportInfo.subQuery.Keys.ToList());
                        }
                        var _sortBy = sortOption ?? reportInfo.sortBy;
                        if (sortOption != null)
                        {
                            foreach (String s in sortOption.Keys.ToList())
                            {
                                columns.Add(s);
                            }
                        }

                        // Aliases are collected case-insensitively from both the config and the
                        // details aggregate maps. Each key is added, plus the trimmed text after
                        // the first comma, so "sum, total" adds "total".
                        var aliasedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var map in new[] { reportInfo.aggreagateColumns, reportDetails?.aggreagateColumns })
                        {
                            if (map == null) continue;

                            foreach (var kv in map)
                            {
                                aliasedColumns.Add(kv.Key);

                                var parts = kv.Value?.Split(',');

                                if (parts != null && parts.Length > 1)
                                {
                                    aliasedColumns.Add(parts[1].Trim());
                                }
                            }
                        }

                        // "*" is skipped. Any other column fails the check if it is an alias or if
                        // no parent attribute has that name, ignoring case.
                        foreach (var columnName in columns)
                        {
                            if (columnName.Equals("*"))
                            {
                                continue;
                            }
                            else if (aliasedColumns.Contains(columnName) || attributes.Any(x => x.attributeName.Equals(columnName, StringComparison.OrdinalIgnoreCase)) == false)
                            {
                                return false;
                            }
                        }
                        
                    }
                    return true;
                }
            }catch(Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }


    }
}
