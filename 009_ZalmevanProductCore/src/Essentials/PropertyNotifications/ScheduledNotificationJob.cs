/*
 * Delays notification sending for an event through a Quartz job so that several buffered requests
 * for one event collapse into a single send. scheduledEvents maps each event id to the UTC time it
 * was scheduled and is guarded by scheduleEventLock when it is written. NotifyEvent loads the
 * pending notifications, hands them to a background task, then always unschedules the job and
 * drops the event entry.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Quartz;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications;

internal class ScheduledNotificationJob : IJob
{
    /// <summary>
    /// An event stays in this map from scheduling until NotifyEvent unschedules it; while present,
    /// later buffered requests for it are ignored.
    /// </summary>
    public static Dictionary<long, DateTime> scheduledEvents = new();
    public Task Execute(IJobExecutionContext context)
    {
        var eventId = (long)context.JobDetail.JobDataMap["eventId"];
        if (scheduledEvents.ContainsKey(eventId))
        {
            // For example, an event scheduled at 10:00 and fired at 10:06 counts as timed out and
            // is sent even if still marked as processing; fired at 10:03 while processing, nothing
            // is done.
            var isTimedout = (DateTime.UtcNow - scheduledEvents[eventId]).TotalMinutes > 5;
            // The timeout is checked first, so the cache lookup is skipped once the event is
            // timed out.
            if (isTimedout || (!NotificationService.eventProcessingCache[eventId])) NotifyEvent(eventId);
        }
        else
        {
            NotifyEvent(eventId);
        }

        return Task.CompletedTask;
    }

    private static readonly object scheduleEventLock = new();
    /// <summary>
    /// Without buffering, notifications are sent at once on the calling thread. With buffering, the
    /// check and insert run under the lock, so only the first caller for an event id registers a
    /// job.
    /// </summary>
    public static void ScheduleNotifications(long eventId, bool bufferNotificaion = false)
    {
        if (bufferNotificaion)
        {
            lock (scheduleEventLock)
            {
                if (scheduledEvents.ContainsKey(eventId))
                {
                    Log.Preview($"Already scheduling notifications for event - {eventId} @ {scheduledEvents[eventId]}");
                    return;
                }

                var trigger = SchedulerUtil.PrepareTrigger(TriggerName(eventId), GroupName(eventId),
                    Common.Constants.PeriodType.OneMinutes);

                // The group name is used both as the job name and as its group; for event 42 it
                // ends in "NotificationSchedule_42".
                SchedulerUtil.ScheduleJob<ScheduledNotificationJob>(GroupName(eventId), GroupName(eventId),
                    new Dictionary<string, object>
                    {
                        { "eventId", eventId }
                    }, trigger);
                scheduledEvents[eventId] = DateTime.UtcNow;
                Log.Preview($"Scheduling notifications for event - {eventId} @ {scheduledEvents[eventId]}");
            }
        }
        else
        {
            NotifyEvent(eventId);
        }
    }

    public static void UnScheduleNotifications(long key)
    {
        lock (scheduleEventLock)
        {
            SchedulerUtil.UnScheduleJob(TriggerName(key), GroupName(key));
            scheduledEvents.Remove(key);
        }
    }

    private static string GroupName(long key)
    {
        return "ZalmeVan.ProductCore.Essentials.PropertyNotifications.NotificationSchedule_" + key;
    }

    private static string TriggerName(long key)
    {
        return "{0}_trigger".FormatWith(key);
    }

    /// <summary>
    /// Sending runs in Task.Run and is not awaited, so its exceptions are not caught here.
    /// Unscheduling runs even after a failure or an empty result, which lets a later buffered
    /// request schedule the event again.
    /// </summary>
    public static void NotifyEvent(long eventId)
    {
        try
        {
            var parentCriteria = new Conjunction();
            parentCriteria.Add(Restrictions.Eq("eventId", eventId));
            parentCriteria.Add(Restrictions.Eq("status", (int)NotificationStatus.Pending));

            var notifications =
                DBService.FetchDatabaseItems<NotificationInfo>(parentCriteria).ToList();
            if (notifications.Count > 0)
                Task.Run(() => { NotificationService.SendNotifications(eventId, notifications); });
            else
                Log.Error($"No notifications received for event scheduled {eventId}");
        }
        catch (Exception e)
        {
            Log.Exception(e, $"Unable to complete scheduled notification for event {eventId}");
        }

        UnScheduleNotifications(eventId);
    }
}
