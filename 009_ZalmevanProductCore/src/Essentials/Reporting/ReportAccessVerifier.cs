/*
 * Decides whether the current caller may open a report, report board, board item, dashboard or
 * management object. It works from the delegation context, impersonation, super-admin status,
 * static allow and deny sets, and cached per-user access entries. The action filter and
 * internalVerify both run Verify(reportId) first, then check delegation on the report's configured
 * class, and write a 403 with a message when either check fails. Verify reads DelegatedItemCache
 * before computing and stores the result afterwards, except under role impersonation. Object-level
 * checks gather parameter values with GetContextValues, then either test high-level scopes or run
 * an NHibernate query with delegation rules applied.
 */
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Essentials.Mgmt.Configuration;
using Zalmevan.ProductCore.Essentials.Mgmt.Function.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.Reporting
{
    /// <summary>
    /// MVC action filter that guards an action by the report id found in the action argument named
    /// by Id.
    /// </summary>
    public class ReportAccessVerifier : ActionFilterAttribute
    {
        /// <summary>
        /// Name of the action argument that holds the report id; if the action has no argument by
        /// that name, the request is refused with 403.
        /// </summary>
        public string Id { get; set; }

        public override void OnActionExecuting(ActionExecutingContext actionContext)
        {
            if (actionContext.ActionArguments.ContainsKey(Id))
            {
                // Convert.ToInt32 turns a null argument into 0 and throws on a non-numeric value,
                // so the id must be an int or a numeric string.
                var reportId = Convert.ToInt32(actionContext.ActionArguments[Id]);
                if (Verify(reportId))
                {
                    // Access has two stages: report-level access through Verify, then delegation
                    // on the class type from the report's config for the current context's user
                    // id.
                    var config = ReportConfigCache.Get(reportId);
                    if (DelegationMapping.HasAccess(config.classType, DelegationContext.GetCurrentContext().userId))
                    {
                        // Only path that lets the action run; every other path sets a 403 and an
                        // EmptyResult.
                        base.OnActionExecuting(actionContext);
                        return;
                    }
                    // The report is allowed but class-level delegation denies it, so a different
                    // message is written than the one for a report-level denial.
                    actionContext.HttpContext.Response.StatusCode = 403;
                    // The asynchronous write is blocked on so the body is complete before the
                    // filter returns and the pipeline is short-circuited.
                    actionContext.HttpContext.Response.WriteAsync("You do not have access to the information in this report. Your administrator has limited your Microsoft 365 resource access within " +
                                                                  ProductConfig.companyName).ConfigureAwait(false).GetAwaiter().GetResult();
                    // Setting Result stops the pipeline, so the action method never runs.
                    actionContext.Result = new EmptyResult();
                    return;
                }
            }
            // Reached when the id argument is missing or Verify returns false.
            actionContext.HttpContext.Response.StatusCode = 403;
            actionContext.HttpContext.Response.WriteAsync("You do not have access to this report. Your administrator has limited your report-access within " +
                                                          ProductConfig.companyName + ".").ConfigureAwait(false).GetAwaiter().GetResult();
            actionContext.Result = new EmptyResult();
        }
        //For use in web socket communication
        public static ApiResponse internalVerify(HttpContext httpContext, int reportId)
        {
            // Same two-stage check as OnActionExecuting, but the outcome is reported as an
            // ApiResponse status code; on failure the 403 and message are still written to the
            // given HttpContext's response.
            if (Verify(reportId))
            {
                var config = ReportConfigCache.Get(reportId);
                if (DelegationMapping.HasAccess(config.classType, DelegationContext.GetCurrentContext().userId))
                {
                    return new ApiResponse() { statusCode = ApiResponse.SUCCESS_CODE };
                }
                httpContext.Response.StatusCode = 403;
                httpContext.Response.WriteAsync("You do not have access to the information in this report. Your administrator has limited your Microsoft 365 resource access within " +
                                                      ProductConfig.companyName).ConfigureAwait(false).GetAwaiter().GetResult();
                return new ApiResponse() { statusCode = ApiResponse.ERROR_CODE };
            }
            httpContext.Response.StatusCode = 403;
            httpContext.Response.WriteAsync("You do not have access to this report. Your administrator has limited your report-access within " +
                                                          ProductConfig.companyName + ".").ConfigureAwait(false).GetAwaiter().GetResult();
            return new ApiResponse() { statusCode = ApiResponse.ERROR_CODE };
        }
        /// <summary>
        /// License check only, with no delegation involved; featureType defaults to the REPORT
        /// feature type.
        /// </summary>
        public static bool VerifyReportAccessByLicense(int reportId, int featureType = (int)Zalmevan.Configurations.Enums.FeatureType.REPORT)
        {
            return LicenseManagement.CheckIsProductItemAllowed(reportId, featureType);
        }
        /// <summary>
        /// Serializes the cache lookup, computation and cache write in Verify across threads, so
        /// concurrent calls for the same key don't compute and store at the same time.
        /// </summary>
        private static object VerifyMethodLock = new object();
        /// <summary>
        /// Decision order: system scope, user-specific reports, super admin, cached entry, special
        /// sets, computed-summary restriction, virtual tenant impersonation, then role-based board
        /// items. Results are cached per user and report.
        /// </summary>
        public static bool Verify(int reportId)
        {
            var context = DelegationContext.GetCurrentContext();
            // System-scope calls are always allowed and never touch the cache.
            if (context.isSystemScope) return true;
            
            Account user = context.user;
            // Under impersonation the impersonated technician's account is used for the
            // super-admin test, the special sets and the cache keys.
            if (context.impersonation.isSet)
                user = AccountManager.GetTechnicianById(context.impersonation.accountId);

            //Overrode access verification for user specific report- has to be verified based on the user and role defined in configuration.
            if (ConfigurationProfileInfo.IsUserSpecificReport(reportId))
                return ConfigurationProfileInfo.VerifyReport(reportId);
           
            //Allow all the reports for super admin other than impersonation case
            if (!context.impersonation.isSet && user.isSuperAdmin) return true;

            // Default is denial; only the branches below set it to true.
            bool hasAccess = false;
            lock (VerifyMethodLock)
            {
                // The cache is read only when there is no impersonation or the impersonation
                // carries roleId 0. Role impersonation always recomputes, which matches the write
                // condition further down.
                if ((!context.impersonation.isSet || context.impersonation.roleId == 0) && DelegatedItemCache.HasCache(user.id, EssentialsDelegationControl.Report.id, reportId))
                    return DelegatedItemCache.VerifyAccess(user.id, EssentialsDelegationControl.Report.id, reportId);
                // These ids are granted only when the effective user, possibly the impersonated
                // one, is a super admin. Otherwise they fall through to the splReports test.
                if (splReportsForSuperAdmin.Contains(reportId) && user.isSuperAdmin)
                {
                    hasAccess = true;
                }
                else if (splReports.Contains(reportId))
                {
                    // Ids in splReports are granted to any user, including ids added at runtime
                    // through AllowedReportBoardForAll.
                    hasAccess = true;
                    Log.Enabled($"User has access to spl report: {reportId}");
                }
                else if(!VerifyComputedSummaryMap(reportId))
                {
                    // VerifyComputedSummaryMap returned false, so a dashboard-linked
                    // computed-summary report is denied to a user who has an applied management
                    // profile on its mapped control.
                    hasAccess = false;
                }
                else
                {
                    //Overrode access verification for virtual tenant impersonation.
                    if (DelegatedItemCache.IsVirtualTenantImpersonation())
                        return DelegatedItemCache.VerifyReportAccessWithFullAccessRole(reportId);

                    // hasAccess is still false on this branch, so BoardItemsByRoles decides. The
                    // virtual-tenant return just above leaves without logging or writing the
                    // cache.
                    if (!hasAccess)
                        hasAccess = Delegation.DelegationDependentItems.BoardItemsByRoles.VerifyAccess(Zalmevan.Configurations.Enums.FeatureType.REPORT, reportId);
                }
                if (hasAccess)
                {
                    // Loads the report's config into ReportConfigCache when access is granted; the
                    // returned value is not used here.
                    ReportConfigCache.Get(reportId);
                }

                if (!hasAccess)
                    Log.Enabled($"User has no access to report: {reportId}");

                // Both granted and denied results are cached, keyed by user id, the Report control
                // id and the report id. Role impersonation is never cached, so it cannot affect
                // the user's own later checks.
                if (!context.impersonation.isSet || context.impersonation.roleId == 0)
                    DelegatedItemCache.AddAccessEntry(hasAccess, user.id, EssentialsDelegationControl.Report.id, reportId);
            }
            return hasAccess;
        }
        /// <summary>
        /// All ids must pass. An empty list returns true, because accessCount starts at 0.
        /// </summary>
        public static bool VerifyAll(List<int> reportIdList)
        {
            return Verify(reportIdList, anyOneAccess: false);
        }
        /// <summary>
        /// At least one id must pass. An empty list returns false.
        /// </summary>
        public static bool VerifyAny(List<int> reportIdList)
        {
            return Verify(reportIdList);
        }
        /// <summary>
        /// In all-mode each success decrements accessCount and the first failure stops the loop.
        /// For example, [1,2,3] with 2 denied stops with accessCount 2, giving false; if all pass,
        /// accessCount reaches 0, giving true.
        /// </summary>
        private static bool Verify(List<int> reportIdList, bool anyOneAccess = true)
        {
            bool hasAccess = false;
            // Starts at the list length so that reaching 0 means every id passed.
            int accessCount = reportIdList.Count;
            foreach (var reportId in reportIdList)
            {
                if (Verify(reportId))
                {
                    if (anyOneAccess)
                    {
                        hasAccess = true;
                        // In any-mode the first allowed id ends the search.
                        break;
                    }
                    else
                    {
                        accessCount--;
                    }
                }
                else
                {
                    // In all-mode one denial is enough, so the rest of the ids are not checked.
                    if (!anyOneAccess)
                        break;
                }
            }
            // Only all-mode turns a zero count into true; any-mode relies on the flag set in the
            // loop.
            if(accessCount ==0 && !anyOneAccess)
            {
                hasAccess = true;
            }
            return hasAccess;
        }
        /// <summary>
        /// Board ids that non-super-admins may never open. The set is shared by all requests for
        /// the life of the process, and entries are only added in this code.
        /// </summary>
        static HashSet<int> restrictedReportBoardsForNonSuperAdmins = new HashSet<int>();
        public static void RestrictReportBoardForNonSuperAdmin(int boardId)
        {
            restrictedReportBoardsForNonSuperAdmins.Add(boardId);
        }
        public static HashSet<int> GetRestrictedReportBoardForNonSuperAdmin()
        {
            // Returns a copy, so callers cannot change the shared set through the result.
            if (restrictedReportBoardsForNonSuperAdmins.Any())
                return new HashSet<int>(restrictedReportBoardsForNonSuperAdmins);
            return new HashSet<int>();
        }
        /// <summary>
        /// Board ids that any user may open, checked after the restricted set in the board checks.
        /// </summary>
        static HashSet<int> allowedReportBoardsForAll = new HashSet<int>();

        /// <summary>
        /// Registers a board as open to all. By default it also adds every BoardItem of that board
        /// to splReports, so Verify grants those reports to any user.
        /// </summary>
        public static void AllowedReportBoardForAll(int boardId, bool includeReportAccess = true)
        {
            allowedReportBoardsForAll.Add(boardId);
            if (includeReportAccess)
            {
                // Loads all board items whose boardId matches; their ids become special report
                // ids.
                var items = DBService.FetchDatabaseItems<BoardItem>(Restrictions.Eq("boardId", boardId));
                foreach (var item in items)
                {
                    splReports.Add(item.id);
                }
            }
        }
        /// <summary>
        /// Report ids that Verify grants to any user after a cache miss. AllowedReportBoardForAll
        /// can add more at runtime.
        /// </summary>
        public static HashSet<int> splReports = new HashSet<int> { 100000, 100001, 100002, 110050, 110060, 112001, 112002, 111003, 100005, 82200, 110048, 111000, 5210000, 110010, 110012, 110013, 110030, 110040, 120001, 120002, 120003, 120004, 120006, 120100, 111001, 111002, 111006, 111007};
        /// <summary>
        /// Report ids granted only to super admins on the cache-miss path of Verify.
        /// </summary>
        public static HashSet<int> splReportsForSuperAdmin = new HashSet<int> { 200, 201, 10100, 60089 };
      
        /// <summary>
        /// This method verifies the dashboard case for the supplied report's id.
        /// </summary>
        [Obsolete("Deprecated, use DelegationDependentItemsMapping instead")]
        public static bool VerifyDashboardReportsCase(int reportId)
        {
            // Allows the report when it is linked to a dashboard and a dashboard BoardItem with
            // one of the linked ids exists. A computed-summary report is denied first if the user
            // has a restricting profile.
            bool hasAccess = false;
            if (DashboardConfigCache.reportsToDashboards.ContainsKey(reportId))
            {
                //Restricted Delegation check for those reports
                if(computedSummaryMap.ContainsKey(reportId))
                {
                    // The tuple's second element names the delegation control. Any applied
                    // management profile for it means restricted delegation, so the report is
                    // denied.
                    var controlId = DelegationManager.GetDelegationControl(computedSummaryMap[reportId].Item2).id;
                    if (DelegationRuleManager.GetAppliedManagementProfileForUser(DelegationContext.GetCurrentContext().userId, controlId).Any())
                        return false;
                }
                var dashboardCriterion = new Conjunction();
                dashboardCriterion.Add(Restrictions.Eq("boardId", ReportBoard.ReportBoard.DashboardId));
                dashboardCriterion.Add(Restrictions.In("id", DashboardConfigCache.reportsToDashboards[reportId].ToArray()));
                // A single matching row is enough; only existence matters.
                hasAccess = DBService.FetchDatabaseFirstItem<BoardItem>(dashboardCriterion) != null;
            }
            if (hasAccess) Log.Enabled($"User has access to dashboard report: {reportId}");
            return hasAccess;
        }
        /// <summary>
        /// This method verifies the computedSummary report's for the supplied report's id.
        /// </summary>
        public static bool VerifyComputedSummaryMap(int reportId)
        {
            // Returns false only when the report is linked to a dashboard, appears in
            // computedSummaryMap, and the current user has an applied management profile for the
            // mapped control. For example, 10207 checks the "O365.User" control. The tuple's first
            // element is not read here.
            if (DashboardConfigCache.reportsToDashboards.ContainsKey(reportId))
            {
                if (computedSummaryMap.ContainsKey(reportId))
                {
                    var controlId = DelegationManager.GetDelegationControl(computedSummaryMap[reportId].Item2).id;
                    if (DelegationRuleManager.GetAppliedManagementProfileForUser(DelegationContext.GetCurrentContext().userId, controlId).Any())
                        return false;
                }
            }
            return true;
        }
        [Obsolete("Removed this usage - Dashboard and its dependent reports are resolved inside BoardItemsByRoles.VerifyAccess and anyway it will return true if splReports.Contains reportId.")]
        public static bool VerifyReportSpecialCase(int reportId)
        {
            // Allows the report when a dashboard BoardItem for it exists or when it is in
            // splReports.
            bool hasAccess = false;
            if (DashboardConfigCache.reportsToDashboards.ContainsKey(reportId))
            {
                var dashboardCriterion = new Conjunction();
                dashboardCriterion.Add(Restrictions.Eq("boardId", ReportBoard.ReportBoard.DashboardId));
                dashboardCriterion.Add(Restrictions.In("id", DashboardConfigCache.reportsToDashboards[reportId].ToArray()));
                hasAccess = DBService.FetchDatabaseFirstItem<BoardItem>(dashboardCriterion) != null;
            }
            // splReports membership grants access regardless of the dashboard lookup.
            if (splReports.Contains(reportId)) hasAccess = true;

            if (hasAccess) Log.Enabled($"User has access to spl report: {reportId}");
            return hasAccess;
        }
        public static bool VerifyClassAccess(long userId, Type classType)
        {
            var context = DelegationContext.GetCurrentContext();
            // The cache is skipped for role impersonation to match Verify, and the result is not
            // written to the cache below in that case.
            if(!(context.impersonation.isSet && context.impersonation.roleId != 0) && DelegatedItemCache.HasCache(userId, EssentialsDelegationControl.Dashboard.id, classType))
                return DelegatedItemCache.VerifyAccess(userId, EssentialsDelegationControl.Dashboard.id, classType);

            // Cache entries for classes are keyed by the Dashboard control id with the class type
            // as the item.
            var access = DelegationMapping.HasAccess(classType, userId);
            if (!(context.impersonation.isSet && context.impersonation.roleId != 0))
                DelegatedItemCache.AddAccessEntry(access, userId, EssentialsDelegationControl.Dashboard.id, classType);
            return access;
        }
        public static bool VerifyDashboard(string statType)
        {
            // A statType is accepted only if it is in the persistent dashboard set.
            if (DashboardConfigCache.boardItemsPersistentDashboard.Contains(statType))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// This method verifies the dashboard's access for the respective board id supplied.
        /// This is incorporated to restrict cloned dashboard's from the customers who have not cloned it.
        /// </summary>
        public static bool VerifyReportBoard(int boardId)
        {
            // Super admins are always allowed. Other users are denied if the board is restricted,
            // allowed if it is open to all, and otherwise allowed only if a ReportBoard-type
            // BoardItem with this id exists.
            var context = DelegationContext.GetCurrentContext();
            try
            {
                if (!context.user.isSuperAdmin)
                {
                    // The restricted set is checked before the allowed set, so a board in both is
                    // denied.
                    if (restrictedReportBoardsForNonSuperAdmins.Contains(boardId)) return false;
                    if (allowedReportBoardsForAll.Contains(boardId)) return true;
                    AbstractCriterion boardById = Restrictions.And(Restrictions.Eq("type", (int)BoardItemType.ReportBoard), Restrictions.Eq("id", boardId));
                    var criterion = DBService.FetchDatabaseFirstItem<BoardItem>(boardById);

                    if (criterion != null) return true;
                }
                else return true;
            }
            catch (Exception err)
            {
                // Any exception is logged and treated as a denial by falling through to the error
                // log and false.
                Log.Exception(err);
            }
            // All denials end here, logging the user's display name and the board id.
            Log.Error($"User is trying to access restricted report board. {context.user.displayName} {boardId}");
            return false;
        }
        /// <summary>
        /// This method verifies the dashboard's access for the respective board or item id supplied.
        /// This is incorporated to restrict cloned dashboard's from the customers who have not cloned it.
        /// </summary>
        /// <param name="boardId">Board's id.</param>
        /// <param name="itemId">Dashborad/Report id.</param>
        public static bool VerifyReportBoardItem(int boardId, int itemId, int type)
        {
            // Under virtual tenant impersonation the context is replaced with a full-access-role
            // context. The returned object is disposed in finally, including on early returns.
            DelegationContext temp = null;
            if(DelegatedItemCache.IsVirtualTenantImpersonation())
                temp = DelegationContext.ReplaceFullAccessRoleId();
            // Read after the replacement, so the checks below see the replaced context.
            var context = DelegationContext.GetCurrentContext();
            try
            {
                // Unlike VerifyReportBoard, a super admin who is impersonating also goes through
                // the checks.
                if (!context.user.isSuperAdmin || context.impersonation.isSet)
                {
                    if (restrictedReportBoardsForNonSuperAdmins.Contains(boardId)) return false;
                    if (allowedReportBoardsForAll.Contains(boardId)) return true;
                    // A cached true under the ManagementActions control allows at once. A cached
                    // false or a miss falls through to the database lookup.
                    if (DelegatedItemCache.HasCache(context.userId, EssentialsDelegationControl.ManagementActions.id, itemId) && DelegatedItemCache.VerifyAccess(context.userId, EssentialsDelegationControl.ManagementActions.id, itemId))
                        return true;
                    var itemCriteria = new Conjunction();
                    itemCriteria.Add(Restrictions.Eq("type", type));
                    itemCriteria.Add(Restrictions.Eq("boardId", boardId));
                    itemCriteria.Add(Restrictions.Eq("id", itemId));

                    // The item must match type, board and id together.
                    var item = DBService.FetchDatabaseFirstItem<BoardItem>(itemCriteria);
                    if (item != null) return true;
                }
                else return true;
            }
            catch (Exception err)
            {
                Log.Exception(err);
            }
            finally
            {
                temp?.Dispose();
            }
            Log.Error($"User is trying to access restricted report board item. {context.user.displayName} {boardId} {itemId}");
            return false;
        }
        /// <summary>
        /// Super admins and product admins are allowed. Otherwise access comes from high-level
        /// scope checks, or from whether the delegated query on the related persistent model
        /// returns a row. Any exception means denial.
        /// </summary>
        public static bool VerifyObjectAccess(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, bool doHighLevelDelgAlone = false)
        {
            try
            {
                var context = DelegationContext.GetCurrentContext();
                if (context.user.isSuperAdmin || Account.IsProductAdmin(context.user.id))
                {
                    return true;
                }
                string relatedPersistentModelName = managementClassInfo.relatedPersistentModel;

                if (relatedPersistentModelName.IsNullOrEmpty())
                {
                    // Without its own model, the class must have exactly one parameter set with
                    // one parameter, and that parameter's class must have a model. An empty
                    // requiredParams list throws here and is caught as a denial.
                    if (managementClassInfo.requiredParams.Count > 1 || managementClassInfo.requiredParams[0].Count > 1)
                        return false;

                    var hierarchyBasedClassInfo = ManagementClassInfo.Get(managementClassInfo.requiredParams[0][0]);
                    if (!hierarchyBasedClassInfo.relatedPersistentModel.IsNullOrEmpty()) 
                        relatedPersistentModelName = hierarchyBasedClassInfo.relatedPersistentModel;
                    else
                        return false;
                }

                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                var DelegationId = MicroserviceConfigCache.GetMicroserviceById(productId).lowLevelDelegationId;
                // High-level checks are used when forced, or when the user has neither the
                // product's low-level delegation nor permission to skip group restriction.
                if (doHighLevelDelgAlone || (!DelegationRuleManager.UserHasDelegation(context.user.id, DelegationId) && !DelegationRuleManager.CanSkipGroupRestriction(context.user.id, DelegationId, null)))
                {
                    var hasAccess = true;
                    var attributeFilter = new Dictionary<string, object>();
                    GetContextValues(managementClassInfo, sourceData, attributeFilter);
                    foreach (var filter in attributeFilter)
                    {
                        // The part of the key before ':' names the high-level control; filters
                        // with no such control are skipped.
                        var key = filter.Key.Split(':')[0];
                        var delegationControl = DelegationManager.GetHighLevelDelegationControl(key);
                        if (delegationControl != null)
                        {
                            // The first filter value outside the user's scope denies; if none
                            // fails, hasAccess stays true.
                            hasAccess = UserScopeCache.CheckAllowed(context.user.id, delegationControl.id, filter.Value);
                            if (hasAccess == false)
                                return hasAccess;
                        }
                    }
                    return hasAccess;
                }
                var entityType = ReportConfigCache.GetPersistentModelType(relatedPersistentModelName, true);
                // When no delegation control applies to the entity type, the object is visible to
                // everyone.
                if (!DelegationMapping.GetApplicableDelegationControlsForType(entityType).Any())
                {
                    return true;
                }
                // Builds an equality query from the source data, adds the user's delegation rules,
                // and allows access only if one row survives.
                var criteriaUtil = PrepareSourceCriteria(managementClassInfo, relatedPersistentModelName, sourceData);
                DelegationRuleManager.UpdateDelegationRules(criteriaUtil, true);
                var uniqueItem = criteriaUtil.SetMaxResults(1).UniqueResult();
                return uniqueItem != null;
            }
            catch (System.Exception exp)
            {
                Log.Exception(exp);
                return false;
            }
        }
        /// <summary>
        /// Recursively iterates the complete management card chain until it finds the valid parameters for validation, 
        /// then fetch the value of all those parameters from the source data.
        /// </summary>
        public static object GetContextValues(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> contextParam)
        {
            // Uses the first parameter set that the source keys fully satisfy, then stops.
            // Parameters without ':' are nested management classes walked recursively, and
            // parameters with ':' are converted and collected into contextParam.
            List<string> reqParams = null;
            HashSet<string> sourceKeySet = new HashSet<string>(sourceData.Keys);
            var requiredParams = new List<List<string>>() { };
            requiredParams = managementClassInfo.requiredParams;
            foreach (var reqParamSet in requiredParams)
            {
                // Sets with missing keys are skipped; if no set is complete, contextParam comes
                // back unchanged.
                var missingParams = ManagementClassInfo.GetMissingParams(reqParamSet, sourceKeySet);
                if (!missingParams.Any())
                {
                    reqParams = reqParamSet;
                    for (int i = 0; i < reqParams.Count; i++)
                    {
                        var param = reqParams[i];
                        try
                        {
                            if (!param.Contains(":"))
                            {
                                ManagementClassInfo subManagementClassInfo = ManagementClassInfo.Get(param);
                                // Nested data is read under the key param plus "_" plus its index.
                                // For example, parameter "A" at index 1 reads sourceData["A_1"],
                                // which is round-tripped through JSON into a dictionary.
                                Dictionary<string, object> nextSourceData = JsonConvert.DeserializeObject<Dictionary<string, object>>(sourceData[param + "_" + i].ToJsonString());
                                GetContextValues(subManagementClassInfo, nextSourceData, contextParam);
                            }
                            else
                            {
                                object paramValue = null;
                                if (sourceData.ContainsKey(param))
                                    paramValue = sourceData[param];

                                // Only the text before '/' is passed as the property identifier. A
                                // parameter missing from sourceData is converted from null.
                                paramValue = ManagementObjectManager.ConvertPropertyToType(param.Split('/')[0], paramValue);
                                // The first value collected for a key wins; later nested levels do
                                // not overwrite it.
                                if (contextParam.NotContainsKey(param))
                                    contextParam.Add(param, paramValue);
                            }
                        }
                        catch (Exception exp)
                        {
                            // A failing parameter is logged and skipped, so the remaining
                            // parameters are still collected.
                            Log.Exception(exp, "param: " + param);
                        }
                    }
                    break;
                }
            }
            return contextParam;
        }

        /// <summary>
        /// Turns the collected parameter values into Eq restrictions on the persistent model's
        /// properties. The caller adds delegation rules and runs the query.
        /// </summary>
        public static NHibernate.ICriteria PrepareSourceCriteria(ManagementClassInfo managementClassInfo, string relatedPersistentModel, Dictionary<string, object> sourceData)
        {
            Dictionary<string, object> attributeFilter = new Dictionary<string, object>();
            GetContextValues(managementClassInfo, sourceData, attributeFilter);
            var session = DBService.GetSession(false);
            var persistentModelType = ReportConfigCache.GetPersistentModelType(relatedPersistentModel);
            var criteriaUtil = session.CreateCriteria(persistentModelType);
            foreach (var filter in attributeFilter)
            {
                // Keys that ManagementObjectManager cannot resolve add no restriction.
                var attribute = ManagementObjectManager.GetInfo(filter.Key);
                if (attribute != null)
                {
                    // Property names are matched case-insensitively, and the restriction uses the
                    // property's declared name.
                    var prop = persistentModelType.GetProperties().FirstOrDefault(prop => prop.Name.Equals(attribute.attributeName, StringComparison.OrdinalIgnoreCase));
                    var propValue = ManagementObjectManager.ConvertValueByType(prop.PropertyType, filter.Value);
                    criteriaUtil.Add(Restrictions.Eq(prop.Name, propValue));
                }
            }
            return criteriaUtil;
        }

        public static bool VerifySubDelegationAccess(ManagementClassInfo managementClassInfo, Dictionary<string, object> sourceData, Dictionary<string, object> toUpdate, int functionId)
        {
            Dictionary<string, Dictionary<string, object>> mappedData = new Dictionary<string, Dictionary<string, object>>();
            Dictionary<string, object> sourceDictionary = new Dictionary<string, object>();


            // toUpdate values are merged with the source data only when toUpdate has entries.
            var availableData = toUpdate.Any() ? sourceData.AddRange(toUpdate) : sourceData;

            //Fetching Required Params from available data
            foreach (var requiredParamList in managementClassInfo.requiredParams)
            {
                // A parameter set qualifies when each of its ':' parameters has a non-empty value.
                // Every qualifying set overwrites sourceDictionary, so the last one wins.
                var missingSubParams = requiredParamList.Where(s => s.Contains(':')).Except(availableData.Keys.Where(key => !string.IsNullOrEmpty(availableData[key]?.ToString()))).ToList();
                if (!missingSubParams.Any())
                {
                    sourceDictionary = requiredParamList.Where(key => availableData.ContainsKey(key)).ToDictionary(key => key, key => availableData[key]);
                }
            }
            var hasAccess = true;
            // Classes without a related model skip the sub-delegation check and are allowed.
            if (managementClassInfo.relatedPersistentModel != null)
            {
                mappedData.Add(managementClassInfo.relatedPersistentModel, sourceDictionary);

                var productId = MicroserviceContext.GetCurrentContext().GetCurrentProductId(0);
                var boardId = MicroserviceConfigCache.GetMicroserviceById(productId).actionBoardId;

                sourceDictionary = new Dictionary<string, object>();
                // Describes the management function as a BoardItem on the product's action board,
                // keyed by the first global identifier of each attribute.
                sourceDictionary.Add(AttributesCache.GetAttributeInfo<BoardItem>("type").globalIdentifier.ElementAt(0), (int)ReportBoard.BoardItemType.MANAGEMENT_FUNCTION);
                sourceDictionary.Add(AttributesCache.GetAttributeInfo<BoardItem>("boardId").globalIdentifier.ElementAt(0), boardId);
                sourceDictionary.Add(AttributesCache.GetAttributeInfo<BoardItem>("id").globalIdentifier.ElementAt(0), functionId);

                mappedData.Add("BoardItem", sourceDictionary);
                // The checker receives the model's data and the BoardItem description together,
                // keyed by their model names.
                hasAccess = DelegationRuleManager.SubDelegationChecker(mappedData);
            }
            return hasAccess;
        }
        
        /// <summary>
        /// True when any delegation control mapped to the statType has an applied management
        /// profile for the user. A null user, a super admin who is not impersonating, or an
        /// unmapped statType gives false, and so does any exception.
        /// </summary>
        public static bool HasDashboardDelegation(string statType)
        {
            var hasDelegation = false;
            try
            {
                var context = DelegationContext.GetCurrentContext();
                var user = context.user;
                if (user == null) return false;
                if (!context.impersonation.isSet && user.isSuperAdmin) return false;
                if (DashboardConfigCache.DelegationMap.NotContainsKey(statType)) return false;
                foreach (var delguId in DashboardConfigCache.DelegationMap[statType])
                {
                    var profileDetail = DelegationRuleManager.GetAppliedManagementProfileForUser(user.id, delguId);
                    if (profileDetail.Any())
                    {
                        hasDelegation = true;
                        break;
                    }
                }
            }
            catch(Exception exp)
            {
                Log.Exception(exp);
            }
            return hasDelegation;
        }
        //The computed Summary reports are empty for users with restricted delegation.
        //Hence to show respective message for those users the respective report id and their dashboard_id are mapped.

        public static Dictionary<int, Tuple<int,string>> computedSummaryMap = new Dictionary<int, Tuple<int, string>>
        {
            {10207, Tuple.Create(10225, "O365.User") },
            {10401, Tuple.Create(10405, "O365.User") },
            {10501, Tuple.Create(10513, "O365.User") },
            {29826, Tuple.Create(29832, "O365.User") },  
            {29827, Tuple.Create(29833, "O365.User") }
        };
    }
}
