/*
 * Fetches pages of task execution history for the periodic task screens by building a list of
 * ReportRule filters on TaskDetail and handing them to ReportHelper.GetReport with a fixed report
 * id and a page size of 20. There are three entry points: the caller's own executions, one
 * execution id, and every execution of one scheduled report or alert that the caller may see. The
 * profile used for the query follows the delegation context, so impersonation switches the first
 * two lookups to the impersonated account. Each failure is logged and returned as null.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;

internal class TaskDetailRetriever
{
    /// <summary>
    /// Page size for every query here. Each method copies it into a local because GetReport takes
    /// the limit by ref, and a static readonly field cannot be passed that way.
    /// </summary>
    private static readonly long pageSize = 20;

    /// <summary>
    /// Report id passed to GetReport by all three methods.
    /// </summary>
    private static int reportId = 110000;

    public static object GetByLoggedInUser(int pageIndex)
    {
        try
        {
            var reportDetails = new ReportDetails();
            reportDetails.easyFilterForServer = new List<ReportRule>();

            // When impersonation is active, the query runs for the impersonated account rather
            // than the signed-in user.
            var delegation = DelegationContext.GetCurrentContext();
            var profileId = delegation.user.id;

            if (delegation.impersonation.isSet)
                profileId = delegation.impersonation.accountId;

            var serviceId = MicroserviceContext.GetCurrentContext().GetCurrentProductId();

            var serviderRule = ReportRule.Create<TaskDetail>("serviceId", ComparisonOperator.EQUALS, serviceId);

            var executorRule = ReportRule.Create<TaskDetail>("executor", ComparisonOperator.EQUALS, profileId);
            // Restricts results to the task type "StatCrunchJob", matched as a one-element list.
            var isExecutedByStatCrunch = ReportRule.Create<TaskDetail>("taskType", ComparisonOperator.IS_IN_LIST,
                new List<string> { "StatCrunchJob" });
            // Matches hideInActivityHistory against a list that holds only true.
            var hideInActivityTask = ReportRule.Create<TaskDetail>("hideInActivityHistory", ComparisonOperator.IS_IN_LIST,
                new bool[] { true });

            reportDetails.easyFilterForServer.Add(executorRule);
            reportDetails.easyFilterForServer.Add(isExecutedByStatCrunch);
            reportDetails.easyFilterForServer.Add(hideInActivityTask);

            // The service rule is added only when a current product id exists. With id 0,
            // executions from every service that pass the other three rules are returned.
            if (serviceId != 0)
                reportDetails.easyFilterForServer.Add(serviderRule);

            var pageLimit = pageSize;
            return ReportHelper.GetReport(pageIndex, ref pageLimit, reportId, null, profileId, reportDetails, ResultFormatSettings.Default);
        }
        catch (Exception e)
        {
            Log.Exception(e, "");
            return null;
        }
    }

    public static object GetByTaskId(int executionId, int pageIndex)
    {
        try
        {
            var reportDetails = new ReportDetails();
            reportDetails.easyFilterForServer = new List<ReportRule>();
            // The only filter is the execution id. Access is limited only by the profile passed to
            // GetReport, not by an executor rule.
            var idFilter = ReportRule.Create<TaskDetail>("executionId", ComparisonOperator.EQUALS, executionId);
            reportDetails.easyFilterForServer.Add(idFilter);

            var delegation = DelegationContext.GetCurrentContext();
            var profileId = delegation.user.id;
            if (delegation.impersonation.isSet)
                profileId = delegation.impersonation.accountId;

            var pageLimit = pageSize;
            return ReportHelper.GetReport(pageIndex, ref pageLimit, reportId, null, profileId, reportDetails, ResultFormatSettings.Default);
        }
        catch (Exception e)
        {
            Log.Exception(e, Log.GetParamInfo(executionId));
            return null;
        }
    }

    public static object GetByTaskTypeAndId(string taskType, int taskId, int pageIndex)
    {
        try
        {
            // Only these two task types are accepted. Any other value is logged and yields null
            // before any lookup.
            if (taskType != "ScheduledReportJob" && taskType != "ScheduledAlertJob")
            {
                Log.Error("Currently we support ScheduledReportInfo and ScheduledAlertJob alone!");
                return null;
            }

            var loginUser = DelegationContext.GetCurrentContext().user;
            // A non-super-admin gets results only for a report or alert whose addedBy is their own
            // id. Otherwise the method returns null with nothing logged.
            if (!loginUser.isSuperAdmin)
            {
                if (taskType == "ScheduledReportJob")
                {
                    var reportDetail = Reporting.Scheduler.ScheduledReportInfo.GetScheduledReportInfo(taskId);
                    if (reportDetail.addedBy != loginUser.id)
                    {
                        return null;
                    }
                }

                if (taskType == "ScheduledAlertJob")
                {
                    var alertDetail = Alerting.AlertPolicy.GetAlertPolicy(taskId);
                    if (alertDetail.addedBy != loginUser.id)
                    {
                        return null;
                    }
                }
            }

            var reportDetails = new ReportDetails();
            reportDetails.easyFilterForServer = new List<ReportRule>();
            // No executor rule is added, so once the ownership check passes, every execution of
            // that task is listed.
            var taskIdFilter = ReportRule.Create<TaskDetail>("taskId", ComparisonOperator.EQUALS, taskId);
            var taskTypeFilter = ReportRule.Create<TaskDetail>("taskType", ComparisonOperator.EQUALS, taskType);
            reportDetails.easyFilterForServer.Add(taskIdFilter);
            reportDetails.easyFilterForServer.Add(taskTypeFilter);

            // The report runs inside the DelegationContext.App scope, which is disposed as soon as
            // GetReport returns. The profile passed is the signed-in user's id, even during
            // impersonation.
            using (DelegationContext.App)
            {
                var pageLimit = pageSize;
                return ReportHelper.GetReport(pageIndex, ref pageLimit, reportId, null, loginUser.id, reportDetails, ResultFormatSettings.Default);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e, Log.GetParamInfo(taskType, taskId, pageIndex));
            return null;
        }
    }
}
