/*
 * Loads management configuration from a spreadsheet into static caches, then runs configured
 * management functions by reflection and commits their work in a second step. Load reads the
 * sheets in a fixed order: classes first, attributes next, then functions, dynamic users,
 * dependency labels, additional info and account mappers, because later sheets resolve names
 * against earlier caches. A call to Execute opens a task sequence, checks dependency avoidance and
 * access, then gets or builds a class object cached in objectReference under a unique context id.
 * It composes the execution message, invokes the configured method on that object, and then calls
 * FinalExecute. FinalExecute calls each cached object's Execute method and empties the cache, so
 * objects built during one call do not carry over to the next. The dependency tracker, context
 * references and task context belong to the instance and are shared by every call made through it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.AccountManagement;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Enum;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Dependency;
using Zalmevan.ProductCore.Essentials.Mgmt.Input;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Zalmevan.ProductCore.Essentials.Office365Handler;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using Newtonsoft.Json;

using ValueType = Zalmevan.ProductCore.Essentials.Mgmt.Input.ValueType;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function
{
    public class FunctionManager : IDisposable
    {
        /// <summary>
        /// Pending class objects keyed by unique context id, in the form "ClassName|value|value".
        /// GetClassObjectReference fills this map, GetPreview reads it, and FinalExecute runs each
        /// entry and then replaces the whole map with an empty one.
        /// </summary>
        private Dictionary<string, object> objectReference = new Dictionary<string, object>();

        /// <summary>
        /// For each unique context id, the sequence ids that used the object (Item1) and the
        /// context dictionary filled when the object was built (Item2). FinalExecute does not reset
        /// this map, so it lasts as long as the instance.
        /// </summary>
        private Dictionary<string, Tuple<List<int>, Dictionary<string, object>>> contextReference = new Dictionary<string, Tuple<List<int>, Dictionary<string, object>>>();

        /// <summary>
        /// Objects already passed to VerifyClassObjectReference, grouped by class name and keyed by
        /// their hash code. Nothing else in this class clears it.
        /// </summary>
        private Dictionary<string, Dictionary<int, object>> objectReferenceByHash = new Dictionary<string, Dictionary<int, object>>();

        /// <summary>
        /// Captured once, when the instance is created. Several methods below call
        /// GetCurrentContext() again instead of using this field.
        /// </summary>
        private ManagementTaskContext managementTaskContext = ManagementTaskContext.GetCurrentContext();

        /// <summary>
        /// Records the dependency labels that executed functions generate, and answers the checks
        /// made before functions that must avoid them. UpdateDepedencyInstance can swap it for
        /// another tracker.
        /// </summary>
        private DependencyTracker dependencyTracker = new DependencyTracker();

        /// <summary>
        /// The sheet order matters. ManagementClassInfo must load before ManagementFunctionInfo and
        /// DynamicUser, because both resolve class names through ManagementClassInfo.Get.
        /// ManagementFunctionAttributes must load before ManagementFunctionInfo, because its cache
        /// is read by SetManagementFunctionAttributeDetails. Each row callback returns true for an
        /// accepted row and false for a rejected or failed one.
        /// </summary>
        public static void Load(ModulesEnum moduleId, int scopeType, string path, bool updateToDatabase, int serviceId = 0)
        {
            // This try block covers only the board section. A failure here is logged, and the
            // management sheets below still load.
            try
            {
                var microserviceInfo = MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(serviceId);

                // If no microservice matches serviceId, the whole board reload is skipped and the
                // method goes straight to the management sheets.
                if(microserviceInfo != null)
                {
                    int boardId = microserviceInfo.actionBoardId;
                
                    // updateToDatabase forces the reload. Otherwise the reload depends on
                    // hasFileChanged. The modified time is recorded only at the end of this block,
                    // so an exception before that point leaves it as it was.
                    if (updateToDatabase || AutomatedDataCollection.LocalUtil.hasFileChanged(path))
                    {
                        // These static ReportBoard fields are set before the cache load and the
                        // sheet read. UpdateBoardID starts as an empty list, so the count checked
                        // below reflects only this load.
                        ReportBoard.ReportBoard.serviceId = CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                        ReportBoard.ReportBoard.UpdateBoardID = new List<int>();
                        ReportBoard.ReportBoard.TempXlsLoaded = new Dictionary<int, Dictionary<int, ReportBoard.PersistentObjects.Board>>();
                        ReportBoard.ReportBoard.InitializingBoard = "managementFunctions";
                        ReportBoard.ReportBoard.LoadTableValueInCache(false);
                        ExcelLoader.LoadExcelSheet1<ReportBoard.PersistentObjects.Board>(path, "Board", (board) => ReportBoard.ReportBoard.loadedValueFromXls(board, moduleId, scopeType), optionalSheets: new List<string>() { "Board" });
                        ReportBoard.ReportBoard.CheckXlsChanges();
                        // The BoardTab and BoardCategory sheets are read only when UpdateBoardID
                        // holds at least one id after CheckXlsChanges.
                        if(ReportBoard.ReportBoard.UpdateBoardID.Count > 0) 
                        {
                            ReportBoard.ReportBoard.loadExternalReportBoardData<ReportBoard.PersistentObjects.BoardTab>(path, "BoardTab");
                            ReportBoard.ReportBoard.loadExternalReportBoardData<ReportBoard.PersistentObjects.BoardCategory>(path, "BoardCategory");
                        }
                        // Clears the marker that was set to "managementFunctions" before the board
                        // sheet was read.
                        ReportBoard.ReportBoard.InitializingBoard = "";
                        AutomatedDataCollection.LocalUtil.updateFileModifiedTime(path);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "ReportBoard initialization error- fileLocation " + path + " and sheetName:managementFunctions" , true);
            }

            // For each class row, this parses the required parameter groups and resolves the
            // public instance Execute and Get methods by reflection. FinalExecute later invokes
            // executeMethod on each pending object. The row is registered under both its class
            // name and its class id.
            ExcelLoader.LoadExcelSheet1<ManagementClassInfo>(path, "ManagementClassInfo", (managementClassInfo) =>
            {
                try
                {
                    managementClassInfo.requiredParams = ManagementClassInfo.ParseRequiredParams(managementClassInfo._requiredParams);
                    managementClassInfo.executeMethod = managementClassInfo.classRef.GetMethod("Execute", BindingFlags.Public | BindingFlags.Instance);
                    managementClassInfo.getMethod = managementClassInfo.classRef.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance);

                    // requiredParams is a list of groups. A missing value, or a single empty
                    // group, becomes no groups at all. The loop in GetUniqueContextId then never
                    // runs and returns null.
                    if (managementClassInfo.requiredParams == null || (managementClassInfo.requiredParams.Count == 1 && managementClassInfo.requiredParams[0].IsNullOrEmpty())) {
                        managementClassInfo.requiredParams = new List<List<string>>();
                    }

                    ManagementClassInfo.Add(managementClassInfo.className, managementClassInfo);
                    ManagementClassInfo.AddItemById(managementClassInfo.classId, managementClassInfo);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, managementClassInfo?.ToJsonString() ?? "");
                    return false;
                }
            });

            // Attribute rows are stored in a two-level cache: function id, then lower-cased global
            // identifier, then the row.
            ExcelLoader.LoadExcelSheet1<ManagementFunctionAttributes>(path, "ManagementFunctionAttributes", (managementFunctionAttribute) =>
            {
                try
                {
                    managementFunctionAttribute.globalIdentifier = managementFunctionAttribute.globalIdentifier.Trim().ToLower();

                    // A row with function id 0 or an empty identifier is still reported as
                    // accepted, but it is not cached. A later row with the same function id and
                    // identifier overwrites the earlier one.
                    if (managementFunctionAttribute.functionId != 0 && !managementFunctionAttribute.globalIdentifier.IsNullOrEmpty())
                    {
                        if (ManagementFunctionAttributes.MgmtFunctionAttributesCache.NotContainsKey(managementFunctionAttribute.functionId))
                        {
                            ManagementFunctionAttributes.MgmtFunctionAttributesCache[managementFunctionAttribute.functionId] = new Dictionary<string, ManagementFunctionAttributes>();
                        }

                        ManagementFunctionAttributes.MgmtFunctionAttributesCache[managementFunctionAttribute.functionId][managementFunctionAttribute.globalIdentifier] = managementFunctionAttribute;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, managementFunctionAttribute?.ToJsonString() ?? "");
                    return false;
                }
            });

            // Function rows name their method as "Class.Method". The class must already be
            // registered from the ManagementClassInfo sheet.
            ExcelLoader.LoadExcelSheet1<ManagementFunctionInfo>(path, "ManagementFunctionInfo", (managementFunctionInfo) =>
            {
                try
                {
                    // A name with no dot is logged and the row is rejected before anything else is
                    // read.
                    if (!managementFunctionInfo.functionName.Contains("."))
                    {
                        Log.Info("Incorrect method format, please check.");
                        return false;
                    }

                    // A negative id marks a back-link function. It is stored by id with its
                    // service id, then the row is rejected, so none of the clean-up below applies
                    // to it. Execute later sends it to BackLinkFunctionCall, which runs the
                    // function with the positive id. For example, id -12 runs function 12.
                    if (managementFunctionInfo.functionId < 0)
                    {
                        managementFunctionInfo.ServiceId = serviceId;
                        ManagementFunctionInfo.ItemsById.Add(managementFunctionInfo.functionId, managementFunctionInfo);
                        return false;
                    }

                    // Only the first two dot-separated parts are used. "A.B.C" gives class "A" and
                    // method "B".
                    string[] className_methodName = managementFunctionInfo.functionName.Split('.');
                    managementFunctionInfo.className = className_methodName[0];
                    string methodName = className_methodName[1];

                    // The class name must match a registered ManagementClassInfo exactly,
                    // including letter case. If it does not, the row is logged and rejected.
                    if (ManagementClassInfo.Get(managementFunctionInfo.className) == null)
                    {
                        Log.Info($"The specified className '{managementFunctionInfo.className}' not defined in '{"ManagementClassInfo"}' sheet. Please verify the letter's case also.");
                        return false;
                    }

                    // When no display name is given, one is built from the text after the last
                    // dot, split at its camel-case boundaries.
                    managementFunctionInfo.displayName = managementFunctionInfo.displayName.IsNullOrEmpty() ? StringUtil.CamelCaseToSpaceSeparated(managementFunctionInfo.functionName.Split('.').Last()) : managementFunctionInfo.displayName;
                    managementFunctionInfo.methodRef = ManagementClassInfo.Get(managementFunctionInfo.className).classRef.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                    
                    // As with class rows, a missing list or a single empty entry becomes an empty
                    // list. The entries are then trimmed and lower-cased so they match the
                    // lower-case keys used in the source and update dictionaries.
                    if (managementFunctionInfo.requiredParams == null || (managementFunctionInfo.requiredParams.Count == 1 && managementFunctionInfo.requiredParams[0].IsNullOrEmpty()))
                    {
                        managementFunctionInfo.requiredParams = new List<string>();
                    }

                    managementFunctionInfo.requiredParams = managementFunctionInfo.requiredParams.ConvertAll(s => s.Trim().ToLower());

                    if (managementFunctionInfo.propsToHide == null || (managementFunctionInfo.propsToHide.Count == 1 && managementFunctionInfo.propsToHide[0].IsNullOrEmpty()))
                    {
                        managementFunctionInfo.propsToHide = new List<string>();
                    }
                    managementFunctionInfo.propsToHide = managementFunctionInfo.propsToHide.ConvertAll(s => s.Trim().ToLower());

                    // Output parameters and supported inputs are only null-checked before trimming
                    // and lower-casing. A single empty entry stays as one empty string.
                    managementFunctionInfo.outputParams = managementFunctionInfo.outputParams ?? new List<string>();
                    managementFunctionInfo.outputParams = managementFunctionInfo.outputParams.ConvertAll(s => s.Trim().ToLower());

                    managementFunctionInfo.supportedInputs = managementFunctionInfo.supportedInputs ?? new List<string>();
                    managementFunctionInfo.supportedInputs = managementFunctionInfo.supportedInputs.ConvertAll(s => s.Trim().ToLower());

                    // A comma list such as "user:id, user:name" becomes ["user:id", "user:name"].
                    // When the cell is empty, defaultClassRequiredParam keeps its loaded value.
                    // For Create functions, GetUniqueContextId and MgmtAccessVerifier use this
                    // list instead of the class's own required groups.
                    if(!managementFunctionInfo._defaultClassRequiredParam.IsNullOrEmpty()) managementFunctionInfo.defaultClassRequiredParam = managementFunctionInfo._defaultClassRequiredParam.ToLower().Split(',').ToList().ConvertAll(s => s.Trim());
                    
                    managementFunctionInfo.moduleId = (int)moduleId;
                    managementFunctionInfo.ServiceId = serviceId;

                    // Both dictionaries are created empty before
                    // SetManagementFunctionAttributeDetails runs, so that call always receives
                    // non-null maps.
                    managementFunctionInfo.customAttributeName = new Dictionary<string, string>();
                    managementFunctionInfo.clientValueGetter = new Dictionary<string, List<string>>();

                    ManagementFunctionAttributes.SetManagementFunctionAttributeDetails(managementFunctionInfo);

                    ManagementFunctionInfo.Add(managementFunctionInfo);

                    // Only functions with a board category are put on the action board.
                    if (managementFunctionInfo.boardCategoryId != 0)
                    {
                        //Adding all the functionInfo to actionBoardItem except for Wrapper Action functions.
                        MgmtActionBoardItem.InsertBoardItem(managementFunctionInfo);

                        // Virtual actions are added only when there is exactly one required
                        // parameter and it is non-empty. ["user"] qualifies; ["user", "group"] and
                        // [] do not.
                        if(managementFunctionInfo.requiredParams != null && (managementFunctionInfo.requiredParams.Count == 1 && !managementFunctionInfo.requiredParams[0].IsNullOrEmpty()))
                        {
                            MgmtActionBoardItem.AddVirtualManagementActions(managementFunctionInfo);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, managementFunctionInfo?.ToJsonString() ?? "");
                    return false;
                }
            });

            // A dynamic user's globalRefId must contain ':'. Its optional "Class.Method" name is
            // resolved against the class cache, which is already filled at this point.
            ExcelLoader.LoadExcelSheet1<DynamicUser>(path, "DynamicUser", (dynamicUser) =>
            {
                try
                {
                    if (!dynamicUser.globalRefId.Contains(':'))
                    {
                        Log.Info("Incorrect GlobalRefId, Please check.");
                        return false;
                    }

                    if (dynamicUser.methodName != null)
                    {
                        string[] className_methodName = dynamicUser.methodName.Split('.');
                        dynamicUser.methodRef = ManagementClassInfo.Get(className_methodName[0]).classRef.GetMethod(className_methodName[1], BindingFlags.Public | BindingFlags.Instance);
                    }

                    DynamicUser.Add(dynamicUser);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, dynamicUser?.ToJsonString() ?? "");
                    return false;
                }
            });

            // Each row registers a dependency label together with its verify function and verify
            // time.
            ExcelLoader.LoadExcelSheet1<DependencyLabelConfig>(path, "DependencyLabelConfig", (dependencyConfig) =>
            {
                try
                {
                    DependencyTracker.Register(dependencyConfig.labelName, dependencyConfig.verifyFunction, dependencyConfig.timeToVerify);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, dependencyConfig?.ToJsonString() ?? "");
                    return false;
                }
            });

            // The four text fields are trimmed before the row is added. A null field throws, and
            // the catch rejects the row.
            ExcelLoader.LoadExcelSheet1<AdditionalInfo>(path, "AdditionalInfo", (additionalInfo) =>
            {
                try
                {
                    additionalInfo.itemName = additionalInfo.itemName.Trim();
                    additionalInfo.paramName = additionalInfo.paramName.Trim();
                    additionalInfo.displayName = additionalInfo.displayName.Trim();
                    additionalInfo.uniqueIdentifier = additionalInfo.uniqueIdentifier.Trim();

                    AdditionalInfo.Add(additionalInfo);

                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, additionalInfo?.ToJsonString() ?? "");
                    return false;
                }
            });

            // Mapper rows are stored as read. The sheet is passed in the optional sheet list.
            ExcelLoader.LoadExcelSheet1<AccountManagementFunctionMapper>(path, "AccountManagementFunctionMapper", (functionMapper) =>
            {
                try
                {
                    AccountManagementFunctionMapper.Put(functionMapper);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, functionMapper?.ToJsonString() ?? "");
                    return false;
                }
            },
            optionalSheets: new List<String>() { "AccountManagementFunctionMapper" });
        }

        /// <summary>
        /// Flattens a persistent-model object into a dictionary before delegating to the dictionary
        /// overload. For each global attribute key of the model type, it looks up the attribute's
        /// property name and reads that property through the cached property descriptors. The
        /// attribute key becomes the dictionary key.
        /// </summary>
        public bool Execute(string function, object source, string sourcePersistentModel, Dictionary<string, object> toUpdate, string nodeId)
        {
            Dictionary<string, object> sourceData = new Dictionary<string, object>();
            Type type = ReportConfigCache.persistentModelTypes[sourcePersistentModel];
            PropertyDescriptorCollection propertyDescriptorCollection = PropertyDescriptorCollectionCache.Get(type);

            foreach (var reportingAttribute in GlobalAttributeReference.Get(type))
            {
                Configurations.Attributes.Attributes attributes = Configurations.Attributes.AttributesCache.GetAttributeInfo(type.Name, reportingAttribute.Value);
                sourceData.Add(reportingAttribute.Key, propertyDescriptorCollection[attributes.attributeName].GetValue(source));
            }

            return this.Execute(function, sourceData, toUpdate, nodeId);
        }

        /// <summary>
        /// Chooses the persistent model type from the class's relatedPersistentModel. When that is
        /// unset, it falls back to the model found from the class name. Required parameters are the
        /// function's own parameters plus every class group, with duplicates removed.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> PrepareBacklinkSource(ManagementFunctionInfo managementFunctionInfo, List<Dictionary<string, object>> backlinkSourceData)
        {
            ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(managementFunctionInfo.className);
            var persistentModelType = managementClassInfo.relatedPersistentModel == null ? (MgmtActionBoardItem.recursivePersistentModelFromClassName(managementFunctionInfo.className) is string persMod ? ReportConfigCache.GetPersistentModelType(persMod) : null) : ReportConfigCache.GetPersistentModelType(managementClassInfo.relatedPersistentModel);

            HashSet<string> requiredParams = new HashSet<string>();
            requiredParams.UnionWith(managementFunctionInfo.requiredParams);
            foreach (List<string> paramList in managementClassInfo.requiredParams)
            {
                requiredParams.UnionWith(paramList);
            }

            // The model type is only known at run time, so the generic GetManagementClassData is
            // closed over that type by reflection and invoked statically.
            MethodInfo generic = typeof(FunctionManager).GetMethod(nameof(GetManagementClassData), BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(persistentModelType);
            dynamic result = generic.Invoke(null, new object[] { backlinkSourceData, requiredParams });
            return result;
        }

        /// <summary>
        /// Wraps the back-link rows in an InputDataSource. Initialize must run before Enumerate,
        /// which returns the rows limited to the required properties.
        /// </summary>
        public static IEnumerable<Dictionary<string, object>> GetManagementClassData<T>(List<Dictionary<string, object>> backlinkSourceData, HashSet<string> requiredProp) where T : class
        {
            var source = new InputDataSource(backlinkSourceData);
            source.Initialize<T>();

            var managementObjectRetriever = source.Enumerate<T>(requiredProp);

            return managementObjectRetriever;
        }

        /// <summary>
        /// Runs a back-link function by running its positive-id counterpart once for each target
        /// row held in toUpdate. The return value of each inner Execute is not used, so this method
        /// returns false only when an exception escapes.
        /// </summary>
        public bool BackLinkFunctionCall(ManagementFunctionInfo managementFunctionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, string nodeId = null, WorkflowNode nodeInfo = null)
        {
            try
            {
                ManagementFunctionInfo originalMethod = ManagementFunctionInfo.Get(managementFunctionInfo.functionId * -1);

                // Back-link rows skip the trimming and lower-casing done at load time, so the last
                // required parameter is trimmed here. It names the toUpdate key that holds the
                // target rows.
                string backlinkparam = managementFunctionInfo.requiredParams.Last().Trim();

                // A JSON round trip turns whatever object is stored under that key into a list of
                // dictionaries.
                List<Dictionary<string, object>> backlinkSourceData = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(toUpdate[backlinkparam].ToJsonString());
                
                var mgmtActionToCall = ManagementClassInfo.Get(originalMethod.className);

                var ManagementObjectRetriever = PrepareBacklinkSource(originalMethod, backlinkSourceData);

                Dictionary<string, object> inputData = new Dictionary<string, object>();

                // Resolves each input of the original method from sourceData. A parameter that
                // cannot be found is logged and left out. GetMethodParams, which reads these
                // inputs through inputData, then passes null for it.
                foreach (var param in originalMethod.requiredParams)
                {
                    var data = GetRecursiveData(sourceData, param, originalMethod.supportedInputs);
                    if (data == null)
                        Log.Error("Getting Input Data From BackLink Source Data is Not Found or Missing supportedInputs for :"+param);
                    else
                        inputData.Add(param, data);

                }

                // A new top-level sequence is opened only outside a workflow node. Each per-target
                // Execute below then opens its own sub-sequence, because isSubSequenceExecution is
                // true.
                if (nodeInfo == null)
                {
                    managementTaskContext.NewSequence(managementFunctionInfo.functionId.ToString(), managementFunctionInfo.displayName, 1);
                }
                managementTaskContext.UpdateExecutionMessageForExecutedAction(managementTaskContext.sequenceId, managementTaskContext.subSequenceId, "Action executed on the selected target. Please check below for more information.");

               
                foreach (var targetObject in ManagementObjectRetriever)
                {
                    Dictionary<string, object> sourceProps = new Dictionary<string, object>();
                    // Builds the source properties for one target row, then runs the original
                    // function against that target with the shared input data.
                    ManagementActionExecutor.GetCurrectSourceData(mgmtActionToCall, targetObject, sourceProps, mgmtActionToCall.className, originalMethod);

                    Execute(originalMethod.functionName, sourceProps, inputData, nodeId, nodeInfo, false, true);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Resolves a parameter from nested source data. The search order is the direct key, then
        /// any supported input present at this level, then nested dictionaries. Returns null when
        /// nothing matches.
        /// </summary>
        public object GetRecursiveData(Dictionary<string, object> sourceData, string param, List<string> supportedInputs = null)
        {
            if (sourceData.ContainsKey(param))
            {
                return sourceData[param];
            }
            else
            {
                // Returns the value converted from the first supported input found at this level.
                // For example, param "user:id" with supported input "user:email" present
                // transforms the email text using the attribute info for "user:id".
                if (supportedInputs != null)
                {
                    foreach (var input in supportedInputs)
                    {
                        if (sourceData.ContainsKey(input.ToLower()))
                        {
                            var attribute = ManagementObjectManager.GetInfo(param.ToLower());
                            Type persModelType = ReportConfigCache.GetPersistentModelType(attribute.persistentModel);
                            dynamic dataV = BaseSource.Transform(attribute, attribute.managementDataType, sourceData[input.ToLower()].ToString());
                            return dataV;
                        }

                    }

                }

                // Only values under keys without ':' are searched, and only when they are
                // dictionaries. The supported inputs are passed down to each nested level.
                foreach (var data in sourceData)
                {
                    if (!data.Key.Contains(":"))
                    {
                        if (data.Value is Dictionary<string, object> dataDict)
                        {
                            var returnedData = GetRecursiveData(dataDict, param, supportedInputs);
                            if (returnedData != null)
                                return returnedData;
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Discards the response, records 1 or 0 as the sequence response, and adds any warning
        /// message from the node.
        /// </summary>
        public bool Execute(string function, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, string nodeId = null, WorkflowNode nodeInfo = null, bool resolveDependency = false, bool isSubSequenceExecution = false, int revertMainActionId = 0)
        {
            bool isActionExecuted = Execute(function ,sourceData, toUpdate, out _, nodeId , nodeInfo, resolveDependency, isSubSequenceExecution, revertMainActionId);

            ManagementTaskContext taskContext = ManagementTaskContext.GetCurrentContext();
            taskContext.UpdateSequenceResponse(isActionExecuted ? 1 : 0);
            if (nodeInfo != null && !nodeInfo.warningMessage.IsNullOrEmpty()) taskContext.UpdateWarning(nodeInfo.warningMessage);

            return isActionExecuted;
        }

        /// <summary>
        /// Collects the dependency origins of a node's input parameters. ContextValue inputs go
        /// through GetDependenciesList. Dynamic inputs have their macros read from
        /// defaultSettings["dynamicValue"] in paramData. The returned list may contain duplicates.
        /// </summary>
        public List<string> GetInputDependency(List<string> dependencies, WorkflowNode nodeInfo)
        {
            Dictionary<string, InputFieldInfo> actionValues = nodeInfo.actionUnit?.inputParams;

            if (nodeInfo != null && actionValues != null)
            {
                foreach (var param in actionValues)
                {
                    InputFieldInfo inputInfo = param.Value;
                    if (inputInfo.valueType == ValueType.ContextValue && inputInfo.value != null)
                    {
                        dependencies = GetDependenciesList(dependencies, inputInfo.globalId, inputInfo.value);
                    }

                    else if (inputInfo.valueType == ValueType.Dynamic)
                    {
                        Dictionary<string, dynamic> paramData = inputInfo.paramData.DeserializeFromJson<Dictionary<string, dynamic>>();
                        Dictionary<string, dynamic> defaultSettings = (Dictionary<string, dynamic>)ManagementObjectManager.ConvertValueByType(typeof(Dictionary<string, dynamic>), paramData["defaultSettings"]);
                        string changedMacro = MacroRegexHandler.changeNestedMacroUnicodeToUnique((string)defaultSettings["dynamicValue"]);
                        MatchCollection matchList = MacroRegexHandler.globalMacroRegex.Matches(changedMacro);

                        if (matchList.Count > 0)
                        {
                            foreach (Match match in matchList)//pattern:- {[runtime:]managementFunction.ReturnValue:device_id{[nameOf boardtab]|[Validation]|}}
                            {
                                string strId = "";
                                string discMacro = MacroRegexHandler.DiscloseFromMacroUnicode(match.Value);
                                // For example,
                                // "runtime:managementFunction.ReturnValue:device_id|x" is split at
                                // its first ':' and then cut at '|'. That gives
                                // "managementFunction.ReturnValue:device_id", whose origins are
                                // then requested from the tracker.
                                if(discMacro.StartsWith("runtime:")) strId = discMacro.Split(new[] { ':' }, 2)[1].Split('|')[0];
                                else strId = discMacro.Split('|')[0];
                                dependencies = dependencies.Concat(dependencyTracker.getDependencyOrigin(strId)).ToList();
                            }
                        }
                    }
                }

            }
            return dependencies;
        }

        /// <summary>
        /// The main execution path. Its steps are: back-link routing, sequence setup, dependency
        /// avoidance, object-level access, object lookup, message composition, output mapping,
        /// parameter building, function-level access, invocation, commit through FinalExecute,
        /// copying created outputs back into sourceData, and recording generated dependencies. Any
        /// exception is logged and yields false.
        /// </summary>
        public bool Execute(string function, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, out object response, string nodeId = null, WorkflowNode nodeInfo = null, bool resolveDependency = false, bool isSubSequenceExecution = false, int revertMainActionId = 0)
        {
            response = null;

            try
            {
                ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get(function);
                ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(managementFunctionInfo.className);



                // The back-link check comes before any sequence is opened, because
                // BackLinkFunctionCall opens its own sequence and sub-sequences.
                if (managementFunctionInfo.functionId < 0) // If its a back link function
                {
                    return BackLinkFunctionCall(managementFunctionInfo, sourceData, toUpdate, nodeId, nodeInfo);//DONT MOVE Update Status ABOVE THIS.
                }


                // A non-zero revertMainActionId runs inside the current sequence. Otherwise a
                // sub-sequence is opened for per-target runs, and a new sequence only when there
                // is no workflow node.
                if (revertMainActionId == 0)
                {
                    if (isSubSequenceExecution)
                    {
                        managementTaskContext.NewSubSequence(false, false, managementFunctionInfo.functionId.ToString(), managementFunctionInfo.displayName, 1);
                    }
                    else
                    {
                        if(nodeInfo == null)
                            managementTaskContext.NewSequence(managementFunctionInfo.functionId.ToString(), managementFunctionInfo.displayName, 1, resolveDependency);
                    }
                } 

                if (managementFunctionInfo == null)
                {
                    Log.Error("The specified method is not found!");
                    return false;
                }

                // Records the class and function ids on the current sequence. The sequence is
                // marked revertable when a revert function is configured.
                managementTaskContext.UpdateSequenceActionDetails(managementClassInfo.classId, managementFunctionInfo.functionId);
                if (managementFunctionInfo.revertFunction != null) managementTaskContext.updateRevertable(true);

                // Dependency Avoidance control flow
                if (managementFunctionInfo.dependencyToBeAvoided != null && !resolveDependency)
                {
                    // Builds the list of labels to check. In a node, it takes input dependencies
                    // whose part before the first '.' equals the label, plus what
                    // CheckForDependency finds in the context parameters. Outside a node, it takes
                    // the label itself if the tracker has it. For example, label "userCreated"
                    // keeps input dependency "userCreated.n7".
                    string DependencyIdentifier = nodeInfo != null ? nodeInfo.id : managementFunctionInfo.functionId.ToString();
                    List<string> Dependency = new List<string>();

                    List<string> InputDependencies = new List<string>();
                    if (nodeInfo != null) InputDependencies = GetInputDependency(new List<string>(), nodeInfo);

                    foreach (string dependayToRemove in managementFunctionInfo.dependencyToBeAvoided)
                    {
                        //To remove from InputDependency
                        string dependency = null;
                        if (nodeInfo != null)
                        {
                            foreach (var removeInpDepend in InputDependencies)
                            {
                                if (removeInpDepend.Split(".").First() == dependayToRemove && !Dependency.Contains(removeInpDepend))
                                {
                                    Dependency.Add(removeInpDepend);
                                }
                            }

                            dependency = CheckForDependency(nodeInfo.actionUnit.contextParams, dependayToRemove, sourceData);
                        }
                        else if (dependencyTracker.VerifyPresence(dependayToRemove))
                        {
                            dependency = dependayToRemove;
                        }

                        if (dependency != null && !Dependency.Contains(dependency))
                        {
                            Dependency.Add(dependency);
                        }
                    }

                    // When the tracker holds the action back, true is returned without running it,
                    // so reordering treats the action as a success. The sequence has already been
                    // opened at this point.
                    if (dependencyTracker.Verify(Dependency, DependencyIdentifier, function, sourceData, toUpdate))
                    {
                        return true; //To prevent execution of Current Action So treated as Success for ReOrdering
                    }
                }

                // A function time of 0 falls back to the default time from ActionUnit.
                managementTaskContext.AddTimeSaved(managementFunctionInfo.timeSaved == 0 ? ActionUnit.timeSaved : managementFunctionInfo.timeSaved);

                // If the function is internal and method call is wrapped inside another method eg: Import.Import and its sub actions, the check is skipped. 
                // Another method wrapping another methodCall is expected to do the role check.
                if (!managementFunctionInfo.isAppFunction && !MgmtAccessVerifier(managementClassInfo, sourceData, managementFunctionInfo))
                {
                    // Object-level access has failed. MgmtAccessVerifier has already set the error
                    // message, so only the failed flag is set here.
                    ManagementTaskContext.GetCurrentContext().UpdateFailedTask(true);
                    return false;
                }

                object classObjReference = GetClassObjectReference(managementClassInfo, sourceData, toUpdate, managementFunctionInfo);

                // The message is composed before the method is invoked, so it describes the
                // object's data before the change.
                FormAndUpdateExecutionMsg(managementFunctionInfo, classObjReference, sourceData, toUpdate);

                Dictionary<string, string> outputParams = new Dictionary<string, string>();

                // Each output parameter maps to the node id, or to its own name when there is no
                // node. Outputs ["user:id"] with node "n3" give {"user:id": "n3"}, and the value
                // is later read from outputParamValues under "n3|user:id". The map is set on the
                // object's public outputParams property when the object has one.
                if (!nodeId.IsNullOrEmpty())
                {
                    outputParams = managementFunctionInfo.outputParams.ToDictionary(key => key, value => nodeId);
                    PropertyInfo outputParamsProperty = classObjReference.GetType().GetProperty("outputParams");
                    if (outputParamsProperty != null)
                    {
                        outputParamsProperty.SetValue(classObjReference, outputParams);
                    }
                }
                else
                {
                    outputParams = managementFunctionInfo.outputParams.ToDictionary(key => key);
                    PropertyInfo outputParamsProperty = classObjReference.GetType().GetProperty("outputParams");
                    if (outputParamsProperty != null)
                    {
                        outputParamsProperty.SetValue(classObjReference, outputParams);
                    }
                }

                // Getting the parameters for corresponding method call
                List<object> parameters = GetMethodParams(managementFunctionInfo, sourceData, toUpdate);

                //if action is revert and revert main action is executed or the logged in user has permission for the particular managementFunctionInfo id,
                //then should be allowed to perform the action even if the user doesn't have permission for create for the particular managementClassInfo id.
                bool isRevertActionExecuted = (revertMainActionId != 0 && MgmtAccessVerifier(revertMainActionId));

                // The function-level check applies only outside nodes and to non-app functions. A
                // revert passes when the user may run the main action. The error message names the
                // main action when that revert check failed.
                if (nodeInfo == null && !managementFunctionInfo.isAppFunction &&
                        (!(isRevertActionExecuted || MgmtAccessVerifier(managementFunctionInfo.functionId))
                        || !SubDelAccessVerifier(managementClassInfo, sourceData, toUpdate, managementFunctionInfo.functionId)))
                {
                    ManagementTaskContext.GetCurrentContext().UpdateFailedTask(true);

                    string actionName = revertMainActionId != 0 && !isRevertActionExecuted ? ManagementFunctionInfo.Get(revertMainActionId).displayName : managementFunctionInfo.displayName;
                    ManagementTaskContext.GetCurrentContext().UpdateErrorMessage("Access denied because you don't have permission to perform the '" + actionName + "' action.");
                    return false;
                }

                // The invoked method works on the cached object. Its return value goes out through
                // response.
                response = managementFunctionInfo.methodRef.Invoke(classObjReference, parameters.ToArray());

                // To update only the actions which needs to be displayed on the Ongoingtask list
                if (nodeInfo != null && managementTaskContext.isCurrentNodeMainOne(nodeId) || 
                    nodeInfo == null && (managementTaskContext.executionProgress.subTaskDetail[managementTaskContext.subTaskId].displayName.IsNullOrEmpty()
                                        || managementTaskContext.executionProgress.subTaskDetail[managementTaskContext.subTaskId].displayId.IsNullOrEmpty()))
                {
                    // Display info is updated for the main node, or, outside nodes, while the
                    // current sub task still lacks a display name or id.
                    ManagementTaskContext.GetCurrentContext().updateDisplayInfo(classObjReference, sourceData, toUpdate);
                }

                bool isStrictMode = nodeInfo != null ? nodeInfo.isStrictMode : false;
                // Commits every pending object. In strict mode, the first failure stops the rest
                // and this call returns false.
                bool isFinallyExecuted = FinalExecute(isStrictMode);

                if (!isFinallyExecuted)
                    return false;

                // A Create function with outputs fails when the context holds no output values.
                // Otherwise each "node|param" value is copied into the caller's sourceData under
                // the parameter name, unless that name is already present.
                if (managementFunctionInfo.functionType == FunctionTypes.Create && managementFunctionInfo.outputParams != null && managementFunctionInfo.outputParams.Count > 0)
                {
                    if (ManagementTaskContext.GetCurrentContext().outputParamValues.IsNullOrEmpty())
                        return false;

                    Dictionary<string, object> outputResult = ManagementTaskContext.GetCurrentContext().outputParamValues;
                    foreach (var item in outputParams)
                    {
                        string ReturnParam = item.Value + "|" + item.Key;
                        if (sourceData.NotContainsKey(item.Key) && outputResult.ContainsKey(ReturnParam))
                        {
                            sourceData.Add(item.Key, outputResult[ReturnParam]);
                        }
                    }
                }

                if (managementFunctionInfo.dependencyToBeGenerated != null)
                {
                    // Labels come as a comma list. Inside a node each label is suffixed with "."
                    // and the node id, so "userCreated" in node n7 becomes "userCreated.n7". That
                    // matches the form checked during dependency avoidance and in
                    // CheckForDependency.
                    foreach (string Dependency in managementFunctionInfo.dependencyToBeGenerated.Split(','))
                    {
                        string trackerKey = nodeInfo != null ? Dependency + '.' + nodeInfo.id : Dependency;
                        dependencyTracker.Add(trackerKey, function, sourceData, toUpdate);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(function, sourceData.ToJsonString(), toUpdate.ToJsonString()));
                return false;
            }

        }

        /// <summary>
        /// Converts the input value by its global id. A List&lt;string&gt; adds the origins of each
        /// item's part before the first '|'. A string does the same for its single value. Any other
        /// type, or null, adds nothing.
        /// </summary>
        private List<string> GetDependenciesList(List<string> dependencies, string globalId, object inputValue)
        {
            object convertedValue = ManagementObjectManager.MgmtConvertPropertyToType(globalId, inputValue);

            List<string> convDependency = new List<string>();

            if (convertedValue != null)
            {
                if (convertedValue.GetType() == typeof(List<string>) && convertedValue is List<string> input)
                {
                    foreach (string dependVal in input)
                    {
                        convDependency.AddRange(dependencyTracker.getDependencyOrigin(dependVal.Split("|").First()));
                    }
                }
                else if (convertedValue.GetType() == typeof(string) && convertedValue is string input1)
                {
                    convDependency.AddRange(dependencyTracker.getDependencyOrigin(input1.Split("|").First()));
                }
            }
            return dependencies.Concat(convDependency).ToList();
        }

        /// <summary>
        /// Searches the context parameter tree for a tracked "label.nodeId" entry. The first pass
        /// runs only when sourceData has a global-identifier key, the parameter's function
        /// generates dependencies and belongs to the same class, and the tracker knows the node.
        /// The second pass recurses into nested parameters. Returns the first match found, or null.
        /// </summary>
        private string CheckForDependency(ActionUnit.ContextParam contextparam, string dependencyToCheck, Dictionary<string, object> sourceData)
        {
            ManagementFunctionInfo managementFunctionInfo = ManagementFunctionInfo.Get(contextparam.functionId);
            foreach (var data in sourceData)
            {
                if (ManagementObjectManager.IsGlobalIdentifier(data.Key) && !managementFunctionInfo.dependencyToBeGenerated.IsNullOrEmpty() && managementFunctionInfo.className.Equals(contextparam.className) && dependencyTracker.getDependencyOrigin(contextparam.nodeId).Count > 0)
                {
                    foreach (string Dependency in managementFunctionInfo.dependencyToBeGenerated.Split(",").ToList())
                    {
                        if (Dependency == dependencyToCheck)
                        {
                            string dependnode = Dependency + "." + contextparam.nodeId;
                            if (dependencyTracker.VerifyPresence(dependnode))
                            {
                                return dependnode;
                            }
                        }
                    }
                }
            }

            for (int index = 0; index < contextparam.paramsList.Count; index++)
            {
                var paramItem = contextparam.paramsList.ElementAt(index);
                var contextParamToPass = contextparam;

                // Only nested keys without ':' are followed. If a source key contains the
                // lower-case class name, sourceData is narrowed to that entry, and the narrowed
                // data carries into later iterations. Otherwise the nested value is read as a
                // ContextParam for the recursive call.
                if (!paramItem.Key.Contains(':') )
                {
                    ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(managementFunctionInfo.className);
                    string key = sourceData.Keys.FirstOrDefault(k => k.Contains(managementClassInfo.className.ToLower()));

                    if (key != null)
                    {
                        sourceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(sourceData[key].ToJsonString());
                    }
                    else
                    {
                        contextParamToPass = JsonConvert.DeserializeObject<ActionUnit.ContextParam>(paramItem.Value.ToJsonString());
                    }

                    string dependency = CheckForDependency(contextParamToPass, dependencyToCheck, sourceData);
                    if (dependency != null)
                    {
                        return dependency;
                    }
                }
            }
            return null;
        }


        // Message Composition Methods
        public void FormAndUpdateExecutionMsg(ManagementFunctionInfo managementFunctionInfo, object classObjReference, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            try
            {
                if (managementFunctionInfo.functionBehavior != "wrapper" && !managementFunctionInfo.executionMessage.IsNullOrEmpty())
                {
                    string? executionMsg = null;

                    Dictionary<string, object> combinedData = managementTaskContext.executionProgress.onGoingSubTask.currentExecutionLog.contextData;
                    // For Create and Restore, the context data is merged with toUpdate. On a key
                    // clash, the context value wins because it comes first in the concatenation.
                    if (managementFunctionInfo.functionType == FunctionTypes.Create || managementFunctionInfo.functionType == FunctionTypes.Restore)
                    {
                        combinedData = combinedData.Concat(toUpdate)
                                                .GroupBy(kvp => kvp.Key)
                                                .ToDictionary(kvp => kvp.Key, kvp => kvp.First().Value);
                        foreach (var execMessage in managementFunctionInfo.executionMessage.Split('|'))
                        {
                            executionMsg = ComposeExecutionMessage(execMessage, combinedData, new Regex(@"\[(.*?)\]"));

                            if (executionMsg != null)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Other function types add the object's current public properties with
                        // lower-cased names. A non-null type is passed so that missing
                        // placeholders use the type-based name lookup.
                        var jsonData = DeserializeToDictionary(managementTaskContext.GetCurrentObjectData(classObjReference));
                        var originalData = jsonData?.ToDictionary(kvp => kvp.Key.ToLower(), kvp => kvp.Value);
                        if(originalData != null)
                            combinedData = combinedData.Union(originalData).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        foreach (var execMessage in managementFunctionInfo.executionMessage.Split('|'))
                        {
                            executionMsg = ComposeExecutionMessage(execMessage, combinedData, new Regex(@"\[(.*?)\]"), originalData?.GetType());

                            if (executionMsg != null)
                            {
                                break;
                            }
                        }
                    }

                    // If every alternative fails, null is passed on as the message.
                    managementTaskContext.UpdateExecutionMessage(executionMsg);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

        }

        /// <summary>
        /// Builds the invoke arguments in the order of requiredParams. A name without ':' is a
        /// class name, resolved through the shared object cache, so it can return the same instance
        /// Execute is working on. A name with ':' is a global id read from toUpdate and converted,
        /// or null when absent.
        /// </summary>
        public List<object> GetMethodParams(ManagementFunctionInfo managementFunctionInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            List<object> parameters = new List<object>();
            foreach (string param in managementFunctionInfo.requiredParams)
            {
                try
                {
                    if (!param.Contains(":"))
                    {
                        ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(param);
                        parameters.Add(GetClassObjectReference(managementClassInfo, sourceData, toUpdate));
                    }
                    else
                    {
                        if (toUpdate.ContainsKey(param))
                            parameters.Add(ManagementObjectManager.ConvertPropertyToType(param, toUpdate[param]));
                        else
                        {
                            parameters.Add(null);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e, "Param:" + param);
                }
            }

            // Multi-property functions get one more argument: a dictionary of properties to
            // update. "DatabaseManagement.UpdateRecord" receives every toUpdate entry unconverted.
            // Other functions receive only the properties whose attribute names this function,
            // converted to their types.
            if (managementFunctionInfo.isMultiPropertySupported)
            {
                Dictionary<string, object> propertiesToBeUpdated = new Dictionary<string, object>();
                foreach (string propertyName in toUpdate.Keys.ToList())
                {
                    if (managementFunctionInfo.functionName.Equals("DatabaseManagement.UpdateRecord"))
                    {
                        propertiesToBeUpdated.Add(propertyName, toUpdate[propertyName]);
                    }
                    else
                    {
                        Configurations.Attributes.Attributes managementObject = ManagementObjectManager.GetInfo(propertyName);
                        if (managementObject.managementFunction == managementFunctionInfo.functionName)
                        {
                            propertiesToBeUpdated.Add(propertyName, ManagementObjectManager.ConvertPropertyToType(propertyName, toUpdate[propertyName]));
                        }
                    }

                }
                parameters.Add(propertiesToBeUpdated);
            }

            return parameters;
        }

        /// <summary>
        /// Replaces each "[key]" placeholder with its value, then evaluates dynamic values in the
        /// result. For example, "Deleted [group:name]" with group:name = "Sales" becomes "Deleted
        /// Sales". A string with no placeholders is returned unchanged. Any exception returns null,
        /// which makes the caller try the next alternative.
        /// </summary>
        public string? ComposeExecutionMessage(string inputString, Dictionary<string, object> neededProps, Regex separator, Type? type = null)
        {
            try
            {
                MatchCollection matches = separator.Matches(inputString);

                if (matches.Count > 0)
                {
                    foreach (Match match in matches)
                    {
                        string key = match.Groups[1].Value.ToLower();
                        string? value = null;
                         
                        // Keys are compared in lower case. The tenant id key is converted to an
                        // int and replaced by the tenant name.
                        if (neededProps.ContainsKey(key))
                        {
                            if(key.ToLower() == "O365.Tenant:Id".ToLower())
                            {
                                int Id = Convert.ToInt32(neededProps[key]);
                                value = Office365Connector.GetTenantName(Id);
                            }
                            else
                               value = neededProps[key].ToString();
                        }
                        else if (type != null)
                        {
                            key = ManagementObjectManager.GetPropertyNameForType(type, key)?.ToLower();
                            value = neededProps[key].ToString();
                        }

                        string pattern = Regex.Escape(match.Value);
                        // A key found nowhere leaves value null. Regex.Replace then throws on the
                        // null replacement, so this alternative yields null. Each match is escaped
                        // and replaced case-insensitively, and every value is also pushed as a
                        // context display name.
                        inputString = Regex.Replace(inputString, pattern, value, RegexOptions.IgnoreCase);

                        managementTaskContext.UpdateContextDisplayName(value);
                    }
                    inputString = DynamicValue.computeValue(null, inputString);
                }

                return inputString;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Object References
        public object GetClassObjectReference(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, ManagementFunctionInfo managementFunctionInfo = null)
        {
            if (managementClassInfo.isSuperAdminOnly && !DelegationContext.GetCurrentContext().user.isSuperAdmin)
                return null;

            string uniqueIdentifier = GetUniqueContextId(managementClassInfo, sourceData, toUpdate, managementFunctionInfo);

            // Reusing the same instance lets several functions in one execution act on one object
            // before FinalExecute commits it.
            if (objectReference.NotContainsKey(uniqueIdentifier))
            {
                Dictionary<string, object> objectContextRef = new Dictionary<string, object>();
                object classReference = ManagementClassInfo.PrepareObjectReference(managementClassInfo, sourceData, toUpdate, objectContextRef, managementFunctionInfo);

                objectReference.Add(uniqueIdentifier, classReference);

                if (contextReference.NotContainsKey(uniqueIdentifier))
                {
                    contextReference.Add(uniqueIdentifier, Tuple.Create(new List<int>(), objectContextRef));
                }
            }
            UpdateContextRef(contextReference[uniqueIdentifier]);
            ManagementTaskContext.GetCurrentContext()?.AddContextData(contextReference[uniqueIdentifier].Item2);
            return objectReference[uniqueIdentifier];
        }

        public void UpdateContextRef(Tuple<List<int>, Dictionary<string, object>> contextReference)
        {
            // Uses sequence id 0 when there is no current task context.
            int sequenceId = ManagementTaskContext.GetCurrentContext()?.sequenceId ?? 0;
            contextReference.Item1.Add(sequenceId);
        }
        
        /// <summary>
        /// Returns true when the same object, compared by hash code, was already seen for its
        /// class. Otherwise it records the object and returns false. It gets the object through
        /// GetClassObjectReference, so it can also build and cache it.
        /// </summary>
        public bool VerifyClassObjectReference(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate)
        {
            object objectRef = GetClassObjectReference(managementClassInfo, sourceData, toUpdate);
            int uniqueHash = objectRef.GetHashCode();

            if (objectReferenceByHash.ContainsKey(managementClassInfo.className))
            {
                if (objectReferenceByHash[managementClassInfo.className].ContainsKey(uniqueHash)) return true;
            }
            else
            {
                objectReferenceByHash[managementClassInfo.className] = new Dictionary<int, object>();
            }
            objectReferenceByHash[managementClassInfo.className][uniqueHash] = objectRef;
            return false;
        }
        /// <summary>
        /// In demo mode with pending objects, nothing is executed and everything is marked
        /// successful with a note. Otherwise each object's class is looked up by its runtime type
        /// name and its Execute method invoked. A non-true result marks the task failed.
        /// </summary>
        public bool FinalExecute(bool isStrictMode = false)
        {
            if (AppConfig.IsDemoMode && objectReference.Count() > 0)
            {
                ManagementTaskContext.GetCurrentContext().UpdateSuccessForAll(true, "Note: In demo mode, the action is not actually executed. It is only simulated for demo purposes.");
            }
            else
            {
                foreach (var data in objectReference)
                {
                    bool isSuccess = false;
                    try
                    {
                        Type type = data.Value.GetType();
                        string className = type.Name;
                        Log.Info("Executing "+data.Key);
                        var result = ManagementClassInfo.Get(className).executeMethod.Invoke(data.Value, null);
                        Log.Info($"Executed {data.Key} , IsSuccess: {(bool)result}");
                        isSuccess = (bool)result;
                    }
                    catch (Exception e)
                    {
                        Log.Exception(e, "");
                    }
                    // A throwing execution counts as a failed one.
                    if (!isSuccess)
                    {
                        ManagementTaskContext.GetCurrentContext().UpdateFailedTask(true);
                        // In strict mode the remaining objects are dropped and false is returned.
                        // In non-strict mode the loop carries on and the method still returns true
                        // after recording the failures.
                        if (isStrictMode)
                        {
                            objectReference = new Dictionary<string, object>();
                            ManagementTaskContext.GetCurrentContext().UpdateSubTaskStatus();
                            return false;
                        }
                    }
                }
            }
            ManagementTaskContext.GetCurrentContext().UpdateSubTaskStatus();
            // Emptying the cache means the next Execute builds fresh objects. GetPreview must
            // therefore run before this point.
            objectReference = new Dictionary<string, object>();

            return true;
        }

        // Preview functions
        public Dictionary<string, Dictionary<string, object>> GetPreview()
        {
            Dictionary<string, Dictionary<string, object>> objectPreview = new Dictionary<string, Dictionary<string, object>>();
            foreach (string uniqueIdentifier in objectReference.Keys)
            {
                ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(uniqueIdentifier.Split('|')[0]);
                object classRef = objectReference[uniqueIdentifier];
                Dictionary<string, object> propertiesToBeUpdated = (Dictionary<string, object>)managementClassInfo.classRef.GetProperty("propertiesToBeUpdated").GetValue(classRef);
                objectPreview.Add(managementClassInfo.className, propertiesToBeUpdated);
            }

            return objectPreview;
        }

        /// <summary>
        /// For a Create function with a default required parameter list, only that list is tried as
        /// a group. Otherwise the class's groups are tried in order. The first group whose ':'
        /// parameters all have non-empty values in sourceData, and for which GetMissingParams finds
        /// nothing, forms the id. Returns null when no group fits.
        /// </summary>
        public static string GetUniqueContextId(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, ManagementFunctionInfo managementFunctionInfo = null)
        {
            string? uniqueIdentifier;
            List<List<string>> requiredProp = new List<List<string>>();
            if (managementFunctionInfo != null && managementFunctionInfo.functionType == FunctionTypes.Create && !managementFunctionInfo.defaultClassRequiredParam.IsNullOrEmpty()) requiredProp = new List<List<string>>() { managementFunctionInfo.defaultClassRequiredParam };
            else requiredProp = managementClassInfo.requiredParams;

            for (int i = 0; i < requiredProp.Count; i++)
            {
                List<string> requiredProps = requiredProp[i];

                List<string> paramRefs = requiredProps.Where(s => s.Contains(':')).Except(sourceData.Keys.Where(key => !string.IsNullOrEmpty(sourceData[key]?.ToString()))).ToList();
                bool containsMissingParams = ManagementClassInfo.GetMissingParams(requiredProps, new HashSet<string>(sourceData.Keys)).Count == 0;
                if (!paramRefs.Any() && containsMissingParams)
                {
                    List<string> uniqueIdentifierArray = new List<string>();
                    foreach (var reqProp in requiredProps)
                    {
                        if (!reqProp.Contains(":"))
                        {
                            ManagementClassInfo classInfo = ManagementClassInfo.Get(reqProp);

                            // A class name in the group is resolved from sourceData under
                            // "Class_i", where i is the group index. That nested data is handed to
                            // the recursive call, with the current sourceData as its toUpdate.
                            if (sourceData.ContainsKey(reqProp + "_" + i.ToString()))
                            {
                                

                                Dictionary<string, object> sourceDataRecur = JsonConvert.DeserializeObject<Dictionary<string, object>>(sourceData[reqProp + "_" + i.ToString()].ToJsonString());
                                string uniqueIS = GetUniqueContextId(classInfo, sourceDataRecur, sourceData);
                                uniqueIdentifierArray.Add(uniqueIS);
                            }
                        }
                        else
                        {
                            if (sourceData.ContainsKey(reqProp))
                            {
                                uniqueIdentifierArray.Add(sourceData[reqProp]?.ToString());
                            }
                            else if (toUpdate.ContainsKey(reqProp))
                            {
                                uniqueIdentifierArray.Add(toUpdate[reqProp]?.ToString());
                            }
                        }
                    }
                    // For example, class "User" with group ["user:id"] and sourceData {"user:id":
                    // 42} gives "User|42".
                    uniqueIdentifier = (managementClassInfo.className + "|" + string.Join("|", uniqueIdentifierArray));
                    return uniqueIdentifier;
                }
            }
            return null;
        }

        public bool MgmtAccessVerifier(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, ManagementFunctionInfo managementFunctionInfo)
        {
            // A deep copy is used, so overriding requiredParams for a Create check does not change
            // the cached class info. The third argument tells the verifier whether the function is
            // a Create.
            ManagementClassInfo managementClassInfoCopy = managementClassInfo.DeepCopy();
            if (managementFunctionInfo.functionType == FunctionTypes.Create && managementFunctionInfo.defaultClassRequiredParam.Count > 0) managementClassInfoCopy.requiredParams = new List<List<string>>() { managementFunctionInfo.defaultClassRequiredParam };
            bool isAccessible = ReportAccessVerifier.VerifyObjectAccess(managementClassInfoCopy, sourceData, managementFunctionInfo.functionType == FunctionTypes.Create );
            if (!isAccessible)
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage("Access denied because you don't have permission to modify this source.");
            return isAccessible;
        }

        public bool MgmtAccessVerifier(int functionId)
        {
            ManagementFunctionInfo functionInfo = ManagementFunctionInfo.Get(functionId);
            DelegationContext delegationContext = DelegationContext.GetCurrentContext();
            int serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            int lldRoleId=  MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(serviceId).lowLevelDelegationId;
            // For a Create by a non-super-admin, or under impersonation, an account with the full
            // access role is refused outright. This happens when that account also has delegation
            // for the service's low-level role or can skip its group restriction.
            if ((!delegationContext.user.isSuperAdmin || delegationContext.impersonation.isSet) && functionInfo.functionType == FunctionTypes.Create)
            {
                Account account = delegationContext.GetImpersonatedOrLoggedInAccountObject();
                if (AccountManager.isUserAssignedWithFullAccessRole(account.id) && (DelegationRuleManager.UserHasDelegation(account.id, lldRoleId) || DelegationRuleManager.CanSkipGroupRestriction(account.id, lldRoleId, null)))
                    return false;

            }
            // eg: viewAlert function
            int actionBoardId = MicroserviceManagement.MicroserviceConfigCache.GetMicroserviceById(serviceId).actionBoardId;
            // Otherwise access depends on whether the function is an item on the service's action
            // board.
            bool isAccessible = ReportAccessVerifier.VerifyReportBoardItem(actionBoardId, functionId, (int)ReportBoard.BoardItemType.MANAGEMENT_FUNCTION);
            if (!isAccessible)
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage("Access denied because you don't have permission to perform the " + functionInfo.displayName + " action");
            return isAccessible;
        }


        public bool SubDelAccessVerifier(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, int functionId)
        {
            return true;
        }

        /// <summary>
        /// Maps the object's own public readable instance properties to their values. A property
        /// whose getter throws is left out, and a null value becomes the string "null". Any other
        /// failure, such as a null object, returns null.
        /// </summary>
        public static Dictionary<string, object> DeserializeToDictionary(object obj)
        {
            try
            {
                var pairs = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .Where(prop => prop.CanRead)
                    .Select((Func<PropertyInfo, dynamic>)(prop =>
                    {
                        object val;

                        try
                        {
                            val = prop.GetValue(obj);
                        }
                        catch
                        {
                            return null;
                        }

                        return new { Name = prop.Name, Value = val ?? "null" };
                    })).Where((Func<dynamic, bool>)(x => x != null));

                return pairs.ToDictionary(x => (string)x.Name, x => (object)x.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// After this call, recording, checks and Persist all use the given tracker.
        /// </summary>
        internal void UpdateDepedencyInstance(DependencyTracker dependencyTrackerObj)
        {
        dependencyTracker = dependencyTrackerObj;
        }
        internal void PersistDependency()
        {
            // Hands the current tracker's recorded dependencies to its own Persist method.
            dependencyTracker.Persist();
        }
    }
}
