/*
 * Builds a raw SQL query that returns, for a set of primary-key values, the latest row per key by
 * table_insertion_time. It also collects history notifications per rule and object identifier in
 * the shared PuRulesCache, each stored as a NotificationData record. The query builder and the
 * notification collector do not depend on each other.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DotLiquid.Tags;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate;
using NHibernate.SqlCommand;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History
{  
    public class HistoryPuRule
    {
        /// <summary>
        /// The query below writes the insertion-time column as table_insertion_time directly rather
        /// than reading this field.
        /// </summary>
        public static string TABLE_INSERTION_TIME_COLUM_NAME = "TableInsertionTime";
        
        public static void CheckAndDump()
        {
        }

        /// <summary>
        /// Returns SQL that selects each row whose key columns match the given values and whose
        /// table_insertion_time equals the largest one among rows with the same key values. That
        /// maximum comes from a correlated subquery over a second alias. An empty string is
        /// returned if building fails.
        /// </summary>
        public static string GenerateRawSqlQuery(Dictionary<string, HashSet<dynamic>> primaryKeysValuesDict, string tableName, string tableAliasName)
        {
            try
            {
                string query = @"select tableAliasName.* from {tableName} as tableAliasName where {condition} and table_insertion_time =("
                    + "select max(table_insertion_time) from {tableName} {aliasName2} where {condition2})";

                // Second alias for the subquery, formed by appending _2 to the table name.
                string aliasName2 = tableName + "_2";
                query = query.Replace("{tableName}", tableName);
                // Replaces every occurrence of the alias placeholder, in the select list and the
                // where clause alike.
                query = query.Replace("tableAliasName", tableAliasName);                
                query = query.Replace("{aliasName2}", aliasName2);

                var condition = new StringBuilder();
                var condition2 = new StringBuilder();
                int count = 0;
                foreach (var primaryKey in primaryKeysValuesDict.Keys)
                {
                    if (count > 0)
                    {
                        condition = condition.Append(" and ");
                        condition2 = condition2.Append(" and ");
                    }
                    

                    // Key names are turned into column names by
                    // StringUtil.CamelCaseToUnderscroreCase, and all values are compared as quoted
                    // strings.
                    condition = condition.Append(StringUtil.CamelCaseToUnderscroreCase(primaryKey).ToString() + " in ");
                    var primaryValues = primaryKeysValuesDict[primaryKey].ToArray();
                    // Each value is quoted with embedded single quotes doubled, e.g. 5 and O'Neil
                    // give ('5','O''Neil'); a null value becomes ''.
                    condition = condition.Append(string.Format("('{0}')", string.Join("','", primaryValues.Select(v => ((object)v)?.ToString()?.Replace("'", "''")))));

                    // Correlates the subquery to the outer row on each key column, so the maximum
                    // is taken per key combination.
                    condition2 = condition2.Append(tableAliasName + "." + StringUtil.CamelCaseToUnderscroreCase(primaryKey).ToString() + "=" + aliasName2 + "." + StringUtil.CamelCaseToUnderscroreCase(primaryKey).ToString() + " ");
                    Log.PuruleInfo("Primary values for preparing restriction for retrieving table data: " + condition?.ToJsonString(false) + " \n Condition2:" + condition2.ToJsonString(false));
                    count++;
                    
                }

                query = query.Replace("{condition}", condition.ToString());
                query = query.Replace("{condition2}", condition2.ToString());

                Log.PuruleInfo("Final Query For History PuRule Data update: " + query);
                return query;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return "";
        }

        public static void AddToNotify(int puRuleId, string identifiersKeyValue,NotificationData notificationData)
        {
            // GetOrAdd leaves an entry added concurrently in place, so every caller gets
            // whichever dictionary won.
            var notificationsByIdentifier = PuRulesCache.historyNotificationData.GetOrAdd(puRuleId, _ => new ConcurrentDictionary<string, List<NotificationData>>());
            // The first notification for an identifier creates its list; later ones fall through
            // to the locked append.
            if (!notificationsByIdentifier.TryAdd(identifiersKeyValue, new List<NotificationData> { notificationData }))
            {
                // The plain List is not synchronized; concurrent Adds for the same identifier
                // are serialized by locking the list.
                var notifications = notificationsByIdentifier[identifiersKeyValue];
                lock (notifications)
                {
                    notifications.Add(notificationData);
                }
            }
           
        }
    }

    /// <summary>
    /// One stored notification: the record, its type and the name of the attribute it concerns.
    /// </summary>
    public class NotificationData
    {        
        public object recordRow { get; set; }
        public Type recordType { get; set; }
        public string attributeName { get; set; }
        public NotificationData() { }
        public NotificationData(object recordRow, Type recordType, string attributeName) {
            this.recordRow = recordRow;
            this.recordType = recordType;
            this.attributeName = attributeName;
        }

    }
}
