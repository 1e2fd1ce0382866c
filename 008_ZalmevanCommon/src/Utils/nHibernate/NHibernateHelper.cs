/*
 * Static NHibernate helpers. GetGeneratedSql rebuilds a criteria query's loader from its session
 * factory and produces its SQL with parameter values either inlined or collected for binding.
 * AddManyICriterionList adds a list of restrictions to a criteria in one call. setPrameters binds
 * an object array to a native SQL query's numbered named parameters.
 */
using Zalmevan.Common.Extensions;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Loader.Criteria;
using NHibernate.Persister.Entity;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmevan.Common.Utils.nHibernate
{
    public static class NHibernateHelper
    {
        /// <summary>
        /// Returns the criteria's SQL with parameters inlined for diagnostics; any failure is
        /// logged and yields an empty string. When boundValues is given, each value is added to it
        /// and named in the SQL as :c0, :c1 and so on, to be bound, and not inlined.
        /// </summary>
        public static string GetGeneratedSql(ICriteria criteria, List<object> boundValues = null)
        {
            var generatedSql = "";
            try
            {
                // These casts require the concrete NHibernate implementation types; any other
                // criteria or session throws, and the catch below turns that into an empty string.
                var criteriaImpl = (CriteriaImpl)criteria;
                var sessionImp = (SessionImpl)criteriaImpl.Session;
                var factory = (SessionFactoryImpl)sessionImp.SessionFactory;
                var implementors = factory.GetImplementors(criteriaImpl.EntityOrClassName);
                CriteriaLoader loader = new CriteriaLoader((IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]),
                    factory, criteriaImpl, implementors[0], sessionImp.EnabledFilters);

                loader.Translator.GetSelect();

                // Only non-null named values are kept, and each is matched in enumeration order to
                // the next '?'; fewer values than placeholders make the indexer throw, which also
                // yields an empty string.
                object[] parameters = loader.Translator.GetQueryParameters().NamedParameters.Where(x=> x.Value.Value is not null).Select(x => x.Value.Value).ToArray();
                Regex r = new Regex("\\?");

                int index = 0;
                generatedSql = r.Replace(loader.SqlString.ToString(), delegate (Match m)
                {
                    var paramValue = parameters[index];

                    index++;
                    if (boundValues != null)
                    {
                        boundValues.Add(paramValue);
                        // Numbering continues from the list's current count, so a list already
                        // holding two values names the next placeholder :c2.
                        return $":c{boundValues.Count - 1}";
                    }
                    // Strings, Guids and DateTimes are wrapped in single quotes, so "abc" becomes
                    // 'abc' while 5 stays 5.
                    if (paramValue.GetType().EqualsAnyOf(typeof(string), typeof(Guid), typeof(DateTime)))
                        paramValue = $"'{paramValue}'";
                    var result = paramValue.ToString();
                    return result;

                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return generatedSql;
        }

        public static ICriteria AddManyICriterionList(this ICriteria criteria, IList<ICriterion> crierionList)
        {
            // A null list leaves the criteria unchanged; otherwise each criterion is added in list
            // order and the same criteria is returned for chaining.
            if (crierionList == null)
                return criteria;

            foreach (var ic in crierionList)
                criteria.Add(ic);

            return criteria;
        }


        public static void setPrameters(this ISQLQuery query, object[] parameters, string parameterFormat = "p{0}")
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                // Strings, byte arrays, nulls and other non-enumerable values bind as single
                // parameters; any other enumerable binds as a list, for example for an IN clause.
                if (!(parameter is System.Collections.IEnumerable && !(parameter is string)) || parameter is byte[])
                {
                    // With the default format, index 0 binds to "p0", index 1 to "p1" and so on.
                    query.SetParameter(string.Format(parameterFormat, i), parameter);
                    continue;
                }


                query.SetParameterList(string.Format(parameterFormat, i), parameter as System.Collections.IEnumerable);
            }
        }
    }
}
