/*
 * Sends one-off notification emails about a report schedule's state through the regular
 * notification executor. The two Mail methods build template values such as the configured email,
 * the schedule name and the schedules-list link. They register those values and a template id for
 * NotifyType.Email on the ScheduledReportInfo, then call ExecuteSchedule. ExecuteSchedule applies
 * each registered template id and its data to the matching notify object, turns off Teams, and
 * runs the executor.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Essentials.MailTemplates.Management;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.Notification.Execution;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.TeamsBot.Notify;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler
{
  public class ScheduleCurrentStatusMessenger
  {
    /// <summary>
    /// isFreeEdition selects the wording. True yields "premium", "free edition" and "purchasing";
    /// false yields "PRO edition", "your subscription" and "upgrading". The template id is fixed at
    /// 2002.
    /// </summary>
    public static void MailReportsForOnHoldScheduler(bool isFreeEdition,ScheduledReportInfo scheduler,string mailSendAppConfiguredEmail)
    {
      Dictionary<string, object> objectValues = new Dictionary<string, object>() { { "configuredEmail", mailSendAppConfiguredEmail }, { "schedulerName", scheduler.name }, { "schedulersListURL", $"{ProductInfo.GetConfiguredEndpoint()}#/schedules" },
                            {"editionLabel",isFreeEdition? "premium" : "PRO edition" }, {"isFreeEdition",isFreeEdition? "free edition" : "your subscription" }, {"websitePricingURL",WebSiteLink.pricingPage },
                            {"purchaseOrUpgrade", isFreeEdition? "purchasing" : "upgrading" }, {"editionComparisonURL",WebSiteLink.editionComparisonpage }};
      scheduler.TemplateDataByNotifyType.Add(NotifyType.Email, new EmailTemplateRequest() { ObjectValues = objectValues, ForceAdvancedMail = true });
      scheduler.TemplateIdsByNotifyType.Add(NotifyType.Email, 2002);
      ExecuteSchedule(scheduler);
    }

    /// <summary>
    /// Same flow as the on-hold mail, but with only the three shared values and a template id
    /// chosen by the caller.
    /// </summary>
    public static void MailReportsForIncorrectPermissionAndMarkedTenantDeletionInScheduler(ScheduledReportInfo scheduler, string mailSendAppConfiguredEmail,int templateId)
    {
      Dictionary<string, object> objectValues = new Dictionary<string, object>() { { "configuredEmail", mailSendAppConfiguredEmail }, { "schedulerName", scheduler.name }, { "schedulersListURL", $"{ProductInfo.GetConfiguredEndpoint()}#/schedules" } };
      scheduler.TemplateDataByNotifyType.Add(NotifyType.Email, new EmailTemplateRequest() { ObjectValues = objectValues, ForceAdvancedMail = true });
      scheduler.TemplateIdsByNotifyType.Add(NotifyType.Email, templateId);
      ExecuteSchedule(scheduler);
    }

    public static void ExecuteSchedule(ScheduledReportInfo scheduledReportInfo)
    {
      try
      {
        NotifyExecutor notifyExecutor = new NotifyExecutor(scheduledReportInfo, new InternalTaskExecutionLogInfo());
        foreach (var notifyTypeTemplateId in scheduledReportInfo.TemplateIdsByNotifyType)
        {
            var notifyType = notifyTypeTemplateId.Key;
            // Reflection sets TemplateId and calls SetTemplateContent on whatever object
            // GetNotifyObject returns for this type. If either member is missing, that step is
            // skipped without an error.
            var notfiyObjectForSchedule = notifyExecutor.GetNotifyObject(notifyType);
            var type = notfiyObjectForSchedule.GetType();
            var templateIdProperty = type?.GetProperty("TemplateId");
            templateIdProperty?.SetValue(notfiyObjectForSchedule, notifyTypeTemplateId.Value);
            var setContentMethod = type.GetMethod("SetTemplateContent");
            setContentMethod?.Invoke(notfiyObjectForSchedule, new object[] { scheduledReportInfo.TemplateDataByNotifyType[notifyType] });
        }
        // Runs after the loop, so these status messages are never posted to Teams even if a Teams
        // entry was registered.
        notifyExecutor.GetNotifyObject<TeamsNotifyInfo>().IsEnabled = false;
        notifyExecutor.Execute();
      }
      catch (Exception exception)
      {
        // Failures are logged together with the template ids as JSON and are not rethrown to the
        // caller.
        Log.Exception(exception, $"Exception occured while executing the notify, templateIds:{scheduledReportInfo.TemplateIdsByNotifyType.ToJsonString()}");
      }
    }
  }
}
