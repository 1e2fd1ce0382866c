using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.IntelligentPersistentMappingEngine.Sources;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using AppSettings = Zalmevan.ProductCore.AppEnvironment.AppSettings;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues
{
    public class GlobalAttributeValue : ICustomAttributeValue
    {

        /// <summary>
        /// cachedResult must be the Attributes that isCustomValueAttribute returned as its result.
        /// If it is null, the attributeId read below throws.
        /// </summary>
        public object getUniqueValuesInColumn(int pageNumber, int pageSize, string searchString, Attributes attInfo, int reportId, object cachedResult = null)
        {
            List<ReportRule> rules = new List<ReportRule>();
            Attributes globalAttribute = (Attributes)cachedResult;
            Log.Info("The global persisitant model " + globalAttribute?.persistentModel);
            int attributeId = globalAttribute.attributeId;
            string persistentModel = globalAttribute.persistentModel;
            // Filters are looked up with the caller's reportId. This must stay before the next
            // line, which replaces reportId with the global report's id.
            rules.AddRange(getSupportedFilters(reportId, GlobalAttributeReference.getGlobalPersistantModelForIdenfier(globalAttribute.globalIdentifier.First())));
            // This is -1 when the global persistent model is not in PersistentModelInfo.
            reportId = getGlobalReportIdForPersistantModel(persistentModel);
            // The same remap is done in isCustomValueAttribute. Keep both in step so the access
            // check and this query use the same report.
            if (reportId == 30101)
            {
                reportId = 34475;
            }
            // The search rule goes on the global attribute id and is added after the supported
            // filters.
            rules.Add(ReportRule.CreateReportRule(attributeId, 19, searchString));
            object uniqueValues = ReportHelper.GetUniqueValueInColumn(pageNumber, pageSize, rules, attributeId, reportId, persistentModel, "row");
            /*
             * if key attribute == email id , then the query will be within select clause like select lower(email) from user , 
             * there would be many null values due to the above reason , instead of create label based on values in all cases , 
             * user can mention inthe attribute config to not create a label and go with just email alone .
             * addition of the key word isLower condition to check the label 'VALUE' (ex : label : ToLower ,VALUE) , 
             * if user provides the condition then it would apply the label accordingly
             */
            if (uniqueValues != null && attInfo != null && attInfo.attributeSettings != null && attInfo.attributeSettings.ContainsKey("CustomSettings") && attInfo.attributeSettings["CustomSettings"] != null && ((dynamic)attInfo.attributeSettings["CustomSettings"]).ContainsKey("isLower"))
            {

                try
                {
                    // The result is typed as object, so it is reached through dynamic. A result
                    // without Items or RawItems throws at run time, and that is caught below.
                    dynamic tableObject = uniqueValues;
                    if (tableObject.Items != null)
                    {

                        for (int rowCount = 0; rowCount < tableObject.Items.Count; rowCount++)
                        {
                            tableObject.Items[rowCount] = tableObject.Items[rowCount].ToLower();
                            // RawItems may be shorter than Items. Only the rows present in both
                            // are lowered.
                            if (tableObject.RawItems != null && tableObject.RawItems.Count > rowCount)
                            {
                                tableObject.RawItems[rowCount] = tableObject.RawItems[rowCount].ToLower();
                            }


                        }
                    }
                }
                catch (Exception ex)
                {
                    // The values are returned anyway. If a failure happens partway, the earlier
                    // rows are already lowered.
                    Log.Exception(ex);
                }


            }
            return uniqueValues;
        }




        /// <summary>
        /// Returns the main report of a persistent model, or -1 when the model is unknown.
        /// </summary>
        public static int getGlobalReportIdForPersistantModel(string persistentModelName)
        {
            if (PersistentModelInfo.Items.ContainsKey(persistentModelName))
            {
                return PersistentModelInfo.Items[persistentModelName].mainReport;
            }
            else
            {
                return -1;
            }
        }


        /// <summary>
        /// The override sets are static and shared by every caller. Loading only adds entries and
        /// never clears them, so loading twice keeps the old rows.
        /// </summary>
        public class GlobalAttributesOverrideCache
        {

            private static Dictionary<int, HashSet<int>> reportAndAttributeLevelOverides = new Dictionary<int, HashSet<int>>(); // Override at report and attribute level
            private static HashSet<int> reportlevelOverrides = new HashSet<int>(); //Override at the report level (everything in the report will not fetch the global attribute values)
            private static HashSet<int> AttributeLevelOverides = new HashSet<int>(); //Override at the Attribute (if this attribute is present then it will not fetch the global attribute value) 
            private static HashSet<string> persitentModelLevelOverides = new HashSet<string>(); //Override at pesistent model level (if the persistent model is present then override)

            public int overrideByReportId { get; set; }
            public int overriderByAttributeId { get; set; }

            public string overidebyPersistentModelName { get; set; }

            public static void LoadGlobalAttributesOverrideCache(string fileLocation)
            {
                ExcelLoader.LoadExcelSheet1<GlobalAttributesOverrideCache>(fileLocation, "GlobalAttributesOverrideCache", globalAttributesOverrideCache =>
                {
                    // Each sheet row lands in exactly one set, by the first branch that matches.
                    // Zero means an id is unset. A row with a report id or an attribute id never
                    // registers its persistent model name.
                    if (globalAttributesOverrideCache.overrideByReportId != 0 && globalAttributesOverrideCache.overriderByAttributeId != 0)
                    {
                        if (!reportAndAttributeLevelOverides.ContainsKey(globalAttributesOverrideCache.overrideByReportId)) reportAndAttributeLevelOverides[globalAttributesOverrideCache.overrideByReportId] = new HashSet<int>();
                        reportAndAttributeLevelOverides[globalAttributesOverrideCache.overrideByReportId].Add(globalAttributesOverrideCache.overriderByAttributeId);
                    }
                    else if (globalAttributesOverrideCache.overrideByReportId != 0)
                    {
                        reportlevelOverrides.Add(globalAttributesOverrideCache.overrideByReportId);
                    }
                    else if (globalAttributesOverrideCache.overriderByAttributeId != 0)
                    {
                        AttributeLevelOverides.Add(globalAttributesOverrideCache.overriderByAttributeId);
                    }
                    else if (!globalAttributesOverrideCache.overidebyPersistentModelName.IsNullOrEmpty())
                    {
                        persitentModelLevelOverides.Add(globalAttributesOverrideCache.overidebyPersistentModelName);
                    }

                    return true;
                });
            }

            /// <summary>
            /// Returns true when any level matches: the report's persistent model, the report, the
            /// attribute, or the report and attribute pair.
            /// </summary>
            public static bool overrideGlobalAttributeValues(int reportId, int attributeId)
            {
                if (persitentModelLevelOverides.Contains(ReportConfigCache.Get(reportId).persistentModel) || reportlevelOverrides.Contains(reportId) || AttributeLevelOverides.Contains(attributeId) || (reportAndAttributeLevelOverides.ContainsKey(reportId) && reportAndAttributeLevelOverides[reportId].Contains(attributeId)))
                {
                    return true;
                }
                return false;

            }
        }

        /// <summary>
        /// check if the master global value exists for the global attribute reference
        /// </summary>
        /// <param name="attribute"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool isCustomValueAttribute(Attributes attribute, out object result, int? reportId, string persistantModel = "")
        {
            // result stays null on every path that returns false.
            result = null;
            try
            {
                // When no persistent model is passed, reportId must have a value. A null reportId
                // throws here, and the method returns false through the catch.
                if (persistantModel.IsNullOrEmpty() || persistantModel.IsNullOrWhiteSpace())
                {
                    persistantModel = ReportConfigCache.Get(reportId.Value).persistentModel;
                }
                //Get all the attributes info, there is a chance that we will miss saveGlobalInfo on the attributeInfo which could be saved in the constructor, so in order to check the entire attribute information , we shall go to attributecache and retrieve the info 
                Attributes attributeInfo = AttributesCache.GetAttributeInfo(persistantModel, attribute.attributeId);

                // Three things must hold: the attribute has global identifiers, it is not
                // overridden, and none of its identifiers maps to the current model. The last
                // condition means the attribute is not already in its own master model.
                // reportId.Value is needed here even when a model name was passed.
                if (attributeInfo.globalIdentifier?.Count > 0 && !GlobalAttributesOverrideCache.overrideGlobalAttributeValues(reportId.Value, attribute.attributeId) && attributeInfo.globalIdentifier.Where(x => GlobalAttributeReference.getGlobalPersistantModelForIdenfier(x) != null && GlobalAttributeReference.getGlobalPersistantModelForIdenfier(x).FullName.Equals(persistantModel)).Count() == 0)
                {
                    //If the current persistent model is aggregate or if the attribute is not the primary key for the current persistent model then business logic to check the global attributes will be executed
                    if (IntermediateViewTrackerCache.IsAggregatePersistentModel(persistantModel) || !isPrimaryKeyColumn(attributeInfo, persistantModel))
                    {
                        //Going through all the global identifiers
                        foreach (string identifier in attributeInfo.globalIdentifier)
                        {
                            //Get the attribute info for the global identifier
                            Attributes globalAttributeInfo = GlobalAttributeReference.getAttributeInfoForGlobalIdenfier(identifier);
                            //Get the global report based on the global perisistant model name
                            int globalReportId = getGlobalReportIdForPersistantModel(globalAttributeInfo.persistentModel);
                            // Same remap as in getUniqueValuesInColumn, which queries the report
                            // chosen here.
                            if (globalReportId == 30101)
                            {
                                globalReportId = 34475;
                            }
                            //Check if the user has all the permissions required for the global report
                            if (globalAttributeInfo != null && ReportAccessVerifier.Verify(globalReportId) && checkDelegation(reportId.Value, GlobalAttributeReference.getGlobalPersistantModelForIdenfier(identifier)) && !checkShareSamePrimaryKey(globalAttributeInfo, GlobalAttributeReference.getGlobalPersistantModelForIdenfier(identifier).FullName, persistantModel, attributeInfo))
                            {
                                result = globalAttributeInfo; //When the global attribute is found then result is set with the global attrbiute info and the method terminates
                                return true;
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }


        public static bool checkShareSamePrimaryKey(Attributes globalAttributeInfo, string globalPersistantModel, string persistantModel, Attributes attributeInfo)
        {
            // The tenant id identifier is left out of both key lists. So a shared tenant key alone
            // never counts as a common key.
            string tenantIdIdentifier = DelegationManager.GetDelegationControl(AppSettings.DelegationControlTenantId(DelegationContext.GetCurrentContext().scopeData.id)).delegationPropIds.First();

            Type globalType = ReportConfigCache.GetPersistentModelType(globalPersistantModel);
            Type localType = ReportConfigCache.GetPersistentModelType(persistantModel);

            string[] globalPrimaryKeys = PersistentManager.NHibernatePersistentManager.GetIdProperties(globalType);
            string[] localPrimaryKeys = PersistentManager.NHibernatePersistentManager.GetIdProperties(localType);

            List<string> globalKeysList = new List<string>();


            foreach (String key in globalPrimaryKeys)
            {
                // Key properties with no attribute info or no global identifiers add nothing.
                List<string> keyIdentifier = AttributesCache.GetAttributeInfo(globalPersistantModel, key, false)?.globalIdentifier;
                if (keyIdentifier != null && keyIdentifier.Count() > 0) globalKeysList.AddRange(keyIdentifier.Where(x => !x.Equals(tenantIdIdentifier, StringComparison.OrdinalIgnoreCase)));
            }

            List<string> localKeysList = new List<string>();

            foreach (String key in localPrimaryKeys)
            {
                List<string> keyIdentifier = AttributesCache.GetAttributeInfo(persistantModel, key, false)?.globalIdentifier;
                if (keyIdentifier != null && keyIdentifier.Count() > 0) localKeysList.AddRange(keyIdentifier.Where(x => !x.Equals(tenantIdIdentifier, StringComparison.OrdinalIgnoreCase)));
            }


            // Verify if there is any commonalities in the primary key attribute, if yes, then resolve those names.
            for (int i = 0; i < localKeysList.Count; i++)
            {
                if (globalKeysList.Contains(localKeysList[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check if user is allowed to see the global attataches to the global report
        /// </summary>
        /// <param name="reportId"></param>
        /// <param name="globalPersistantModelType"></param>
        public static bool checkDelegation(int reportId, Type globalPersistantModelType)
        {
            // When there is no context, or the scope is not a user scope, access is allowed.
            bool isValid = true;

            Type localPersistantModelType = ReportConfigCache.Get(reportId).classType;

            DelegationContext currentUser = DelegationContext.GetCurrentContext();
            if (currentUser != null && currentUser.isUserScope)
            {
                long userId = currentUser.userId;


                // A context with no user is treated as not a super admin.
                bool isConsideredForDelegation = currentUser?.user != null ? !currentUser.user.isSuperAdmin : true;

                // Access to both the local and the global model is required even for super admins.
                // Super admins only skip the control comparison below.
                if (!DelegationMapping.HasAccess(localPersistantModelType, userId) || !DelegationMapping.HasAccess(globalPersistantModelType, userId))
                {
                    return false;
                }
                else if (isConsideredForDelegation)
                {
                    List<DelegationControl> localDelegationControls = DelegationMapping.GetApplicableDelegationControlsForType(localPersistantModelType).ToList();
                    List<int> localDelegationControlIds = localDelegationControls.Select(s => s.id).ToList();
                    List<DelegationControl> globalDelegationControls = DelegationMapping.GetApplicableDelegationControlsForType(globalPersistantModelType).ToList();
                    List<int> globalDelegationControlIds = globalDelegationControls.Select(s => s.id).ToList();
                    bool isEqual = globalDelegationControlIds.SequenceEqual(localDelegationControlIds);
                    // This is the symmetric difference of the control ids. For example, local {1,
                    // 2} and global {2, 3} give {3, 1}.
                    var unCommonDelegationId = globalDelegationControlIds.Except(localDelegationControlIds).Concat(localDelegationControlIds.Except(globalDelegationControlIds));
                    var unCommonDelegationControl = localDelegationControls.Where(x => unCommonDelegationId.Contains(x.id)).Concat(globalDelegationControls.Where(x => unCommonDelegationId.Contains(x.id)));

                    if (unCommonDelegationId != null && unCommonDelegationId.Count() > 0)
                    {


                        // While impersonating, the impersonated delegation is used instead of the
                        // user's own rules.
                        var delegationProps = currentUser.impersonation.isSet ? currentUser.impersonation.delegation : DelegationRuleManager.Get(userId);
                        foreach (int unCommonDelegationIds in unCommonDelegationId)
                        {
                            if (delegationProps.ContainsKey(unCommonDelegationIds))
                            {
                                // Any profile under a control that only one side has denies
                                // access.
                                foreach (ManagementProfileDetail profile in delegationProps[unCommonDelegationIds])
                                {
                                    return false;
                                }
                            }
                        }

                        foreach (DelegationControl control in unCommonDelegationControl)
                        {
                            // A control that only one side has and that carries a filter rule also
                            // denies access.
                            if (!control.filterRule.IsNullOrEmpty())
                            {
                                return false;
                            }
                        }
                    }


                    // Access is allowed when both models have the same controls, or when the
                    // differing controls have no profiles and no filter rules.
                    return isValid;
                }
            }


            return isValid;
        }

        /// <summary>
        /// This method is used to retrieve the filters that restricts the results fetched in the global report 
        /// </summary>
        /// <param name="reportId"></param>
        /// <param name="globalPersistantType"></param>
        /// <returns></returns>
        public static List<ReportRule> getSupportedFilters(int reportId, Type globalPersistantType)
        {
            // If any step fails, the method logs and returns an empty list, because rules are only
            // added at the end.
            List<ReportRule> reportrules = new List<ReportRule>();
            try
            {
                // The filter keys are attribute names of the caller's report. They are mapped to
                // attribute names in the global model.
                Dictionary<string, List<object>> filters = ReportConfigCache.Get(reportId).filters;
                Type reportType = ReportConfigCache.Get(reportId).classType;
                Dictionary<string, List<object>> filterWithAttributeName = new Dictionary<string, List<object>>(); //Dictionary<Attribute Name ,List<filter Value>>
                //Get the attributes that has global attribute reference that matches with the global persistent model  
                List<Attributes> globalAttributeInPersistentModel = AttributesCache.GetAttributesesByIdMap(globalPersistantType.FullName).Values.Where(attribute => attribute.globalIdentifier?.Count > 0).ToList();
                if (filters?.Count > 0)
                {
                    foreach (KeyValuePair<string, List<object>> eachFilter in filters)
                    {
                        string attributeName = eachFilter.Key;
                        Attributes attributeInfo = AttributesCache.GetAttributeInfo(reportId, attributeName);
                        if (attributeInfo?.globalIdentifier?.Count > 0)
                        {
                            // A filter is carried over only when the two attributes share a global
                            // identifier.
                            IEnumerable<Attributes> globalAttributes = globalAttributeInPersistentModel.Where(attribute => attribute.globalIdentifier?.Where(x => attributeInfo.globalIdentifier.Contains(x))?.Count() > 0);
                            if (globalAttributes?.Count() > 0)
                            {
                                // Only the first matching global attribute gets the filter values.
                                // Values from several local filters that map to the same global
                                // attribute are merged into one list.
                                Attributes destAttribute = globalAttributes.First();
                                if (!filterWithAttributeName.ContainsKey(destAttribute.attributeName)) filterWithAttributeName[destAttribute.attributeName] = new List<object>();
                                filterWithAttributeName[destAttribute.attributeName].AddRange(eachFilter.Value);
                            }

                        }
                    }

                    // Only filters that found a match in the global model become rules. Filters
                    // that matched nothing are dropped.
                    if (filterWithAttributeName.Count > 0) reportrules.AddRange(CommonUtils.ConvertFitlersToReportRule(filterWithAttributeName, globalPersistantType.FullName));
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            
            return reportrules;
        }

        /// <summary>
        /// Check if the attribute primarily holds the primary key column in the persisrtentModel
        /// </summary>
        /// <param name="attributes"></param>
        /// <param name="persistentModel"></param>
        /// <returns></returns>
        public static bool isPrimaryKeyColumn(Attributes attributes, string persistentModel)
        {
            try
            {
                // Any failure, such as an unknown model type, returns false. That makes the
                // attribute count as a non-key column.
                string attributeName = attributes.attributeName;
                Type clazz = ReportConfigCache.GetPersistentModelType(persistentModel);
                string[] identityProperties = PersistentManager.NHibernatePersistentManager.GetIdProperties(clazz);
                bool temp = identityProperties.Contains(attributeName);
                return temp;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return false;
        }
    }
}
