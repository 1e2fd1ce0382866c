using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Persister.Entity;
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public static class DeleteQueryExtension
    {
        /// <summary>
        /// Runs an SQL DELETE over the rows the criteria matches, built from the criteria's SELECT
        /// like UpdateQueryExtension.Update. Returns the affected row count, or -1 after logging a
        /// failure.
        /// </summary>
        public static int Delete(this ICriteria criteria)
        {
            criteria.ClearOrders();
            criteria = criteria.SetProjection(Projections.Id());
            CriteriaImpl impl = criteria as CriteriaImpl;
            ISessionImplementor session = impl.Session;
            ISession sessionIf = session as ISession;
            ISessionFactoryImplementor factory = session.Factory;
            String[] implementors = factory.GetImplementors(impl.EntityOrClassName);
            CriteriaLoader loader = new CriteriaLoader(factory.GetEntityPersister(implementors[0]) as IOuterJoinLoadable, factory, impl, implementors[0], session.EnabledFilters);
            object[] values = loader.Translator.GetQueryParameters().NamedParameters.Select(x => x.Value.Value).ToArray();
            Regex regexQuestion = new Regex("\\?");
            int count = 0;
            string queryString = regexQuestion.Replace(loader.SqlString.ToString(), m => ":p" + (count++));
            StringBuilder query = new StringBuilder(queryString);
            int indexOfFrom = query.ToString().IndexOf(" from ", StringComparison.InvariantCultureIgnoreCase);
            // "select id from table alias where ..." becomes "delete from table alias where ...".
            query.Remove(0, indexOfFrom + 6);
            query.Insert(0, "delete from ");
            using (ISession deleteSession = sessionIf.GetSession(EntityMode.Poco))
            {
                try
                {
                    ISQLQuery q = deleteSession.CreateSQLQuery(query.ToString());
                    for (int i = 0; i < values.Length; i++)
                    {
                        object v = values[i];
                        if (!(v is IEnumerable && !(v is string)) || v is byte[])
                            q.SetParameter(string.Format("p{0}", i), v);
                        else
                            q.SetParameterList(string.Format("p{0}", i), v as IEnumerable);
                    }
                    return q.ExecuteUpdate();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Error deleting records -" + query.ToString());
                }
            }

            return -1;
        }
    }
}
