/*
 * Gathers the columns, joins and filter that describe one database view, with each column keyed by
 * the name it will carry in the view. Callers add properties one at a time through
 * TryAddToSelectedProperties and TryAddToIdProperties, or in bulk through
 * FillNormalAndIdPropertiesDetails and FillPropertiesByPropertyInfo. The one-at-a-time methods
 * look up each property's attribute record, skip attributes whose id or global reference was
 * already taken, and choose an alias when the plain attribute name would clash.
 * selectedAttributeIds, globalReferenceNames and attributeIncSpecialChar carry that state across
 * calls, so the order in which properties are added decides which one keeps its plain name.
 * hasDpmChanged compares this instance with the ViewInfo stored for the same persistent model and
 * reports whether any tracked part differs.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// ViewInfo class contains all the properties needed to create a database view.
    /// </summary>
    public class ViewInfo : TableInfo
    {
        /// <summary>
        /// Table the view selects from. When it is set, the class mapped to it supplies the
        /// attribute-by-name map that the clash checks in both TryAdd methods use for intermediate
        /// models.
        /// </summary>
        public string baseTableName;
        public bool isViewBasedPersistentModel;
        public string whereCondition;
        public int version;
        public bool useGeneratorForIdProperty;
        public bool showSourceSeparation;
        /// <summary>
        /// Ids of attributes already placed in either dictionary. Both TryAdd methods skip an
        /// attribute whose id is already here, except when TryAddToIdProperties is called with
        /// newTableCreation.
        /// </summary>
        public List<long> selectedAttributeIds = new List<long>();
        /// <summary>
        /// First global reference of each attribute placed so far. A later attribute sharing that
        /// reference is skipped.
        /// </summary>
        public List<string> globalReferenceNames = new List<string>();
        public HashSet<Type> TypeToInherit = new HashSet<Type>();
        /// <summary>
        /// Join type for each secondary table, under the same table-name keys as
        /// allJoinComparisionConstraints.
        /// </summary>
        public Dictionary<string, SqlJoinsEnum> secondaryPersistetModelJoinTypes = new Dictionary<string, SqlJoinsEnum>();
        /// <summary>
        /// Outer key is a secondary table name and inner key names one comparison. Each inner entry
        /// becomes one equality condition in that table's join.
        /// </summary>
        public Dictionary<string, Dictionary<string, JoinComparisionConstraint>> allJoinComparisionConstraints = new Dictionary<string, Dictionary<string, JoinComparisionConstraint>>();
        /// <summary>
        /// Keyed by the column's name in the view, which is either the plain attribute name or an
        /// alias. Dictionary.Add throws when the same key is added twice.
        /// </summary>
        public Dictionary<string, PropertyDetails> normalPropertiesDetails = new Dictionary<string, PropertyDetails>();
        public Dictionary<string, PropertyDetails> idPropertiesDetails = new Dictionary<string, PropertyDetails>();
        /// <summary>
        /// Attribute names with underscores removed, recorded when the underscored name itself was
        /// kept as a key. The set ignores case, so after "order_id" is added, a later attribute
        /// named "OrderId" matches "orderid" and gets an aliased key.
        /// </summary>
        private HashSet<string> attributeIncSpecialChar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public ViewInfo()
        {
        }
        public ViewInfo(string tableName, string persistentModelName)
        {
            this.tableName = tableName;
            this.persistentModelName = persistentModelName;
        }
        /// <summary>
        /// Places a property into normalPropertiesDetails. A puAttribute passed in replaces the
        /// cached attribute record; when neither exists, the property is dropped without a log
        /// entry.
        /// </summary>
        public void TryAddToSelectedProperties(string persistentModel, PropertyDetails propertyDetails, bool implementedIPartitionRecord = false, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes puAttribute = null)
        {
            switch (propertyDetails.propertyName)
            {
                // This check in the switch case guarentees that this partitonId is only added to normalProperty list
                // That way, this partitionId would not be added to idPropety
                case "partitionId" when implementedIPartitionRecord:
                    // The partitionId of a model that implements IPartitionRecord is keyed by
                    // "partitionId_" plus the class name from the model's full name. This lets
                    // several joined models each keep their own partitionId column.
                    propertyDetails.aliasName = propertyDetails.propertyName + "_" + PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentModel);
                    normalPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                    break;
                default:
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attributes = AttributesCache.GetAttributeInfo(persistentModel, propertyDetails.propertyName);
                    string globalReferenceName = null;
                    if (attributes == null && puAttribute == null)
                    {
                        return;
                    }
                    if (puAttribute != null)
                    {
                        attributes = puAttribute;
                    }
                    IDictionary<string, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> attributesMap = new Dictionary<string, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes>();
                    string baseTableAssemblyName = "";
                    // When there is no base table, attributesMap stays empty and
                    // baseTableAssemblyName stays "", so the intermediate-model clause below
                    // cannot match.
                    if (!string.IsNullOrEmpty(baseTableName))
                    {
                        baseTableAssemblyName = PersistentManager.NHibernatePersistentManager.GetClassForTableName(baseTableName);
                        attributesMap = AttributesCache.GetAttributesesByNameMap(baseTableAssemblyName);
                    }
                    globalReferenceName = LocalUtil.GetFirstGlobalReference(attributes, persistentModel);
                    if (globalReferenceName != null && globalReferenceNames.Contains(globalReferenceName))
                    {
                        return;
                    }
                    // A duplicate attribute id is logged and skipped. It leaves this method before
                    // the global reference is recorded.
                    if (selectedAttributeIds.Contains(attributes.attributeId))
                    {
                        Log.Info("omiting {0}'s column {1} while merginig as attributeid already present".FormatWith(persistentModel, propertyDetails.propertyName));
                        break;
                    }
                    selectedAttributeIds.Add(attributes.attributeId);
                    // A configured alias takes priority over every other naming rule. If that
                    // alias is already a key, the property keeps the alias but is not added. Its
                    // id still counts as selected.
                    if (DynamicPersistentModelConfigs.isAliasNameConfigAvailable(persistentModelName, attributes.attributeId))
                    {
                        var aliasName = DynamicPersistentModelConfigs.propertyToChangeAndValue[persistentModelName][attributes.attributeId]["attributeName"];
                        propertyDetails.aliasName = aliasName;
                        if (!normalPropertiesDetails.ContainsKey(aliasName))
                        {
                            normalPropertiesDetails.Add(aliasName, propertyDetails);
                        }
                    }
                    // IntermediateViewTrackerCache will give us a stripped down version of the base DPM of the PU sometimes.
                    // When it is actually a subset, this will be coming into play to fill values, such as the attributeId.
                    else if (normalPropertiesDetails.Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase)
                         || idPropertiesDetails.Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase) || attributeIncSpecialChar.Contains(attributes.attributeName)
                        || IntermediateViewTrackerCache.IsIntermediatePersistentModel(baseTableAssemblyName) && attributesMap.Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase) && !(attributesMap.FirstOrDefault(attr => string.Equals(attr.Key, attributes.attributeName, StringComparison.OrdinalIgnoreCase)).Value.attributeId == attributes.attributeId))
                    {
                        // Reached when the plain attribute name is already a normal or id key
                        // (ignoring case), or equals an underscore-stripped name recorded earlier.
                        // It is also reached when the base model is an intermediate one that has a
                        // same-named attribute with a different id. The alias appends the
                        // attribute id, so "Status" with id 42 becomes "Status42".
                        propertyDetails.aliasName = attributes.attributeName + attributes.attributeId.ToString();
                        if (!normalPropertiesDetails.ContainsKey(propertyDetails.aliasName))
                        {
                            normalPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                        }
                    }
                    else if (attributes.attributeName.Contains('_'))
                    {
                        // Underscores are removed before the clash test, so "order_id" is checked
                        // as "orderid". When that form is already a key, the property is aliased
                        // with its id. Otherwise the stripped form is remembered and the
                        // underscored name is used as the key.
                        string attName = Regex.Replace(attributes.attributeName, "_", "");
                        if (normalPropertiesDetails.Keys.Contains(attName, StringComparer.OrdinalIgnoreCase) || idPropertiesDetails.Keys.Contains(attName, StringComparer.OrdinalIgnoreCase))
                        {
                            propertyDetails.aliasName = attributes.attributeName + attributes.attributeId.ToString();
                            if (!normalPropertiesDetails.ContainsKey(propertyDetails.aliasName))
                            {
                                normalPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                            }
                        }
                        else
                        {
                            attributeIncSpecialChar.Add(attName);
                            normalPropertiesDetails.Add(attributes.attributeName, propertyDetails);
                        }
                    }
                    else
                    {
                        // The earlier branch already checked this name against both dictionaries
                        // without regard to case, so it is not yet a key here.
                        normalPropertiesDetails.Add(attributes.attributeName, propertyDetails);
                    }
                    // The global reference is recorded only after the property has been placed, so
                    // later attributes sharing it are skipped.
                    if (globalReferenceName != null)
                        globalReferenceNames.Add(globalReferenceName);
                    break;
            }
        }
        /// <summary>
        /// Places a property into idPropertiesDetails, following the same steps as
        /// TryAddToSelectedProperties. A missing attribute record is logged as a warning instead of
        /// being dropped silently. A partitionId of an IPartitionRecord model still goes to
        /// normalPropertiesDetails.
        /// </summary>
        public void TryAddToIdProperties(string persistentModel, PropertyDetails propertyDetails, bool newTableCreation = false, bool implementedIPartitionRecord = false, Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes puAttribute = null)
        {
            switch (propertyDetails.propertyName)
            {
                // This check in the switch case guarentees that this partitonId is only added to normalProperty list
                // That way, this partitionId would not be added to idPropety
                case "partitionId" when implementedIPartitionRecord:
                    propertyDetails.aliasName = propertyDetails.propertyName + "_" + PersistentModelInfo.GetClassNameFromPersistentModelFullName(persistentModel);
                    normalPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                    break;
                default:
                    Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attributes = AttributesCache.GetAttributeInfo(persistentModel, propertyDetails.propertyName);
                    string globalReferenceName = null;
                    if (attributes == null && puAttribute == null)
                    {
                        Log.Warn(" attributes for {0} not present in attributescache".FormatWith(persistentModel + "." + propertyDetails.propertyName));
                        break;
                    }
                    if (puAttribute != null)
                    {
                        attributes = puAttribute;
                    }
                    //Pass a flag newTableCreation if you are newly creating a Table from scatch i.e 
                    //you are buiding a new Custom View, as in this case you have an empty table and not a basetable 
                    //and doing the following checks will lead to fields not added to view
                    if (!newTableCreation)
                    { 
                        globalReferenceName = LocalUtil.GetFirstGlobalReference(attributes, persistentModel);
                        if (globalReferenceName != null && globalReferenceNames.Contains(globalReferenceName))
                        {
                            break;
                        }
                        if (selectedAttributeIds.Contains(attributes.attributeId))
                        {
                            break;
                        }
                    }
                    // With newTableCreation, the id is recorded even if it was already present, so
                    // the same attribute id can be placed twice.
                    selectedAttributeIds.Add(attributes.attributeId);
                    if (DynamicPersistentModelConfigs.isAliasNameConfigAvailable(persistentModelName, attributes.attributeId))
                    {
                        var aliasName = DynamicPersistentModelConfigs.propertyToChangeAndValue[persistentModelName][attributes.attributeId]["attributeName"];
                        propertyDetails.aliasName = aliasName;

                        if (!idPropertiesDetails.ContainsKey(aliasName))
                        {
                            idPropertiesDetails.Add(aliasName, propertyDetails);
                        }
                    }
                    else if (idPropertiesDetails.Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase) || normalPropertiesDetails.Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase) || attributeIncSpecialChar.Contains(attributes.attributeName)
                        || IntermediateViewTrackerCache.IsIntermediatePersistentModel(PersistentManager.NHibernatePersistentManager.GetClassForTableName(baseTableName)) && AttributesCache.GetAttributesesByNameMap(PersistentManager.NHibernatePersistentManager.GetClassForTableName(baseTableName)).Keys.Contains(attributes.attributeName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Unlike the normal-property branch, this intermediate-model check does
                        // not compare ids: any same-named attribute in the base model forces the
                        // aliased key, for example "Region" with id 7 becomes "Region7".
                        propertyDetails.aliasName = attributes.attributeName + attributes.attributeId.ToString();
                        if (!idPropertiesDetails.ContainsKey(propertyDetails.aliasName))
                        {
                            idPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                        }
                    }
                    else if (attributes.attributeName.Contains('_'))
                    {
                        // Underscores are stripped for the clash test in the same way as for
                        // normal properties. The stripped form is remembered only when the
                        // underscored name itself is kept as a key.
                        string attributeCopy = Regex.Replace(attributes.attributeName, "_", "");
                        if (idPropertiesDetails.Keys.Contains(attributeCopy, StringComparer.OrdinalIgnoreCase) || normalPropertiesDetails.Keys.Contains(attributeCopy, StringComparer.OrdinalIgnoreCase))
                        {
                            propertyDetails.aliasName = attributes.attributeName + attributes.attributeId.ToString();
                            if (!idPropertiesDetails.ContainsKey(propertyDetails.aliasName))
                            {
                                idPropertiesDetails.Add(propertyDetails.aliasName, propertyDetails);
                            }
                        }
                        else
                        {
                            attributeIncSpecialChar.Add(attributeCopy);
                            idPropertiesDetails.Add(attributes.attributeName, propertyDetails);
                        }
                    }
                    else
                    {
                        idPropertiesDetails.Add(attributes.attributeName, propertyDetails);
                    }
                    // With newTableCreation, globalReferenceName is never looked up, so nothing is
                    // recorded here.
                    if (globalReferenceName != null)
                        globalReferenceNames.Add(globalReferenceName);
                    break;
            }
        }
        /// <summary>
        /// Fills both dictionaries under plain attribute names, with no aliasing and no
        /// de-duplication. A repeated name makes Dictionary.Add throw. It uses the model named by
        /// the parameter, not this instance's persistentModelName.
        /// </summary>
        public void FillNormalAndIdPropertiesDetails(List<Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> normalProperties, List<Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes> idAttributes, string persistentModelName)
        {
            Type persistentModelType = string.IsNullOrEmpty(persistentModelName) ? null : ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName, true);
            PropertyInfo propertyInfo = null;
            string propertyType = "";
            foreach (Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes normalProperty in normalProperties)
            {
                // A property found on the model type takes its type from reflection. Otherwise the
                // type comes from the attribute's configured data type through GetDataType.
                propertyInfo = ReflectionUtil.GetSafeProperty(persistentModelType, normalProperty.attributeName);
                if (null != propertyInfo)
                    propertyType = GetPropertyType(propertyInfo);
                else
                    propertyType = GetDataType(normalProperty);
                normalPropertiesDetails.Add(normalProperty.attributeName, new PropertyDetails() { propertyName = normalProperty.attributeName, propertyType = propertyType });
            }

            foreach (var idAttribute in idAttributes)
            {
                propertyInfo = ReflectionUtil.GetSafeProperty(persistentModelType, idAttribute.attributeName);
                if (null != propertyInfo)
                    propertyType = GetPropertyType(propertyInfo);
                else
                    propertyType = GetDataType(idAttribute);
                idPropertiesDetails.Add(idAttribute.attributeName, new PropertyDetails() { propertyName = idAttribute.attributeName, propertyType = propertyType });
            }
        }
        /// <summary>
        /// Joins a model name to its version number in GetLatestAssemblyName.
        /// </summary>
        public static string VersionBasedDpmMidPart = "_Version_";
        /// <summary>
        /// Prefix of the product core's own tables, as the rule and summary tables name theirs.
        /// </summary>
        public static string tablePrefix = "productcore_";
        /// <summary>
        /// Maps configured type names to CLR full names, for example "long" to "System.Int64" and
        /// "datetime-local" to "System.DateTime".
        /// </summary>
        public static Dictionary<string, string> typeMap = new Dictionary<string, string>() { 
            { "int" , typeof(int).FullName},
            { "String" , typeof(string).FullName},
            { "string" , typeof(string).FullName},
            { "bool" , typeof(bool).FullName},
            { "Boolean" , typeof(bool).FullName},
            { "double" , typeof(double).FullName},
            { "float" , typeof(float).FullName},
            { "byte" , typeof(byte).FullName},
            { "char" , typeof(char).FullName},
            { "long" , typeof(long).FullName},
            { "datetime" , typeof(DateTime).FullName},
            { "datetime-local" , typeof(DateTime).FullName},
            { "guid" , typeof(Guid).FullName},
        };
        /// <summary>
        /// Resolves an attribute's data type to a CLR type name. "DateTime" is lowered to
        /// "datetime" and becomes "System.DateTime". An unknown dataType with inputType "PS-Enums"
        /// becomes "System.Int32". Anything else unmatched returns the raw dataType. Any exception,
        /// such as a null dataType failing on ToLower, is logged, and the raw dataType is returned.
        /// </summary>
        public static string GetDataType(Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes attribute)
        {
            try
            {
                if (typeMap.ContainsKey(attribute.dataType.ToLower()))
                    return typeMap[attribute.dataType.ToLower()];
                else if (!attribute.inputType.IsNullOrEmpty())
                {
                    // Check bit-mask-long first since it contains "bit-mask" as substring
                    if (attribute.inputType.Contains("bit-mask-long", StringComparison.OrdinalIgnoreCase))
                        return typeMap["long"];
                    else if (attribute.inputType.ToLower().EqualsAnyOf("bit-mask", "ps-enums"))
                        return typeMap["int"];
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return attribute.dataType;
        }
        /// <summary>
        /// Fills the dictionaries straight from reflected properties, id properties first, each
        /// keyed by the property name. Repeated names make Dictionary.Add throw.
        /// </summary>
        public void FillPropertiesByPropertyInfo(List<PropertyInfo> normalProperties, List<PropertyInfo> IdProperty)
        {
            foreach (PropertyInfo idProperty in IdProperty)
            {
                string propertyType = GetPropertyType(idProperty);
                idPropertiesDetails.Add(idProperty.Name, new PropertyDetails() { propertyName = idProperty.Name, propertyType = propertyType });
            }

            foreach (PropertyInfo normalProperty in normalProperties)
            {
                string propertyType = GetPropertyType(normalProperty);
                normalPropertiesDetails.Add(normalProperty.Name, new PropertyDetails() { propertyName = normalProperty.Name, propertyType = propertyType });
            }
        }
        /// <summary>
        /// With version 3, the model "Orders" yields "Orders_Version_3". A version of 0 or below
        /// returns the model name unchanged.
        /// </summary>
        public string GetLatestAssemblyName()
        {
            if (this.version > 0)
            {
                return persistentModelName + VersionBasedDpmMidPart + this.version.ToString();
            }
            else
                return persistentModelName;

        }
        /// <summary>
        /// Returns true as soon as any difference is found. Missing stored metadata also counts as
        /// a change. The checks run from cheapest to most detailed: name and counts, the filter,
        /// the joins, and then each property.
        /// </summary>
        public bool hasDpmChanged()
        {
            // Only the first stored metadata row for this persistent model is compared.
            DynamicTableMetaDataInfo dynamicTableMetaDataInfo = DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", persistentModelName));
            if (null == dynamicTableMetaDataInfo)
            {
                return true;
            }
            ViewInfo oldViewInfo = dynamicTableMetaDataInfo.viewInfo;
            // A different table name, or a different number of properties, joins or join types, is
            // a change. No further detail is checked in that case.
            if (oldViewInfo.tableName != this.tableName
                 || (oldViewInfo.normalPropertiesDetails.Count != this.normalPropertiesDetails.Count || oldViewInfo.idPropertiesDetails.Count != this.idPropertiesDetails.Count
                || oldViewInfo.allJoinComparisionConstraints.Count != this.allJoinComparisionConstraints.Count || oldViewInfo.secondaryPersistetModelJoinTypes.Count != this.secondaryPersistetModelJoinTypes.Count))
            {
                return true;
            }
            if (oldViewInfo.whereCondition != this.whereCondition)
            {
                return true;
            }

            // For each secondary table in this instance, the old view must have the same join
            // type, the same number of comparisons, and each named comparison with equal columns,
            // column types, ignoreCase and differentTypesCompared.
            foreach (KeyValuePair<string, Dictionary<string, JoinComparisionConstraint>> joinComparisionConstraint in this.allJoinComparisionConstraints)
            {
                if (oldViewInfo.secondaryPersistetModelJoinTypes.ContainsKey(joinComparisionConstraint.Key))
                {
                    if (oldViewInfo.secondaryPersistetModelJoinTypes[joinComparisionConstraint.Key] != this.secondaryPersistetModelJoinTypes[joinComparisionConstraint.Key])
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
                if (oldViewInfo.allJoinComparisionConstraints.ContainsKey(joinComparisionConstraint.Key))
                {
                    if (oldViewInfo.allJoinComparisionConstraints[joinComparisionConstraint.Key].Count != this.allJoinComparisionConstraints[joinComparisionConstraint.Key].Count)
                    {
                        return true;
                    }
                    foreach (KeyValuePair<string, JoinComparisionConstraint> joinComparisionDetail in joinComparisionConstraint.Value)
                    {
                        IDictionary<string, JoinComparisionConstraint> localComparisionContraint = oldViewInfo.allJoinComparisionConstraints[joinComparisionConstraint.Key];
                        if (localComparisionContraint.ContainsKey(joinComparisionDetail.Key))
                        {
                            var localTableComparisionConstraint = oldViewInfo.allJoinComparisionConstraints[joinComparisionConstraint.Key][joinComparisionDetail.Key];
                            if (localTableComparisionConstraint.primaryTableColumn != joinComparisionDetail.Value.primaryTableColumn)
                            {
                                return true;
                            }
                            if (localTableComparisionConstraint.primaryTableColumnType != joinComparisionDetail.Value.primaryTableColumnType)
                            {
                                return true;
                            }
                            if (localTableComparisionConstraint.secondaryTableColumn != joinComparisionDetail.Value.secondaryTableColumn)
                            {
                                return true;
                            }
                            if (localTableComparisionConstraint.secondaryTableColumnType != joinComparisionDetail.Value.secondaryTableColumnType)
                            {
                                return true;
                            }
                            if (localTableComparisionConstraint.ignoreCase != joinComparisionDetail.Value.ignoreCase)
                            {
                                return true;
                            }
                            if (localTableComparisionConstraint.differentTypesCompared != joinComparisionDetail.Value.differentTypesCompared)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    return true;
                }
            }

            // Each property is looked up in the old view under item.GetPropertyName(). Only its
            // type and its two storage flags, StoreDateTimeWithMS and UseVarCharDBTypeForString,
            // are compared.
            foreach (var item in normalPropertiesDetails.Values)
            {
                if (!oldViewInfo.normalPropertiesDetails.ContainsKey(item.GetPropertyName()) || oldViewInfo.normalPropertiesDetails[item.GetPropertyName()].propertyType != item.propertyType)
                {
                    return true;
                }

                if (oldViewInfo.normalPropertiesDetails[item.GetPropertyName()].StoreDateTimeWithMS != item.StoreDateTimeWithMS || oldViewInfo.normalPropertiesDetails[item.GetPropertyName()].UseVarCharDBTypeForString != item.UseVarCharDBTypeForString)
                {
                    return true;
                }
            }
            foreach (var item in idPropertiesDetails.Values)
            {
                if (!oldViewInfo.idPropertiesDetails.ContainsKey(item.GetPropertyName()) || oldViewInfo.idPropertiesDetails[item.GetPropertyName()].propertyType != item.propertyType)
                {
                    return true;
                }
                if (oldViewInfo.idPropertiesDetails[item.GetPropertyName()].StoreDateTimeWithMS != item.StoreDateTimeWithMS || oldViewInfo.idPropertiesDetails[item.GetPropertyName()].UseVarCharDBTypeForString != item.UseVarCharDBTypeForString)
                {
                    return true;
                }
            }

            // Nothing tracked differed, so the stored view definition still matches.
            return false;
        }
    }
}
