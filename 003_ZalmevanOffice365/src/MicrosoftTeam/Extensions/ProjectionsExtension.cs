/*
 * Adds NHibernate criteria projections to a ProjectionList in bulk: GROUP BY columns named by
 * string or by lambda, plain sums, and sums over a conditional that picks one of two property
 * values or constants for each row. Each Add method returns the list it was given, so calls can be
 * chained. The conditionalSum helpers start a new list that holds a single such sum.
 */
using NHibernate.Criterion;
using NHibernate.Dialect;
using System;
using System.Linq.Expressions;

namespace Zalmevan.Office365.MicrosoftTeam.Extensions
{
    public static class ProjectionsExtension
    {
        /// <summary>
        /// Each name becomes a GROUP BY projection, in argument order. An empty array leaves the
        /// list unchanged.
        /// </summary>
        public static ProjectionList AddManyGroupProperty(this ProjectionList projectionList, params string[] properties)
        {
            foreach (var property in properties)
            {
                projectionList.Add(Projections.GroupProperty(property));
            }
            return projectionList;
        }

        /// <summary>
        /// Works like the string overload, but takes the columns from lambdas on T.
        /// </summary>
        public static ProjectionList AddManyGroupProperty<T>(this ProjectionList projectionList, params Expression<Func<T, object>>[] properties)
        {
            foreach (var property in properties)
            {
                projectionList.Add(Projections.Group(property));
            }
            return projectionList;
        }

        /// <summary>
        /// Adds one SUM per property, in argument order, with no grouping.
        /// </summary>
        public static ProjectionList AddManySumProperty<T>(this ProjectionList projectionList, params Expression<Func<T, object>>[] properties)
        {
            foreach (var property in properties)
            {
                projectionList.Add(Projections.Sum(property));
            }
            return projectionList;
        }

        /// <summary>
        /// Builds a conditional sum over Messages that takes tagMentionedCount where TenantId is 1
        /// and etag otherwise. The list is built locally and is not returned.
        /// </summary>
        public static void test()
        {
            var test = Projections.ProjectionList();
            test.AddconditionalSum<Chat.PersistentObjects.Messages>(x => x.TenantId == 1, x => x.tagMentionedCount, x => x.etag);
        }

        /// <summary>
        /// Wraps one conditional sum in a new ProjectionList so that it can be passed where a
        /// single IProjection is expected. The list holds only that projection.
        /// </summary>
        public static IProjection conditionalSum<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> whenTrue, Expression<Func<T, object>> whenFalse) where T : class
        {
            return Projections.ProjectionList().AddconditionalSum(where, whenTrue, whenFalse);
        }

        /// <summary>
        /// Same as above, but the false branch is a constant value instead of a property.
        /// </summary>
        public static IProjection conditionalSum<T>(Expression<Func<T, bool>> where, Expression<Func<T, object>> whenTrue, object whenFalse) where T : class
        {
            return Projections.ProjectionList().AddconditionalSum(where, whenTrue, whenFalse);
        }

        /// <summary>
        /// Sums a CASE expression: for rows where the condition holds it adds the whenTrue
        /// property, and otherwise it adds the whenFalse property.
        /// </summary>
        public static ProjectionList AddconditionalSum<T>(this ProjectionList source, Expression<Func<T, bool>> where, Expression<Func<T, object>> whenTrue, Expression<Func<T, object>> whenFalse)
        {
            return source.Add(Projections.Sum(
                            Projections.Conditional(
                                Restrictions.Where(where),
                                Projections.Property(whenTrue),
                                Projections.Property(whenFalse))
                             )
                        );
        }

        /// <summary>
        /// whenTrue is emitted as a literal through Projections.Constant, while whenFalse stays a
        /// column.
        /// </summary>
        public static ProjectionList AddconditionalSum<T>(this ProjectionList source, Expression<Func<T, bool>> where, object whenTrue, Expression<Func<T, object>> whenFalse)
        {
            return source.Add(Projections.Sum(
                            Projections.Conditional(
                                Restrictions.Where(where),
                                Projections.Constant(whenTrue),
                                Projections.Property(whenFalse))
                             )
                        );
        }

        /// <summary>
        /// The mirror of the previous overload: whenTrue is a column and whenFalse is a literal.
        /// </summary>
        public static ProjectionList AddconditionalSum<T>(this ProjectionList source, Expression<Func<T, bool>> where, Expression<Func<T, object>> whenTrue, object whenFalse)
        {
            return source.Add(Projections.Sum(
                            Projections.Conditional(
                                Restrictions.Where(where),
                                Projections.Property(whenTrue),
                                Projections.Constant(whenFalse))
                             )
                        );
        }

        /// <summary>
        /// With both branches as constants, passing 1 and 0 counts the rows that match the
        /// condition. For example, rows that match, fail and match give 2.
        /// </summary>
        public static ProjectionList AddconditionalSum<T>(this ProjectionList source, Expression<Func<T, bool>> where, object whenTrue, object whenFalse)
        {
            return source.Add(Projections.Sum(
                            Projections.Conditional(
                                Restrictions.Where(where),
                                Projections.Constant(whenTrue),
                                Projections.Constant(whenFalse))
                             )
                        );
        }
    }
}
