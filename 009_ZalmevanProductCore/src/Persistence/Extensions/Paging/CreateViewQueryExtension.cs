/*
 * Turns an NHibernate criteria query into a CREATE OR REPLACE VIEW statement in the public schema
 * and runs it on a new session. The criteria's generated SQL gets its positional parameters
 * numbered. Non-null parameter values are then written in as literals, and generated column
 * aliases are renamed after the projection aliases. The row count from ExecuteUpdate is returned,
 * and failures are logged and rethrown.
 */
using System;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Impl;
using NHibernate.Persister.Entity;
using NHibernate.Loader.Criteria;
using System.Text;
using System.Text.RegularExpressions;
using NHibernate.Engine.Query.Sql;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.NewDBperformance.IndexCreator;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Constants;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public static class CreateViewQueryExtension
    {
        public static int CreateView(this ICriteria criteria, string viewName)
        {
            var criteriaImpl = (CriteriaImpl)criteria;
            var projections = criteriaImpl.Projection.Aliases;
            var sessionImplementor = criteriaImpl.Session;
            var session = (ISession)sessionImplementor;
            var factory = sessionImplementor.Factory;

            // The loader and its SQL are built from the first implementor of the entity only.
            var implementors = factory.GetImplementors(criteriaImpl.EntityOrClassName);
            var loader = new CriteriaLoader((IOuterJoinLoadable)factory.GetEntityPersister(implementors[0]), factory, criteriaImpl, implementors[0], sessionImplementor.EnabledFilters);

            var namedParametersDictionary = loader.Translator.GetQueryParameters().NamedParameters;
            var columnAliases = loader.Translator.ProjectedColumnAliases;

            var regexIndexOfSelect = new Regex(" from (\\w+) (\\w+) ", RegexOptions.IgnoreCase);
            var regex = new Regex("\\?");
            int count = 0;

            // Each ? becomes :p0, :p1 and so on, in order of appearance.
            var parameterizedSqlString = regex.Replace(
                loader.SqlString.ToString(),
                m => ":p" + count++);

            var paging = new StringBuilder(parameterizedSqlString);

            int count2 = 0;

            paging.Insert(0, "CREATE OR REPLACE VIEW public." + viewName + " as ");
            count = 0;
            // Null values use up no placeholder number. With values 5, null, 7 the 5 fills :p0 and
            // the 7 fills :p1, because count and count2 both advance on the null.
            foreach (var value in namedParametersDictionary.Values)
            {
                if (value.Value == null)
                {
                    count2++;
                    count++;
                    continue;
                }
                var text = string.Format(":p{0}", count - count2);
                var index = paging.IndexOf(text);

                paging.Replace(text, IndexCreator.sanitizeAndConvertToCorrectFormatInput(value), index, text.Length);

                count++;
            }
            // Projection aliases and translator column aliases are paired by position, and only
            // the first occurrence of each generated alias is renamed.
            for (int i = 0; i < projections.Length; i++)
            {
                var index = paging.IndexOf(columnAliases[i]);
                paging.Replace(columnAliases[i], StringUtil.CamelCaseToUnderscroreCase(projections[i]), index, (columnAliases[i]).Length);
            }

            using (ISession _session = DBService.GetSession())
            {
                try
                {
                    var query = _session.CreateSQLQuery(paging.ToString());

                    return query.ExecuteUpdate();
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    throw;
                }
            }
        }
    }
}
