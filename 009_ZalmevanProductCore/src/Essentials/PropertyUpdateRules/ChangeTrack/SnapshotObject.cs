/*
 * Keeps static registries of custom snapshot attributes and combines them with the attribute cache
 * and reflection over persistent model types to define object-summary snapshot tables.
 * LoadObjectProperties sorts each attribute into one of four static collections, depending on
 * whether it is primary and whether it resolves to a persistent model. The two Get methods merge
 * global and model-specific entries into fresh lists. CreateObjectTable groups models by the
 * snapshot table they share, collects their key and change-tracked properties, defines the table,
 * and then records the attribute lists in SnapshotMetaInfo. Attributes therefore must be loaded
 * before tables are created if they are to be included.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeTrack
{
    public class SnapshotObject
    {
        /// <summary>
        /// These collections are shared by every caller for the life of the process, and nothing
        /// here removes entries.
        /// </summary>
        public static List<Attributes> commonAttributes = new List<Attributes>();
        public static List<Attributes> primaryAttributes = new List<Attributes>();
        public static Dictionary<string, List<Attributes>> persistentCommonAttributes = new Dictionary<string, List<Attributes>>();
        public static Dictionary<string, List<Attributes>> persistentPrimaryAttributes = new Dictionary<string, List<Attributes>>();
        public static string lastModifiedSourceLink = "lastModifiedSourceLink";
        public static string lastModifiedSource = "lastModifiedSource";
        public static string lastModifiedBy = "lastModifiedBy";
        public static string LastModificationDate = "LastModificationDate";
        public static string TrackingSince = "TrackingSince";
        public static string HasFullHistory = "HasFullHistory";
        public static string CreationTime = "CreationTime";
        public static string CreatedBy = "CreatedBy";
        public static string CreatedSource = "CreatedSource";
        public static string CreatedSourceLink = "CreatedSourceLink";
        public static string isPreviousObject = "isPreviousObject";
        public static string isRemovedObject = "isRemovedObject";
        public static string lastFullSyncedOn = "lastFullSyncedOn";
        /// <summary>
        /// Resolves the model name first. A non-empty PersistentModelName is replaced by the
        /// combined model name when an audit module is set and SnapshotConfig reports a combined
        /// model for it. A null, empty or single-space result counts as no model.
        /// </summary>
        public static bool LoadObjectProperties(CustomAttributes customAttributes){
            string persistent = null;
            var auditDataModule = customAttributes.auditDataModule;
            if (!customAttributes.PersistentModelName.IsNullOrEmpty())
            {
                if (!auditDataModule.IsNullOrEmpty() && SnapshotConfig.CheckForCombinedPersistentModel(auditDataModule,customAttributes.PersistentModelName))
                    persistent = SnapshotConfig.GetForCombinedPersistentModel(auditDataModule,customAttributes.PersistentModelName);
                else
                    persistent = customAttributes.PersistentModelName;
            }
            // With no model, a non-primary attribute goes to commonAttributes and a primary one to
            // primaryAttributes. Otherwise it goes to the model-keyed primary or common map, whose
            // list is created on first use. Duplicates are added again, and the method returns
            // true in every case.
            if ((persistent.IsNullOrEmpty() || persistent == " ") && !customAttributes.PrimaryAttribute)
                commonAttributes.Add(customAttributes);
            else if((persistent.IsNullOrEmpty() || persistent == " ") && customAttributes.PrimaryAttribute)
                primaryAttributes.Add(customAttributes);
            else if(customAttributes.PrimaryAttribute)
            {
                if (persistentPrimaryAttributes.NotContainsKey(persistent))
                {
                    persistentPrimaryAttributes.Add(persistent,new List<Attributes>());
                }
                persistentPrimaryAttributes[persistent].Add(customAttributes);
            }
            else
            {
                if (persistentCommonAttributes.NotContainsKey(persistent))
                {
                    persistentCommonAttributes.Add(persistent, new List<Attributes>());
                }
                persistentCommonAttributes[persistent].Add(customAttributes);
            }
            return true;
        }
        public static List<Attributes> GetPersistentCommonAttributes(string persistentModelName){
            // Returns a new list, so CreateObjectTable can append to it without changing the
            // static lists. Global common attributes come first, then those for the model.
            List<Attributes> persistentCommonAttributes = new List<Attributes>(commonAttributes);
            //merge common and persistent common attributes. (handle multiple persistent attributes with same attribute names)
            if (SnapshotObject.persistentCommonAttributes.ContainsKey(persistentModelName))
                persistentCommonAttributes.AddRange(SnapshotObject.persistentCommonAttributes[persistentModelName]);
            return persistentCommonAttributes;
        }
        public static List<Attributes> GetPersistentPrimaryAttributes(string persistentModelName){
            // The same merge for primary attributes: global entries, then model entries, in a
            // fresh list.
            var primaryAttributes = new List<Attributes>();
            primaryAttributes.AddRange(SnapshotObject.primaryAttributes);
            if (persistentPrimaryAttributes.ContainsKey(persistentModelName))
                primaryAttributes.AddRange(persistentPrimaryAttributes[persistentModelName]);
            return primaryAttributes;
        }
        public static void CreateObjectTable(string persistentModel, string auditDataModule)
        {//persistent name : persistent model name
            // A single model is treated as a group of one whose snapshot table is named after
            // itself.
            CreateObjectTable(new Dictionary<string, string> { { persistentModel, persistentModel } }, auditDataModule);
        }
        public static void CreateObjectTable(Dictionary<string,string> combinedPersistentModel, string auditDataModule)
        {
            // Inverts the map from model to combined name into combined name to member models. For
            // example, {A: X, B: X, C: C} becomes {X: [A, B], C: [C]}, giving one snapshot table
            // per combined name.
            var combinedTableProperties = combinedPersistentModel.GroupBy(persistent => persistent.Value).ToDictionary(group => group.Key, group => group.Select(kvp => kvp.Key).ToList());
            foreach (var persistent in combinedTableProperties)
            {
                // All four maps ignore case, so a key attribute stored under its lowercased name
                // still matches the property name that reflection returns.
                Dictionary<string, PropertyInfo> trackProperties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, PropertyInfo> skipProperties = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, Attributes> customAttributes = new Dictionary<string, Attributes>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, Attributes> skipCustomAttributes = new Dictionary<string, Attributes>(StringComparer.OrdinalIgnoreCase);
                var snapshotTableName = SnapshotConfig.GetSnapshotTableName(persistent.Key, SnapshotTable.ObjectSummary);
                foreach (var persistentModelName in persistent.Value)
                {
                    var persistentModelNameStr = persistentModelName;

                    var primaryAttribute = AttributesCache.GetPrimaryKeyAttributeList(persistentModelNameStr);
                    foreach (Attributes attributes in primaryAttribute)
                    {
                        // Key attributes of every member model are gathered. When two models share
                        // a key name, the first one seen is kept.
                        if (Zalmevan.Common.Extensions.DictionaryExtension.NotContainsKey<String, Attributes>(customAttributes, attributes.attributeName.ToLower()))
                            customAttributes.Add(attributes.attributeName.ToLower(), attributes);
                    }

                    //scan for change tracking properties and skipping properties
                    var persistentTableType = ReportConfigCache.GetPersistentModelTypeForFullName(persistentModelName, true);

                    //based on the persistent attributes.
                    var properties = persistentTableType.GetProperties();
                    foreach (var prop in properties)
                    { 
                        var attributes = AttributesCache.GetAttributeInfo(persistentModelNameStr, prop.Name);
                        // Skips properties with no cached attribute info, and properties that are
                        // neither change-tracked nor a key of any member model seen so far.
                        if (attributes == null || !attributes.changeTrack && customAttributes.NotContainsKey(prop.Name)) continue;
                        // Key properties go to skipProperties, which becomes the key list of the
                        // table. Suppose model B, processed first, tracks Id as a plain column,
                        // and model A, processed later, has Id as a key. The entry is then moved
                        // out of both tracked maps, so no name ends up in both lists.
                        if (customAttributes.ContainsKey(prop.Name) && skipProperties.NotContainsKey(prop.Name))
                        {
                            skipProperties.Add(prop.Name, prop); 
                            if (trackProperties.ContainsKey(prop.Name))
                            {
                                trackProperties.Remove(prop.Name);
                                skipCustomAttributes.Remove(prop.Name);
                            }
                            continue; 
                        } else if (trackProperties.NotContainsKey(prop.Name) && !customAttributes.ContainsKey(prop.Name))
                        {
                            // A tracked non-key property keeps its PropertyInfo in trackProperties
                            // and its Attributes in skipCustomAttributes, which later joins the
                            // common attribute list.
                            trackProperties.Add(prop.Name, prop);
                            skipCustomAttributes.Add(prop.Name, attributes);
                        }
                    }

                }

                var commonCustomColumns = GetPersistentCommonAttributes(persistent.Key);
                var priColumns = GetPersistentPrimaryAttributes(persistent.Key);
                // The table is defined from the merged lists before they are extended below. Its
                // custom columns therefore come only from the loaded registries, while
                // SnapshotMetaInfo also receives the key and tracked attributes found here.
                CreateTableByPropertyInfo(snapshotTableName, skipProperties.Values.ToList(), trackProperties.Values.ToList(), commonCustomColumns, priColumns);//table with combined snapshot .. , updates with new attributes in combined persistent
                priColumns.AddRange(customAttributes.Values.ToList());
                SnapshotMetaInfo.AddPrimaryAttributes(snapshotTableName, priColumns); //store custom attributes in the dictionary map
                commonCustomColumns.AddRange(skipCustomAttributes.Values.ToList());
                SnapshotMetaInfo.AddCommonAttributes(snapshotTableName, commonCustomColumns);
            }
        }
        public static void CreateTableByPropertyInfo(string tableName,
                                              List<PropertyInfo> primaryAttributes,//skip
                                              List<PropertyInfo> commonAttributes,//track
                                              List<Attributes> commonAttribute,//customPro
                                              List<Attributes> primaryAttribute) //customTrack
        {

            // The snapshot table name serves as both table and persistent model name. Key
            // properties arrive as primaryAttributes and tracked ones as commonAttributes, and
            // FillPropertiesByPropertyInfo receives them tracked first, key second.
            var viewInfo = new ProductCore.AutomatedDataCollection.ViewInfo();
            viewInfo.tableName = tableName;
            viewInfo.persistentModelName = tableName;
            viewInfo.FillPropertiesByPropertyInfo(commonAttributes, primaryAttributes);
            viewInfo.FillNormalAndIdPropertiesDetails(commonAttribute, primaryAttribute, "");
            ProductCore.AutomatedDataCollection.DynamicPersistentModelManager.queueDpm(viewInfo, true);
        }
        public static Attributes GetAttributesInfoWithcaseInsensitive(string persistent, string attributeName)
        {
            // Copies the model's attribute map into a case-insensitive dictionary on each call, so
            // the attribute name matches regardless of case. If the map holds two names that
            // differ only in case, the copy throws and the catch turns that into null.
            try
            {
                //ordinal ignore case
                if (AttributesCache.GetAttributesesByNameMap().TryGetValue(persistent, out var attributesMap) && (new Dictionary<string, Attributes>(attributesMap, StringComparer.OrdinalIgnoreCase).TryGetValue(attributeName, out var attributes)))
                    return attributes;
            }
            catch (Exception) { }
            // Null means the model or the attribute was not found, or an exception occurred.
            return null;
        }
    }
}
