/*
 * Exposes HTTP endpoints that run, inspect, revert and retry management actions on report objects,
 * and that build the action board and lookup data the client needs for them. Most action endpoints
 * turn a JSON body into object details and an update map, then hand them to a new
 * ManagementActionExecutor, which does the work. Every endpoint except GetFunctionInfo catches its
 * own exceptions, logs them, and returns false or null, so callers cannot tell a failure from a
 * negative result. GetDomains uses GetDelegatedDomainRules to narrow each tenant's domains to
 * those the delegated user may see, and GetActionBoard and attributeGalleryConfig work out a
 * report's management class through the report and persistent-link caches.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Template;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Microsoft.AspNetCore.Mvc;
using NHibernate.Criterion;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ActionBoard = Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects.Board;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Action
{
    /// <summary>
    /// API controller under api/management/action. It keeps no fields; each request reads the
    /// caches, the database and static managers directly.
    /// </summary>
    [ApiController]
    [Route("api/management/action")]
    public class ManagementActionController : ControllerBase
    {
        [HttpPost]
        [Route("bulk")]
        public dynamic ActionOnBulkObjects(int actionId, [FromBody] JObject paramsObject)
        {
            try
            {
                // The license check runs before any body parsing. An unlicensed action returns
                // false, the same value as a failure in the catch below.
                if (!ManagementActionExecutor.HasValidLicenseForMgmtAction(actionId))
                {
                    return false;
                }

                // reportDetails describes the report and filter that pick the target objects, so
                // the action covers every matching object rather than an explicit list.
                ReportDetails? reportDetails = JsonConvert.DeserializeObject<ReportDetails>(paramsObject["reportDetails"].ToJsonString());
                string? unSavedFilterId = paramsObject["unSavedFilterId"]?.ToString();
                string? usId = paramsObject["usId"]?.ToString();

                // A non-empty unSavedFilterId replaces the report's filter with an unsaved one,
                // together with usId, before the objects are resolved.
                if (unSavedFilterId != null && !unSavedFilterId.IsNullOrEmpty())
                    reportDetails.UpdateNotSavedFilter(unSavedFilterId, usId);

                Dictionary<string, dynamic>? toUpdate = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(paramsObject["toUpdate"].ToJsonString());
                Dictionary<int, Dictionary<string, dynamic>> appliedTemplates = new Dictionary<int, Dictionary<string, dynamic>>();
                // appliedTemplates is optional and keyed by integer; when the key is absent the
                // executor gets an empty map.
                if (paramsObject.ContainsKey("appliedTemplates"))
                    appliedTemplates = JsonConvert.DeserializeObject<Dictionary<int, Dictionary<string, dynamic>>>(paramsObject["appliedTemplates"].ToJsonString());
                ManagementActionExecutor mgmtActionExecutor = new ManagementActionExecutor(actionId, toUpdate, appliedTemplates);
                
                // The executor overload that takes ReportDetails works out the object set itself
                // from the report and filter.
                dynamic result = mgmtActionExecutor.Execute(reportDetails);
                return result;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"actionId:{actionId}");
            }
            return false;
        }

        [HttpPost]
        [Route("selective")]
        public dynamic ActionOnSelectiveObjects(int actionId, int reportId, [FromBody] JObject paramsObject)
        {
            try
            {
                // Same license gate as the bulk endpoint; an unlicensed action returns false.
                if (!ManagementActionExecutor.HasValidLicenseForMgmtAction(actionId))
                {
                    return false;
                }

                // objectDetails is the explicit list of rows the caller selected in report
                // reportId.
                List<Dictionary<string, dynamic>>? objectDetail = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(paramsObject["objectDetails"].ToJsonString());

                Dictionary<string, dynamic>? toUpdate = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(paramsObject["toUpdate"].ToJsonString());
                // Adds the whole update map, serialized to JSON, as one more entry under key
                // "811026", so the executor gets the individual fields and the combined string.
                // Add throws if the body already has that key, which ends in the catch and returns
                // false.
                toUpdate.Add("811026", toUpdate.ToJsonString());
                ManagementActionExecutor mgmtActionExecutor = new ManagementActionExecutor(actionId, toUpdate);

                dynamic result = mgmtActionExecutor.Execute(reportId, objectDetail);
                return result;

            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"actionId:{actionId} reportId:{reportId}");
            }
            return false;
        }

        [HttpPost]
        [Route("getValue")]
        public dynamic GetValue(int reportId, [FromBody] JObject paramsObject)
        {
            try
            {
                // properties maps property names to booleans and tells the executor which values
                // to read for the given objects.
                List<Dictionary<string, dynamic>>? objectDetail = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(paramsObject["objectDetails"].ToJsonString());

                Dictionary<string, bool>? properties = JsonConvert.DeserializeObject<Dictionary<string, bool>>(paramsObject["properties"].ToJsonString());
                // The parameterless executor is used because this only reads values and is tied to
                // no action id.
                ManagementActionExecutor mgmtActionExecutor = new ManagementActionExecutor();

                // This overload returns the requested values instead of applying changes; errors
                // return null, not false.
                dynamic result = mgmtActionExecutor.Execute(reportId, objectDetail, properties);
                return result;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        [HttpPost]
        [Route("multiRowsEdit")]
        public dynamic MultiRowsEdit(int reportId, [FromBody] List<Dictionary<string, dynamic>> paramsObjects)
        {
            // actionId stays 0 for every row, so each executor is built with action id 0 and the
            // field changes alone drive the update.
            int actionId = 0;
            try
            {
                // Each entry is one row edit, carrying the row under "data" and its changed fields
                // under "toUpdate".
                foreach (Dictionary<string, object> paramsObject in paramsObjects)
                {
                    try
                    {
                        // The single row is wrapped in a one-item list because Execute takes a
                        // list of object details.
                        List<Dictionary<string, dynamic>>? objectDetail = new List<Dictionary<string, dynamic>> { JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(paramsObject["data"].ToJsonString()) };

                        Dictionary<string, dynamic>? toUpdate = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(paramsObject["toUpdate"].ToJsonString());
                        Dictionary<string, dynamic>? toUpdate2 = new Dictionary<string, dynamic>();
                        // Each toUpdate value is an object holding at least "newValue"; only that
                        // value is kept. For example {"name": {"newValue": "X", …}} becomes
                        // {"name": "X"}.
                        foreach (KeyValuePair<string, object> attr in toUpdate)
                        {
                            object value = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(attr.Value.ToJsonString())["newValue"];
                            toUpdate2.Add(attr.Key, value);
                        }
                        ManagementActionExecutor mgmtActionExecutor = new ManagementActionExecutor(actionId, toUpdate2);

                        mgmtActionExecutor.Execute(reportId, objectDetail);
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged and skipped so the remaining rows are still
                        // edited; the endpoint returns true even when every row failed.
                        Log.Exception(ex, "error in mutiRowsEdit");
                        continue;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, $"actionId:{actionId} reportId:{reportId}");
            }
            return false;
        }
        
        [HttpGet]
        [Route("listClasses/{reportId}")]
        public dynamic ListClasses(int reportId)
        {
            try
            {
                return ActionManager.GetManagementClasses(reportId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        [HttpGet]
        [Route("executionStatus/{executionId}")]
        public dynamic GetExecutionStatus(int executionId)
        {
            try
            {
                // Fetches every log row of one execution, ordered by subTaskId and then
                // sequenceId, so each subtask's steps come back grouped and in run order.
                ICriterion expression = Restrictions.Eq("executionId", executionId);
                var orders = new List<Order>()
                {
                    Order.Asc("subTaskId"),
                    Order.Asc("sequenceId")
                };
                IEnumerable<ManagementTaskExecutionLog>? allExecutionLogs = DBService.FetchDatabaseItems<ManagementTaskExecutionLog>(expression, orders);
                return allExecutionLogs;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        [HttpPost]
        [Route("subscribedSkus")]
        public dynamic GetSubscribedSkus([FromBody] List<int> tenantId)
        {
            try
            {
                // The Office 365 type is found by assembly-qualified name at run time. If that
                // assembly cannot be loaded, Type.GetType returns null, the next line throws, and
                // the catch returns null.
                var type = Type.GetType("Zalmevan.Office365.Operations.Setup.Tenant.TenantManagement, Zalmevan.Office365");
                MethodInfo method = type.GetMethod("GetSubscribedSkus", BindingFlags.Public | BindingFlags.Static);
                // The static GetSubscribedSkus method gets the tenant id list as its only
                // argument, and its result is returned unchanged.
                return method.Invoke(null, new object[] { tenantId });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        [HttpPost]
        [Route("domains")]
        public Dictionary<int, List<string>> GetDomains([FromBody] List<int> tenantId)
        {
            try
            {
                Dictionary<int, List<string>> domains = new Dictionary<int, List<string>>();
                int product = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                // Product id 101 reads domains from directory domain records in the database; any
                // other product asks the Office 365 tenant management type.
                if (product == 101)
                {
                    // The persistent class is resolved by name so this controller needs no
                    // compile-time reference to that assembly.
                    Type cls = Type.GetType("Zalmevan.ActiveDirectory.AD.PersistentObject.ADDomains, Zalmevan.ActiveDirectory");
                    using (NHibernate.ISession session = DBService.GetSession(false))
                    {
                        NHibernate.ICriteria criteria = session.CreateCriteria(cls);
                        // Loads the domain records whose id is in the posted tenant id list.
                        criteria.Add(Restrictions.In("id", tenantId.ToArray()));
                        IList<dynamic> list = criteria.List<dynamic>();

                        foreach (dynamic m in list)
                        {
                            domains[m.id] = new List<string>();
                            // uPNSuffixes is a comma-separated list, and each suffix becomes one
                            // domain; for example "a.local,b.local" gives ["a.local", "b.local"].
                            // With no suffixes the record's DistinguishedName is the only entry.
                            if (!string.IsNullOrEmpty(m.uPNSuffixes))
                            {
                                string[] uPNSuffixes = m.uPNSuffixes.Split(',');
                                foreach (string domain in uPNSuffixes)
                                {
                                    domains[m.id].Add(domain);
                                }
                            }
                            else
                            {
                                domains[m.id].Add(m.DistinguishedName);
                            }
                        }

                        return domains;
                    }
                }
                else
                {
                    var type = Type.GetType("Zalmevan.Office365.Operations.Setup.Tenant.TenantManagement, Zalmevan.Office365");
                    MethodInfo method = type.GetMethod("GetDomain", BindingFlags.Public | BindingFlags.Static);
                    // Gets a map from tenant id to domain names through the static GetDomain
                    // method, called by reflection like the SKU lookup.
                    var result = (Dictionary<int, List<string>>)method.Invoke(null, new object[] { tenantId });

                    var delegatedDomainRules = GetDelegatedDomainRules();
                    // A null rule set means no delegation restriction applies, so the unfiltered
                    // result is returned.
                    if (delegatedDomainRules == null || result == null)
                    {
                        return result;
                    }

                    // The key list is copied with ToList so the entries can be replaced while
                    // looping. A domain is kept when at least one rule group has all of its rules
                    // satisfied by the lower-cased domain: groups are ORed and the rules inside a
                    // group are ANDed.
                    foreach (var existingTenantId in result.Keys.ToList())
                        result[existingTenantId] = result[existingTenantId].Where(domain => delegatedDomainRules.Any(rules => rules.All(rule => rule.Satisfies(domain.ToLowerInvariant(), typeof(string))))).ToList();
                    
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        /// <summary>
        /// Builds the domain-name conditions from the current delegated account's include rules for
        /// the O365.User entity. Each rule that yields domain conditions becomes one group. Null
        /// means no filtering, and is returned for super admins, outside user scope, or when no
        /// such conditions exist.
        /// </summary>
        private static List<List<ReportRule>?>? GetDelegatedDomainRules()
        {
            var delegationContext = DelegationContext.GetCurrentContext();
            var account = delegationContext.GetImpersonatedOrLoggedInAccountObject();

            // Only a non-super-admin account in user scope is restricted; all other callers see
            // every domain.
            if (!(delegationContext.isUserScope && account != null) || account.isSuperAdmin)
            {
                return null;
            }

            var entityType = DelegationManager.GetDelegationControl("O365.User");
            var entityRules = DelegationRuleManager.Get(delegationContext.GetImpersonatedOrLoggedInAccountId());
            // Without a delegation control for O365.User, or without rules for that entity, there
            // is nothing to filter by.
            if (!(entityType != null && entityRules != null) || !entityRules.ContainsKey(entityType.id))
            {
                return null;
            }
            else
            {
                var rules = new List<List<ReportRule>?>();
                // Only include rules are used, and rules with filterId -99 are skipped.
                foreach (var rule in entityRules[entityType.id].Where(rule => rule.toInclude && rule.filterId != -99))
                {
                    // A positive filterId loads a saved filter's pattern; otherwise the rule's
                    // inline filter string is used.
                    var savedFilterPattern = rule.filterId > 0 ? ReportHelper.GetFilter(rule.filterId)?.filters : rule.filter;
                    // Conditions already parsed on the rule win. Otherwise an empty or missing
                    // pattern gives no conditions, and any other pattern is parsed through
                    // ParseAndUpdateValueMask.
                    var conditions = (rule._filterObj ?? (savedFilterPattern?.IsNullOrEmpty() ?? true ? new() : ManagementProfileDetail.ParseAndUpdateValueMask(savedFilterPattern, null, null))).ToList();
                    var filterType = rule._filterClassType ?? entityType.dataSource;
                    // A condition counts as a domain condition when its attribute name, taken from
                    // the attribute cache for the filter's class or else from the condition's own
                    // propertyName, equals "domainName" ignoring case. Its value is lower-cased to
                    // match the lower-cased domains compared in GetDomains.
                    var domainRuleConditions = conditions.Where(condition => "domainName".Equals(AttributesCache.GetAttributeInfo(filterType?.FullName, condition.id)?.attributeName ?? condition.propertyName, StringComparison.OrdinalIgnoreCase))
                                                        .Select(condition => new ReportRule()
                                                        {
                                                            id = condition.id,
                                                            condition = condition.condition,
                                                            value = condition.value?.ToLowerInvariant(),
                                                            propertyName = "domainName",
                                                        })
                                                        .ToList();
                    // A rule with no domain conditions adds no group, so it neither widens nor
                    // narrows the result.
                    if (domainRuleConditions.Count > 0)
                        rules.Add(domainRuleConditions);
                }

                // An empty group list becomes null, which GetDomains treats as no restriction
                // rather than as hiding all domains.
                return rules.Count > 0 ? rules : null;
            }
        }


        [HttpGet]
        [Route("getAttributeGalleryConfig/{reportId}")]
        public object attributeGalleryConfig(int reportId = 0)
        {
            try
            {
                ActionBoard? actionBoard = new ActionBoard();
                // Board 500 is the base attribute gallery. When it is missing, an empty
                // ActionBoard is used instead.
                if (ReportBoard.ReportBoard.reportBoard.ContainsKey(500))
                {
                    // The stored board is cloned and then turned into an ActionBoard by a JSON
                    // round trip, so the recommended actions added below go into this response's
                    // copy and not into the shared board entry.
                    ActionBoard? clonedActionBoard = ReportBoard.ReportBoard.reportBoard[500].CloneByJson();
                    actionBoard = JsonConvert.DeserializeObject<ActionBoard>(JsonConvert.SerializeObject(clonedActionBoard));
                }
                if (reportId > 0)
                {
                    // For a specific report, that report's recommended actions are appended to the
                    // first category's sub-menu on the second tab.
                    List<BoardItem> ractions = GetRecommendedActions(reportId);
                    if(ractions != null )
                        actionBoard.tabs[1].categoryList[0].subMenu.AddRange(ractions);
                }
                return actionBoard;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null!;
        }

        /// <summary>
        /// Finds a report's recommended actions through its persistent model and the linked
        /// management class. persistentmodel, when given, is used instead of the one in the report
        /// config.
        /// </summary>
        public static List<BoardItem> GetRecommendedActions(int reportId, string persistentmodel = null)
        {
            try
            {
                // A null or empty persistentmodel is replaced with the model from the cached
                // report config.
                if (persistentmodel.IsNullOrEmpty())
                {
                    var reportConfig = ReportConfigCache.Get(reportId);
                    persistentmodel = reportConfig.persistentModel;
                }

                var persistentLink = ManagementClassAndPersistentLinkCache.Get(persistentmodel);
                var managementClassName = persistentLink?.managementClassname;
                // Null is returned when the model has no linked management class or that class has
                // no recommended actions; attributeGalleryConfig then adds nothing.
                if (managementClassName == null || !ManagementObjectManager.RecommendedActionsBymgmtClass.ContainsKey(managementClassName))
                {
                    return null!;
                }

                // Returns the list stored in the static dictionary for that class.
                return ManagementObjectManager.RecommendedActionsBymgmtClass[managementClassName];
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        [HttpGet]
        [Route("requiredAttributes/{reportId}/{actionId}")]
        public dynamic GetRequiredAttributes(int reportId, int actionId)
        {
            try
            {
                // Returns the source attributes that the action needs from objects of the given
                // report.
                return ActionManager.GetRequiredSourceAttributesForAction(reportId, actionId);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null!;
        }

        [HttpGet]
        [Route("revert/{executionId}")]
        public bool Revert(int executionId, int taskId = 0, int sequenceId = 0, int subSequenceId = 0)
        {
            try
            {
                // Revert needs both the Workflow and RevertOperation features; without them
                // nothing is reverted and false is returned.
                if (!LicenseManagement.CheckIsFeatureAllowed(FeatureNames.Workflow, FeatureNames.RevertOperation))
                {
                    return false;
                }
                var task = new ManagementActionTask();
                // taskId, sequenceId and subSequenceId default to 0 when they are not in the query
                // and are passed to the task as given.
                task.Revert(executionId, taskId, sequenceId, subSequenceId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [HttpGet]
        [Route("retry/{executionId}")]
        public bool Retry(int executionId, int subTaskId = 0)
        {
            try
            {
                // subTaskId defaults to 0 when the query does not give it. A true result means the
                // call finished without an exception.
                ManagementActionTask.Retry(executionId, subTaskId);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [HttpGet]
        [Route("getActionBoard")]
        public dynamic GetActionBoard(int reportId = 0)
        {
            try
            {
                int product = MicroserviceContext.GetCurrentContext().GetCurrentProductId();
                HashSet<string>? mgmtClasses = null;
                string? mgmtClass = null;
                // With reportId 0 both mgmtClasses and mgmtClass stay null, and the action manager
                // receives nulls.
                if (reportId != 0)
                {
                    mgmtClasses = ActionManager.GetManagementClasses(reportId);
                    // The primary class is taken from the report's first quick action when one
                    // exists; otherwise it comes from the report's persistent model link.
                    int functionId = ReportConfigCache.Get(reportId).quickActions?.FirstOrDefault() ?? 0;
                    if (functionId != 0)
                    {
                        mgmtClass = ManagementFunctionInfo.Get(functionId).className;
                    }
                    else
                    {
                        var persistentModel = ReportConfigCache.Get(reportId).persistentModel;
                        var persistentLink = ManagementClassAndPersistentLinkCache.Get(persistentModel);
                        if (persistentLink != null)
                            mgmtClass = persistentLink.managementClassname;
                    }
                }
                // The product id is passed along with the classes to build the action list.
                return ActionManager.getManagementActions(mgmtClass, mgmtClasses, product);

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [HttpPost]
        [Route("revertAudit/{reportId}")]
        public dynamic UndoAuditEvents(int reportId, [FromBody] JObject paramsObject)
        {
            try
            {
                // Each entry is an audit row to undo; each one is handled on its own so one
                // failure does not stop the others.
                List<Dictionary<string, dynamic>>? objectDetail = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(paramsObject["objectDetails"].ToJsonString());
                foreach (var existObj in objectDetail)
                {
                    try
                    {
                        Dictionary<string, dynamic> toUpdate = new Dictionary<string, dynamic>();
                        List<Dictionary<string, dynamic>> objectDetailToRevert = new List<Dictionary<string, dynamic>>();
                        // The current row is stored in AuditParser's static objectdetail before
                        // the operation id and the parsing calls below, which may read it.
                        AuditParser.objectdetail = existObj;
                        // The operation id is derived from the audit row and its report, and the
                        // revert details for that operation are read from the stored audit info.
                        var revertAuditEventId = Operation.GetOperationId(existObj, reportId);
                        dynamic auditInfo = RevertAuditEvent.GetAuditInfo(revertAuditEventId);
                        int revertReportId = auditInfo.revertReportId;
                        string functionId = auditInfo.revertOperation;
                        Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>>? objDetail = auditInfo.objDetail;
                        string persistentModel = auditInfo.persistentModel;
                        Dictionary<string, Dictionary<string, Dictionary<string, dynamic>>>? parseInfo = auditInfo.parseInfo;

                        // Builds the object the revert acts on from the audit row, using the
                        // objDetail mapping and the revert report's persistent model.
                        Dictionary<string, object> data = AuditParser.AuditParseHandler(existObj, objDetail, revertReportId, persistentModel);
                        // For a Teams object, the internal id is turned into the Teams Guid, which
                        // is stored under both the teams and group id keys so either kind of
                        // lookup can find the object.
                        if (data.ContainsKey("o365.teams:internalid"))
                        {
                            dynamic teamsId = RevertAuditEvent.GetTeamsId(data["o365.teams:internalid"].ToString());
                            var id = (Guid)teamsId.id;
                            data.Add("o365.teams:id", id);
                            data.Add("o365.group:id", id);
                        }
                        objectDetailToRevert.Add(data);

                        // Without parseInfo the revert runs with an empty update map.
                        if (parseInfo != null)
                        {
                            toUpdate = AuditParser.AuditParseHandler(existObj, parseInfo, revertReportId, persistentModel);
                        }
                        // revertOperation is a function id given as a string; the function config
                        // turns it into the numeric functionId the executor needs.
                        ManagementFunctionInfo conf = ManagementFunctionInfo.Get(functionId);
                        ManagementActionExecutor mgmtActionExecutor = new ManagementActionExecutor(conf.functionId, toUpdate);
                        mgmtActionExecutor.Execute(revertReportId, objectDetailToRevert);
                    }
                    catch (Exception ex)
                    {
                        // A failed row is logged and skipped; the endpoint still returns true
                        // after the loop.
                        Log.Exception(ex);
                        continue;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        [HttpGet]
        [Route("{actionId}")]
        public dynamic GetFunctionInfo(int actionId)
        {
            // Has no try block, so an exception from the lookup goes to the framework instead of
            // becoming null.
            var actionObj = ManagementFunctionInfo.Get(actionId);
            return actionObj;
        }

        [HttpGet]
        [Route("reportToClassname/{reportId}")]
        public dynamic GetManagementClassnameForReport(string persistentmodel, int reportId)
        {
            try
            {
                // The persistentmodel query value takes precedence; the report's model is used
                // only when it is null, not when it is empty.
                var persistentLink = ManagementClassAndPersistentLinkCache
                    .Get(persistentmodel ?? ReportConfigCache.Get(reportId).persistentModel);
                var managementClassName = persistentLink?.managementClassname;
                return managementClassName;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return null!;
        }

        [HttpPost]
        [Route("ClientValueGetter")]
        public dynamic ClientValueGetter([FromBody] JObject paramsObject)
        {
            try
            {
                Dictionary<string, dynamic>? ret = new Dictionary<string, dynamic>();
                // functionId is required and must parse as an integer; reportId is optional and
                // defaults to 0.
                int functionId = int.Parse(paramsObject["functionId"].ToString());
                int reportId = paramsObject.ContainsKey("reportId") ? int.Parse(paramsObject["reportId"].ToString()) : 0;
                List<Dictionary<string, dynamic>>? objectdetails = new List<Dictionary<string, dynamic>>();
                // objectDetails here is a single object, wrapped in a one-item list for
                // GetManagementClassData.
                Dictionary<string, dynamic>? objectdetail = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(paramsObject["objectDetails"].ToJsonString());
                objectdetails.Add(objectdetail);

                object? instance = null;
                Dictionary<string, dynamic>? singletonInstances = new Dictionary<string, dynamic>();

                var conf = ManagementFunctionInfo.Get(functionId);
                // Each entry maps an output key to a list whose first item has the form
                // "Class.Method"; for example "X.Y" calls method Y on a management-class object
                // for class X. Only the first two dot-separated parts are used.
                foreach (KeyValuePair<string, List<string>> variable in conf.clientValueGetter)
                {
                    string? mgmtClass = variable.Value[0].Split('.')[0];
                    string? methodName = variable.Value[0].Split('.')[1];
                    var mgmtclassObject = ManagementClassInfo.Get(mgmtClass);

                    if (singletonInstances.ContainsKey(mgmtClass))
                    {
                        instance = singletonInstances[mgmtClass];
                    }
                    else
                    {
                        FunctionManager mgmtFunctionManager = new FunctionManager();
                        // The class's related persistent model is the default. A positive reportId
                        // switches to that report's model so the object's fields are read from the
                        // right table.
                        Type persistentModel = ReportConfigCache.GetPersistentModelType(mgmtclassObject.relatedPersistentModel);
                        if (reportId > 0) persistentModel = ReportConfigCache.GetPersistentModelType(ReportConfigCache.Get(reportId).persistentModel);

                        // The fields to load are the union of all of the class's required
                        // parameter lists, so one query can fill any constructor or method it
                        // needs.
                        HashSet<string> selectFields = new HashSet<string>();
                        foreach (List<string>? methodParams in mgmtclassObject.requiredParams)
                        {
                            selectFields.UnionWith(methodParams);
                        }
                        // GetManagementClassData is generic over the persistent model type, which
                        // is known only at run time, so the method is closed with
                        // MakeGenericMethod and called by reflection.
                        var method = typeof(FunctionManager).GetMethod("GetManagementClassData", BindingFlags.Public | BindingFlags.Static).MakeGenericMethod(persistentModel);
                        object currentObjectData = method.Invoke(null, new object[] { objectdetails, selectFields });
                        // Each returned row is mapped to the class's source data and turned into a
                        // class object; with several rows the last one built is used.
                        foreach (Dictionary<string, dynamic> obj in (IEnumerable<Dictionary<string, dynamic>>)currentObjectData)
                        {
                            Dictionary<string, dynamic>? currentObjProcessed = new Dictionary<string, dynamic>();
                            ManagementActionExecutor.GetCurrectSourceData(mgmtclassObject, obj, currentObjProcessed, mgmtclassObject.className);
                            instance = mgmtFunctionManager.GetClassObjectReference(mgmtclassObject, currentObjProcessed, new Dictionary<string, dynamic>());
                        }
                    }

                    // The named method must be public and take no arguments; its return value is
                    // stored under the variable's key in the response.
                    object result = instance.GetType().GetMethod(methodName).Invoke(instance, null);
                    ret.Add(variable.Key, result);
                }

                return ret;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // Any failure, including a malformed functionId, returns null instead of a partial
            // result.
            return null;
        }
    }
}
