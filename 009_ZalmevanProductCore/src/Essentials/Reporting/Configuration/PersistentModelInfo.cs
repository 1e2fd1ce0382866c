/*
 * Keeps metadata for each persistent model in a static, name-keyed registry that the rest of the
 * process shares. Entries come from an Excel sheet through Load, which routes every row through
 * Add, or from the database through LoadFromDb, which stores rows as they are. Add resolves the
 * configured display, id, scope, mail and secondary columns into attribute ids through
 * AttributesCache, and normalizes the management class names. GetMergablePersistentModels works
 * out which other registered models can be merged with this one, and caches the result only for
 * ungrouped, non-dynamic contexts. PersistentModelInfoMap persists the class, storing collections
 * as JSON columns and types as their assembly-qualified names.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.Reporting.Configuration
{
    public class PersistentModelInfo
    {
        /// <summary>
        /// Status values of an item put on hold (see ScheduledReportInfo.SetOnHoldStatus: 0 to 2, 1 to 3).
        /// </summary>
        public enum PersistentItemRetentionStatus
        {
            Paused = 2,
            Archived = 3
        }

        /// <summary>
        /// Registry keyed by name and shared by every caller; Add and LoadFromDb overwrite any
        /// entry that has the same name.
        /// </summary>
        public static Dictionary<string, PersistentModelInfo> Items = new Dictionary<string, PersistentModelInfo>();
        public static Dictionary<string, PersistentModelInfo> ModifiedItems = new Dictionary<string, PersistentModelInfo>();
        public static CustomLogger fullnameErr = new CustomLogger("fullnameErr", ProductFolder.logRoot + @"\webapp\fullnameErr.txt", 5, "10MB");
        public virtual string name { get; set; }
        public virtual string displayName { get; set; }
        public virtual string itemNameSingular { get; set; }
        public virtual string itemNamePlural { get; set; }
        public virtual int mainReport { get; set; }
        public virtual string mainColumnForPhoto { get; set; }

        public virtual string mainColumnForDisplay { get; set; }
        public virtual string mainColumnForDisplayId { get; set; }
        public virtual string objectMailColumn { get; set; }
        public virtual string globalId { get; set; }
        public virtual string secondaryColumns { get; set; }
        public virtual string primaryFilterColumn { get; set; }
        /// <summary>
        /// Maps column name to attribute id; Add fills it and the map stores it as a JSON column.
        /// </summary>
        public virtual Dictionary<string, int> mainColumnsList { get; set; }
        public virtual string idColumn { get; set; }
        public virtual string scopeColumn { get; set; }
        public virtual string AssemblyName { get; set; }
        public virtual string Source { get; set; }        
        /// <summary>
        /// The getter treats a PersistentType containing a comma as an assembly-qualified name for
        /// Type.GetType, and any other value as a full name looked up through ReportConfigCache.
        /// The setter stores only FullName, so setting a type whose FullName is "A.B.Foo" makes
        /// later gets go through the cache path; null is ignored and the old value kept.
        /// </summary>
        public virtual Type PersistentTypeAsType
        {
            get
            {
                if (PersistentType != null)
                {
                    if (PersistentType.Contains(","))
                        return Type.GetType(PersistentType);
                    else
                        return ReportConfigCache.GetPersistentModelTypeForFullName(PersistentType, true);
                }
                return null;
            }
            set
            {
                if (value != null)
                    PersistentType = value.FullName;
            }
        }
        public virtual string PersistentType { get; set; }
        /// <summary>
        /// Mapped column form of the type; if Type.GetType cannot resolve the stored name, the
        /// PersistentTypeAsType setter receives null and PersistentType stays unchanged.
        /// </summary>
        public virtual string PersistentTypeAsString
        {
            get
            {
                return PersistentTypeAsType?.AssemblyQualifiedName;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    PersistentTypeAsType = Type.GetType(value);
            }
        }
        public virtual bool hideInActivityHistory { get; set; }
        public virtual Type ManagementType {get; set; }
        /// <summary>
        /// Unlike the persistent type, a name that Type.GetType cannot resolve sets ManagementType
        /// to null here.
        /// </summary>
        public virtual string ManagementTypeAsString
        {
            get
            {
                return ManagementType?.AssemblyQualifiedName;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                    ManagementType = Type.GetType(value);
            }
        }
        public virtual List<string> managementClassList { get; set; }
        /// <summary>
        /// Cached result of GetMergablePersistentModels; null means it has not been computed yet.
        /// </summary>
        public virtual HashSet<string> mergablePersistentModels { get; set; }
        public virtual int versionId { get; set; }
        /// <summary>
        /// Set by UpdateVersionInfo; the map does not include it, so it is not persisted.
        /// </summary>
        public virtual bool IsVersionChanged { get; set; }
        public virtual bool isAllowedForColumnMergeFeature { get; set; }
        public virtual bool showEditOption { get; set; }

        public virtual bool showExtractOption { get; set; }

        public virtual List<string> sampleQueries { get; set; }

        public virtual int lhsExplorerId { get; set; }

        public virtual string explorerFilterColumn { get; set; }

        /// <summary>
        /// A fresh instance, such as the fallback from Get, has an empty management list, while its
        /// other collections stay null.
        /// </summary>
        public PersistentModelInfo()
        {
            managementClassList = new List<string>();
        }

        /// <summary>
        /// An unknown name logs an error and returns a new default instance with a null name, which
        /// is not added to Items; callers therefore never receive null.
        /// </summary>
        public static PersistentModelInfo Get(string fullName)
        {
            if (Items.ContainsKey(fullName))
                return Items[fullName];
            Log.Error("PersistentModelInfo not found, Name:" + fullName);
            return new PersistentModelInfo();
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so rows added before a failure stay in Items, and
        /// nothing is persisted because Add is called without persist.
        /// </summary>
        public static void Load(string path)
        {
            try
            {
                ExcelLoader.LoadExcelSheet1<PersistentModelInfo>(path, "PersistentModelInfo", persistentModelInfo =>
                {
                    Add(persistentModelInfo);
                    return true;
                });
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Assigns rows directly instead of calling Add, so mainColumnsList and managementClassList
        /// keep their stored values without re-resolution or lowercasing.
        /// </summary>
        public static void LoadFromDb()
        {
            ExceptionUtil.Try(() => {
                foreach (var item in DBService.FetchDatabaseItems<PersistentModelInfo>())
                {
                   Items[item.name] = item;
                }
            });
        }

        /// <summary>
        /// Flags a change unless Items already holds an entry of the same name whose versionId is
        /// at least as high; for example, a stored 3 against an incoming 3 gives false and an
        /// incoming 4 gives true. A null or unregistered name gives true.
        /// </summary>
        public virtual void UpdateVersionInfo()
        {
            IsVersionChanged = true;
            if(name != null && Items.ContainsKey(name))
            {
                if (versionId <= Items[name].versionId)
                {
                    IsVersionChanged = false;
                }
            }
        }

        public static void Add(PersistentModelInfo persistentModelInfo, bool persist = false)
        {
            // Registration happens first, so the entry is in Items even if the column resolution
            // below throws.
            Items[persistentModelInfo.name] = persistentModelInfo;
            try
            {
                // Columns are resolved only when a display id column is configured; otherwise
                // mainColumnsList is left as it was.
                if (!persistentModelInfo.mainColumnForDisplayId.IsNullOrEmpty())
                {
                    List<string> attributes = new List<string>();
                    // Null columns become "", and the loop then skips them through its empty
                    // check.
                    attributes.Add(persistentModelInfo.mainColumnForPhoto ?? "");
                    attributes.Add(persistentModelInfo.mainColumnForDisplay ?? "");
                    attributes.Add(persistentModelInfo.mainColumnForDisplayId ?? "");
                    attributes.Add(persistentModelInfo.idColumn ?? "");
                    attributes.Add(persistentModelInfo.scopeColumn ?? "");
                    attributes.Add(persistentModelInfo.objectMailColumn ?? "");
                    if (!persistentModelInfo.secondaryColumns.IsNullOrEmpty())
                        attributes.AddRange(persistentModelInfo.secondaryColumns?.ToString().Split(",")?.ToList());
                    foreach (var attribute in attributes)
                    {
                        // An existing map is kept, and names already present are skipped, so
                        // repeated Add calls and duplicate column names add nothing twice.
                        persistentModelInfo.mainColumnsList ??= new Dictionary<string, int>();
                        if (!attribute.IsNullOrEmpty() && persistentModelInfo.mainColumnsList.NotContainsKey(attribute))
                        {
                            var attr = AttributesCache.GetAttributeInfo(persistentModelInfo.name, attribute.Trim(), false);
                            // A column that does not resolve is logged at info level and left out
                            // of the map.
                            if (attr == null)
                                Log.Info($"persistent model name: {persistentModelInfo.name}, attribute name: {attribute}");
                            else
                                persistentModelInfo.mainColumnsList.Add(attribute, attr.attributeId);
                        }
                    }
                }

                // Names are stored trimmed and lowercased; a null or empty list is replaced with a
                // new empty list.
                if (persistentModelInfo.managementClassList != null && !persistentModelInfo.managementClassList.IsNullOrEmpty())
                    persistentModelInfo.managementClassList = persistentModelInfo.managementClassList.Select(p => p.Trim().ToLower()).ToList();
                else
                    persistentModelInfo.managementClassList = new List<string>();
            }
            catch (Exception exception)
            {
                Log.Exception(exception);
            }

            // The database write sits outside the try, so its exceptions reach the caller, while
            // resolution errors above do not.
            if(persist)
                DBService.ForceInsertOrUpdate(persistentModelInfo);
        }

        /// <summary>
        /// Merges the global identifiers of the display column and the display id column, and
        /// duplicates collapse. persistentModel must be a key in Items, or the dictionary indexer
        /// throws.
        /// </summary>
        public static HashSet<string> GetMainDisplayProperty(string persistentModel)
        {
            HashSet<string> displayProperties = new HashSet<string>();
            displayProperties.UnionWith(GetMainDisplayNameProperty(persistentModel));
            displayProperties.UnionWith(GetMainDisplayIdProperty(persistentModel));      
            return displayProperties;
        }

        public static List<string> GetMainDisplayNameProperty(string persistentModel)
        {
            if(!Items[persistentModel].mainColumnForDisplay.IsNullOrEmpty())
                return AttributesCache.GetAttributeInfo(persistentModel, Items[persistentModel].mainColumnForDisplay).globalIdentifier ?? new List<string>();
            else
            {
                Log.Error("MainColumnForDisplay not filled for " + persistentModel);
                return new List<string>();
            }
            
        }

        public static List<string> GetMainDisplayIdProperty(string persistentModel)
        {
            if (!Items[persistentModel].mainColumnForDisplayId.IsNullOrEmpty())
                return AttributesCache.GetAttributeInfo(persistentModel, Items[persistentModel].mainColumnForDisplayId).globalIdentifier ?? new List<string>();
            else
            {
                Log.Error("MainColumnForDisplayId not filled for " + persistentModel);
                return new List<string>();
            }
        }

        /// <summary>
        /// Recomputes when there is no cache, when the report is grouped, or when the context model
        /// was created dynamically; otherwise it returns the cache. A candidate is every other key
        /// in Items, except the source model and its fully merged parents, whose predicted
        /// constraint has more than one key. Failures on one candidate are logged and skip only
        /// that candidate.
        /// </summary>
        public virtual HashSet<string> GetMergablePersistentModels(int reportId, string currentContextPersistentModel = null)
        {
            var isGrouped = ReportConfigCache.Get(reportId).groupBy != null;
            if (this.mergablePersistentModels == null || isGrouped
                || !currentContextPersistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(currentContextPersistentModel)
                )
            {
                if (isGrouped && !LicenseManagement.CheckIsFeatureCompletelyAllowed(FeatureNames.AggrReportCustomize)) return new HashSet<string>(); //dont return columns which cannot be merged if user doesnt have access
                string persistentModel;
                if (isGrouped)
                {
                    // For grouped reports the report's intermediate view acts as the source model,
                    // so an entry for reportId must exist.
                    persistentModel = IntermediateViewTrackerCache.intermediateViewNames[reportId];
                }
                else
                {
                    persistentModel = this.name;
                }

                HashSet<string> comboModels = new HashSet<string>();
                HashSet<string> fullyMergedParentPersistentModels = LocalUtil.GetFullyMergedParentPersistentModels(persistentModel);
                foreach (var combo in PersistentModelInfo.Items)
                {
                    var key = combo.Key;

                    try
                    {
                        if (persistentModel == key || fullyMergedParentPersistentModels.Contains(key))
                        {
                            continue;
                        }
                        Dictionary<string, string> constraintList = LocalUtil.PredictIntelligentComparissionConstraint(persistentModel, key, currentContextPersistentModel);
                        if (constraintList != null && constraintList.Keys.Count > 1)
                            comboModels.Add(key);
                    }
                    catch (Exception exception)
                    {
                        Log.Exception(exception, "unable to compute comparison constraint for combo " + persistentModel + " : " + key);
                    }
                }
                // Grouped and dynamic-context results depend on the report or the context, so they
                // are returned without touching the cache.
                if (isGrouped || !currentContextPersistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(currentContextPersistentModel))
                    return comboModels;//grouped entity cannot be stored in cache
                // From here on, ungrouped calls with no dynamic context return this set directly,
                // whatever reportId they pass, until mergablePersistentModels is reset.
                mergablePersistentModels = comboModels;
            }
            return this.mergablePersistentModels;
        }

        /// <summary>
        /// Matches on the simple type name, so only entries whose name equals the class name
        /// receive the type.
        /// </summary>
        public static void FillPeristentModelType(Type type)
        {
            if (Items.ContainsKey(type.Name))
            {
                Items[type.Name].PersistentTypeAsType = type;
            }
        }

        /// <summary>
        /// Returns the segment after the last dot, so "A.B.Foo" gives "Foo"; a name without a dot
        /// is returned whole.
        /// </summary>
        public static string GetClassNameFromPersistentModelFullName(string persistentModelFullName)
        {
            return persistentModelFullName.Split('.').LastOrDefault();
        }

        /// <summary>
        /// A name containing a dot is taken as already full; otherwise it is resolved through
        /// ReportConfigCache, so "Foo" may give "A.B.Foo". If resolution fails, the error is logged
        /// and the input is returned unchanged.
        /// </summary>
        public static string GetPersistentModelFullName(string persistentModelName)
        {
            if (!persistentModelName.Contains('.'))
            {
                var type = ReportConfigCache.GetPersistentModelType(persistentModelName);
                if (type != null)
                    return type.FullName;
                else
                {
                    Log.Error("Unable to find full name for the persistent model: " + persistentModelName);
                    return persistentModelName;
                }
            }
            else
                return persistentModelName;
        }
    }
    /// <summary>
    /// The name is the identifier, and collections use JsonType over json columns;
    /// IsVersionChanged, PersistentType and the Type-valued properties are left unmapped.
    /// </summary>
    public class PersistentModelInfoMap : ClassMapping<PersistentModelInfo>
    {
        public PersistentModelInfoMap()
        {
            Id(x => x.name);
            Property(x => x.displayName);
            Property(x => x.itemNameSingular);
            Property(x => x.itemNamePlural);
            Property(x => x.mainReport);
            Property(x => x.mainColumnForPhoto);
            Property(x => x.mainColumnForDisplay);
            Property(x => x.mainColumnForDisplayId);
            Property(x => x.objectMailColumn);
            Property(x => x.globalId);
            Property(x => x.secondaryColumns);
            Property(x => x.primaryFilterColumn);
            Property(x => x.mainColumnsList, p =>
            {
                p.Type<JsonType<Dictionary<string, int>>>();
                p.Column(col => col.SqlType("json"));
            });
            Property(x => x.idColumn);
            Property(x => x.scopeColumn);
            // Stored as an assembly-qualified name; when the value is read back, the setter
            // resolves it and keeps only FullName in PersistentType.
            Property(x => x.PersistentTypeAsString);
            Property(x => x.ManagementTypeAsString);
            Property(x => x.managementClassList, p =>
            {
                p.Type<JsonType<List<string>>>();
                p.Column(col => col.SqlType("json"));
            });
            Property(x => x.mergablePersistentModels, p =>
            {
                p.Type<JsonType<HashSet<string>>>();
                p.Column(col => col.SqlType("json"));
            });
            Property(x => x.versionId);
            Property(x => x.isAllowedForColumnMergeFeature);
            Property(x => x.showEditOption);
            Property(x => x.showExtractOption);
            Property(x => x.sampleQueries, p =>
            {
                p.Type<JsonType<List<string>>>();
                p.Column(col => col.SqlType("json"));
            });

            Property(x => x.lhsExplorerId);
            Property(x => x.explorerFilterColumn);

            Property(x => x.AssemblyName);
            Property(x => x.Source);
            Property(x => x.hideInActivityHistory);

        }
    }
}
