/*
 * Collects the runtime user sources that a workflow can offer at a given node. These are two fixed
 * entries for the executing user and that user's manager, plus one entry per dynamic user
 * attribute of each action unit's management class found while walking the graph from its entry
 * point. Both GetExecutionTimeSource overloads reset the shared static state under walkLock and
 * then call AddExecutor, CheckIsMultiContext and the recursive PrepareList, which fills
 * runtimeObjects and contextKeys. Entries from Create-type action units are held in per-branch
 * collections and are merged only when the walk reaches currentNode. GetExecutorFormsData turns
 * the two fixed entries into form values.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow.Units;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.Essentials.Approval
{
    public class RuntimeData
    {
        /// <summary>
        /// The result of the current walk, keyed by entry id. It is replaced with a new dictionary
        /// at the start of each GetExecutionTimeSource call.
        /// </summary>
        private static Dictionary<string, RunTimeUserInfo> runtimeObjects= new Dictionary<string, RunTimeUserInfo>();
        /// <summary>
        /// Context node ids already added to the global result. An action unit whose context node
        /// is listed here is not collected again.
        /// </summary>
        private static List<string> contextKeys = new List<string>();
        /// <summary>
        /// True when one management class appears in action units with different context nodes. It
        /// adds a " from &lt;context name&gt;" suffix to display texts.
        /// </summary>
        private static bool isMultiContext = false;
        /// <summary>
        /// Filters on DynamicUser.isUserObject and isMultiValue. Null means no filtering.
        /// </summary>
        private static bool? userObjectOnly = null;
        private static bool? multiObjectOnly = null;
        /// <summary>
        /// While true, the walk tracks Create-type contexts in per-branch collections. It becomes
        /// false at currentNode, or from the start when currentNode is null or allowAllContext is
        /// set.
        /// </summary>
        private static bool allowCreateType = true;
        /// <summary>
        /// Serializes the overloads, since they all reset and fill the same static fields.
        /// </summary>
        private static readonly object walkLock = new object();

        /// <summary>
        /// Loads the selected workflow profile by id, version and draft, walks it, and returns the
        /// collected entries as a list.
        /// </summary>
        public static List<RunTimeUserInfo> GetExecutionTimeSource(int profileId, int version,int draftId, string currentNode, bool? getUserObjectOnly =null,bool? isMultiObjectOnly=null, bool isNew = false,bool allowAllContext = false)
        {
            lock (walkLock)
            try
            {
                userObjectOnly = getUserObjectOnly;
                multiObjectOnly = isMultiObjectOnly;
                runtimeObjects = new Dictionary<string, RunTimeUserInfo>();
                // With a null currentNode, Create-type action units are never collected, because
                // both halves of PrepareList's test then fail for them unless allowAllContext is
                // set.
                allowCreateType = (currentNode != null);
                AddExecutor();
                contextKeys = new List<string>();
                WorkflowProfile flow = ConfigurationProfileInfo.GetSelected<WorkflowProfile>(profileId, version,draftId);
                flow.Validate();
                isMultiContext = CheckIsMultiContext(flow);

                // With allowAllContext, Create-type units go straight into the global result like
                // any other unit, instead of into branch collections.
                if (allowAllContext)
                {
                    allowCreateType = false;
                }

                // The walk starts at the entry point with empty branch state and an empty visited
                // list.
                PrepareList(flow, flow.nodes[flow.entryPointId], currentNode, new List<string>(), new Dictionary<string, RunTimeUserInfo>(), new List<string>(),isNew, allowAllContext);

                return runtimeObjects.Values.ToList();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return runtimeObjects.Values.ToList();
            }
        }

        /// <summary>
        /// Same steps as the other overload, but it takes the profile object and returns the
        /// dictionary itself. Note that allowAllContext is the third parameter here. A later call
        /// assigns a new dictionary, so a dictionary returned earlier is not changed by it.
        /// </summary>
        public static Dictionary<string, RunTimeUserInfo> GetExecutionTimeSource(WorkflowProfile workFlow, string currentNode, bool allowAllContext = false, bool? getUserObjectOnly = null, bool? isMultiObjectOnly = null, bool isNew = false)
        {
            lock (walkLock)
            try
            {
                userObjectOnly = getUserObjectOnly;
                multiObjectOnly = isMultiObjectOnly;
                runtimeObjects = new Dictionary<string, RunTimeUserInfo>();
                allowCreateType = (currentNode != null);
                AddExecutor();
                contextKeys = new List<string>();
                workFlow.Validate();
                isMultiContext = CheckIsMultiContext(workFlow);

                if (allowAllContext)
                {
                    allowCreateType = false;
                }

                PrepareList(workFlow, workFlow.nodes[workFlow.entryPointId], currentNode, new List<string>(), new Dictionary<string, RunTimeUserInfo>(), new List<string>(), isNew, allowAllContext);

                return runtimeObjects;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return runtimeObjects;
            }

        }

       /// <summary>
       /// Visits one node, collects its action unit's entries if needed, then recurses into
       /// nextNode and into the branch targets of condition, switch and approval units.
       /// subContextKey and subRuntimeObjects hold Create-type contexts for this path only. They
       /// start from the parent's collections through CloneByJson while allowCreateType holds, and
       /// start empty otherwise.
       /// </summary>
       public static void PrepareList(WorkflowProfile workFlow, WorkflowNode node, string currentNode, List<string> previousContextKeys, Dictionary<string, RunTimeUserInfo> previousRuntimeObjects, List<string> allNodeIds,bool isNew = false, bool allowAllContext = false)
       {
            try
            {
                List<string> subContextKey = new List<string>();
                Dictionary<string, RunTimeUserInfo> subRuntimeObjects = new Dictionary<string, RunTimeUserInfo>();
                if (allowCreateType)
                {
                    subContextKey = previousContextKeys.CloneByJson();
                    subRuntimeObjects = previousRuntimeObjects.CloneByJson();
                }
                // At currentNode, Create tracking stops before this node's own unit is checked,
                // unless isNew is set. With isNew, the current node's own Create unit still goes
                // into branch state and is merged just below.
                if (node.id == currentNode && !isNew)
                {
                    allowCreateType = false;
                }

                // A unit is collected in either of two cases. In the first, it is not Create-type
                // (or allowAllContext is set) and its context node is not yet in the global
                // contextKeys. In the second, Create tracking is on, the unit is Create-type, and
                // its context node is not yet in this branch's keys.
                if (node.workflowUnitType == (int)WorkflowUnitType.ActionUnit && (((node.actionUnit.contextParams.functionType != (int)FunctionTypes.Create || allowAllContext) &&
                                                                      !contextKeys.Contains(node.actionUnit.contextParams.nodeId)) ||
                                                                      (allowCreateType && !subContextKey.Contains(node.actionUnit.contextParams.nodeId) && node.actionUnit.contextParams.functionType == (int)FunctionTypes.Create)))
                {

                    ManagementFunctionInfo functions = ManagementFunctionInfo.Get(node.actionUnit.actionId);
                    ManagementClassInfo classInfo = ManagementClassInfo.Get(functions.className);
                    // availableUsersId is a comma-separated list of dynamic user ids. When it is
                    // null no entries are added, but the context node is still recorded below.
                    if (classInfo.availableUsersId != null)
                    {

                        string[] list = classInfo.availableUsersId.Split(",");
                        foreach (string item in list)
                        {
                            DynamicUser dynamicUser = DynamicUser.GetConfig(item);

                            // A filter that is set skips every dynamic user whose flag does not
                            // match it.
                            if (userObjectOnly != null && !(userObjectOnly == dynamicUser.isUserObject))
                            {
                                continue;
                            }

                            if (multiObjectOnly != null && !(multiObjectOnly == dynamicUser.isMultiValue))
                            {
                                continue;
                            }

                            Attributes attributeInfo = ManagementObjectManager.GetInfo(item);

                            RunTimeUserInfo rtUser = new RunTimeUserInfo();

                            // For example, class "Account" with attribute "manager" gives
                            // "Account's manager". An attribute named "id" or "objectguid", in any
                            // case, gives just "Account".
                            rtUser.displayText = classInfo.displayName + ((attributeInfo.managementAttributeName.ToLower() == "id" || attributeInfo.managementAttributeName.ToLower() == "objectguid") ? "" : "'s " + attributeInfo.managementAttributeName);
                            if (isMultiContext)
                            {
                                // The context node is looked up by id in the workflow's nodes. If
                                // it is absent, the lookup throws, and the catch below logs it and
                                // ends this node's subtree.
                                string contextName = workFlow.nodes[node.actionUnit.contextParams.nodeId].name;
                                rtUser.displayText = rtUser.displayText + " from " + contextName;
                            }

                            // The entry id joins the context node id and the dynamic user id, so
                            // the same attribute from two context nodes yields two separate
                            // entries.
                            rtUser.id = node.actionUnit.contextParams.nodeId + "|" + item;
                            rtUser.selectedGlobalId = item;
                            rtUser.idParams = node.actionUnit.contextParams.paramsList;
                            rtUser.nodeId = node.actionUnit.contextParams.nodeId;
                            rtUser.className = functions.className;
                            rtUser.contextColor = node.actionUnit.contextParams.contextColor;
                            rtUser.itemIconClass = classInfo.icon ?? "custom-icon-run-time-user";
                            // Non-Create entries go into the global result at once. Create entries
                            // wait in branch state until currentNode is reached.
                            if ((node.actionUnit.contextParams.functionType != (int)FunctionTypes.Create) || allowAllContext)
                            {
                                runtimeObjects.Add(rtUser.id, rtUser);
                            }
                            else
                            {
                                subRuntimeObjects.Add(rtUser.id, rtUser);
                            }
                        }
                    }
                    // Recording the context node makes later action units that share it fail the
                    // collection test above.
                    if ((node.actionUnit.contextParams.functionType != (int)FunctionTypes.Create) || allowAllContext)
                    {
                        contextKeys.Add(node.actionUnit.contextParams.nodeId);
                    }
                    else
                    {
                        subContextKey.Add(node.actionUnit.contextParams.nodeId);
                    }
                }

                // Reaching currentNode commits this branch's Create contexts and entries to the
                // global result. The indexer overwrites any entry with the same id instead of
                // throwing.
                if (node.id == currentNode)
                {
                    allowCreateType = false;
                    contextKeys.AddRange(subContextKey);
                    foreach (KeyValuePair<string, RunTimeUserInfo> item in subRuntimeObjects)
                    {
                        runtimeObjects[item.Key] = item.Value;
                    }
                }
                // allNodeIds is one list shared by the whole walk. Condition, switch and approval
                // targets already in it are not walked again.
                allNodeIds.Add(node.id);
                // A null or "0" nextNode ends the straight chain. The nextNode chain is walked
                // before any branch targets.
                if (node.nextNode != null && node.nextNode != "0")
                {
                    PrepareList(workFlow, workFlow.nodes[node.nextNode], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);
                }
                if (node.workflowUnitType == (int)WorkflowUnitType.ConditionUnit)
                {
                    if (node.onSuccess != null && !allNodeIds.Contains(node.onSuccess)) PrepareList(workFlow, workFlow.nodes[node.onSuccess], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);
                    if (node.onFailure != null && !allNodeIds.Contains(node.onFailure)) PrepareList(workFlow, workFlow.nodes[node.onFailure], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);

                }
                if (node.workflowUnitType == (int)WorkflowUnitType.SwitchUnit)
                {

                    // Each case is a dictionary whose first value is the id of the target node.
                    foreach (Dictionary<object, string> Case in node.switchUnit.cases)
                    {
                        if (Case.First().Value != null && !allNodeIds.Contains(Case.First().Value)) PrepareList(workFlow, workFlow.nodes[Case.First().Value], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);
                    }

                    if (node.switchUnit.defaultCase != null && !allNodeIds.Contains(node.switchUnit.defaultCase)) PrepareList(workFlow, workFlow.nodes[node.switchUnit.defaultCase], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);

                }

                if (node.workflowUnitType == (int)WorkflowUnitType.ApprovalUnit)
                {
                    if (node.onSuccess != null && !allNodeIds.Contains(node.onSuccess)) PrepareList(workFlow, workFlow.nodes[node.onSuccess], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);
                    if (node.onFailure != null && !allNodeIds.Contains(node.onFailure)) PrepareList(workFlow, workFlow.nodes[node.onFailure], currentNode, subContextKey, subRuntimeObjects, allNodeIds, isNew, allowAllContext);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call, holding the two fixed entries for the executing
        /// user and that user's manager.
        /// </summary>
        private static Dictionary<string, RunTimeUserInfo> GetExecutorObj()
        {
            RunTimeUserInfo runtimeUser = new RunTimeUserInfo()
            {
                displayText = "Flow Executing User",
                id = "droid.productuser:id",
                className = "AccountManagement",
                contextColor = "#eff0f0",
                selectedGlobalId = "droid.productuser:id",
                itemIconClass = "custom-icon-run-time-user"
            };

            RunTimeUserInfo runtimeManager = new RunTimeUserInfo()
            {
                displayText = "Flow Executor's Manager",
                id = "droid.productuser:managerid",
                className = "AccountManagement",
                contextColor = "#eff0f0",
                selectedGlobalId = "droid.productuser:managerid",
                itemIconClass = "custom-icon-run-time-user"
            };

            Dictionary<string, RunTimeUserInfo> staticRuntimeObjects = new Dictionary<string, RunTimeUserInfo>()
            {
                {runtimeUser.id, runtimeUser},
                {runtimeManager.id, runtimeManager}
            };
            return staticRuntimeObjects;
        }

        /// <summary>
        /// Uses Add, so it expects a runtimeObjects that does not yet hold these ids. Both
        /// overloads call it right after the reset.
        /// </summary>
        public static void AddExecutor()
        {
            foreach (KeyValuePair<string, RunTimeUserInfo> item in GetExecutorObj())
            {
                runtimeObjects.Add(item.Key, item.Value);
            }

        }
        /// <summary>
        /// For example, two action units with class "Account" and context nodes n1 and n2 return
        /// true at the second one, while two units sharing n1 return false. Class names are
        /// lowercased and trimmed before comparing, and non-action nodes are ignored.
        /// </summary>
        public static bool CheckIsMultiContext(WorkflowProfile workFlow)
        {
            Dictionary<string, List<string>> contextData = new Dictionary<string, List<string>>();

            foreach (KeyValuePair<string, WorkflowNode> workflowNode in workFlow.nodes)
            {
                if (workflowNode.Value.workflowUnitType == (int)WorkflowUnitType.ActionUnit)
                {
                    string classname = workflowNode.Value.actionUnit.contextParams.className.ToLower().Trim();
                    string nodeId = workflowNode.Value.actionUnit.contextParams.nodeId;

                    if (contextData.ContainsKey(classname) && contextData[classname].IndexOf(nodeId) == -1)
                    {
                        return true;
                    }
                    else if (contextData.NotContainsKey(classname))
                    {
                        contextData.Add(classname, new List<string>());
                    }
                    contextData[classname].Add(nodeId);
                }
            }
            return false;
        }

        /// <summary>
        /// For each fixed executor entry, it builds an instance of the entry's management class for
        /// the Workflow module and the current delegation user, then resolves it through
        /// DynamicUser.GetDynamicUsers. The first source item's fields become form keys. For
        /// example, a field "email" of the user entry becomes "runtime:droid.productuser:id.email".
        /// </summary>
        internal static Dictionary<string, dynamic> GetExecutorFormsData()
        {
            Dictionary<string, dynamic> formsData = new Dictionary<string, dynamic>();

            foreach (RunTimeUserInfo runtimeInfo in GetExecutorObj().Values)
            {
                Dictionary<string, RunTimeUserInfo> staticRuntimeObjects = GetExecutorObj();

                RunTimeUserDetails runtimeAttributes = new RunTimeUserDetails();
                ManagementClassInfo managementClassInfo = ManagementClassInfo.Get(runtimeInfo.className);
                runtimeAttributes.classRef = Activator.CreateInstance(managementClassInfo.classRef, ModulesEnum.Workflow, DelegationContext.GetCurrentContext().user.objectId);
                runtimeAttributes.selectedId = runtimeInfo.selectedGlobalId;
                runtimeAttributes.displayText = runtimeInfo.displayText;

                runtimeAttributes = DynamicUser.GetDynamicUsers(runtimeAttributes);
                Dictionary<string, dynamic> runtimeUserAttributes = new Dictionary<string, dynamic>();
                // An empty or null SourceList adds nothing for that entry.
                if (runtimeAttributes.SourceList != null && runtimeAttributes.SourceList.Count > 0)
                {
                    // The JSON round trip turns the first source object into a name-to-value
                    // dictionary, whatever its type.
                    runtimeUserAttributes = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(runtimeAttributes.SourceList.FirstOrDefault().ToJsonString());
                    foreach (var item in runtimeUserAttributes)
                    {
                        formsData.Add("runtime:" + runtimeInfo.id + "." + item.Key, item.Value);
                    }

                }

            }
            return formsData;
        }

    }

}
