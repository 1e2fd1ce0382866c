/*
 * Stores product labels keyed by barrier and profile, mirrors each label into shared enum configs
 * for every feature-mask bit it carries, and keeps the comma-joined label strings on other objects
 * in step when a label is renamed or deleted. Default labels come from a spreadsheet: they are
 * bulk-saved and then pushed into the enums. Other types register a getter and a setter for their
 * label string, which are stored in the cache as class and method names. Update and
 * DeleteDependencies find the objects using a label through usage monitoring and call those
 * methods by reflection. Enum names touched by non-default labels collect in a static set until
 * UpdateCustomLabelsInCache copies them into the static data cache.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Data;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Operation;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode.Conformist;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Security;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Util;
using NHibernate.Type;

namespace Zalmevan.ProductCore.Essentials.ProductLabels
{
    /// <summary>
    /// A configuration profile whose identity is the pair (barrierId, profileId). Equals,
    /// GetHashCode and the composed id in LabelMap all use this pair.
    /// </summary>
    public class Label : ConfigurationProfileInfo
    {
        #region Variables
        /// <summary>
        /// Filled only by Initialize, grouped by barrierId. It stays null if that fetch returns
        /// null.
        /// </summary>
        private static Dictionary<int, List<Label>> labelsByBarrier = null;

        /// <summary>
        /// Cache key for the registered label getter and setter callbacks. They are kept as type
        /// name → {role → class or method name}.
        /// </summary>
        private static string callBacksCacheKey = "LabelCallBackFunctionsCache";

        /// <summary>
        /// Names of enum configs changed by non-default labels since the last successful
        /// UpdateCustomLabelsInCache. It is static, so it is shared by all callers.
        /// </summary>
        private static HashSet<string> updatedEnumConfigNames = new();

        /// <summary>
        /// The text written into other objects' comma-joined label strings. Update and
        /// DeleteDependencies match it exactly and case-sensitively.
        /// </summary>
        public virtual string displayName { get; set; }
        public virtual int barrierId { get; set; }
        /// <summary>
        /// 0 makes a label visible to every product in GetModuleLabels. For non-global labels it is
        /// also the numeric suffix of the enum name.
        /// </summary>
        public virtual int productType { get; set; }
        /// <summary>
        /// When true, the label's enum entries go to every microservice id rather than only to its
        /// productType.
        /// </summary>
        public virtual bool isGlobal { get; set; }
        public virtual string color { get; set; }

        #endregion Variables

        #region Static Functions

        /// <summary>
        /// Caches all labels with a barrierId, grouped by barrier. Nothing is cached when the fetch
        /// yields null.
        /// </summary>
        public static void Initialize()
        {
            var dbItems = DBService.FetchDatabaseItems<Label>(Restrictions.IsNotNull("barrierId"));
            if (dbItems is not null)
                labelsByBarrier = dbItems.GroupBy(x => x.barrierId).ToDictionary(x => x.Key, x => x.ToList());
        }

        /// <summary>
        /// Reads the "Label" sheet of Labels.xls from the Office365 plugin config directory and
        /// marks each row as default and created by the given admin.
        /// </summary>
        public static void SaveDefaultLabels(long superAdminId)
        {
            var filePath = Plugin.Office365.configDirectory + "/Labels.xls";
            var labels = new List<Label>();
            ExcelLoader.LoadExcelSheet1<Label>(filePath, "Label", (label) =>
            {
                try
                {
                    label.isDefault = true;
                    label.createdBy = superAdminId;
                    // A unique name is built from the key parts. For example, barrier 1, product
                    // 0, mask 3 and display name "Urgent" give "1|0|3|Urgent". This name becomes
                    // the enum value.
                    label.name = string.Join('|', label.barrierId, label.productType, label.featureMask, label.displayName);
                    labels.Add(label);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                // Returns true even when a row's setup threw; that row is only logged and is not
                // added to the list.
                return true;
            });
            // The bulk save is skipped for an empty list, but the enums are still loaded from
            // whatever is already stored.
            if (labels.Count > 0)
                DBService.BulkSaveOrUpdate(labels, false);
            LoadLabelEnums();
        }

        public static void LoadLabelEnums()
        {
            // Takes only barrier-1 labels, with no search, no mask filter and no product scope, so
            // labels of every productType reach the enums.
            var labels = GetModuleLabels(null, 0, true);
            if (labels.Count > 0)
            {
                Log.Info($"Adding Default {labels.Count} Labels to enums");
                foreach (var label in labels)
                {
                    CheckAndAddOrRemoveLabelEnumConfig(label);
                }
            }
        }




        /// <summary>
        /// Stores the declaring class full name and method name, not the delegate.
        /// GetLabelStrFunctionMethodInfo and UpdateLabelStrActionMethodInfo later resolve them by
        /// name and invoke them with a null target, so they must be public static methods. A second
        /// registration for the same T overwrites the first.
        /// </summary>
        public static void RegisterLabelModificationCallbacks<T>(Func<object, string> getLabelStrFunction, Action<object, string> updateLabelStrAction) where T : class
        {
            string objectClassName = typeof(T).FullName;
            MethodInfo getLabelStrFunctionMethodInfo = getLabelStrFunction.GetMethodInfo();
            MethodInfo updateLabelStrActionMethodInfo = updateLabelStrAction.GetMethodInfo();

            Dictionary<string, Dictionary<string, string>> callBacksDic = new();

            // Starts from the cached dictionary so that registrations for other types are kept
            // when it is written back.
            if (CacheManager.HasKey(callBacksCacheKey))
                callBacksDic = CacheManager.Get<Dictionary<string, Dictionary<string, string>>>(callBacksCacheKey);

            if (!callBacksDic.ContainsKey(objectClassName))
                callBacksDic[objectClassName] = new Dictionary<string, string>();

            callBacksDic[objectClassName]["getLabelStrFunctionClass"] = getLabelStrFunctionMethodInfo.DeclaringType.FullName;
            callBacksDic[objectClassName]["getLabelStrFunction"] = getLabelStrFunctionMethodInfo.Name;

            callBacksDic[objectClassName]["updateLabelStrActionClass"] = updateLabelStrActionMethodInfo.DeclaringType.FullName;
            callBacksDic[objectClassName]["updateLabelStrAction"] = updateLabelStrActionMethodInfo.Name;

            // Stored as non-persistent under the shared key.
            CacheManager.Put(callBacksCacheKey, callBacksDic, isPersistent: false);
        }

        /// <summary>
        /// Records usage of the new labels, first dropping tracks for the old string when one is
        /// given. An empty new string does nothing, so old tracks are not dropped either.
        /// </summary>
        public static void UpdateLabelUsageTrack(string labelsString, object clientObject, string oldLabelsString = null)
        {
            if (!labelsString.IsNullOrEmpty())
            {
                if (!oldLabelsString.IsNullOrEmpty())
                    DeleteLabelUsageTracks(oldLabelsString, clientObject);
                UpdateLabelUsageMonitoringInfo(labelsString, clientObject, ChangeType.Added);
            }
        }

        public static void DeleteLabelUsageTracks(string labelsString, object clientObject)
        {
            if (!labelsString.IsNullOrEmpty())
                UpdateLabelUsageMonitoringInfo(labelsString, clientObject, ChangeType.Removed);
        }

        /// <summary>
        /// Splits on commas without trimming, so "A, B" looks up "A" and " B". Only stored labels
        /// whose displayName matches a part get a usage change, one per found label.
        /// </summary>
        private static void UpdateLabelUsageMonitoringInfo(string labelsString, object clientObject, ChangeType changeType)
        {
            string[] labels = labelsString.Split(",");
            var labelObjects = DBService.FetchDatabaseItems<Label>(Restrictions.In("displayName", labels));
            foreach (var labelObject in labelObjects)
            {
                ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(labelObject, clientObject, changeType);
            }
        }

        public static void DeleteDefaultLabels()
        {
            // Removes rows by a raw SQL condition on the is_default column, which affects only
            // spreadsheet-loaded labels.
            DBService.DeleteTableData(typeof(Label), "is_default=true");
        }

        #endregion

        #region Functions

        /// <summary>
        /// Matches labels whose featureMask bits are all set in maskId. The column name comes from
        /// the camel-to-underscore helper. With maskId 6, masks 2, 4 and 6 match, masks 1 and 3 do
        /// not, and mask 0 always matches.
        /// </summary>
        public static ICriterion GetMaskRestriction(int maskId)
        {
            var conj = new Conjunction();
            conj.Add(Expression.Sql($"(? & {StringUtil.CamelCaseToUnderscroreCase("featureMask")}) = {StringUtil.CamelCaseToUnderscroreCase("featureMask")} ", maskId, NHibernateUtil.Int32));
            return conj;
        }
        /// <summary>
        /// Returns every label in the exact barrier, with no product or mask scope.
        /// </summary>
        public static List<Label> GetLabelsInBarrier(int usageBarrier)
         {
            return DBService.FetchDatabaseItems<Label>(Restrictions.Eq("barrierId", usageBarrier)).ToList();
         }


        /// <summary>
        /// Always limited to barrier 1. searchStr is a case-insensitive substring match on
        /// displayName, and a maskId of 0 disables the mask filter. It returns null, not an empty
        /// list, when the query throws.
        /// </summary>
        public static List<Label> GetModuleLabels(string searchStr = null, int maskId = 0, bool bypassProductScope = false)
        {
            List<Label> labels = null;
            try
            {
                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("barrierId", 1));

                int productId = MicroserviceConfigCache.SingleProductIdFromHeader();
                // A missing or negative product id from the header becomes 0, so only labels with
                // productType 0 pass the scope.
                productId = productId > 0 ? productId : 0;
                if (!bypassProductScope)
                    conjunction.Add(Restrictions.In("productType", new int[] { 0, productId }));
                if (searchStr is not null)
                    conjunction.Add(Restrictions.InsensitiveLike("displayName", $"%{searchStr}%"));
                if (maskId != 0)
                    conjunction.Add(GetMaskRestriction(maskId));
                labels = DBService.FetchDatabaseItems<Label>(conjunction).ToList();
            }
            catch (Exception e)
            {
                Log.Exception(e, "Exception in retrieving Alert Label");
            }

            return labels;
        }

        /// <summary>
        /// Returns the first label with this productType and profileId in any barrier. It returns
        /// null when none exists or the query throws.
        /// </summary>
        public static Label GetProductLabel(int productType, int profileId)
        {
            try
            {
                var conjunction = Restrictions.And(
                Restrictions.Eq("productType", productType),
                Restrictions.Eq("profileId", profileId));
                return DBService.FetchDatabaseItems<Label>(conjunction).FirstOrDefault(); ;
            }
            catch (Exception any)
            {
                Log.Exception(any, "");
            }

            return null;
        }

        /// <summary>
        /// Labels need no setup and always report success.
        /// </summary>
        public override bool InitialSetup(object obj, bool isClone = false)
        {
            return true;
        }

        /// <summary>
        /// Labels change nothing in their source object and return it as given.
        /// </summary>
        public override object UpdateSourceDependency(object sourceObject)
        {
            return sourceObject;
        }

        /// <summary>
        /// Adds or removes the label for each ProductLabelMask value whose bits are all present in
        /// featureMask. For example, with values 1, 2 and 4 and featureMask 5, values 1 and 4 are
        /// used. A failure is logged with the label's JSON.
        /// </summary>
        private static void CheckAndAddOrRemoveLabelEnumConfig(Label label, bool doRemove = false)
        {
            try
            {
                foreach (ProductLabelMask value in Enum.GetValues(typeof(ProductLabelMask)))
                {
                    if ((label.featureMask & (int)value) == (int)value)
                        AddOrRemoveLabelEnumConfig(label, value, doRemove);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unabel to add label to enum config '" + label.ToJsonString() + "'");
            }
        }

        /// <summary>
        /// Builds the enum entry with label.name as both value and name. The enum name is
        /// "{mask}Label{id}". Global labels repeat this for every microservice id, and the others
        /// use productType, so productType 3 with mask Foo gives "FooLabel3".
        /// </summary>
        private static void AddOrRemoveLabelEnumConfig(Label item, ProductLabelMask mask, bool doRemove)
        {
            EnumConfig enumObject = new EnumConfig();
            enumObject.value = item.name;
            enumObject.name = item.name;
            enumObject.displayName = item.displayName;
            enumObject.color = item.color;
            if (item.isGlobal)
            {
                foreach (int microserviceId in MicroserviceConfigCache.GetAllMicroserviceIds())
                {
                    if (doRemove)
                        CommonEnums.Remove($"{mask}Label{microserviceId}", enumObject);
                    else
                        CommonEnums.Add($"{mask}Label{microserviceId}", enumObject);

                    // Only non-default labels are recorded. Defaults reach the static data cache
                    // by some other means than UpdateCustomLabelsInCache.
                    if (!item.isDefault)
                        updatedEnumConfigNames.Add($"{mask}Label{microserviceId}");
                }
            }
            else
            {
                if (doRemove)
                    CommonEnums.Remove($"{mask}Label{item.productType}", enumObject);
                else
                    CommonEnums.Add($"{mask}Label{item.productType}", enumObject);

                if (!item.isDefault)
                    updatedEnumConfigNames.Add($"{mask}Label{item.productType}");
            }

        }

        /// <summary>
        /// Walks staticDataCache["enums"]["enums"]["common"] and the matching
        /// ["enumsInfo"]["common"] node, then overwrites each recorded enum name with its current
        /// CommonEnums data, or null if the enum no longer exists.
        /// </summary>
        public static void UpdateCustomLabelsInCache(Dictionary<string, object> staticDataCache)
        {
            try
            {
                if (updatedEnumConfigNames.Count > 0 && staticDataCache.ContainsKey("enums"))
                {
                    Dictionary<string, object> allEnumsDic = (Dictionary<string, object>)staticDataCache["enums"];
                    if (allEnumsDic is not null && allEnumsDic.ContainsKey("enums"))
                    {
                        Dictionary<string, object> enums = (Dictionary<string, object>)allEnumsDic["enums"];
                        // The enumsInfo key is not checked, so a missing one throws
                        // KeyNotFoundException. That exception is logged and the recorded names
                        // are kept for the next call.
                        Dictionary<string, object> enumsInfo = (Dictionary<string, object>)allEnumsDic["enumsInfo"];
                        if (enums is not null && enums.ContainsKey("common"))
                        {
                            Dictionary<string, object> commonParentNodeItems = (Dictionary<string, object>)enums["common"];
                            Dictionary<string, object> commonParentNodeItemsInfo = (Dictionary<string, object>)enumsInfo["common"];
                            if (commonParentNodeItems is not null && commonParentNodeItemsInfo is not null)
                            {
                                foreach (var lablesKey in updatedEnumConfigNames)
                                {
                                    commonParentNodeItems[lablesKey] = CommonEnums.enumsByEnumName.ContainsKey(lablesKey) ? CommonEnums.enumsByEnumName[lablesKey] : null;
                                    commonParentNodeItemsInfo[lablesKey] = CommonEnums.enumsObjectByEnumName.ContainsKey(lablesKey) ? CommonEnums.enumsObjectByEnumName[lablesKey] : null;
                                }
                                // The set is cleared only after both common nodes were found and
                                // updated, so each later call pushes only newer changes.
                                updatedEnumConfigNames = new HashSet<string>();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// Returns the boxed insert result for a Label, or null for any other object. Enum entries
        /// are added whenever Insert does not throw, whatever its result.
        /// </summary>
        public override object Insert(object obj)
        {
            if (obj is Label)
            {
                var label = (Label)obj;
                bool rs = false;
                try
                {
                    rs = DBService.Insert(label);
                    CheckAndAddOrRemoveLabelEnumConfig(label);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Exception in Inserting Label");
                }
                return rs;
            }

            return null;
        }

        /// <summary>
        /// Renames the label in every object that uses it, then saves the label and moves its enum
        /// entries. It returns false for non-Label input or when an exception is logged.
        /// </summary>
        public override object Update(object obj)
        {
            if (obj is Label)
            {
                var labelObj = (Label)obj;
                // Fetched by the composite key before DBService.Update, so it still holds the
                // stored displayName, featureMask and productType that the rename and enum removal
                // need.
                Label oldLabel = DBService.FetchDatabaseItems<Label>(Restrictions.And(Restrictions.Eq("barrierId", labelObj.barrierId), Restrictions.Eq("profileId", labelObj.profileId))).FirstOrDefault();
                var rs = false;
                try
                {
                    if (labelObj is not null)
                    {
                        Dictionary<string, Dictionary<string, List<object>>> usageData
                            = ObjectUsageMonitoringDataProvider.GetUsedOnObjects(labelObj);

                        if (usageData is not null)
                        {
                            foreach (var objectClass in usageData)
                            {
                                foreach (var usageId in objectClass.Value)
                                {
                                    foreach (object usedOnObject in usageId.Value)
                                    {
                                        string objectClassName = objectClass.Key;
                                        // The registered getter for the using object's type yields
                                        // that object's comma-joined label string.
                                        string usedAreaLabels = (string)GetLabelStrFunctionMethodInfo(objectClassName)
                                                .Invoke(null, new object[] { usedOnObject });

                                        List<string> updatedLabel = new List<string>();
                                        // Replaces only exact matches of the old name. For
                                        // example, renaming Red to Crimson turns "Red,Blue" into
                                        // "Crimson,Blue", while "Reddish" is left as it is.
                                        usedAreaLabels.Split(',').ForEach(label =>
                                        {
                                            if (label.Equals(oldLabel.displayName))
                                            {
                                                updatedLabel.Add(labelObj.displayName);
                                            }
                                            else
                                            {
                                                updatedLabel.Add(label);
                                            }
                                        });

                                        usedAreaLabels = string.Join(",", updatedLabel);

                                        // Writes the rewritten string back through the registered
                                        // setter. The usage tracks themselves are left unchanged.
                                        UpdateLabelStrActionMethodInfo(objectClassName).Invoke(null,
                                            new object[] { usedOnObject, usedAreaLabels });
                                    }
                                }
                            }
                        }

                        rs = DBService.Update(labelObj);
                        // Old entries are removed before the new ones are added, so a change of
                        // mask, scope or name moves the enum entries. An unchanged label is
                        // removed and then re-added.
                        CheckAndAddOrRemoveLabelEnumConfig(oldLabel, doRemove: true);
                        CheckAndAddOrRemoveLabelEnumConfig(labelObj);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, "Exception in updating Alert Label");
                }

                return rs;
            }

            return false;
        }


        /// <summary>
        /// Resolves the registered getter for a type name. It returns null when nothing is cached
        /// or the type was never registered.
        /// </summary>
        public static MethodInfo GetLabelStrFunctionMethodInfo(string objectClassName)
        {
            Dictionary<string, Dictionary<string, string>> callBacksDic = CacheManager.Get<Dictionary<string, Dictionary<string, string>>>(callBacksCacheKey);
            if (callBacksDic is not null)
            {
                string className = callBacksDic.ContainsKey(objectClassName) ? callBacksDic[objectClassName]["getLabelStrFunctionClass"] : null;
                if (className is not null)
                {
                    // The class comes from ExcelLoader's name lookup, and the method is found by
                    // name among public static and instance members.
                    Type classType = ExcelLoader.GetBaseTypeFromClassName(className);
                    string methodName = callBacksDic[objectClassName]["getLabelStrFunction"];
                    return classType.GetMethod(methodName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                }
            }

            return null;
        }

        /// <summary>
        /// Resolves the registered setter the same way, returning null under the same conditions.
        /// </summary>
        public static MethodInfo UpdateLabelStrActionMethodInfo(string objectClassName)
        {
            Dictionary<string, Dictionary<string, string>> callBacksDic = CacheManager.Get<Dictionary<string, Dictionary<string, string>>>(callBacksCacheKey);
            if (callBacksDic is not null)
            {
                string className = callBacksDic.ContainsKey(objectClassName) ? callBacksDic[objectClassName]["updateLabelStrActionClass"] : null;
                if (className is not null)
                {
                    Type classType = ExcelLoader.GetBaseTypeFromClassName(className);
                    string methodName = callBacksDic[objectClassName]["updateLabelStrAction"];
                    return classType.GetMethod(methodName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                }
            }

            return null;
        }




        /// <summary>
        /// Removes a deleted label's display name from every object using it and drops each usage
        /// record. For example, "Red,Blue" becomes "Blue" and "Red" becomes an empty string. It
        /// returns false only when an exception is logged, and true for non-Label input.
        /// </summary>
        public override bool DeleteDependencies(object deletedObject)
        {
            if (deletedObject is Label)
            {
                try
                {
                    Label deletedLabel = (Label)deletedObject;

                    Dictionary<string, Dictionary<string, List<object>>> usageData
                        = ObjectUsageMonitoringDataProvider.GetUsedOnObjects(deletedLabel);

                    if (usageData is not null)
                    {
                        foreach (var objectClass in usageData)
                        {
                            foreach (var usageId in objectClass.Value)
                            {
                                foreach (object usedOnObject in usageId.Value)
                                {
                                    string objectClassName = objectClass.Key;
                                    string usedAreaLabels = (string)GetLabelStrFunctionMethodInfo(objectClassName)
                                            .Invoke(null, new object[] { usedOnObject });

                                    List<string> updatedLabel = new List<string>();
                                    usedAreaLabels.Split(',').ForEach(label =>
                                    {
                                        if (!label.Equals(deletedLabel.displayName))
                                        {
                                            updatedLabel.Add(label);
                                        }
                                    });

                                    usedAreaLabels = String.Join(",", updatedLabel);

                                    UpdateLabelStrActionMethodInfo(objectClassName).Invoke(null, new object[] { usedOnObject, usedAreaLabels });

                                    // The usage record is dropped per object after its string is
                                    // rewritten.
                                    ObjectUsageMonitoringOperations.UpdateObjectUsageMonitoring(deletedLabel, usedOnObject, ChangeType.Removed);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Labels support no single-property updates and always report false.
        /// </summary>
        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            return false;
        }

        /// <summary>
        /// Only barrierId and profileId decide equality; other fields such as name or displayName
        /// are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Label)
            {
                Label o = (Label)obj;
                return o?.profileId == profileId && o?.barrierId == barrierId;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The hash is that of "barrierId|profileId", for example "1|42", so equal labels hash
            // alike.
            var ids = new List<object>() { barrierId, profileId };
            return string.Join("|", ids).GetHashCode();
        }
        #endregion
    }

    /// <summary>
    /// NHibernate mapping with a composite id of barrierId and profileId. usedModulesAndIds is
    /// stored in a JSON column.
    /// </summary>
    public class LabelMap : ClassMapping<Label>
    {
        public LabelMap()
        {
            ComposedId(map =>
            {
                map.Property<int>(x => x.barrierId);
                map.Property<int>(x => x.profileId);
            });
            Property<int>(x => x.productType);
            Property<bool>(x => x.isGlobal);
            Property<long>(x => x.featureMask);
            Property<string>(x => x.name);
            Property<string>(x => x.displayName);
            Property<string>(x => x.color);
            Property<bool>(x => x.isDefault);

            Property<int>(x => x.version);
            Property<int>(x => x.draftId);
            Property<bool>(x => x.isDraft);
            Property<bool>(x => x.hasDraft);
            Property<bool>(x => x.isLatestVersion);
            Property<bool>(x => x.isVersionNeeded);

            Property<long>(x => x.createdBy);
            Property<DateTime>(x => x.creationTime);
            Property<DateTime>(x => x.updateTime);

            Property(x => x.usedModulesAndIds, map =>
            {
                map.Type<JsonType<Dictionary<SubModulesEnum, HashSet<int>>>>();
                map.Column(col => col.SqlType("json"));
            });
        }
    }
}
