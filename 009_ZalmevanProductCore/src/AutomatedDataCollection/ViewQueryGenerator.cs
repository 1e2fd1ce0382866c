/*
 * Turns a ViewInfo into a single "create or replace view" SQL statement. The statement selects the
 * normal columns and then the id columns from the base table, adds one join per secondary table
 * built from its comparison constraints, and appends an optional where clause. The filter comes
 * from the constructor argument, not from viewInfo.whereCondition. The helper methods wrap
 * compared columns in cast and lower calls and add a check that the primary column is not its
 * type's empty value.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Globalization;
using System.Text;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Class to generate view query.
    /// </summary>
    public class ViewQueryGenerator
    {
        private ViewInfo viewInfo;

        /// <summary>
        /// Appended as written after " where "; the default empty string leaves the statement
        /// without a where clause.
        /// </summary>
        private string whereCondition;
        public ViewQueryGenerator(ViewInfo viewInfo, string whereCondition = "")
        {
            this.viewInfo = viewInfo;
            this.whereCondition = whereCondition;
        }

        /// <summary>
        /// Constructs SQL query for the view.
        /// </summary>
        /// <returns>View query</returns>
        public string ConstructSQLQuery()
        {
            // Counts conditions within the current join so that " and " goes between conditions
            // but never after the last one.
            int counter = 0;
            bool addCommaFirst = false;
            StringBuilder viewSQLQuery = new StringBuilder();
            // For tableName "v_orders", the statement starts " create or replace view
            // public.v_orders as select ".
            viewSQLQuery.Append(" create or replace view public." + viewInfo.tableName + " as select ");
            foreach (PropertyDetails normalProperty in viewInfo.normalPropertiesDetails.Values)
            {
                if (addCommaFirst)
                    viewSQLQuery.Append(",");
                addCommaFirst = true;
                viewSQLQuery.Append(" " + normalProperty.GetColumnName());
            }
            // Each id column follows the normal columns, separated from any earlier column by a comma.
            foreach (PropertyDetails idProperty in viewInfo.idPropertiesDetails.Values)
            {
                viewSQLQuery.Append((addCommaFirst ? " ," : " ") + idProperty.GetColumnName());
                addCommaFirst = true;
            }

            viewSQLQuery.Append(" from " + viewInfo.baseTableName + " ");
            foreach (string secondaryTableName in viewInfo.allJoinComparisionConstraints.Keys)
            {
                string joinType;
                // Secondary tables without a recorded join type use a left outer join.
                // CamelCaseToSpaceSeparated turns the enum name into the words of the join clause.
                SqlJoinsEnum sqlJoinsEnum = SqlJoinsEnum.leftOuterJoin;
                if (viewInfo.secondaryPersistetModelJoinTypes != null &&
                viewInfo.secondaryPersistetModelJoinTypes.TryGetValue(secondaryTableName, out sqlJoinsEnum))
                {
                    joinType = StringUtil.CamelCaseToSpaceSeparated(sqlJoinsEnum.ToString());
                }
                else
                {
                    joinType = StringUtil.CamelCaseToSpaceSeparated(SqlJoinsEnum.leftOuterJoin.ToString());
                }
                viewSQLQuery.Append(" " + joinType + " " + secondaryTableName + " on ");
                counter = 0;
                foreach (JoinComparisionConstraint comparisionConstraint in viewInfo.allJoinComparisionConstraints[secondaryTableName].Values)
                {
                    // With both flags set and a string primary column, one condition reads
                    // "lower(cast( a.x as text)) = lower(cast( b.y as text)) and a.x != ''". The
                    // empty-value check uses the unwrapped primary column.
                    viewSQLQuery.Append(" " + ColumnWithWrappers(comparisionConstraint.primaryTableColumn, comparisionConstraint.ignoreCase, comparisionConstraint.differentTypesCompared));
                    viewSQLQuery.Append(" = ");
                    viewSQLQuery.Append(ColumnWithWrappers(comparisionConstraint.secondaryTableColumn, comparisionConstraint.ignoreCase, comparisionConstraint.differentTypesCompared));
                    viewSQLQuery.Append(GetEmptyCheckQuery(comparisionConstraint.primaryTableColumn, comparisionConstraint.primaryTableColumnType));
                    // The counter is compared before it increments, so with three conditions " and
                    // " follows only the first two.
                    if (counter++ != viewInfo.allJoinComparisionConstraints[secondaryTableName].Count - 1)
                        viewSQLQuery.Append(" and ");
                }

            }
            if (!whereCondition.IsNullOrEmpty())
            {
                viewSQLQuery.Append(" where ");
                viewSQLQuery.Append(whereCondition);
            }
            viewSQLQuery.Append(";");
            return viewSQLQuery.ToString();
        }

        public string AddLowerWrapper(string columnName)
        {
            return "lower(" + columnName + ")";
        }

        /// <summary>
        /// For a Guid column, this returns " and col != '00000000-0000-0000-0000-000000000000' ".
        /// For types without an empty value, it returns "", which leaves the condition unchanged.
        /// </summary>
        public string GetEmptyCheckQuery(string columnName,Type columnType)
        {
            object emptyValue = GetEmptyValue(columnType);
            if(emptyValue != null)
                return " and {0} != '{1}' ".FormatWith(columnName,emptyValue);
            else
                return "";
        }

        /// <summary>
        /// Only string, Guid and DateTime have an empty value, nullable or not except string. A
        /// default DateTime is written as "0001-01-01 00:00:00". Every other type returns null.
        /// </summary>
        public static object GetEmptyValue(Type type)
        {
            if (type == typeof(string) )
                return string.Empty;
            else if (type == typeof(Guid) || type == typeof(Guid?))
                return Guid.Empty;
            else if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                DateTime dateTime = new DateTime();
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            else
                return null;
        }

        /// <summary>
        /// The cast is applied before lower, so with both flags the result is "lower(cast( col as
        /// text))".
        /// </summary>
        public string ColumnWithWrappers(string columnName,bool ignoreCase,bool differntTypesCompared)
        {
            string finalColumnName = columnName;
            if (differntTypesCompared)
                finalColumnName = "cast( " + finalColumnName + " as text)";
            if (ignoreCase)
                finalColumnName = "lower(" + finalColumnName + ")";

            return finalColumnName;
        }
    }
}
