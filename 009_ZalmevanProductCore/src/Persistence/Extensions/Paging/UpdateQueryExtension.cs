/*
 * Turns an NHibernate criteria query into a raw SQL UPDATE that applies a caller-given SET clause
 * to the rows the criteria would select. Update generates the criteria's SELECT, rewrites it into
 * UPDATE form and runs it as native SQL on a session derived from the criteria's own. It changes
 * the passed criteria in place by dropping its orders and setting an Id projection. The result is
 * the affected row count, or -1 on failure.
 */
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Loader.Entity;
using NHibernate.Mapping.ByCode.Impl;
using NHibernate.Persister.Entity;
using NHibernate.SqlCommand;
using NHibernate.Util;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public static class UpdateQueryExtension
    {
        public static int Update(this ICriteria criteria, string toUpdate)
        {
            criteria.ClearOrders();
            criteria = criteria.SetProjection(Projections.Id());
            CriteriaImpl impl = criteria as CriteriaImpl;
            ISessionImplementor session = impl.Session;
            ISession sessionIf = session as ISession;
            ISessionFactoryImplementor factory = session.Factory;
            String[] implementors = factory.GetImplementors(impl.EntityOrClassName);
            // Only the first implementor is used; the loader yields SQL with ? placeholders plus
            // the parameter values.
            CriteriaLoader loader = new CriteriaLoader(factory.GetEntityPersister(implementors[0]) as IOuterJoinLoadable, factory, impl, implementors[0], session.EnabledFilters);
            object[] values = loader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();
            Regex regexFrom = new Regex(" from (\\w+) (\\w+) ", RegexOptions.IgnoreCase);
            Regex regexQuestion = new Regex("\\?");
            int count = 0;
            // Each ? is renamed by position, so "a = ? and b = ?" becomes "a = :p0 and b = :p1",
            // bound to values[0] and values[1]; this relies on the values coming out in
            // placeholder order.
            string queryString = regexQuestion.Replace(loader.SqlString.ToString(), m => ":p" + (count++));
            StringBuilder query = new StringBuilder(queryString);
            int indexOfFrom = query.ToString().IndexOf(" from ", StringComparison.InvariantCultureIgnoreCase);
            // Removes everything through the first " from " (6 characters), so "select this_.id as
            // y0_ from t this_ where this_.x = :p0" becomes "t this_ where this_.x = :p0" before
            // "update " is prepended.
            query.Remove(0, indexOfFrom + 6);
            query.Insert(0, "update ");
            int indexOfWhere = query.ToString().IndexOf(" where ", StringComparison.InvariantCultureIgnoreCase);
            // Without a " where " in the SQL the SET clause goes at the end, so every row is updated.
            query.Insert(indexOfWhere < 0 ? query.Length : indexOfWhere, string.Concat(" set ", toUpdate, " "));
            using (ISession session4 = sessionIf.GetSession(EntityMode.Poco))
            {
                try
                {
                    ISQLQuery q = session4.CreateSQLQuery(query.ToString());
                    for (int i = 0; i < values.Length; i++)
                    {
                        object v = values[i];
                        // Collections other than strings and byte arrays are bound as parameter
                        // lists, as for IN clauses; every other value binds as a single parameter.
                        if (!(v is IEnumerable
                            && !(v is string))
                            || v is byte[])
                        {
                            q.SetParameter(string.Format("p{0}", i), v);
                        }
                        else
                        {
                            q.SetParameterList(string.Format("p{0}", i), v as IEnumerable);
                        }
                    }
                    return q.ExecuteUpdate();
                }
                catch (Exception ex)
                {
                    // Any failure, including a bad toUpdate fragment, is logged with the SQL and
                    // reported as -1 rather than thrown.
                    Log.Exception(ex, "Error updating records -" + query.ToString());
                }
            }

            return -1;
        }
    }

}
