/*
 * Batches template notifications per admin and sends them later from a Quartz job.
 * ScheduleAdminNotification records or merges an AdminNotifInfo in the static scheduledAdminJobs
 * map, keyed by the admin's DroidId as a string, and replaces that admin's trigger with a fresh
 * one. Execute later reads the id back from the job data, copies the entry, removes both the entry
 * and its trigger, and passes the copy to Start. Start fetches the TemplateNotification rows
 * recorded since the entry's initTime for its template ids and sends them to the admin through
 * NTemplateHandler. Changes to the map made by ScheduleAdminNotification and
 * UnScheduleNotifications, and their scheduler calls, run under scheduledAdminLock.
 */
using Quartz;
using Quartz.Util;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CommonSettings.Models;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.TeamsBot.Schema.TeamsApp;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;

public class ScheduledNotifExecutionJob : IJob
{
    /// <summary>
    /// Keyed by DroidId.ToString(). UnScheduleNotifications removes an entry together with its
    /// trigger.
    /// </summary>
    public static Dictionary<string,AdminNotifInfo> scheduledAdminJobs = new();
    private static readonly Object scheduledAdminLock = new Object();

    public TaskResult CanStart(int taskId, Dictionary<string, object> taskData)
    {
        return TaskResult.Success;
    }

    public Task Execute(IJobExecutionContext context)
    {
        // At scheduling time the job data stores admin.DroidId under this key, so its ToString
        // matches the map key built in ScheduleAdminNotification.
        var adminUniqueId = ((DirtyFlagMap<string, object>)context.JobDetail.JobDataMap)["droidId"].ToString();
        try
        {
            var periodicTask = TaskInfo.Get<NotificationService>(NotificationService.MORNING_JOB_TASK_ID);
            // While the morning task runs or notifications are being generated, the run is skipped
            // without unscheduling, so the entry and its trigger stay in place for a later firing.
            if (periodicTask.runStatus == TaskRunStatus.Running || NTemplateHandler.isGeneratingNotifications)
            {
                return Task.CompletedTask; 
            }
            
            // The copy is taken before UnScheduleNotifications removes the entry. A null result
            // skips Start, but the trigger is still removed.
            AdminNotifInfo adminInfo = ExceptionUtil.JustTry(() => scheduledAdminJobs[adminUniqueId].DeepCopy(), null);

            UnScheduleNotifications(adminUniqueId);
            if (adminInfo != null)
            {
                Start(adminInfo);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
            UnScheduleNotifications(adminUniqueId);
        }

        return Task.CompletedTask;
    }

    private static string GroupName(string mailId)
    {
        return $"Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.ScheduledSummaryMail_{mailId}";
    }

    private static string TriggerName(string mailId)
    {
        return $"{mailId}_summary_trigger";
    }

    public static void UnScheduleNotifications(string adminId)
    {
        lock (scheduledAdminLock)
        {
            SchedulerUtil.UnScheduleJob(TriggerName(adminId), GroupName(adminId));
            scheduledAdminJobs.Remove(adminId);
            Log.Preview($"UnScheduled admin mail for - {adminId}");
        }
    }

    public static void ScheduleAdminNotification(ProductUser admin, TeamsRecipientType recipientType, NotifyType notifyType, int templateId = -1)
    {
        try
        {
            lock (scheduledAdminLock)
            {
                AdminNotifInfo adminInfo = null;
                var droidId = admin.DroidId.ToString();
                // An existing entry is copied and then unscheduled, which keeps its initTime and
                // template map while the old trigger is replaced. UnScheduleNotifications takes
                // the same lock again, which Monitor allows on the same thread.
                if (scheduledAdminJobs.ContainsKey(droidId))
                {
                    adminInfo = scheduledAdminJobs[droidId].DeepCopy();
                    UnScheduleNotifications(droidId);
                }

                if (adminInfo == null) // none previously exists
                {
                    adminInfo = new AdminNotifInfo()
                        { admin = admin, initTime = DateTime.UtcNow, recipientType = recipientType, templateIdsByNotifTypeMap = new Dictionary<int, HashSet<NotifyType>>{ { templateId, new HashSet<NotifyType>{ notifyType } } } };
                }
                else if(templateId>0)
                {
                    // Only positive template ids are merged. A first call with template 7 and
                    // Before gives {7: {Before}}, and a later call with 7 and After gives {7:
                    // {Before, After}}. The default -1 adds nothing to an existing entry.
                    if(!adminInfo.templateIdsByNotifTypeMap.ContainsKey(templateId)) adminInfo.templateIdsByNotifTypeMap[templateId] = new HashSet<NotifyType>();
                    adminInfo.templateIdsByNotifTypeMap[templateId].Add(notifyType);
                }

                scheduledAdminJobs[droidId] = adminInfo;
                
                var trigger = SchedulerUtil.PrepareTrigger(TriggerName(droidId), GroupName(droidId), PeriodType.Hourly);
                // The group name serves as both the job name and the group. The job data holds the
                // DroidId that Execute reads back.
                SchedulerUtil.ScheduleJob<ScheduledNotifExecutionJob>(GroupName(droidId), GroupName(droidId),
                    new Dictionary<string, object> { ["droidId"] = admin.DroidId }, trigger);
                Log.Preview($"Scheduled admin mail for - {droidId}");
            }
        }
        catch (Exception e)
        {
            Log.Exception(e);
        }
    }

    public static void Start(AdminNotifInfo adminInfo)
    {
        try
        {
            Log.Preview("Performing admin mail task " + adminInfo.admin.GetMail());
            var conjunct = new Conjunction();
            conjunct.Add(Restrictions.Ge("recentlyNotified", adminInfo.initTime));
            // Only notifications recorded at or after initTime that belong to one of the collected
            // template ids are fetched, and nothing is sent when none match.
            conjunct.Add(Restrictions.In("templateId",adminInfo.templateIdsByNotifTypeMap.Keys.ToList()));
            var notifs = DBService.FetchDatabaseItems<TemplateNotification>(conjunct).ToList();

            if (notifs.Count > 0)
            {
                NTemplateHandler.SendExecutionNotificationToAdmin(adminInfo, notifs);
            }
        }
        catch (Exception e)
        {
            Log.Exception(e, "Unable to send mail to admin " + adminInfo.ToJsonString());
        }
    }
}
