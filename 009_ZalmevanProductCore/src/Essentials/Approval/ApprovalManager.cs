/*
 * Approves or rejects approval responses, lists approval requests through the report engine,
 * summarizes pending requests, and reassigns recent requests to a newly added account. Approve
 * turns three ids into a row filter keyed by attribute ids from AttributesCache and runs a
 * management action on the report in reportId. GetApprovalRequests and GetApprovalInitiated each
 * set a report id and hand off to Get, which appends user and status rules to
 * reportDetails.easyFilterForServer before calling ReportHelper.GetReport.
 * AggregatePendingRequests and OnNewAccountAdded query ApprovalRequestsInfo directly with
 * NHibernate criteria. The acting user in Get and AggregatePendingRequests comes from
 * DelegationContext's current context.
 */
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Approval;
using Zalmevan.ProductCore.Essentials.Approval.Config;
using Zalmevan.ProductCore.Essentials.Approval.Const;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;

namespace Zalmevan.ProductCore.Essentials.Approval
{   
    public class ApprovalManager
    {
        /// <summary>
        /// Default rows per page; Get copies it into a local before passing it by ref.
        /// </summary>
        private static readonly long pageSize = 20;

        /// <summary>
        /// Report whose rows Approve acts on; GetApprovalRequests uses the same number as a
        /// literal.
        /// </summary>
        private static int reportId = 110050;

        /// <summary>
        /// Management action ids; Approve picks one of them from the response value.
        /// </summary>
        private static int approveActionId = 1000102, rejectActionId = 1000103;

        /// <summary>
        /// Returns true only when Execute completes without throwing; any exception is logged with
        /// the arguments and turned into false.
        /// </summary>
        public static bool Approve(Guid approvalReqId, Guid approvalStageId, Guid approvalResponseId, int response, string comment, bool verifyResponder = true)
        {
            try
            {
                // Keys are attribute ids as strings, and together the three ids select the single
                // report row the action applies to.
                var reportRowFilterValues = new Dictionary<string, object>
                    {
                        {AttributesCache.GetAttributeInfo<ApprovalRequestsInfo>("approvalReqId").attributeId.ToString(), approvalReqId},
                        {AttributesCache.GetAttributeInfo<ApprovalRequestsInfo>("approvalStageId").attributeId.ToString(), approvalStageId},
                        {AttributesCache.GetAttributeInfo<ApprovalRequestsInfo>("approvalResponseId").attributeId.ToString(), approvalResponseId},
                    };

                // The comment reaches the action as an input keyed by the approverComment
                // attribute id.
                var inputs = new Dictionary<string, object>
                {
                    {
                        AttributesCache.GetAttributeInfo<ApprovalRequestsInfo>("approverComment").attributeId.ToString(),
                        comment
                    }
                };

                // Only 0 rejects; any other value, such as 1 or 2, approves.
                var actionId = response == 0 ? rejectActionId : approveActionId;

                var actionExecutor = new ManagementActionExecutor(actionId, inputs, null, false);

                // The executor receives a list holding that one row filter.
                actionExecutor.Execute(reportId, new List<Dictionary<string, object>> { reportRowFilterValues });

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, Common.Utils.Log.GetParamInfo(approvalReqId, approvalStageId, approvalResponseId, response, comment));

                return false;
            }
        }

        /// <summary>
        /// Any easy filters the caller put in reportDetails are replaced, not kept, before Get adds
        /// its own.
        /// </summary>
        public static object GetApprovalRequests(string forWhom, int status, int pageIndex, ReportDetails reportDetails)
        {
            reportDetails = reportDetails ?? new ReportDetails();

            reportDetails.reportId = 110050;

            reportDetails.easyFilterForServer = new List<ReportRule>();

            //workaround to filter items, that are not auto completed
            reportDetails.easyFilterForServer.Add(ReportRule.Create<ApprovalRequestsInfo>
                ("autoCompletionStatus", ComparisonOperator.Equal, 0));

            // Statuses 1 to 3 become a filter; 0 means no status filter, and Get rejects every
            // other value.
            var allowedStatus = new List<int>() { 1, 2, 3 }.ToArray();

            return Get<ApprovalRequestsInfo>( reportDetails, "completionStatus", allowedStatus, "userId", forWhom, status, pageIndex);           

        }
        
        /// <summary>
        /// Unlike GetApprovalRequests, this keeps any easy filters the caller supplied and matches
        /// the user against requesterId on ApprovalStatus.
        /// </summary>
        public static object GetApprovalInitiated(string forWhom, int status, int pageIndex, ReportDetails reportDetails)
        {
            reportDetails = reportDetails ?? new ReportDetails();

            reportDetails.reportId = 110060;

            var allowedStatus = new List<int>() { 1, 2, 3 }.ToArray();

            return Get<ApprovalStatus>( reportDetails, "completionStatus", allowedStatus, "requesterId", forWhom, status, pageIndex);            
        }
        
        /// <summary>
        /// Mutates the passed reportDetails by appending rules. Returns null for a forWhom other
        /// than "others" or "me", for "others" when the user is not a super admin, and for a status
        /// outside allowedStatuses other than 0.
        /// </summary>
        public static object Get<T>( ReportDetails reportDetails, string statusColumn, int[] allowedStatuses, string userIdColumn, string forWhom, int status, int pageIndex)
        {
            if (reportDetails.easyFilterForServer == null)
                reportDetails.easyFilterForServer = new List<ReportRule>();

            var user = DelegationContext.GetCurrentContext().user;

            if (forWhom == "others")
            {
                // Only super admins may list other users' rows; they get every row whose user
                // column differs from their own id.
                if (!user.isSuperAdmin)
                    return null;

                var reportRuleUserId = ReportRule.Create<T>(userIdColumn, ComparisonOperator.NotEqual, user.id);
                reportDetails.easyFilterForServer.Add(reportRuleUserId);

            }
            else if (forWhom == "me")
            {
                // For "me", a user-id rule is added only for super admins; other users get no user
                // rule here.
                if (user.isSuperAdmin)
                {
                    var reportRuleUserId = ReportRule.Create<T>(userIdColumn, ComparisonOperator.Equal, user.id);
                    reportDetails.easyFilterForServer.Add(reportRuleUserId);
                }
            }
            else
            {
                return null;
            }


            // With allowed {1,2,3}, status 2 adds statusColumn = 2, status 0 adds nothing and
            // status 5 returns null.
            if (status.EqualsAnyOf(allowedStatuses))
            {
                var completionStatusRule = ReportRule.Create<T>(statusColumn, ComparisonOperator.Equal, status);
                reportDetails.easyFilterForServer.Add(completionStatusRule);
            }
            else if (status != 0)
            {
                return null;
            }


            var _pageSize = pageSize;

            // The report is the one the caller set (110050 for requests, 110060 for initiated
            // approvals), and _pageSize is passed by ref so GetReport may change it without
            // touching the shared pageSize.
            return ReportHelper.GetReport(pageIndex, ref _pageSize, reportDetails.reportId, null, user.id, reportDetails);
        }
                
        /// <summary>
        /// Builds one grouped count over pending, non-auto-completed requests and reshapes it into
        /// an ExpandoObject with total, due and priority parts; returns null if anything throws.
        /// </summary>
        public static dynamic AggregatePendingRequests(int workflowId, int approvalUnitId)
        {
            try
            {
                var session = DBService.GetSession(false);
                var criteria = session.CreateCriteria<ApprovalRequestsInfo>();


                var now = DateTime.Now;
                // The end of today is local midnight of the next day, converted to UTC, so "today"
                // follows the server's local calendar; at 15:00 local it is the coming 00:00
                // local.
                var todayEnd = now.Date.AddDays(1);
                

                var todayEndUtc = todayEnd.ToUniversalTime();
                var nowUtc = now.ToUniversalTime();


                string dueTimeColumn = "dueTime";
                string priorityColumn = "priority";

                var dateTimeCriteria = Common.Utils.StringUtil.CamelCaseToUnderscroreCase(dueTimeColumn);


                Log.Info($"now:{now} nowUtc:{nowUtc} today:{now.Date} tomorrowUtc:{todayEndUtc}");

                // Projection order fixes the result indexes: 0 counts non-null dueTime, 1 counts
                // due before now excluding the default DateTime, 2 counts strictly between now and
                // the end of today, 3 counts after the end of today, and 4 to 7 count priority 3,
                // 2, 1 and 0. A dueTime exactly equal to either boundary lands in none of indexes
                // 1 to 3.
                var projectionList = Projections.ProjectionList()
                .Add(Projections.Count(dueTimeColumn))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.And(Restrictions.Lt(dueTimeColumn, nowUtc), Restrictions.Not(Restrictions.Eq(dueTimeColumn, default(DateTime)))), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.And(Restrictions.Gt(dueTimeColumn, nowUtc), Restrictions.Lt(dueTimeColumn, todayEndUtc)), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.Gt(dueTimeColumn, todayEndUtc), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.Eq(priorityColumn, 3), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.Eq(priorityColumn, 2), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.Eq(priorityColumn, 1), Projections.Constant(1), Projections.Constant(0))))
                .Add(Projections.Sum(Projections.Conditional(Restrictions.Eq(priorityColumn, 0), Projections.Constant(1), Projections.Constant(0))));

                criteria.SetProjection(projectionList);

                // Called before the user, status and id restrictions below are added to the same
                // criteria.
                DelegationRuleManager.UpdateDelegationRules(criteria);

                var user = DelegationContext.GetCurrentContext().user;

                // As in Get for "me", only super admins are narrowed to rows with their own
                // userId.
                if (user.isSuperAdmin)
                {
                    criteria.Add(Restrictions.Eq("userId", user.id));
                }

                // Matches the easy filter in GetApprovalRequests: pending and not auto-completed.
                criteria.Add(Restrictions.Eq("completionStatus", ApprovalRequestStatusCode.Pending));
                criteria.Add(Restrictions.Eq("autoCompletionStatus", 0));

                // A workflowId or approvalUnitId of 0 leaves that column unfiltered.
                if(workflowId != 0)
                {
                    criteria.Add(Restrictions.Eq("workflowId", workflowId));
                }

                if (approvalUnitId != 0)
                {
                    criteria.Add(Restrictions.Eq("approvalUnitId", approvalUnitId));
                }

                // Reads a single projected row; each element is placed into the summary by the
                // index order listed above.
                var results = criteria.UniqueResult<Object[]>();

                dynamic summary = new ExpandoObject();
                                summary.total = results[0];

                                summary.due = new ExpandoObject();
                                summary.due.already = results[1];
                                summary.due.today = results[2];
                                summary.due.upcoming = results[3];

                summary.priority = new ExpandoObject();
                summary.priority.urgent = results[4];
                summary.priority.high = results[5];
                summary.priority.normal = results[6];
                summary.priority.low = results[7];

                return summary;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return null;
            }
        }

        /// <summary>
        /// Bulk-updates matching requests so their user column holds the new account's id. A
        /// request matches on approver guid, data source type and data source type id, and must
        /// have been created within the last three months in UTC. Returns true unless an exception
        /// is thrown and logged.
        /// </summary>
        public static bool OnNewAccountAdded(Account account)
        {
            try
            {
                Log.Info("Looking for existing approval request for user " + account.displayName + "...");

                using (var session = DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria<ApprovalRequestsInfo>();
                    criteria.Add(Restrictions.Eq("approverGuid", account.objectId));
                    criteria.Add(Restrictions.Eq("approverDataSourceType", account.dataSourceType));
                    criteria.Add(Restrictions.Eq("approverDataSourceTypeId", account.dataSourceTypeId));
                    criteria.Add(Restrictions.Gt("creationTime", DateTime.UtcNow.AddMonths(-3)));

                    // The SET clause is raw text built from the underscore-case form of userId and
                    // the numeric account id.
                    var set = $"{Common.Utils.StringUtil.CamelCaseToUnderscroreCase("userId")} = {account.id}";

                    
                    // The result is only logged; the method's return value does not depend on it.
                    var result = criteria.Update(set);

                    Log.Info($"ApprovalRequest for Approver - Response: {result}");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }
    }
}
