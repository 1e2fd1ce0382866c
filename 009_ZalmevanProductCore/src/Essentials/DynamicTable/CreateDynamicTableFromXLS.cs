/*
 * Builds dynamic persistent models from an Excel workbook. Load reads the Meta sheet and registers
 * each model under a namespace-prefixed name in persistentModelInfo. It then reads that model's
 * own attribute sheet and splits the rows into primary and common lists held in a DynamicTable.
 * Only models with primary attributes go into tableInfo and are queued through CreateTable.
 * AddAttributesToCache must run after Load: it resolves each model's type, replaces its stored
 * attribute rows, rebuilds its attribute cache and then empties tableInfo. CollectionSource
 * separately groups rows of the CollectPersistentData sheet by resource name.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;


namespace Zalmevan.ProductCore.Essentials.DynamicTable
{
    public class CreateDPMFromXLS {
        /// <summary>
        /// Extra sheet columns per attribute, keyed by attributeId. The first row seen for an id
        /// wins, and entries are never cleared, so they are shared across all models and loads.
        /// </summary>
        public static Dictionary<long, Dictionary<string, dynamic>> attributesMetaProps = new Dictionary<long, Dictionary<string, dynamic>>();

        /// <summary>
        /// Tables waiting to be cached, keyed by the unprefixed model name from the sheet.
        /// LoadAttributeInfo fills it and AddAttributesToCache empties it.
        /// </summary>
        public static Dictionary<string, DynamicTable> tableInfo = new Dictionary<string, DynamicTable>();
        /// <summary>
        /// Keyed by the namespace-prefixed model name, so any lookup must apply the same prefix
        /// first.
        /// </summary>
        public static Dictionary<string, PersistentModelInfo> persistentModelInfo = new Dictionary<string, PersistentModelInfo>();

        public static void Load(String fileLocation)
        {
            ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(fileLocation, "Meta", null, delegate (PersistentModelInfo metaInfo, Dictionary<string, dynamic> extraProps)
            {
                var tmpName =  metaInfo.name;
                // Only the first dotted segment is checked. With namespace N, "Foo.Bar" becomes
                // "N.Foo.Bar", while "N.Bar" is kept as it is.
                if(tmpName.Split('.')[0]!= Zalmevan.ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace)
                    tmpName = Zalmevan.ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace +"."+metaInfo.name;

                // A later Meta row with the same prefixed name replaces the earlier entry.
                persistentModelInfo[tmpName] = metaInfo;
                LoadAttributeInfo(fileLocation, metaInfo, extraProps);
                return true;
            });


            foreach (KeyValuePair<string, DynamicTable> keyValuePair in tableInfo)
            {
                // Each table is queued inside its own try, so a failing model is logged and the
                // remaining ones are still created.
                try
                {
                    CreateTable(keyValuePair.Value);
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        public static bool LoadAttributeInfo(String fileLocation,PersistentModelInfo metaInfo,Dictionary<string,dynamic> extraProps)
        {
            DynamicTable dynamicTable = new DynamicTable();
            // The attribute sheet is named after the class part of the model's full name.
            ExcelLoader.LoadExcelSheet1<Attributes>(fileLocation, PersistentModelInfo.GetClassNameFromPersistentModelFullName(metaInfo.name), null, delegate (Attributes attributes, Dictionary<string, dynamic> metaProps)
            {
                // An attribute is primary when its info text contains "Primary:" in any letter
                // case, for example "primary: key". A null info makes it common.
                if (attributes.attributeInfo is not null && attributes.attributeInfo.IndexOf("Primary:", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    dynamicTable.primaryTableAttribute.Add(attributes);
                }
                else
                    dynamicTable.commonTableAttribute.Add(attributes);

               if(metaProps is not null && metaProps.Count>0)
                {
                   if(attributesMetaProps.NotContainsKey((long)attributes.attributeId))
                        attributesMetaProps.Add((long)attributes.attributeId,metaProps);
                }
                return true;
            });

            // Models without a primary attribute are never queued or cached. A repeated model name
            // makes Add throw out of the Meta callback.
            if(dynamicTable.primaryTableAttribute.Count>0)
            {
                dynamicTable.PersistentModel = metaInfo.name;
                tableInfo.Add(dynamicTable.PersistentModel, dynamicTable);
            }

            return true;

        }
        public static void AddAttributesToCache()
        {
            foreach (KeyValuePair<string, DynamicTable> keyValuePair in tableInfo)
            {
                try
                {
                    var tmpName = keyValuePair.Key;

                    // Uses the same prefix rule as Load, because tableInfo keys are unprefixed
                    // while persistentModelInfo keys are prefixed.
                    if (tmpName.Split(".")[0] != Zalmevan.ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace)
                        tmpName = Zalmevan.ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + keyValuePair.Key;

                    // Any exception from here on is logged, and only this model is skipped.
                    var modelType = CompilerHelper.GetBaseClassType(tmpName);

                    persistentModelInfo[tmpName].PersistentTypeAsType = modelType;
                    PersistentModelInfo.Add(persistentModelInfo[tmpName], false);

                    var attributesCache = AttributesCache.Load(modelType, tmpName);
                    // Stored attribute rows for this model are deleted before the cache is
                    // persisted, so the sheet replaces them rather than adding to them.
                    DBService.DeleteDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", tmpName));
                    foreach (Attributes attribute in keyValuePair.Value.primaryTableAttribute)
                    {
                        // Attributes without recorded meta props get an empty dictionary instead
                        // of null. Primary attributes are prepared before common ones.
                        attributesCache.prepareAttributesCacheProps(attribute, attributesMetaProps.ContainsKey((long)attribute.attributeId) ? attributesMetaProps[(long)attribute.attributeId] : new Dictionary<string, dynamic>());
                    }
                    foreach (Attributes attribute in keyValuePair.Value.commonTableAttribute)
                    {
                        attributesCache.prepareAttributesCacheProps(attribute, attributesMetaProps.ContainsKey((long)attribute.attributeId) ? attributesMetaProps[(long)attribute.attributeId] : new Dictionary<string, dynamic>());
                    }
                    attributesCache.Persist();
                    // Reloads the attributes from the database after Persist, so the cache matches
                    // what was stored.
                    AttributesCache.LoadAttributeFromDb(tmpName, modelType);
                }
                catch(Exception e)
                {
                    Log.Exception(e);
                }
            }

            // Cleared so that a later call does not process the same models again.
            tableInfo = new Dictionary<string, DynamicTable>();

        }
        public static void CreateTable(DynamicTable table, Type InheritType = null, bool addPrefix = true)
        {
            var viewInfo = new ViewInfo();
            viewInfo.tableName = table.TableName;
            viewInfo.persistentModelName = table.PersistentModel;
            if (InheritType != null)
                viewInfo.TypeToInherit.Add(InheritType);
            // Properties come from both attribute lists, under the model's name.
            viewInfo.FillNormalAndIdPropertiesDetails(table.commonTableAttribute, table.primaryTableAttribute, viewInfo.persistentModelName);
            // addPrefix is passed through unchanged to the manager's queue.
            DynamicPersistentModelManager.queueDpm(viewInfo, addPrefix);
        }
    }


    public class DynamicTable
    {
        public List<Attributes> primaryTableAttribute = new List<Attributes>();
        public List<Attributes> commonTableAttribute = new List<Attributes>();
        public virtual string TableName { get; set; }
        public virtual int TableId { get; set; }
        public virtual string PersistentModel { get; set; }

        public virtual string CallbackClass { get; set; }
        public virtual string CallbackMethod { get; set; }
    }
    public class CollectionSource {

        /// <summary>
        /// Rows grouped by ResourceName; several rows may share one resource and keep their sheet
        /// order.
        /// </summary>
        public static Dictionary<string, List<CollectionSource>> CollectionInfoByResource = new Dictionary<string, List<CollectionSource>>();
        public virtual string DestinationTableName { get; set; }
        public virtual string ResourceName { get; set; }
        public virtual string GraphEndPoint { get; set; }
        public virtual string ModuleName { get; set; }
        public virtual string ResourceCmdlets { get; set; }
        public virtual string CallBackClassName { get; set; }
        public virtual string CallBackMethodName { get; set; }

        public static void Initialize(string fileName)
        {
            ExcelLoader.LoadExcelSheet1<CollectionSource>(fileName, "CollectPersistentData",
                AddCollectionInfo);
        }

        public static bool AddCollectionInfo(CollectionSource collectionSource)
        {
            // The first row for a resource creates its list, and later rows append to it. Every
            // row returns true.
            if (CollectionInfoByResource.NotContainsKey(collectionSource.ResourceName))
            {
                CollectionInfoByResource.Add(collectionSource.ResourceName, new List<CollectionSource>());

            }

            CollectionInfoByResource[collectionSource.ResourceName].Add(collectionSource);

            return true;
        }
    }
}
