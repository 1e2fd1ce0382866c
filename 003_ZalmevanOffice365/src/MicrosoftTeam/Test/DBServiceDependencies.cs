/*
 * Builds SQL text fragments for targeted UPDATE statements. SetPropertiesToBeUpdated renders SET
 * lists, either from property expressions evaluated on an object or from a column-to-value
 * dictionary. GetWhereCondition builds a WHERE clause from the key expressions an entity registers
 * through IAllowDBUpdateSpecificService.ComposedId. All values are rendered as literals by
 * ParseObjectToSqlValueString.
 */
using System;
using NHibernate;
using System.Linq;
using NHibernate.Mapping;
using NHibernate.Util;
using NHibernate.Dialect;
using NHibernate.Criterion;
using NHibernate.Dialect.Lock;
using Zalmevan.Common.Utils;
using NHibernate.SqlCommand;
using NHibernate.Linq;
using Npgsql;
using NHibernate.Loader;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Transaction;
using Zalmevan.ProductCore.Essentials;
using System.Collections.Generic;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Essentials.PeriodicAggregator.Mapping.ByCode;

namespace Zalmevan.Office365.MicrosoftTeam.Test
{
    public class DBServiceDependencies
    {
        public class UpdateSpecificService<T> where T : class
        {
            /// <summary>
            /// Stays null until the first Property call, which is how ComposedId registers keys.
            /// </summary>
            public virtual List<Expression<Func<T, object>>> keyProperties
            {
                get;
                set;
            }
            public virtual void Property(Expression<Func<T, object>> property)
            {
                if (keyProperties == null)
                    keyProperties = new List<Expression<Func<T, object>>>();
                // Contains compares expression objects by reference, so only the very same
                // expression instance is skipped as a duplicate.
                if (!keyProperties.Contains(property))
                    keyProperties.Add(property);
            }

            /// <summary>
            /// Evaluates each expression on obj and joins "column=value" pairs with commas, with
            /// column names passed through CamelCaseToUnderscroreCase. An empty array gives an
            /// empty string.
            /// </summary>
            public static string SetPropertiesToBeUpdated(T obj,
         Expression<Func<T, object>>[] properties)
            {
                var query = string.Empty;
                foreach (var property in properties)
                {
                    
                    // Compiles each expression on every call; a null property value is written as
                    // NULL by ParseObjectToSqlValueString.
                    string propertyValue = ParseObjectToSqlValueString(property.Compile().Invoke(obj));

                    query += property.ParseProperty().Name.CamelCaseToUnderscroreCase() + "=" + propertyValue + ",";
                }
                query = query.TrimEnd(',');
                return query;
            }
            /// <summary>
            /// Uses the keys unchanged as column names. Example: {"a": 1, "b": null} gives
            /// "a='1',b=NULL".
            /// </summary>
            public static string SetPropertiesToBeUpdated(Dictionary<string, object> properties)
            {
                var query = string.Empty;
                foreach (var property in properties)
                {

                    string propertyValue = ParseObjectToSqlValueString(property.Value);

                    query += property.Key + "=" + propertyValue + ",";
                }
                query = query.TrimEnd(',');
                return query;
            }

            /// <summary>
            /// Builds "col='v' and col2='v2'" from the key properties that obj registers in
            /// ComposedId; a null value gives "col is NULL". If it registers none, keyProperties
            /// stays null and the loop throws.
            /// </summary>
            public static string GetWhereCondition<K>(K obj) where K : class, IAllowDBUpdateSpecificService<T>
            {
                var query = string.Empty;
                var map = new UpdateSpecificService<K>();
                ((IAllowDBUpdateSpecificService<K>)obj).ComposedId(map);
                foreach (var property in map.keyProperties)
                {
                    string propertyValue = ParseObjectToSqlValueString(property.Compile().Invoke(obj));
                    query += property.ParseProperty().Name.CamelCaseToUnderscroreCase() + (propertyValue == "NULL" ? " is " : "=") + propertyValue + " and ";
                }
                query = query.TrimEnd(" and ");
                return query;
            }
            /// <summary>
            /// Every non-null value is quoted as text; null becomes NULL. DateTime is written with seconds precision, so
            /// fractions of a second are lost, and single quotes are doubled: O'Neil becomes
            /// 'O''Neil'.
            /// </summary>
            public static string ParseObjectToSqlValueString(object propertyValue)
            {
                string queryString = string.Empty;
                if (propertyValue == null)
                    queryString = "NULL";
                else if (propertyValue.GetType() == typeof(DateTime))
                    queryString = "'" + ((DateTime)propertyValue).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                else
                    queryString = "'" + propertyValue.ToString().Replace("'", "''") + "'";
                return queryString;
            }

        }
        /// <summary>
        /// Implementers list their key columns by calling map.Property once for each key
        /// expression.
        /// </summary>
        public interface IAllowDBUpdateSpecificService<T> where T : class
        {
            void ComposedId(DBServiceDependencies.UpdateSpecificService<T> map);
        }
    }
}
