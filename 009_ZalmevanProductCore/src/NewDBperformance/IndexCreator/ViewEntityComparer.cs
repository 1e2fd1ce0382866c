using System;
using Zalmevan.ProductCore.Persistence;
using System.Collections.Generic;
using static Zalmevan.ProductCore.NewDbperformace.DbPerformanceConstants;
using static Zalmevan.ProductCore.NewDbperformace.DbPerformance;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Engine.Utils;

namespace Zalmevan.ProductCore.NewDBperformance.IndexCreator
{
    /// <summary>
    /// Maps view columns back to the base table that owns the priority sort column, so indexes go
    /// on that table and not on the view.
    /// </summary>
    public class ViewEntityComparer : IEntityPropertyComaparer
    {
        public Type viewType;
        public Type pirorityPropertyEntityType;
        public string uniqueTableName;
        public string actualTableName;
        public Type priorityTableType;
        public ViewEntityComparer(string priorityPropertyName, Type entityType)
        {
            loadMetadataForViews();

            actualTableName = PersistentManager.NHibernatePersistentManager.GetTableName(entityType).ToLower();
            // Each view column maps to an entry whose first element is the source table alias;
            // only columns from that alias are accepted later.
            uniqueTableName = viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(priorityPropertyName)][0];

            // just initializing a variable
            List<string> joins = new List<string>();
            // since join can be multiple only one condition will be satisfied among those jouns
            // we need to manupulate the following join in such a way that we get the actual table name instead
            // of 'uniquetablename'
            string realTableNameAndColumnName = GetRealTableNameAndColumnName(tablesAliasNames[actualTableName], uniqueTableName,
                                            viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(priorityPropertyName).Split(':')[0]][1], joins);

            string realTableName = realTableNameAndColumnName.Split(',')[1];
            // The first resolved table fixes the entity type for all later lookups.
            if (priorityTableType == null) priorityTableType = CommonUtils.getTableClassTypeFromTableName(realTableName);
        }

        public bool isPropertyExists(string propertyName, out string alternativePropertyName)
        {
            alternativePropertyName = null;
            // Columns coming from any other joined table are rejected, because one index can cover
            // only one table.
            if (viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(propertyName)][0] == uniqueTableName)
            {
                // just initializing a variable
                List<string> joins = new List<string>();

                // since join can be multiple only one condition will be satisfied among those jouns
                // we need to manupulate the following join in such a way that we get the actual table name instead
                // of 'uniquetablename'
                string realTableNameAndColumnName = GetRealTableNameAndColumnName(tablesAliasNames[actualTableName], uniqueTableName,
                                                viewAliasColumnDictionary[actualTableName][ConvertIntoColumnName(propertyName).Split(':')[0]][1], joins);

                string realTableName = realTableNameAndColumnName.Split(',')[1];
                if (priorityTableType == null) priorityTableType = CommonUtils.getTableClassTypeFromTableName(realTableName);

                string columnName = realTableNameAndColumnName.Split(",")[0];

                // Converts the real column name back into a property name on the base table for
                // indexing and filtering.
                alternativePropertyName = CommonUtils.getFieldNameFromColumnName(columnName, priorityTableType);
                return true;
            }
            return false;
        }

        public Type getEntityType()
        {
            return priorityTableType;
        }
    }
}
