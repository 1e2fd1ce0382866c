/*
 * Stores generic jobs in the database and registers them with Quartz, then runs each one by
 * calling a public static method through reflection when it fires. SetSchedule records the
 * method's assembly-qualified declaring type, its name and a JSON state dictionary, inserts the
 * row, and then CommonPortion builds either a cron trigger or a one-time trigger. Every trigger,
 * job and group name is derived from the row id. IntializeSchedules registers the stored rows
 * again. GenricScheduler reloads the row by that id, calls the method with the state, and removes
 * one-time jobs afterwards.
 */
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Quartz;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using ITrigger = Quartz.ITrigger;

namespace Zalmevan.ProductCore.Essentials.Reporting.Scheduler;

/// <summary>
/// One stored job: where its target method lives, whether it repeats by cron or fires once at
/// dateTime, and the state passed as the method's only argument.
/// </summary>
public class JobScheduleInfo
{
    public virtual long id { get; set; }     
    public virtual bool isPeriodic { get; set; }
    public virtual string className { get; set; }
    public virtual string functionName { get; set; }
    public virtual DateTime dateTime { get; set; }
    public virtual string? cronExpression { get; set; }
    public virtual Dictionary<string, object?>? state { get; set; }
}

/// <summary>
/// The id comes from an identity column, and state is stored in a json column through JsonType.
/// </summary>
public class JobScheduleInfoMap : ClassMapping<JobScheduleInfo>
{
    public JobScheduleInfoMap()
    {
        Id(x => x.id, map => map.Generator(Generators.Identity));
        Property(x => x.className);
        Property(x => x.functionName);
        Property(x => x.isPeriodic);
        Property(x => x.dateTime);
        Property(x => x.cronExpression);
        Property(x => x.state, map =>
        {
            map.Type<JsonType<Dictionary<string, object>>>();
            map.Column(col => col.SqlType("json"));
        });
    }
}

public class JobScheduler
{

    /// <summary>
    /// Returns the new row id, or -1 when dateTime is not of UTC kind. A non-empty cronExpression
    /// makes the job periodic, and then dateTime does not drive the trigger.
    /// </summary>
    public static long SetSchedule(Func<Dictionary<string, object>, object>? function, Dictionary<string, object>? state, DateTime dateTime, string? cronExpression = null, string? customExpression = null)
    {
        if (dateTime.Kind != DateTimeKind.Utc)
        {
            Log.Error("Datetime should be in UTC format for scheduling");
            return -1;
        }
        
        // Only the type name and method name are kept, so GenricScheduler can later call the
        // delegate only if it is a public static method.
        MethodInfo methodInfo = function!.GetMethodInfo();
        string className = methodInfo.DeclaringType!.AssemblyQualifiedName;
        string functionName = methodInfo.Name;

        bool isPeriodic = cronExpression != null && cronExpression != string.Empty;

        var scheduleInfo = new JobScheduleInfo()
        {
             state = state,
             cronExpression = cronExpression,
             dateTime = dateTime,
             className = className,
             functionName = functionName,
             isPeriodic = isPeriodic
        };

        // CommonPortion names the trigger and job from scheduleInfo.id, so the row is inserted
        // before it is called.
        DBService.Insert(scheduleInfo);

        CommonPortion(scheduleInfo);
        
        return scheduleInfo.id;
    }

    /// <summary>
    /// Builds the Quartz trigger and job for one row. For example, id 42 gives generictrigger_42,
    /// genericJob_42 and genericGroup_42. Only the id goes into the job data map; the job reads
    /// everything else from the database when it fires.
    /// </summary>
    public static void CommonPortion(JobScheduleInfo jobScheduleInfo)
    {
        ITrigger trigger;
        
        if (jobScheduleInfo.isPeriodic)
        {
            // Periodic rows get a trigger driven by the stored cron expression.
            trigger = SchedulerUtil.PrepareTrigger("generictrigger_" + jobScheduleInfo.id.ToString(), null, PeriodType.CUSTOMEXPRESSION, -1, -1,-1, -1, -1, 0,
                                                jobScheduleInfo.cronExpression, null, false);
        }
        else
        {
            trigger = SchedulerUtil.PrepareTriggerForParticularTime("generictrigger_" + jobScheduleInfo.id.ToString(), jobScheduleInfo.dateTime);
        }

        Dictionary<String, Object> jobDataMap = new Dictionary<String, Object>();
        jobDataMap["id"] = jobScheduleInfo.id;
        SchedulerUtil.ScheduleJob<GenricScheduler>("genericJob_" + jobScheduleInfo.id.ToString(), "genericGroup_" + jobScheduleInfo.id.ToString(), jobDataMap, trigger);
    }

    public static void IntializeSchedules()
    {
        var schedules = DBService.FetchDatabaseItems<JobScheduleInfo>(null, null, 1000);

        foreach(var scheduleInfo in schedules)
        {
            try
            {
                // Marks the loaded time as UTC, the kind SetSchedule required when the row was
                // stored; SpecifyKind does not shift the value.
                scheduleInfo.dateTime = DateTime.SpecifyKind(scheduleInfo.dateTime, DateTimeKind.Utc);

                CommonPortion(scheduleInfo);
            }
            catch(Exception e)
            {
                Log.Exception(e);
            }
        }

    }

    public static void UnscheduleJob(long id)
    {
        // An id with no matching row does nothing.
        var info = DBService.FetchDatabaseFirstItem<JobScheduleInfo>(Restrictions.Eq("id", id));

        if (info != null)
        {
            UnscheduleJob(info);
        }
    }

    public static void UnscheduleJob(JobScheduleInfo jobScheduleInfo)
    {
        DBService.Delete(jobScheduleInfo);
        // Removes the Quartz entry using the same id-based names that CommonPortion created.
        SchedulerUtil.UnScheduleJob("generictrigger_" + jobScheduleInfo.id.ToString(), "genericGroup_" +  jobScheduleInfo.id.ToString());
    }

    /// <summary>
    /// The single Quartz job type for every generic schedule.
    /// </summary>
    public class GenricScheduler : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            // CommonPortion stored the id as a long, so this unboxing cast matches it.
            long id = (long) context.JobDetail.JobDataMap["id"];

            var info = DBService.FetchDatabaseFirstItem<JobScheduleInfo>(Restrictions.Eq("id", id));

            try
            {
               // Resolves the type from its assembly-qualified name and finds a public static
               // method by name; Invoke passes the state dictionary as the single argument.
               Type type = Type.GetType(info.className);
               MethodInfo method = type.GetMethod(info.functionName, BindingFlags.Static | BindingFlags.Public);
               method.Invoke(null, new object[] {info.state});

                return Task.CompletedTask;
            }
            catch(Exception e)
            {
                Log.Exception(e, "error while executing generic scheduled job");
                // The error is logged and handed back as a faulted task instead of being thrown.
                return Task.FromException(e);
            }
            finally
            {
                // Runs after both success and failure, so a one-time job's row and trigger are
                // removed either way. Periodic rows stay until UnscheduleJob is called.
                if (!info.isPeriodic)
                {
                    UnscheduleJob(info.id);
                }
            }
        }
    }
}
