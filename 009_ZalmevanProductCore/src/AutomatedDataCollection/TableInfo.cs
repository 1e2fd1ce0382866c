/*
 * Turns one persistent model into the column descriptions a ViewInfo needs. The named constructor
 * resolves the model's Type and proxy table name, and Compute then walks the model's mapped
 * properties and id properties, adding each as a PropertyDetails whose column is "table.column".
 * ComputeFromAttributes builds the same entries from lists of Attributes, taking a data type from
 * the property-update rule cache when a source property can be found. GetPropertyType renders a
 * CLR type as the type-name string that every path stores. Compute and ComputeForAttributesList
 * rely on persistentModelType and tableName, so these must be set before either is called.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials;
using NHibernate;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Configurations;
using System.Linq.Expressions;
using System.Text;
using System.Reflection;
using NHibernate.Cfg;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class TableInfo
    {
        public string persistentModelName;
        public string tableName;
        /// <summary>
        /// persistentModelType is left out of JSON, so a deserialized instance has only the two
        /// names and a null type. The parameterless constructor also leaves it null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Type persistentModelType;

        public TableInfo()
        {

        }

        public TableInfo(string persistentModelName)
        {
            // A name containing a dot is looked up as a full type name, and any other name as a
            // short model name. Both branches keep the name exactly as given.
            if (persistentModelName.Contains('.'))
            {
                this.persistentModelName = persistentModelName;
                persistentModelType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName);
            }
            else
            {
                this.persistentModelName = persistentModelName;
                persistentModelType = ReportConfigCache.GetPersistentModelType(persistentModelName);
            }

            tableName = LocalUtil.GetProxyTableName(persistentModelType);
        }

        public void Compute(ViewInfo viewInfo, bool idPropetyAsNormalProperty = false, List<int> attributeIds = null)
        {
            // The partition flag is passed through to every ViewInfo call below, and the filters
            // always keep partitionId whatever ids are requested.
            bool isPartitionModel = typeof(IPartitionRecord).IsAssignableFrom(persistentModelType);
            string[] properties = PersistentManager.NHibernatePersistentManager.GetProperties(persistentModelType);
            PropertyInfo propertyInfo = null;
            Dictionary<string, int> attributesWithIds = new Dictionary<string, int>();
            // Maps each requested attribute id's name to its id, though only the keys are used, as
            // a filter. Two ids resolving to the same name make Dictionary.Add throw.
            if (attributeIds != null)
            {
                foreach (int attributeId in attributeIds)
                {
                    attributesWithIds.Add(AttributesCache.GetAttributeseName(attributeId, persistentModelName), attributeId);
                }
            }
            foreach (string p in properties)
            {
                propertyInfo = ReflectionUtil.GetSafeProperty(persistentModelType, p);

                // The condition reduces to: attributeIds is null, or p is one of the requested
                // attribute names, or p is partitionId. With attributeIds naming only "amount",
                // just "amount" and "partitionId" are added; with attributeIds null, every
                // property is added.
                if (!(((attributeIds == null || !attributesWithIds.ContainsKey(p))) && attributeIds != null) || p == "partitionId")
                {
                    viewInfo.TryAddToSelectedProperties(persistentModelName, new PropertyDetails() { propertyName = p, propertyType = GetPropertyType(propertyInfo), matchingColumnName = tableName + "." + p.CamelCaseToUnderscroreCase() }, isPartitionModel);
                }
            }

            string[] ids = PersistentManager.NHibernatePersistentManager.GetIdProperties(persistentModelType);

            foreach (string i in ids)
            {
                propertyInfo = ReflectionUtil.GetSafeProperty(persistentModelType, i);
                // A single id takes its real column name from the mapping through
                // LocalUtil.GetIdColumns, which may differ from the property name. Each part of a
                // composite id uses the converted form of its own property name.
                PropertyDetails pd = new PropertyDetails() { propertyName = i, propertyType = GetPropertyType(propertyInfo), matchingColumnName = ids.Length == 1 ? tableName + "." + LocalUtil.GetIdColumns(persistentModelType)[0] : tableName + "." + i.CamelCaseToUnderscroreCase() };

                // When set, ids go among the selected properties instead of the id properties,
                // passing the same filter either way.
                if(idPropetyAsNormalProperty)
                {
                    if (!(((attributeIds == null || !attributesWithIds.ContainsKey(i))) && attributeIds != null) || i == "partitionId")
                    {
                        viewInfo.TryAddToSelectedProperties(persistentModelName, pd, isPartitionModel);
                    }
                }
                else
                {
                    if (!(((attributeIds == null || !attributesWithIds.ContainsKey(i))) && attributeIds != null) || i == "partitionId")
                    {
                        viewInfo.TryAddToIdProperties(persistentModelName, pd, false, isPartitionModel);
                    }
                }

            }
        }

        /// <summary>
        /// Builds view columns from Attributes rather than from reflection on a mapped type.
        /// Columns become selected properties and primaryColumns become id properties, both filed
        /// under the view's own persistentModelName and tableName. sourcePersistentModel is the
        /// full type name used to find source property types.
        /// </summary>
        public static void ComputeFromAttributes(List<Attributes> columns, List<Attributes> primaryColumns, ViewInfo viewInfo, string sourcePersistentModel)
        {
            
            try
            {
                string tableNameInViewType = viewInfo.persistentModelName;
                string tableNameInView = viewInfo.tableName;
                PropertyInfo propertyInfo = null;
                Type mappingTypeForSourcePModel = ReportConfigCache.GetPersistentModelTypeForFullName(sourcePersistentModel);
                foreach (Attributes item in columns)
                {
                    string dataType = "";                    
                    if(!item.persistentModel.IsNullOrEmpty()) 
                    {
                        if(mappingTypeForSourcePModel != null)
                        {
                            // A type is taken from the source model only when all of these hold:
                            // the item has a persistentModel, the source type resolves, the rule
                            // cache has an entry for this view model and attribute with an empty
                            // dataType, and its sourceAttributeName names an existing property.
                            // Otherwise ViewInfo.GetDataType(item) decides.
                            if (PuRulesCache.puRuleTableNameByRuleAttributes.ContainsKey(viewInfo.persistentModelName) && PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName].ContainsKey(item.attributeName) && PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName][item.attributeName].dataType.IsNullOrEmpty()) 
                            {
                                string propertyNameSource = PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName][item.attributeName].sourceAttributeName;
                                if(propertyNameSource != null) 
                                {
                                    propertyInfo = ReflectionUtil.GetSafeProperty(mappingTypeForSourcePModel, propertyNameSource);
                                    if (propertyInfo != null) 
                                    {
                                        dataType = GetPropertyType(propertyInfo);    
                                    }
                                    
                                }
                            }
                        }
                    }
                    if (dataType.IsNullOrEmpty())
                    {
                        dataType = ViewInfo.GetDataType(item);
                    }
                    viewInfo.TryAddToSelectedProperties(tableNameInViewType, new PropertyDetails() { propertyName = item.attributeName, propertyType = dataType, matchingColumnName = tableNameInView + "." + item.attributeName.CamelCaseToUnderscroreCase() }, false, item);
                }
                foreach (Attributes item in primaryColumns)
                {
                    string dataType = "";
                    if (!item.persistentModel.IsNullOrEmpty())
                    {
                        if (mappingTypeForSourcePModel != null)
                        {
                            if (PuRulesCache.puRuleTableNameByRuleAttributes.ContainsKey(viewInfo.persistentModelName) && PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName].ContainsKey(item.attributeName) && PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName][item.attributeName].dataType.IsNullOrEmpty())
                            {
                                string propertyNameSource = PuRulesCache.puRuleTableNameByRuleAttributes[viewInfo.persistentModelName][item.attributeName].sourceAttributeName;
                                if (propertyNameSource != null)
                                {
                                    propertyInfo = ReflectionUtil.GetSafeProperty(mappingTypeForSourcePModel, propertyNameSource);
                                    if (propertyInfo != null)
                                    {
                                        // Primary columns pass notNullable, so an int? source
                                        // property is recorded as "System.Int32" rather than
                                        // "System.Int32?".
                                        dataType = GetPropertyType(propertyInfo, null, true);
                                    }

                                }
                            }
                        }
                    }
                    if (dataType.IsNullOrEmpty())
                    {
                        dataType = ViewInfo.GetDataType(item);
                    }
                    viewInfo.TryAddToIdProperties(tableNameInViewType, new PropertyDetails() { propertyName = item.attributeName, propertyType = dataType, matchingColumnName = tableNameInView + "." + item.attributeName.CamelCaseToUnderscroreCase() }, true, false, item);
                }
            }
            catch (Exception e)
            {
                // Any exception ends both loops, leaves in viewInfo the properties added so far,
                // and is written to the general log and to the rule error log.
                Log.Exception(e);
                Log.PuruleError(e.ToJsonString());
            }
        }

        /// <summary>
        /// Uses tmpPropertyType if it is given and pi's property type otherwise, so at least one
        /// must be non-null. For example, int? gives "System.Int32?" ("System.Int32" with
        /// notNullable), string gives "System.String", and List&lt;int?&gt; gives
        /// "System.Collections.Generic.List&lt;System.Int32?&gt;".
        /// </summary>
        public static string GetPropertyType(PropertyInfo pi, Type tmpPropertyType = null, bool notNullable = false)
        {
           
            Type type = tmpPropertyType != null ? tmpPropertyType : pi.PropertyType;
            if (Nullable.GetUnderlyingType(type) != null)
            {
                if (notNullable)
                    return Nullable.GetUnderlyingType(type).FullName;
                else
                    return Nullable.GetUnderlyingType(type).FullName + "?";
            }
            else if (type.IsGenericType)
            {
                StringBuilder sb = new StringBuilder();
                // A generic FullName carries a backtick arity and a bracketed argument list, as in
                // "System.Collections.Generic.Dictionary`2[[...]]". Splitting on the backtick
                // keeps only "System.Collections.Generic.Dictionary".
                sb.Append(type.FullName.Split('`')[0]);
                sb.Append("<");
                short subGenerics = 0;
                foreach (Type subGenericType in type.GenericTypeArguments)
                {
                    // Each argument is rendered recursively without notNullable, so a nested
                    // nullable argument always keeps its "?". Dictionary<string,int> becomes
                    // "System.Collections.Generic.Dictionary<System.String,System.Int32>", with a
                    // comma after every argument but the last.
                    sb.Append(GetPropertyType(null,subGenericType));
                    if (subGenerics != type.GenericTypeArguments.Length - 1)
                        sb.Append(",");
                    subGenerics++;
                }
                sb.Append(">");  
                return sb.ToString();
            }
            else
                return type.ToString();
        }

        /// <summary>
        /// Adds one property per attribute id straight into viewInfo.normalPropertiesDetails, keyed
        /// by property name. This skips the TryAdd methods and the partition flag that Compute
        /// uses, and each attribute's name must name a property on persistentModelType.
        /// </summary>
        public void ComputeForAttributesList(List<int> attributeIds, ViewInfo viewInfo)
        {
            PropertyInfo propertyInfo = null;
            foreach (int attId in attributeIds)
            {
                propertyInfo = ReflectionUtil.GetSafeProperty(persistentModelType, AttributesCache.GetAttributeByAttributeId(attId).attributeName);
                PropertyDetails pd = new PropertyDetails() { propertyName = propertyInfo.Name, propertyType = GetPropertyType(propertyInfo), matchingColumnName = tableName + "." + propertyInfo.Name.CamelCaseToUnderscroreCase() };
                viewInfo.normalPropertiesDetails.Add(pd.propertyName, pd);
            }

        }
    }

}
