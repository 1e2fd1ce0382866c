/*
 * Builds the aggregation mapping from attributes placed on the summary type T, reading them once
 * in the constructor. The loaders run in a fixed order, each returning false after logging an
 * exception. Their results are chained with &&, so the first failure clears isSafeToAggregate and
 * the remaining loaders are skipped. Properties with a PeriodicAggregationAttribute set the date,
 * the period or projected columns, properties with a ScopeAttribute set scopes, and static methods
 * with the attribute supply custom projections. ValidateAttributes runs last because it checks
 * what the earlier loaders collected.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByDecoration
{
    public class ProjectionDecorationMapping<F, T> : PeriodicDataCruncher<F, T> where F : class where T : class
    {
        public ProjectionDecorationMapping() : base()
        {
            LoadSettings();
        }

        /// <summary>
        /// The order matters: projections and scopes are loaded before methods add custom
        /// projections, and validation must come after everything it checks. Since &amp;&amp;
        /// short-circuits, a loader after a failed one never runs.
        /// </summary>
        private void LoadSettings()
        {
            Log.Info(fromTableType.Name + "->" + toTableType.Name + "outside.........cache");
            isSafeToAggregate = isSafeToAggregate && LoadProjectionAttributes();
            isSafeToAggregate = isSafeToAggregate && LoadScopedAttributes();
            isSafeToAggregate = isSafeToAggregate && LoadMethods();
            // Runs after the base default period types are in place, and replaces them only when
            // the summary type has an AggregationPeriodTypesAttribute.
            isSafeToAggregate = isSafeToAggregate && TryLoadCustomPeriodTypes();
            isSafeToAggregate = isSafeToAggregate && ValidateAttributes();
        }
        /// <summary>
        /// Each summary property marked with ScopeAttribute is registered with a null value. When
        /// the tables differ, targetScope names the matching source property and is also entered in
        /// propertyNameMap. A missing targetScope only logs a message and leaves the source side
        /// without that scope.
        /// </summary>
        private bool LoadScopedAttributes()
        {
            try
            {
                foreach (var f in toTableType.GetProperties())
                {

                    var ScopeAttr = Attribute.GetCustomAttribute(f, typeof(ScopeAttribute));

                    if (ScopeAttr != null)
                    {
                        TypeScopeNameValuePair[toTableType].Add(f.Name, null);
                        if (!isSameTable)
                        {
                            string targetScope = ((ScopeAttribute)ScopeAttr).targetScope;
                            if (targetScope != null)
                            {
                                TypeScopeNameValuePair[fromTableType].Add(targetScope, null);
                                propertyNameMap.Add(fromTableType.Name + "-" + f.Name, targetScope);
                            }

                            else Log.Enabled("unusual occured here");
                        }
                    }
                }

            }

            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }
        private bool TryLoadCustomPeriodTypes()
        {
            try
            {
                // Reads the attribute from the summary class itself, not from its members, and
                // copies its PeriodTypes array into a new list.
                var AggregationPeriodTypesAttr = toTableType.GetCustomAttribute(typeof(AggregationPeriodTypesAttribute));
                if (AggregationPeriodTypesAttr != null)
                    periodTypes = ((AggregationPeriodTypesAttribute)AggregationPeriodTypesAttr).PeriodTypes.ToList();

            }

            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans the summary type's public methods for a PeriodicAggregationAttribute, and acts
        /// only on those whose Method is CUSTOM_PROJECTION; other values are ignored.
        /// </summary>
        private bool LoadMethods()
        {
            try
            {
                /*
                  Inside a Class , Methods group for.each PeriodicAggregationAttribute
                  @DoUntil | all PeriodicAggregationAttribute methods got iterated

                */
                foreach (var mem in toTableType.GetMethods())
                {
                    var PeriodicAggregationAttr = Attribute.GetCustomAttribute(mem, typeof(PeriodicAggregationAttribute));
                    if (PeriodicAggregationAttr == null)
                        continue;

                    switch (((PeriodicAggregationAttribute)PeriodicAggregationAttr).Method)
                    {
                        case ProjectionType.CUSTOM_PROJECTION:
                            {
                                // The method is called with no instance and no arguments, so it
                                // must be static and take no parameters. Throwing here lands in
                                // the catch below, which makes LoadMethods return false.
                                if (!mem.IsStatic)
                                    throw new Exception("CustomProjection method should be static");
                                // The method's result maps each projection to the name of the
                                // summary property that receives its value.
                                var projections = (Dictionary<IProjection, string>)(mem.Invoke(null, null));

                                ProjectionList toTableProj = null;
                                string callback = ((PeriodicAggregationAttribute)PeriodicAggregationAttr).TargetProperty;
                                Type tabletype;
                                // A TargetProperty equal to the source type's name sends the
                                // projections to the source table's list, and any other value,
                                // including null, sends them to the summary list.
                                if (callback != null && callback == fromTableType.Name)
                                    tabletype = fromTableType;
                                else tabletype = toTableType;
                                toTableProj = ProjectionList[tabletype];
                                foreach (var proj in projections)
                                {
                                    toTableProj.Add(proj.Key);
                                    // The tracker always looks up the property on the summary
                                    // type, whichever table's list received the projection.
                                    propertyInfoTrackerForProjection[tabletype].Add
                                        (new PropertyInfoTracker(toTableType.GetProperty(proj.Value), null));
                                }
                                break;
                            }

                    }

                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }


            return true;

        }
        private bool ValidateAttributes()
        {
            // For example, a type marked only with a Period attribute has no date entry and no
            // projections, so this fails and aggregation is turned off. Only ArgumentException is
            // caught here.
            try
            {

                // A mapping is only valid with a date column and at least one projection. Both
                // the container objects and the summary type's date entry and projections are
                // checked here.
                if (!(DatePropertyInfo != null && ProjectionList != null) || ProjectionList.Count == 0
                    || !DatePropertyInfo.ContainsKey(toTableType) || DatePropertyInfo[toTableType] == null
                    || !ProjectionList.Values.Any(list => list != null && list.Length > 0))
                    throw new ArgumentException("Not all required Aggregation.primaryKey('key') attributes are implemented\n" +
                        "possible value for key : 'DATE','TENANTID','PERIOD'");

            }

            catch (ArgumentException n)
            {
                Log.Exception(n);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Each summary property that carries a PeriodicAggregationAttribute is read. Its Method
        /// either sets structure (Date or Period) or adds a projected column.
        /// </summary>
        private bool LoadProjectionAttributes()
        {
            try
            {
                /*
                  Inside a Class , PROPERTIES are group for.each Indivusual PROJECTION Atributes
                  @DoUntil | all PROJECTION atttributes properties got iterated

                */
                foreach (var p in toTableType.GetProperties())
                {
                    var PeriodicAggregationAttr = Attribute.GetCustomAttribute(p, typeof(PeriodicAggregationAttribute));
                    if (PeriodicAggregationAttr != null)
                    {
                        PropertyInfo fromTableProperty = null;
                        bool isCompleteAggregationMode = false;

                        string PeriodProperty = ((PeriodicAggregationAttribute)PeriodicAggregationAttr).TargetProperty;
                        // Complete aggregation mode applies only when the tables differ and a
                        // source property is named. Otherwise only the summary side is configured
                        // and the source maps stay as they were.
                        if (PeriodProperty != null && !isSameTable)
                        {
                            fromTableProperty = fromTableType.GetProperty(PeriodProperty);
                            isCompleteAggregationMode = true;
                        }

                        /*
                          Inside a Class , 2 categories of Property decorations were found
                          #Category1|       Structure controls                        | #Category2| Columns to be Projected
                          #########################################                      ############################
                          # - Decides structure of the table      #                      # - Decides type of input    #
                          # to be aggregated, it can be           #                      #       that goes inside Table#
                          # - Aggregation per DAY [or]            #                      # Columns controlled by this#
                          # - Aggregation for a period(HOUR,DAY)  #                      # sql functions & projection#
                          #                                       #                      #  => SUM `AVG `COUNT       #
                          #                                       #                      #       DISTINCT(COUNT)     #
                          #                                       #                      #                          #
                          #                                       #                      ############################
                          #########################################
                          #########################################
                          A Member can either be a Category1 or Category2, depends on type
                          @category1Type     @category2Type
                        */

                        ProjectionType projName = ((PeriodicAggregationAttribute)PeriodicAggregationAttr).Method;



                        // Date and Period mark structural columns, so they add no projection or
                        // tracker.
                        if (projName == ProjectionType.Date)
                        {
                            DatePropertyInfo[toTableType] = p;
                            if (isCompleteAggregationMode)
                                DatePropertyInfo[fromTableType] = fromTableProperty;
                        }

                        else if (projName == ProjectionType.Period)
                        {
                            PeriodPropertyInfo[toTableType] = p;
                            if (isCompleteAggregationMode)
                                PeriodPropertyInfo[fromTableType] = fromTableProperty;

                        }
                        else
                        {
                            // For a summary property TotalMarks whose attribute has Method SUM and
                            // TargetProperty "Marks", the summary list gets Sum of TotalMarks and
                            // the source list gets Sum of Marks. Both trackers record TotalMarks.
                            propertyInfoTrackerForProjection[toTableType].Add
                            (new PropertyInfoTracker(p, null));

                            if (isCompleteAggregationMode)
                                propertyInfoTrackerForProjection[fromTableType].Add
                                (new PropertyInfoTracker(p, null));


                            AddProjectionList(projName, p, toTableType);

                            if (isCompleteAggregationMode)
                                AddProjectionList(projName, fromTableProperty, fromTableType);

                        }


                    }
                }
            }

            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Turns the attribute's ProjectionType into an NHibernate projection on the property's
        /// name. Values without a case here, such as Date, Period and CUSTOM_PROJECTION, add
        /// nothing.
        /// </summary>
        private void AddProjectionList(ProjectionType method, PropertyInfo property, Type type)
        {
            switch (method)
            {
                case ProjectionType.SUM:
                    ProjectionList[type].Add(Projections.Sum(property.Name));
                    break;
                case ProjectionType.AVG:
                    ProjectionList[type].Add(Projections.Avg(property.Name));
                    break;
                case ProjectionType.MIN:
                    ProjectionList[type].Add(Projections.Min(property.Name));
                    break;
                case ProjectionType.MAX:
                    ProjectionList[type].Add(Projections.Max(property.Name));
                    break;
                case ProjectionType.COUNT:
                    ProjectionList[type].Add(Projections.Count(property.Name));
                    break;
                case ProjectionType.COUNT_DISTINCT:
                    ProjectionList[type].Add(Projections.CountDistinct(property.Name));
                    break;
                case ProjectionType.GROUPBY:
                    ProjectionList[type].Add(Projections.GroupProperty(property.Name));
                    break;
                // Row counts ignore the property and count rows, either as Int32 or, in the next
                // case, as Int64.
                case ProjectionType.ROWCOUNT:
                    ProjectionList[type].Add(Projections.RowCount());
                    break;
                case ProjectionType.ROWCOUNTINT64:
                    ProjectionList[type].Add(Projections.RowCountInt64());
                    break;


            }
        }
    }


}
