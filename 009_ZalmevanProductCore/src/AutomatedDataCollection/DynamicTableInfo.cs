/*
 * Builds the ViewInfo for a view-based dynamic model that joins one primary persistent model with
 * any number of secondary ones. The constructor names the model and lets each TableInfo compute
 * its columns into the shared viewInfo. It then turns each secondary model's property pairs into
 * JoinComparisionConstraint entries and picks a join type for each secondary table. The finished
 * constraint map is stored on viewInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DynamicTableInfo
    {
        /// <summary>
        /// Keyed by secondary table name, then by qualified primary column; if two pairs for one
        /// secondary table use the same primary property, only the later constraint is kept.
        /// </summary>
        public Dictionary<string, Dictionary<string, JoinComparisionConstraint>> secondaryTablesConstraints = new Dictionary<string, Dictionary<string, JoinComparisionConstraint>>();
        public TableInfo primaryTableInfo;
        public List<TableInfo> secondaryTableInfos;
        public ViewInfo viewInfo;

        /// <summary>
        /// secondaryPersitentModelsConstraints maps each secondary model to pairs of primary
        /// property and secondary property. When selectColumnsAutomatically is false,
        /// attributeListByPersistentModel must be non-null, and a model missing from it gets an
        /// empty attribute list. Each paired property must exist on its model type: GetProperty
        /// returns null otherwise, and reading PropertyType then throws.
        /// </summary>
        public DynamicTableInfo(string primaryPersistentModel,
            Dictionary<string, Dictionary<string, string>> secondaryPersitentModelsConstraints,
            string persistentModelName = null, bool idPropertyAsNormalProperty = true, bool isColumnMergeIntellegenceNeeded = true,
            bool selectColumnsAutomatically = true,
            Dictionary<string, List<int>> attributeListByPersistentModel = null, bool showSourceSeparation = true,
            Dictionary<string, SqlJoinsEnum> secondaryPersistetModelJoinTypes = null, SqlJoinsEnum globalJoin = SqlJoinsEnum.leftOuterJoin, string whereCondition = null)
        {
            viewInfo = new ViewInfo();
            // With no name, a DynamicClass name ending in the next sequence number is placed in
            // the dynamic-classes namespace. A name without '.' is put in that namespace; a name
            // containing '.' is kept whole.
            if (persistentModelName == null)
                viewInfo.persistentModelName = Constants.DynamicClassesNamespace + ".DynamicClass" + SequenceIdGenerator.GetNext<PersistentModelRelation>();
            else
                viewInfo.persistentModelName = persistentModelName.Contains('.') ? persistentModelName : Constants.DynamicClassesNamespace + "." + persistentModelName;
            // No DC_ prefix here, and the view flag is true; GeneratePersistentModels adds the
            // prefix and sets the flag to false.
            viewInfo.tableName = PersistentModelInfo.GetClassNameFromPersistentModelFullName(viewInfo.persistentModelName).CamelCaseToUnderscroreCase();
            viewInfo.isViewBasedPersistentModel = true;
            viewInfo.showSourceSeparation = showSourceSeparation;
            primaryTableInfo = new TableInfo(primaryPersistentModel);
            viewInfo.whereCondition = whereCondition;

            secondaryTableInfos = new List<TableInfo>();

            // Primary columns are always computed with idPropertyAsNormalProperty false; only the
            // secondary tables use the argument.
            if (selectColumnsAutomatically)
                primaryTableInfo.Compute(viewInfo, false, null);
            else
            {
                if (!attributeListByPersistentModel.ContainsKey(primaryPersistentModel))
                {
                    primaryTableInfo.Compute(viewInfo, false, new List<int>());
                }
                else
                {
                    primaryTableInfo.Compute(viewInfo, false, attributeListByPersistentModel[primaryPersistentModel]);
                }
            }
            viewInfo.baseTableName = primaryTableInfo.tableName;

            viewInfo.secondaryPersistetModelJoinTypes = new Dictionary<string, SqlJoinsEnum>();

            foreach (string secondaryPersitentModel in secondaryPersitentModelsConstraints.Keys)
            {
                TableInfo secondaryTableInfo = new TableInfo(secondaryPersitentModel);
                if (selectColumnsAutomatically)
                    secondaryTableInfo.Compute(viewInfo, idPropertyAsNormalProperty, null);
                else
                {
                    if (!attributeListByPersistentModel.ContainsKey(secondaryPersitentModel))
                    {
                        secondaryTableInfo.Compute(viewInfo, idPropertyAsNormalProperty, new List<int>());
                    }
                    else
                    {
                        secondaryTableInfo.Compute(viewInfo, idPropertyAsNormalProperty, attributeListByPersistentModel[secondaryPersitentModel]);
                    }
                }

                secondaryTableInfos.Add(secondaryTableInfo);

                if (!secondaryTablesConstraints.ContainsKey(secondaryPersitentModel))
                    secondaryTablesConstraints[secondaryTableInfo.tableName] = new Dictionary<string, JoinComparisionConstraint>();

                SqlJoinsEnum specificJoinForThisRelation;

                foreach (KeyValuePair<string, string> propertiesPair in secondaryPersitentModelsConstraints[secondaryPersitentModel])
                {
                    // Column references are 'table.column' strings, with each column name resolved
                    // from its property through LocalUtil.GetColumnName.
                    string primaryTableCol = primaryTableInfo.tableName + "." + LocalUtil.GetColumnName(primaryTableInfo.persistentModelName, propertiesPair.Key);
                    string secondaryTableCol = secondaryTableInfo.tableName + "." + LocalUtil.GetColumnName(secondaryTableInfo.persistentModelName, propertiesPair.Value);

                    bool ignoreCase = false;
                    bool differentTypesCompared = false;

                    // With isColumnMergeIntellegenceNeeded false, both flags stay false and the
                    // columns are compared without adjustment.
                    if (isColumnMergeIntellegenceNeeded)
                    {
                        ignoreCase = LocalUtil.IsString(secondaryTableInfo.persistentModelName, propertiesPair.Value);
                        differentTypesCompared = isDifferentTypesCompared(primaryTableInfo, secondaryTableInfo, propertiesPair.Key, propertiesPair.Value);
                    }


                    JoinComparisionConstraint comparisionConstraint = new JoinComparisionConstraint
                    {
                        primaryTableColumn = primaryTableCol,
                        secondaryTableColumn = secondaryTableCol,
                        ignoreCase = ignoreCase,
                        differentTypesCompared = differentTypesCompared,
                        primaryTableColumnType = primaryTableInfo.persistentModelType.GetProperty(propertiesPair.Key).PropertyType,
                        secondaryTableColumnType = secondaryTableInfo.persistentModelType.GetProperty(propertiesPair.Value).PropertyType
                    };

                    secondaryTablesConstraints[secondaryTableInfo.tableName][primaryTableCol] = comparisionConstraint;
                }
                // A per-model entry in secondaryPersistetModelJoinTypes overrides globalJoin,
                // which defaults to a left outer join. Add throws if two secondary models share a
                // table name.
                viewInfo.secondaryPersistetModelJoinTypes.Add(secondaryTableInfo.tableName, secondaryPersistetModelJoinTypes != null && secondaryPersistetModelJoinTypes.TryGetValue(secondaryPersitentModel, out specificJoinForThisRelation) ? specificJoinForThisRelation : globalJoin);
            }

            viewInfo.allJoinComparisionConstraints = secondaryTablesConstraints;
            // When there is more than one id property, each one without an alias gets its property
            // name as its alias.
            if (viewInfo.idPropertiesDetails.Count > 1)
            {
                foreach (KeyValuePair<string, PropertyDetails> a in viewInfo.idPropertiesDetails)
                {
                    if (a.Value.aliasName.IsNullOrEmpty())
                    {
                        a.Value.aliasName = a.Value.propertyName;
                    }
                }
            }
        }

        /// <summary>
        /// Compares the two property types after unwrapping Nullable: int? against int gives false,
        /// and int against long gives true.
        /// </summary>
        public bool isDifferentTypesCompared(TableInfo primary, TableInfo secondary, string primaryProperty, string secondaryProperty)
        {
            var firstType = primary.persistentModelType.GetProperty(primaryProperty).PropertyType;
            var secondType = secondary.persistentModelType.GetProperty(secondaryProperty).PropertyType;
            if (Nullable.GetUnderlyingType(firstType) != null)
                firstType = Nullable.GetUnderlyingType(firstType);
            if (Nullable.GetUnderlyingType(secondType) != null)
                secondType = Nullable.GetUnderlyingType(secondType);

            if (firstType != secondType)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
