/*
 * Gathers an aggregation mapping through code calls, where lambdas name the properties on the
 * source type F and the summary type T. The extension class turns each lambda into reflection
 * data: the member it ends on, plus the chain of parent properties that lead to it. Each
 * ProjectionMapping call writes into maps inherited from PeriodicDataCruncher, all keyed by table
 * type: period and date properties, scope names, and paired lists of projections and property
 * trackers. Map runs the caller's configuration delegate first and then merges the projections
 * gathered in Conditional, so conditional projections end up after the plain ones.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Type;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode
{
    public static class ExpressionToPropertyParserExtention
    {
        /// <summary>
        /// Returns a PropertyInfo from a lambda expression:
        /// property => property.Id
        /// property => property.Parent.Id
        /// </summary>
        public static PropertyInfo ParseProperty<T>(this Expression<Func<T, object>> e) where T : class
        {
            // Value-type properties are boxed to object, so the body arrives wrapped in a Convert
            // node, and GetMemberInfo unwraps that node before taking the member. If the lambda
            // ends on a field rather than a property, the cast throws InvalidCastException.
            return (PropertyInfo)GetMemberInfo(e.Body);
        }

        /// <summary>
        /// Builds the chain of intermediate properties from the text of the lambda body. For x
        /// =&gt; x.tbl.Id the text splits into x, tbl and Id, the first and last parts are dropped,
        /// and tbl is then resolved on T. Each resolved property's type becomes the type in which
        /// the next name is looked up.
        /// </summary>
        public static List<PropertyInfo> ParseParentProperties<T>(this Expression<Func<T, object>> e) where T : class
        {
            // ParseProperty(x=> x.tbl.Id)
            var es = e.Body.ToString(); // → this will return "x.tbl.Id"
            var spt = es.Split('.').ToList(); // → ["x"],["tbl"],["Id"]
            spt.RemoveAt(0); //  ["tbl"],["Id"]
            spt.RemoveAt(spt.Count - 1); // ["tbl"]
            Type t = typeof(T); // → Table1
            List<PropertyInfo> props = new List<PropertyInfo>();
            foreach (var s in spt)
            {
                PropertyInfo p = t.GetProperty(s);
                t = p.PropertyType; // tbl.Id -> obj-type int
                props.Add(p);
            }
            // A direct property such as x => x.Id leaves no intermediate parts, so the result is
            // null rather than an empty list, and PropertyInfoTracker receives null for the parent
            // chain.
            return props.Count == 0 ? null : props;
        }

        private static string GetMemberName(Expression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    return ((MemberExpression)expression).Member.Name;
                case ExpressionType.Convert:
                    return GetMemberName(((UnaryExpression)expression).Operand);
                default:
                    throw new NotSupportedException(expression.NodeType.ToString());
            }
        }

        /// <summary>
        /// Recurses through any number of nested Convert nodes until it reaches a member access.
        /// Any other node type, such as a method call, throws NotSupportedException carrying that
        /// node type's name.
        /// </summary>
        private static MemberInfo GetMemberInfo(Expression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.MemberAccess:
                    return ((MemberExpression)expression).Member;
                case ExpressionType.Convert:
                    return GetMemberInfo(((UnaryExpression)expression).Operand);
                default:
                    throw new NotSupportedException(expression.NodeType.ToString());
            }
        }
    }

    /// <summary>
    /// Mapping where the source and summary are one type, so every F-side argument also refers to
    /// T.
    /// </summary>
    public class ProjectionMapping<T> : ProjectionMapping<T, T> where T : class
    {
        public ProjectionMapping()
        {
            
        }
    }
    public class ProjectionMapping<F, T> : PeriodicDataCruncher<F, T>  where F : class where T : class
    {
        /// <summary>
        /// Collects conditional projections separately, and ConditionalPersists merges them into
        /// the main lists after each configuration delegate runs.
        /// </summary>
        public ConditionalProjectionHelper<F, T> Conditional = new ConditionalProjectionHelper<F, T>();

        public ProjectionMapping() : base()
        {
            // Applies the WEEK, MONTH and CUSTOM defaults only when the base constructor left
            // periodTypes null; a later PeriodTypes call replaces the whole list.
            if (periodTypes == null)
            {
                periodTypes = new List<PeriodType>();

                periodTypes.Add(PeriodType.WEEK);
                periodTypes.Add(PeriodType.MONTH);
                periodTypes.Add(PeriodType.CUSTOM);
            }
        }



        /// <summary>
        /// The configuration delegate must fill Conditional before ConditionalPersists reads it, so
        /// the two calls must stay in this order.
        /// </summary>
        public void Map(System.Action control)
        {
            control();
            ConditionalPersists();
        }
        public void ConditionalProjection(System.Action ConditionalMap)
        {
            ConditionalMap();
            ConditionalPersists();
        }

        /// <summary>
        /// The whole conditional ProjectionList goes into the main list as one nested projection,
        /// while its trackers are appended one by one. Nothing is added when the conditional list
        /// is empty.
        /// </summary>
        public void ConditionalPersists()
        {
            if (Conditional.proj[typeof(T)].Length > 0)
            {
                ProjectionList[typeof(T)].Add(Conditional.proj[typeof(T)]);
                propertyInfoTrackerForProjection[typeof(T)].AddRange(Conditional.projPropTracker[typeof(T)]);
            }
            // When F and T are the same type, both keys point at the same list, and repeating this
            // step would add the conditional projections a second time.
            if (!isSameTable && Conditional.proj[typeof(F)].Length > 0)
            {
                ProjectionList[typeof(F)].Add(Conditional.proj[typeof(F)]);
                propertyInfoTrackerForProjection[typeof(F)].AddRange(Conditional.projPropTracker[typeof(F)]);
            }

        }

        public void BeforeInsertionHook(Action<T> hook)
        {
            BeforeInsertHookAction = hook;
        }
        /// <summary>
        /// Overwrites any earlier setting, including the constructor defaults; passing no arguments
        /// leaves an empty list.
        /// </summary>
        public void PeriodTypes(params PeriodType[] _PeriodTypes)
        {
            periodTypes = _PeriodTypes.ToList();
        }

        public void InitialTargetPeriod(PeriodType periodType)
        {
            defaultTargetPeriodType = periodType;
        }
        public void RunTime(PeriodicDataCruncherRunTime runtime)
        {
            aggregationRunTime = runtime;
        }


        /// <summary>
        /// The summary-side period property is required, while the source-side one is stored only
        /// when fromPeriod is given. Date below follows the same pattern.
        /// </summary>
        public void Period(Expression<Func<T, object>> toPeriod, Expression<Func<F, object>> fromPeriod = null)
        {
            PeriodPropertyInfo[toTableType] = toPeriod.ParseProperty();
            if (fromPeriod != null)
                PeriodPropertyInfo[fromTableType] = fromPeriod.ParseProperty();
        }
        public void Date(Expression<Func<T, object>> toDate, Expression<Func<F, object>> fromDate = null)
        {
            DatePropertyInfo[toTableType] = toDate.ParseProperty();
            if (fromDate != null)
                DatePropertyInfo[fromTableType] = fromDate.ParseProperty();
        }

        /// <summary>
        /// Scope names are registered with a null value, meaning a scope column with no fixed
        /// value.
        /// </summary>
        public void Scope(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            TypeScopeNameValuePair[toTableType].Add(toObj.ParseProperty().Name, null);
            if (fromObj != null)
            {
                TypeScopeNameValuePair[fromTableType].Add(fromObj.ParseProperty().Name, null);
                // Links the source scope property to its summary counterpart. For a source type
                // Order, a summary property TenantId and a source property OrgId, the key is
                // "Order-TenantId" and the value is "OrgId".
                propertyNameMap.Add(fromTableType.Name + "-" + toObj.ParseProperty().Name, fromObj.ParseProperty().Name);
            }
        }

        /// <summary>
        /// Adds a projection to each side whose expression is not null, and pairs each one with a
        /// tracker for the property it describes.
        /// </summary>
        public void AddToProjectionListAndTracker(Func<Expression<Func<T, object>>, IProjection> projectionTypeToObj, Func<Expression<Func<F, object>>, IProjection> projectionTypeFromObj, Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj)
        {
            if (toObj != null)
            {
                ProjectionList[toTableType].Add(projectionTypeToObj(toObj));
                propertyInfoTrackerForProjection[toTableType].Add
                    (new PropertyInfoTracker(toObj.ParseProperty(), toObj.ParseParentProperties()));
            }
            if (fromObj != null)
            {
                ProjectionList[fromTableType].Add(projectionTypeFromObj(fromObj));
                // The source-side tracker also records the summary property from toObj, since that
                // is the property the aggregated value is written to.
                propertyInfoTrackerForProjection[fromTableType].Add
                    (new PropertyInfoTracker(toObj.ParseProperty(), toObj.ParseParentProperties()));
            }
        }

        /// <summary>
        /// Used for projections that name no column, such as row counts. The type argument chooses
        /// which table's list and tracker receive the entry.
        /// </summary>
        public void AddToProjectionListAndTracker(Func<IProjection> projectionTypeToObj, Expression<Func<T, object>> toObj, Type type)
        {
            ProjectionList[type].Add(projectionTypeToObj());
            propertyInfoTrackerForProjection[type].Add
                    (new PropertyInfoTracker(toObj.ParseProperty(), toObj.ParseParentProperties()));

        }
        /// <summary>
        /// Sum, Avg, Max, Min, Count and CountDistinct all pass the matching NHibernate projection
        /// factory for each side. A side is added only when its expression is given.
        /// </summary>
        public void Sum(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
                (
                    (to) => Projections.Sum(to), // proj SUM(...)
                    (from) => Projections.Sum(from),
                    toObj,
                    fromObj
                );
        }
        /// <summary>
        /// Emits raw SQL rather than a criteria projection. The column name is the property name
        /// after CamelCaseToUnderscroreCase; for a column c the SQL reads "BIT_OR(c) as c_bit",
        /// with alias c_bit and an Int64 result. The lambdas ignore their parameter and read the
        /// captured toObj and fromObj instead.
        /// </summary>
        public void Bit_OR_Aggregation(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
                (
                    (to) => Projections.SqlProjection($"BIT_OR({toObj.ParseProperty().Name.CamelCaseToUnderscroreCase()}) as {toObj.ParseProperty().Name.CamelCaseToUnderscroreCase()}_bit", new[] { toObj.ParseProperty().Name.CamelCaseToUnderscroreCase() + "_bit" }, new IType[] { NHibernateUtil.Int64 }),
                    (from) => Projections.SqlProjection($"BIT_OR({fromObj.ParseProperty().Name.CamelCaseToUnderscroreCase()}) as {fromObj.ParseProperty().Name.CamelCaseToUnderscroreCase()}_bit", new[] { fromObj.ParseProperty().Name.CamelCaseToUnderscroreCase() + "_bit" }, new IType[] { NHibernateUtil.Int64 }),
                    toObj,
                    fromObj
                );
        }

        public void Avg(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
                (
                    (to) => Projections.Avg(to),
                    (from) => Projections.Avg(from),
                    toObj,
                    fromObj
                );
        }
        public void Max(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
                (
                    (to) => Projections.Max(to),
                    (from) => Projections.Max(from),
                    toObj,
                    fromObj
                );
        }
        public void Min(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
              (
                  (to) => Projections.Min(to),
                    (from) => Projections.Min(from),
                  toObj,
                  fromObj
              );
        }
        public void Count(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
            (
                (to) => Projections.Count(to),
                    (from) => Projections.Count(from),
                toObj,
               fromObj
            );
        }
        public void CountDistinct(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
            (
                (to) => Projections.CountDistinct(to),
                    (from) => Projections.CountDistinct(from),
                toObj,
               fromObj
            );
        }
        /// <summary>
        /// Builds a group-by projection from each lambda, so the query groups on those properties.
        /// </summary>
        public void GroupBy(Expression<Func<T, object>> toObj, Expression<Func<F, object>> fromObj = null)
        {
            AddToProjectionListAndTracker
            (
                (to) => Projections.Group(to),
                    (from) => Projections.Group(from),
                toObj,
               fromObj
            );
        }
        /// <summary>
        /// The same raw SQL can be added to either table's list or to both, according to the two
        /// flags, and both trackers record the summary property from toObj.
        /// </summary>
        public void SQLProjectionP(string sqlString, string[] aliases, IType[] types, Expression<Func<T, object>> toObj, bool allowInToTableFetch, bool allowInFromTableFetch)
        {
            if (allowInToTableFetch)
            {
                ProjectionList[toTableType].Add(Projections.SqlProjection(sqlString, aliases, types));
                propertyInfoTrackerForProjection[toTableType].Add
                    (new PropertyInfoTracker(toObj.ParseProperty(), toObj.ParseParentProperties()));

            }
            if (allowInFromTableFetch)
            {
                ProjectionList[fromTableType].Add(Projections.SqlProjection(sqlString, aliases, types));
                propertyInfoTrackerForProjection[fromTableType].Add
                    (new PropertyInfoTracker(toObj.ParseProperty(), toObj.ParseParentProperties()));
            }

        }
        /// <summary>
        /// K serves only as the key that picks which table's list and tracker get the row count,
        /// and toObj names the summary property that receives the count.
        /// </summary>
        public void RowCount<K>(Expression<Func<T, object>> toObj) where K : class
        {
            AddToProjectionListAndTracker
              (
                    () => Projections.RowCount(),
                  toObj,
                  typeof(K)
              );
        }
        public void RowCountInt64<K>(Expression<Func<T, object>> toObj) where K : class
        {
            AddToProjectionListAndTracker
              (
                  () => Projections.RowCountInt64(),
                  toObj,
                  typeof(K)
              );
        }

    }

}
