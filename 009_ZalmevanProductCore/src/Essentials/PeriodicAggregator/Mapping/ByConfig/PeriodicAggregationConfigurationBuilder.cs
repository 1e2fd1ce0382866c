/*
 * Builds the same kind of aggregation mapping as the code and decoration variants, but from
 * property names given as strings, so it can be driven by configuration. Each fluent method
 * resolves names with Type.GetProperty, which is case-sensitive and finds only public properties,
 * and writes into the table-keyed maps inherited from PeriodicDataCruncher. Map hands the builder
 * to a caller's delegate, and AggregateStats then runs the aggregation on what was collected.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByConfig
{

    public class PeriodicAggregationConfigurationBuilder<FromTable, ToTable> : PeriodicDataCruncher<FromTable, ToTable>, IPeriodicAggregationConfigurationBuilder where FromTable : class where ToTable : class
    {
        public PeriodicAggregationConfigurationBuilder() : base()
        {

        }
        /// <summary>
        /// With both type arguments the source and summary types differ, while the single-argument
        /// overload uses one type for both.
        /// </summary>
        public static PeriodicAggregationConfigurationBuilder<_FromTable, _ToTable> Create<_FromTable, _ToTable>() where _FromTable : class where _ToTable : class
        {
            return new PeriodicAggregationConfigurationBuilder<_FromTable, _ToTable>();
        }
        public static PeriodicAggregationConfigurationBuilder<_ToTable, _ToTable> Create<_ToTable>() where _ToTable : class
        {
            return new PeriodicAggregationConfigurationBuilder<_ToTable, _ToTable>();
        }

        public void Map(Action<IPeriodicAggregationConfigurationBuilder> control)
        {
            control(this);
        }

        public IPeriodicAggregationConfigurationBuilder PeriodTypes(params PeriodType[] _periodTypes)
        {
            periodTypes = _periodTypes.ToList();
            return this;
        }
        public IPeriodicAggregationConfigurationBuilder Date(string toTableDate, string fromTableDate = null)
        {
            // Type.GetProperty returns null for a name that matches no property, so a misspelt
            // name stores null rather than throwing here.
            DatePropertyInfo[toTableType] = toTableType.GetProperty(toTableDate);
            if (fromTableDate != null)
                DatePropertyInfo[fromTableType] = fromTableType.GetProperty(fromTableDate);

            return this;
        }

        public IPeriodicAggregationConfigurationBuilder PeriodProperty(string toTableDate, string fromTableDate = null)
        {
            PeriodPropertyInfo[toTableType] = toTableType.GetProperty(toTableDate);
            if (fromTableDate != null)
                PeriodPropertyInfo[fromTableType] = fromTableType.GetProperty(fromTableDate);

            return this;
        }

        public IPeriodicAggregationConfigurationBuilder Scope(object scopeValue, string toTableProperty, string fromTableProperty = null)
        {
            // Uses indexer assignment, so registering the same property again replaces the earlier
            // scope value.
            TypeScopeNameValuePair[toTableType][toTableProperty] = scopeValue;
            if (fromTableProperty == null)
                return this;
            TypeScopeNameValuePair[fromTableType][fromTableProperty] = scopeValue;

            // The key joins the source type name and the summary property with "-", the same
            // format the code and decoration mappings use.
            propertyNameMap.Add(fromTableType.Name + "-" + toTableProperty, fromTableProperty);

            return this;
        }


        public IPeriodicAggregationConfigurationBuilder AddProjection(Zalmevan.Common.Constants.ProjectionType projType, string toTableProperty, string fromTableProperty = null)
        {
            PropertyInfo toProperty = toTableType.GetProperty(toTableProperty);

            AddProjectionList(projType, toProperty, toTableType);
            // A property named by string has no parent chain, so the tracker gets null. The
            // source-side tracker also records toProperty, the summary property the value is
            // written to.
            propertyInfoTrackerForProjection[toTableType].Add
                      (new PropertyInfoTracker(toProperty, null));


            if (fromTableProperty == null)
                return this;
            AddProjectionList(projType, fromTableType.GetProperty(fromTableProperty), fromTableType);
            propertyInfoTrackerForProjection[fromTableType].Add
                      (new PropertyInfoTracker(toProperty, null));
            return this;
        }

        public void Example()
        {
            // Shows the fluent chain: period types, date and period columns, a scope, then
            // group-by and sum projections, with AggregateStats called afterwards.
            IPeriodicAggregationConfigurationBuilder builder = PeriodicAggregationConfigurationBuilder<string, StringBuilder>.Create<string, StringBuilder>();

            builder.Map((map) =>
            {
                map.PeriodTypes(PeriodType.DAY, PeriodType.CUSTOM)
                    .Date("totabledate", "fromtabledate")
                    .PeriodProperty("totableperiod", "fromtableperiod")
                    .Scope("tenantid", "TenantId")
                    .AddProjection(ProjectionType.GROUPBY, "student")
                    .AddProjection(ProjectionType.SUM, "totalmarks")
                    .AddProjection(ProjectionType.SUM, "anp")
                    .AddProjection(ProjectionType.SUM, "anp");
            });

            builder.AggregateStats();

        }


    }

}
