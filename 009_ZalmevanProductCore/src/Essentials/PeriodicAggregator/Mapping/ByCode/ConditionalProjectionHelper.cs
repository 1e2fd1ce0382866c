/*
 * Builds NHibernate aggregate projections of the form AGG(CASE WHEN condition THEN a ELSE b END)
 * for a source type F and a target type T. Each call appends a projection to the ProjectionList
 * kept for entity type K. At the same position in projPropTracker[K], it adds a tracker naming the
 * result property on T, parsed from the result expression together with its parent properties. The
 * two lists grow in lockstep, so the nth projection of a type lines up with its nth tracker. K
 * must already be a key, by default F or T, or the dictionary indexer throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

public class ConditionalProjectionHelper<F, T> where F : class where T : class
{
    /// <summary>
    /// Keyed by entity type; each list gathers the conditional aggregates computed over that
    /// entity.
    /// </summary>
    public Dictionary<Type, ProjectionList> proj = new Dictionary<Type, ProjectionList>();

    public Dictionary<Type, List<PeriodicDataCruncher<F, T>.PropertyInfoTracker>>
        projPropTracker = new Dictionary<Type, List<PeriodicDataCruncher<F, T>.PropertyInfoTracker>>();
    /// <summary>
    /// When F and T are the same type, the ContainsKey checks leave one shared entry. Without them,
    /// Dictionary.Add would throw on the duplicate key.
    /// </summary>
    public ConditionalProjectionHelper()
    {
        proj.Add(typeof(F), Projections.ProjectionList());
        if (!proj.ContainsKey(typeof(T))) proj.Add(typeof(T), Projections.ProjectionList());

        projPropTracker.Add(typeof(F), new List<PeriodicDataCruncher<F, T>.PropertyInfoTracker>());
        if (!projPropTracker.ContainsKey(typeof(T)))
            projPropTracker.Add(typeof(T), new List<PeriodicDataCruncher<F, T>.PropertyInfoTracker>());
    }

    /// <summary>
    /// Stores the given dictionaries themselves, so projections added here show up in the caller's
    /// dictionaries; they must hold an entry for every K used later.
    /// </summary>
    public ConditionalProjectionHelper(Dictionary<Type, ProjectionList> proj,
        Dictionary<Type, List<PeriodicDataCruncher<F, T>.PropertyInfoTracker>> projPropTracker)
    {
        this.proj = proj;
        this.projPropTracker = projPropTracker;
    }

    /// <summary>
    /// Both branches are properties of K. Example: Sum with where x =&gt; x.Active, whenTrue x
    /// =&gt; x.Size and whenFalse x =&gt; x.Zero yields SUM(CASE WHEN Active THEN Size ELSE Zero
    /// END), with the result property recorded as its destination.
    /// </summary>
    public void Sum<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue,
        Expression<Func<K, object>>
            whenFalse, Expression<Func<T, object>> result) where K : class
    {
        proj[typeof(K)].Add(
            Projections.Sum(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue), Projections.Property(whenFalse))));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// whenFalse is a literal. A DateTime value gets NHibernate's DateTime type explicitly, while
    /// other values are passed without an explicit type. whenFalse must not be null, since GetType
    /// is called on it.
    /// </summary>
    public void Sum<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue, object
        whenFalse, Expression<Func<T, object>> result) where K : class
    {
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Sum(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue),
                falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// Both branches are constants, each handled like whenFalse above, and neither may be null.
    /// Example: Sum(where, 1, 0, result) counts the rows that meet where, since each matching row
    /// adds 1 and every other row adds 0.
    /// </summary>
    public void Sum<K>(Expression<Func<K, bool>> where, object whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection trueProj = Projections.Constant(whenTrue);
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenTrue.GetType() == typeof(DateTime))
        {
            trueProj = Projections.Constant(whenTrue, NHibernateUtil.DateTime);
        }
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Sum(Projections.Conditional(Restrictions.Where(where),
                trueProj, falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// Counts the distinct values of whenTrue among rows that meet the condition. Other rows yield
    /// a NULL string constant, which COUNT ignores in SQL. Only a DateTime whenFalse replaces that
    /// NULL; any other whenFalse value is not used, and null is accepted thanks to the
    /// null-conditional check. Example: matching rows with values 3, 3 and 5 give 2.
    /// </summary>
    public void CountDistinct<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection trueProj = Projections.Property(whenTrue);
        IProjection falseProj = Projections.Constant(null, NHibernateUtil.String);
        if (whenTrue.GetType() == typeof(DateTime))
        {
            trueProj = Projections.Constant(whenTrue, NHibernateUtil.DateTime);
        }
        if (whenFalse?.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Count(Projections.Distinct(Projections.Conditional(Restrictions.Where(where),
                trueProj, falseProj))));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// The Max overloads have the same three branch shapes as Sum (property/property,
    /// property/constant, constant/constant), with the same DateTime typing and the same rule that
    /// constants must not be null.
    /// </summary>
    public void Max<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue,
        Expression<Func<K, object>>
            whenFalse, Expression<Func<T, object>> result)
    {
        proj[typeof(K)].Add(
            Projections.Max(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue), Projections.Property(whenFalse))));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    public void Max<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Max(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue),
                falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// Example: Max(where, 1, 0, result) gives 1 when at least one row meets where and 0 otherwise,
    /// acting as an existence flag over the group.
    /// </summary>
    public void Max<K>(Expression<Func<K, bool>> where, object whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection trueProj = Projections.Constant(whenTrue);
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenTrue.GetType() == typeof(DateTime))
        {
            trueProj = Projections.Constant(whenTrue, NHibernateUtil.DateTime);
        }
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Max(Projections.Conditional(Restrictions.Where(where),
                trueProj, falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// The Min overloads mirror Max but keep the smallest CASE result in the group.
    /// </summary>
    public void Min<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue,
        Expression<Func<K, object>>
            whenFalse, Expression<Func<T, object>> result)
    {
        proj[typeof(K)].Add(
            Projections.Min(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue), Projections.Property(whenFalse))));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// Example: passing DateTime.MaxValue as whenFalse keeps rows that fail the condition from
    /// lowering the minimum date taken from whenTrue.
    /// </summary>
    public void Min<K>(Expression<Func<K, bool>> where, Expression<Func<K, object>> whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Min(Projections.Conditional(Restrictions.Where(where),
                Projections.Property(whenTrue),
                falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }

    /// <summary>
    /// Example: Min(where, 1, 0, result) gives 1 only when every row in the group meets where, and
    /// 0 as soon as one row fails it.
    /// </summary>
    public void Min<K>(Expression<Func<K, bool>> where, object whenTrue, object
        whenFalse, Expression<Func<T, object>> result)
    {
        IProjection trueProj = Projections.Constant(whenTrue);
        IProjection falseProj = Projections.Constant(whenFalse);
        if (whenTrue.GetType() == typeof(DateTime))
        {
            trueProj = Projections.Constant(whenTrue, NHibernateUtil.DateTime);
        }
        if (whenFalse.GetType() == typeof(DateTime))
        {
            falseProj = Projections.Constant(whenFalse, NHibernateUtil.DateTime);
        }
        proj[typeof(K)].Add(
            Projections.Min(Projections.Conditional(Restrictions.Where(where),
                trueProj, falseProj)));
        projPropTracker[typeof(K)].Add(new PeriodicDataCruncher<F, T>.PropertyInfoTracker(
            ExpressionToPropertyParserExtention.ParseProperty(result),
            ExpressionToPropertyParserExtention.ParseParentProperties(result)));
    }
}
