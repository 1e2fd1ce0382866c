/*
 * Manages followups: persisted rules that call back into application code on a day schedule, plus
 * per-item instances that track which step of the rule comes next. A rule keeps its callback as a
 * class name and a method name. When instances fall due, ExecuteFollowupRule finds that method by
 * reflection and calls it. The callback's result decides whether the instance moves to the next
 * frequency or is deleted. DailyFollowupCheck runs rules without a followupTime at once. For rules
 * with a followupTime it sets up a daily Quartz job (ScheduledFollowupJob), which runs the rule
 * and then removes itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System.Reflection;
using System.Threading.Tasks;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Quartz;

namespace Zalmevan.ProductCore.Essentials.Followups
{
    public class FollowupHandler
    {
        public static FollowupRule GetRule(int ruleId)
        {
            return DBService.FetchDatabaseFirstItem<FollowupRule>(Restrictions.Eq("id", ruleId));
        }
        
        /// <summary>
        /// Add followup rule
        /// </summary>
        /// <param name="dynamicProperties">This is like add on details you want to add for each and every instances followup(Note that this will be a global options for this rule). Fetching these details - instance.dynamicProperties</param>
        public static int AddRule(FollowupRule rule, Func<Followup, FollowupInfo, bool> callBackMethod, Dictionary<string, object> dynamicProperties = null, bool isDefault = false)
        {
            // The callback is stored only as its declaring type's full name and its method name.
            // That type must be resolvable by name and must be constructible with no arguments,
            // because ExecuteFollowupRule later builds it with Activator.CreateInstance.
            MethodInfo methodInfo = callBackMethod.GetMethodInfo();
            
            // A default rule keeps the id the caller set; any other rule gets a new sequence id
            // here.
            if(!isDefault)
                rule.id = SequenceIdGenerator.GetNextInt<FollowupRule>();
            rule.callBackClass = methodInfo.DeclaringType.FullName;
            rule.callBackMethod = methodInfo.Name;
            // Passing null keeps whatever dynamicProperties the rule already carries.
            rule.dynamicProperties = dynamicProperties ?? rule.dynamicProperties;
            DBService.Insert(rule);
            return rule.id;
        }

        public static int CreateFollowupRule(Func<Followup, FollowupInfo, bool> callBackMethod, FollowupPeriod period,
            int days, bool doRepeat = false,
            Dictionary<string, object> dynamicProperties = null)
        {
            // Builds a rule with a single step numbered 1. Step numbers are matched against
            // Followup.frequencyNo, which starts at 1.
            return CreateRule(callBackMethod, new List<FollowupInfo>{new FollowupInfo(1, days, period)}, doRepeat, dynamicProperties);
        }

        private static int CreateRule(Func<Followup, FollowupInfo, bool> callBackMethod, List<FollowupInfo> frequencies,
            bool doRepeat = false,
            Dictionary<string, object> dynamicProperties = null)
        {
            MethodInfo methodInfo = callBackMethod.GetMethodInfo();
            FollowupRule followupRule = new FollowupRule()
            {
                id = SequenceIdGenerator.GetNextInt<FollowupRule>(),
                repeatMode = doRepeat,
                frequencies = frequencies,
            };
            
            return AddRule(followupRule, callBackMethod, dynamicProperties);
        }
        

        /// <param name="uniqueId">Unique Id to identify each followup instance. Use this os you get instance.dynamicProperties</param>
        /// <param name="dynamicProperties">This is like add on details you want to add for each and every instances followup(Note that this will be a global options for this rule). Fetching these details - instance.dynamicProperties</param>
        public static bool ScheduleFollowups(string uniqueId, int ruleId,
            Dictionary<string, object> dynamicProperties = null, int hour = 0, int min = 0)
        {
            // An unknown rule id schedules nothing and returns false.
            FollowupRule rule = GetRule(ruleId);
            if (rule != null)
                return ScheduleFollowups(uniqueId, rule, dynamicProperties, hour, min);
            return false;
        }

        private static bool ScheduleFollowups(string uniqueId, FollowupRule followupRule,
            Dictionary<string, object> dynamicProperties = null, int hour = 0, int min = 0)
        {
            try
            {
                // The first step always uses frequencies[0], so a rule with no frequencies throws
                // here. The catch logs that and the method returns false.
                Followup followup = new Followup()
                {
                    id = uniqueId,
                    ruleId = followupRule.id,
                    nextExecution = DateTime.Today.AddDays(followupRule.frequencies[0].GetNoOfDaysToAdd()),
                    frequencyNo = 1,
                    isActive = true,
                    // The rule's global properties come first, and the instance's own properties
                    // replace any of the same name.
                    dynamicProperties = followupRule.dynamicProperties == null ? dynamicProperties
                        : followupRule.dynamicProperties.AddRange(dynamicProperties ?? new Dictionary<string, object>()),
                };

                // When the followupTime DateTime is left at its default, the rule has no time of
                // day.
                if (followupRule.followupTime != default)
                {
                    followup.nextExecution.Add(followupRule.followupTime.TimeOfDay);
                }

                DBService.Insert(followup);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,
                    $"Unable to schedule instance for followup rule - {followupRule.id}");
            }

            return false;
        }

        public static void TerminateFollowups(int ruleId)
        {
            // Removes every pending instance and the rule's Quartz trigger but keeps the rule
            // itself, so new followups can still be scheduled against it.
            DBService.DeleteDatabaseItems<Followup>(Restrictions.Eq("ruleId", ruleId));
            UnScheduleFollowups(ruleId);
        }

        public static void DeleteRule(int ruleId)
        {
            DBService.DeleteDatabaseItems<Followup>(Restrictions.Eq("ruleId", ruleId));
            DBService.DeleteDatabaseItems<FollowupRule>(Restrictions.Eq("id", ruleId));
        }

        public static void DeleteFollowupInstance(int ruleId, string followupId)
        {
            // Both the id and the rule must match, so an instance with the same id under another
            // rule is kept.
            Conjunction conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("id", followupId));
            conjunction.Add(Restrictions.Eq("ruleId", ruleId));
            DBService.DeleteDatabaseItems<Followup>(conjunction);
        }

        public static void UpdateRule(FollowupRule rule)
        {
            DBService.Update(rule);
        }

        public static void DailyFollowupCheck()
        {
            try
            {
                // The checks run on a background task and the method returns at once, without
                // waiting for any rule to finish.
                Task.Run(() =>
                {
                    Log.Info("Running daily followup check.");
                    List<FollowupRule> followupRules =
                        DBService.FetchDatabaseItems<FollowupRule>().ToList();
                    foreach (var followupRule in followupRules)
                    {
                        var followupTime = followupRule.followupTime;
                        if (followupTime == default)
                        {
                            //if followup time is not set
                            ExecuteFollowupRule(followupRule);
                        }
                        else
                        {
                            // Sets up a daily trigger at the rule's time instead of running the
                            // rule now.
                            ScheduleFollowupRule(followupRule);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public static DateTime GetNextExecutionDate(FollowupRule rule, int currentFrequencyNo)
        {
            // In repeat mode the last step is used again: with 3 frequencies and
            // currentFrequencyNo 3, index 2 (the last step) is used.
            if (rule.repeatMode && rule.frequencies.Count == currentFrequencyNo)
            {
                //if repeatMode is true, Always followup to be happened based on rules provided
                currentFrequencyNo--;
            }

            // currentFrequencyNo is 1-based, so as an index it points at the step after the
            // current one. Past the end, MinValue is returned.
            if (rule.frequencies.ElementAtOrDefault(currentFrequencyNo) != null)
            {
                return DateTime.Today.AddDays(rule.frequencies[currentFrequencyNo].
                    GetNoOfDaysToAdd());
            }
            return DateTime.MinValue;
        }

        public static void ExecuteFollowupRule(FollowupRule followupRule, bool forceFollowup = false)
        {
            Conjunction conjunction = new Conjunction();
            conjunction.Add(Restrictions.Eq("ruleId", followupRule.id));
            // A forced run skips the date filter and runs every instance of the rule. Otherwise
            // only instances due today or overdue are run.
            if (!forceFollowup)
                conjunction.Add(Restrictions.Le("nextExecution", DateTime.Today));

            List<Followup> instances =
                DBService.FetchDatabaseItems<Followup>(conjunction).ToList();
            
            Log.Info(
                $"Received {instances.Count} followups for rule {followupRule.id} | {followupRule.callBackMethod}, {followupRule.callBackClass}.");
            foreach (var followup in instances)
            {
                // Each instance has its own try, so an exception in one callback is logged and the
                // others still run. The failed instance is left unchanged.
                try
                {
                    Type classType =
                        ExcelLoader.GetBaseTypeFromClassName(followupRule.callBackClass);
                    object obj = Activator.CreateInstance(classType, null);
                    MethodInfo methodInfo = classType.GetMethod(followupRule.callBackMethod);

                    // An instance whose frequencyNo has no matching step gets result false and is
                    // deleted below.
                    var followupInfo =
                        followupRule.frequencies.Find(x => x.no == followup.frequencyNo);
                    bool result = followupInfo != null ? (bool)methodInfo.Invoke(obj, new object[] { followup, followupInfo }) : false;

                    // With 3 steps and no repeat mode, an instance at step 1 succeeds, is
                    // rescheduled by frequencies[1] and moves to step 2. At step 3 it is deleted.
                    // A callback that returns false deletes the instance at any step.
                    if (result && ((followupRule.frequencies.Count > followup.frequencyNo) || followupRule.repeatMode))
                    {
                        followup.nextExecution = GetNextExecutionDate(followupRule, followup.frequencyNo);
                        // In repeat mode frequencyNo stops at the last step, so that step repeats.
                        if (followupRule.frequencies.Count > followup.frequencyNo) followup.frequencyNo++;

                        Log.Preview(
                            $"Rescheduling followup to {followup.nextExecution}(in {followup.nextExecution - DateTime.Today})");
                        DBService.Update(followup);
                    }
                    else
                    {
                        Log.Preview(
                            $"Followup deleted result - {result} | mode - {followupRule.repeatMode} | followup complete - {followupRule.frequencies.Count <= followup.frequencyNo} | followup - {followup.ToJsonString()}");
                        DBService.Delete(followup);
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        public static string GroupName(int key)
        {
            // For rule 5 the name is the namespace followed by ".FollowupSchedule_5". The job and
            // the group share this name.
            return $"{typeof(FollowupHandler).Namespace + ".FollowupSchedule"}_{key}";
        }

        public static string TriggerName(int key)
        {
            return "{0}_trigger".FormatWith(key);
        }

        public static void ScheduleFollowupRule(FollowupRule followupRule)
        {
            // Removing the old trigger first lets the daily check reschedule the same rule again
            // under the same names.
            UnScheduleFollowups(followupRule.id);

            Log.Info($"Scheduling followupRule Id: {followupRule.id} to {followupRule.followupTime}(in {followupRule.followupTime.TimeOfDay - DateTime.Now.TimeOfDay})");
            // The trigger fires at the rule's hour and minute, repeating every 24.
            var trigger = SchedulerUtil.PrepareTrigger(TriggerName(followupRule.id), GroupName(followupRule.id),
                PeriodType.Day, followupRule.followupTime.Hour, followupRule.followupTime.Minute, seconds: 0,
                repeatInterval: 24);
            // The rule id travels in the job data, and ScheduledFollowupJob.Execute reads it back
            // by the "followupRuleId" key.
            var scheduler = SchedulerUtil.ScheduleJob<ScheduledFollowupJob>(GroupName(followupRule.id),
                GroupName(followupRule.id),
                new Dictionary<string, object>()
                {
                    //these values should be added manually..since offline jobs are sent to quartz to schedule
                    ["followupRuleId"] = followupRule.id
                }, trigger);
        }

        public static void UnScheduleFollowups(int key)
        {
            SchedulerUtil.UnScheduleJob(TriggerName(key), GroupName(key));
        }
    }
}
