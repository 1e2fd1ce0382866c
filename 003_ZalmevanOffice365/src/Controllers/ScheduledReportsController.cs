/*
 * Serves HTTP endpoints under office365/schedules to list, read, create, edit, delete, pause or
 * resume, and immediately run scheduled report jobs, plus subscription requests and a few bulk
 * maintenance actions. Most changing actions follow the same order: load the stored schedule,
 * check write access on it, check read access on every included report id through
 * ReportAccessVerifier.VerifyAll, persist through ScheduleReportOrganizer or DBService, then
 * record a Tracker event and an AccountAuditTracker entry. The owner fields (addedBy and its scope
 * type and id) come from the current DelegationContext user on creation and are copied from the
 * stored record on edit or re-run, replacing whatever the request carried. Most failures are
 * caught, logged and returned as ApiResponse errors.
 */
using System.Net;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Security;
using NHibernate.Criterion;
using NHibernate;
using Zalmevan.Configurations.Entities;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Newtonsoft.Json.Linq;
using Zalmevan.Configurations;
using System.Linq.Expressions;
using Nito.AsyncEx;
using Zalmevan.ProductCore.Essentials.EmailHandler.DataContract;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Delegation;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore;
using System.Dynamic;
using Zalmevan.ProductCore.Essentials.ObjectUsageMonitor.Schema;
using Zalmevan.ProductCore.Essentials.EmailHandler;
using Quartz.Impl.Calendar;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.Office365.Operations.SharePointCloudStorage;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations;
using static Zalmevan.ProductCore.Essentials.Reporting.ReportAccessVerifier;
using NHibernate.Linq;
using Microsoft.AspNetCore.Http.Features;
using System.Runtime;

namespace Zalmevan.Office365.Controllers
{
	/// <summary>
	/// Every route below is relative to this prefix, e.g.
	/// office365/schedules/reportschedules/create.
	/// </summary>
	[Route("office365/schedules")]
	[ApiController]
	public class ScheduledReportsController : ControllerBase
	{
		/// <summary>
		/// Accepts both GET and POST so the optional search string can arrive either way; it is
		/// handed unchanged to GetReportSchedules.
		/// </summary>
		[AcceptVerbs("GET", "POST")]
		[Route("reportschedules")]
		[CancelableQuery]
		public Object getReportschedules(string searchStr = null)
		{
			Dictionary<string, Object> resultObj = new Dictionary<string, Object>();
			
			List<ScheduledReportInfo> schedulesList = ScheduledReportInfo.GetReportSchedules(searchStr);
			// The list is passed by ref, so this call may replace the list object as well as
			// change its contents; the filtering below works on whatever it leaves.
			ProductCore.MicroserviceManagement.Data.ConfigurationProfileServiceIdMap.ListScheduledReportsRequest(ref schedulesList);
			
			DelegationContext ctx = DelegationContext.GetCurrentContext();
			// Filtering applies only while impersonating with a nonzero role id; otherwise every
			// fetched schedule is returned. A schedule is kept only if all of its report ids pass
			// VerifyAll, so one unreadable report hides the whole schedule.
			if (DelegationContext.GetCurrentContext().impersonation.isSet && ctx.impersonation.roleId != 0)
			{
				List<ScheduledReportInfo> filterdSchedulers = new List<ScheduledReportInfo>();
				foreach(var schedulerDetails in schedulesList)
				{
					// The keys of reportsDetailsObject are the report ids included in the
					// schedule, the same ids checked on create and edit.
					List<int> actReportIs = schedulerDetails.reportsDetailsObject.Keys.ToList();
					if (ReportAccessVerifier.VerifyAll(actReportIs))
						filterdSchedulers.Add(schedulerDetails);
				}
				schedulesList = filterdSchedulers;
			}
			// Results are wrapped under the "reportschedules" key, the same key the single-item
			// endpoint uses.
			resultObj.Add("reportschedules", schedulesList);

			// A null search string is logged as an empty string.
			Tracker.UpdateUserEvent("Schedule-List", searchStr ?? "");
			return resultObj;
		}

		[AcceptVerbs("GET")]
		[Route("reportschedules/{id}")]
		[CancelableQuery]
		public Object getReportschedules(int id)
		{
			Dictionary<string, Object> resultObj = new Dictionary<string, Object>();
			// Returns the stored schedule inside the same envelope as the list endpoint, so
			// clients can read both alike.
			ScheduledReportInfo taskObj = ScheduledReportInfo.GetScheduledReportInfo(id);
			resultObj.Add("reportschedules", taskObj);
			return resultObj;
		}

		/// <summary>
		/// Previews the next five fire times of a cron expression, optionally applying a Quartz
		/// WeeklyCalendar built from the configured working days.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/nextFireTimes")]
		public ApiResponse getNextFireTime(string cronExpr, long profileId)
		{
			try
			{
				if (String.IsNullOrWhiteSpace(cronExpr))
				{
					return ApiResponse.Error("Cron expression is required.");
				}

				// Stays null unless a calendar is built below; the null is passed straight to
				// GetNextFireTimes.
				WeeklyCalendar weeklyCalendar = null;

				DayOfWeek[] lastWorkingDay = SchedulerUtil.GetLastWorkingDay();

				if (lastWorkingDay != Array.Empty<DayOfWeek>())
				{
					weeklyCalendar = SchedulerUtil.PrepareWeekDayCalendar(lastWorkingDay);
				}

				// The last argument is the number of fire times requested.
				List<string> nextFireTimes = QuartzUtil.GetNextFireTimes(cronExpr, weeklyCalendar, 5);

				// A null result and an empty list are both reported as the same error.
				if (nextFireTimes == null || nextFireTimes.Count == 0)
				{
					return ApiResponse.Error("No fire times found.");
				}

				return ApiResponse.Success("Successfully generated next fire times.", nextFireTimes);
			}
			catch (Exception ex)
			{
				// Any exception, such as one raised while handling a malformed cron expression, is
				// logged and answered with a generic message.
				Log.Exception(ex);
				return ApiResponse.Error("An error occurred while processing your request.");
			}
		}

		/// <summary>
		/// Returns the occurrences of a cron expression just before and just after the current
		/// server time, using IActionResult-style Ok, BadRequest and 500 results instead of
		/// ApiResponse.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/getIFTimeRange")]
		public object getIFTimeRange([FromQuery] string cronExpr)
		{
			try
			{
				if (String.IsNullOrWhiteSpace(cronExpr))
				{
					return BadRequest("Cron expression is required.");
				}
				// Local server time, not UTC, is the reference point for both lookups.
				DateTime currentTime = DateTime.Now;
				// The trimmed expression is computed once and used for both lookups, so previous
				// and next come from the same expression.
				string trimmedCronExpression = SchedulerUtil.TrimCronExpression(cronExpr, true);

				DateTime previousTime = SchedulerUtil.GetPreviousOccurrence(currentTime, trimmedCronExpression);
				DateTime nextTime = SchedulerUtil.GetNextOccurrence(currentTime, trimmedCronExpression);

				// Index 0 holds the previous occurrence and index 1 the next one.
				DateTime[] dateTimes = new DateTime[] { previousTime, nextTime };
				return Ok(dateTimes);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return StatusCode(StatusCodes.Status500InternalServerError, "An error occurred while processing your request.");
			}
		}

		/// <summary>
		/// Creates a schedule owned by the current delegated user after checking report access and
		/// name uniqueness.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("reportschedules/create")]
		public ApiResponse create(ScheduledReportInfo scheduledReportInfo)
		{
			try
			{
				// Owner and scope fields always come from the current context user, overwriting
				// any values sent in the request body.
				Account account = DelegationContext.GetCurrentContext().user;
				scheduledReportInfo.addedBy = account.id;
				scheduledReportInfo.addedByScopeType = account.dataSourceType;
				scheduledReportInfo.addedByScopeId = account.dataSourceTypeId;
				// modifiedDate is set from the same value as createdDate, so a new schedule starts
				// with both timestamps equal.
				scheduledReportInfo.createdDate = DateTime.UtcNow;
				scheduledReportInfo.modifiedDate = scheduledReportInfo.createdDate;
				// Every schedule created here has the email footer switched on, whatever the
				// request asked for.
				scheduledReportInfo.showEmailFooter = true;
				// Export settings are adjusted before the access checks and before saving.
				scheduledReportInfo.SecureExportSettings();

				List<int> reportIds = scheduledReportInfo.reportsDetailsObject.Keys.ToList();
				// Every included report must pass; the message names the single report case
				// separately, e.g. one id gives "You don't have permission to create schedule
				// here!".
				if (!ReportAccessVerifier.VerifyAll(reportIds))
				{
					Log.Error("You don't have permission to create schedule reports with this report! " + reportIds.ToJsonString());
					return ApiResponse.Error((reportIds.Count == 1 ? "You don't have permission to create schedule here!" : "Access Denied!. You have included one or more reports without permission."));
				}

                // IsScheduleNameExist returns a count, and any value above zero rejects the name;
                // this runs after the permission check.
                if (ScheduleReportOrganizer.IsScheduleNameExist(scheduledReportInfo.name) > 0)
                    return ApiResponse.Error($"Schedule name already exists.", null);
				// Stamps the current scheduler version on the new record.
				scheduledReportInfo.scheduleVersion = SchedulerOperation.SCHEDULER_VERSION;
                // A false result ends the request with a null body, before any tracking, auditing
                // or monitoring runs.
                bool result = ScheduleReportOrganizer.AddNew(account.id, scheduledReportInfo);
				if (!result)
					return null;

				// Event text joins id, period type name, date, days, time, mail format and status
				// with hyphens; the details event lists report ids comma-separated, e.g.
				// "id:7-3,9".
				Tracker.UpdateUserEvent("Schedule-Create", $"id:{scheduledReportInfo.id}-{(PeriodType)scheduledReportInfo.scheduleType}-{scheduledReportInfo.date}-{scheduledReportInfo.days}-{scheduledReportInfo.time}-{scheduledReportInfo.mailReportAs}-{scheduledReportInfo.status}");
				Tracker.UpdateUserEvent("Schedule-Create-Details", $"id:{scheduledReportInfo.id}-{String.Join(",", scheduledReportInfo.reportsDetailsObject.Keys)}");
				

				// The board name is looked up only when additionalInfo holds a "boardId"; the
				// value goes through int.Parse on its string form, so a non-numeric value throws
				// into the catch after the schedule is already saved.
				string boardName = scheduledReportInfo.additionalInfo != null && scheduledReportInfo.additionalInfo.ContainsKey("boardId") ? ReportBoardHelper.GetBoardName(int.Parse(scheduledReportInfo.additionalInfo["boardId"].ToString())) : null;
				// Audit records the creating user as actor along with the schedule itself and its
				// board name.
				AccountAuditTracker.AddAccountAuditTrack(account.id, ModulesEnum.Reporting, SubModulesEnum.Scheduler, ActionName.ADDED, scheduledReportInfo.name, scheduledReportInfo.id, scheduledReportInfo, boardName);
				// Intelligent filters are refreshed from local server time once the schedule is
				// saved.
				scheduledReportInfo.UpdateIntelligentFilters(DateTime.Now);
				// Usage monitoring is told the schedule was added.
				Zalmevan.ProductCore.Essentials.Notification.Config.Notify.UpdateObjectUsageMonitoring(scheduledReportInfo, ChangeType.Added, true);
				return ApiResponse.Success("Scheduler created successfully.", scheduledReportInfo);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return ApiResponse.Error("Failed to create scheduler.");
			}
		}

		/// <summary>
		/// Replaces a stored schedule with the request body, keeping the original owner and
		/// creation date.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("reportschedules/edit")]
		public ApiResponse edit(ScheduledReportInfo scheduledReportInfo)
		{
			try
			{
				// Write access is checked against the stored record, so the owner recorded in the
				// database decides, not the owner in the body.
				ScheduledReportInfo existingSchedulerInfo = ScheduledReportInfo.GetScheduledReportInfo(scheduledReportInfo.id);
				if (!existingSchedulerInfo.VerifyWriteAccess())
					return ApiResponse.Error("You don't have access!");

				// Report access is checked on the incoming report ids, since an edit may add
				// reports the stored schedule did not have.
				List<int> reportIds = scheduledReportInfo.reportsDetailsObject.Keys.ToList();
				if (!ReportAccessVerifier.VerifyAll(reportIds))
				{
					Log.Preview("You don't have permission to update alert policy with this report! " + reportIds.ToJsonString());
					return ApiResponse.Error((reportIds.Count == 1 ? "You don't have permission to edit schedule here!" : "Access Denied!. You have included one or more reports without permission."));
				}

				// Owner fields and createdDate are copied from the stored record so an edit can't
				// move ownership or reset creation time.
				scheduledReportInfo.addedBy = existingSchedulerInfo.addedBy;
				scheduledReportInfo.addedByScopeType = existingSchedulerInfo.addedByScopeType;
				scheduledReportInfo.addedByScopeId = existingSchedulerInfo.addedByScopeId;
				
				scheduledReportInfo.modifiedDate = DateTime.UtcNow;
				scheduledReportInfo.createdDate = existingSchedulerInfo.createdDate;
				// UpdateExportSettings receives the stored export settings so it can reconcile
				// them with the incoming ones.
				scheduledReportInfo.UpdateExportSettings(existingSchedulerInfo.exportSettings);
				// The update is made under the original owner's id, while the audit below records
				// the logged-in user as the actor.
				bool result = ScheduleReportOrganizer.Update(existingSchedulerInfo.addedBy, scheduledReportInfo);
				if (!result)
					return null;

				long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
				Tracker.UpdateUserEvent("Schedule-Edit", $"id:{scheduledReportInfo.id}-{(PeriodType)scheduledReportInfo.scheduleType}-{scheduledReportInfo.date}-{scheduledReportInfo.days}-{scheduledReportInfo.time}-{scheduledReportInfo.mailReportAs}-{scheduledReportInfo.status}");
				Tracker.UpdateUserEvent("Schedule-Edit-Details", $"id:{scheduledReportInfo.id}-{String.Join(",", scheduledReportInfo.reportsDetailsObject.Keys)}");
				
				string boardName = scheduledReportInfo.additionalInfo != null && scheduledReportInfo.additionalInfo.ContainsKey("boardId") ? ReportBoardHelper.GetBoardName(int.Parse(scheduledReportInfo.additionalInfo["boardId"].ToString())) : null;
				AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.Reporting, SubModulesEnum.Scheduler, ActionName.UPDATED, scheduledReportInfo.name, scheduledReportInfo.id, scheduledReportInfo, boardName);
				// Usage monitoring receives both the new and the previous version of the schedule.
				Zalmevan.ProductCore.Essentials.Notification.Config.Notify.UpdateObjectUsageMonitoring(scheduledReportInfo, existingSchedulerInfo, true);
				return ApiResponse.Success("Scheduler created successfully.", scheduledReportInfo);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return ApiResponse.Error("Failed to update scheduler.");
			}
		}

		/// <summary>
		/// Deletes a schedule after a write access check on the stored record.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("reportschedules/delete/{id}")]
		public ApiResponse delete(int id)
		{
			try
			{
				ScheduledReportInfo scheduledReportInfoObj = ScheduledReportInfo.GetScheduledReportInfo(id);
                if (!scheduledReportInfoObj.VerifyWriteAccess())
                    return ApiResponse.Error("Access denied!");

                // A false result returns an error and skips all tracking and auditing.
                bool result = ScheduleReportOrganizer.Delete(id);
				if (!result)
					return ApiResponse.Error("Failed to delete scheduler");

				long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
				// Tracking and auditing use the object loaded before deletion, so its details are
				// still available after the row is gone.
				Tracker.UpdateUserEvent("Schedule-Deleted", $"id:{scheduledReportInfoObj.id}-{scheduledReportInfoObj.name} - {scheduledReportInfoObj.description} - {(PeriodType)scheduledReportInfoObj.scheduleType}-{scheduledReportInfoObj.date}-{scheduledReportInfoObj.days}-{scheduledReportInfoObj.time}-{scheduledReportInfoObj.mailReportAs}-{scheduledReportInfoObj.status}");
				string boardName = scheduledReportInfoObj.additionalInfo != null && scheduledReportInfoObj.additionalInfo.ContainsKey("boardId") ? ReportBoardHelper.GetBoardName(int.Parse(scheduledReportInfoObj.additionalInfo["boardId"].ToString())) : null;
				AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.Reporting, SubModulesEnum.Scheduler, ActionName.DELETED, scheduledReportInfoObj.name, scheduledReportInfoObj.id, scheduledReportInfoObj, boardName);
                Zalmevan.ProductCore.Essentials.Notification.Config.Notify.UpdateObjectUsageMonitoring(scheduledReportInfoObj, ChangeType.Removed, true);
                return ApiResponse.Success("Scheduler deleted successfully.");
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return ApiResponse.Error("Failed to delete scheduler");
			}
		}

		/// <summary>
		/// Answers OPTIONS on the single-schedule path with a plain "ok".
		/// </summary>
		[AcceptVerbs("OPTIONS")]
		[Route("reportschedules/{id}")]
		public Object reportscheduless(int id)
		{
			return "ok";
		}

        /// <summary>
        /// Returns the raw count from IsScheduleNameExist; create treats any count above zero as a
        /// taken name.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("reportschedules/isScheduleNameExist")]
        public object reportscheduless(string name)
        {
            return ScheduleReportOrganizer.IsScheduleNameExist(name);
        }

        /// <summary>
        /// Pauses or resumes a schedule by writing its status directly.
        /// </summary>
        [AcceptVerbs("POST")]
		[Route("reportschedules/statusUpdate")]
		public ApiResponse StatusUpdate(int id, int status)
		{
			try
			{
				ScheduledReportInfo scheduledReportInfoObj = ScheduledReportInfo.GetScheduledReportInfo(id);
				if (!scheduledReportInfoObj.VerifyWriteAccess())
					return ApiResponse.Error("You don't have access!");
				
				// Only status and modifiedDate change; the rest of the stored record is saved as
				// loaded.
				scheduledReportInfoObj.status = status;
				scheduledReportInfoObj.modifiedDate = DateTime.UtcNow;
				// The database write comes first and the cache update second, so the cache
				// reflects a status already stored.
				DBService.Update(scheduledReportInfoObj);
				ScheduleReportOrganizer.UpdatingCacheForStatusUpdate(scheduledReportInfoObj);

				Tracker.UpdateUserEvent("Schedule-StatusUpdate", $"id:{scheduledReportInfoObj.id}-{scheduledReportInfoObj.name} - {scheduledReportInfoObj.description} - {(PeriodType)scheduledReportInfoObj.scheduleType}-{scheduledReportInfoObj.date}-{scheduledReportInfoObj.days}-{scheduledReportInfoObj.time}-{scheduledReportInfoObj.mailReportAs}-{scheduledReportInfoObj.status}");

				long loggedInUserId = AppAuthenticator.GetLoggedInUserId();
				string boardName = scheduledReportInfoObj.additionalInfo != null && scheduledReportInfoObj.additionalInfo.ContainsKey("boardId") ? ReportBoardHelper.GetBoardName(int.Parse(scheduledReportInfoObj.additionalInfo["boardId"].ToString())) : null;
				// Status 0 is audited as ON_HOLD and any other value as RESUMED, e.g. status 1
				// gives RESUMED.
				AccountAuditTracker.AddAccountAuditTrack(loggedInUserId, ModulesEnum.Reporting, SubModulesEnum.Scheduler, (status == 0 ? ActionName.ON_HOLD : ActionName.RESUMED), scheduledReportInfoObj.name, scheduledReportInfoObj.id, scheduledReportInfoObj, boardName);

				return ApiResponse.Success("Executed successfully.", scheduledReportInfoObj);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return ApiResponse.Error("Failed to execute.");
			}
		}

		/// <summary>
		/// Runs a schedule immediately, either a stored one named by id or a schedule object sent
		/// in the body, which may not be saved yet.
		/// </summary>
		[AcceptVerbs("POST")]
		[Route("reportschedules/triggerNow")]
		public Object TriggerNow(int id, ScheduledReportInfo scheduledReportInfo, bool isInWarningTrialPeriod = false)
		{
			// At least one of the id and the body object is required.
			if (scheduledReportInfo == null && id == 0)
			{
				Log.Error("TriggerNow expects either ScheduledReportInfo object or schduleId ");
				return new ApiResponse("Error", "Failed to execute.");
			}

			try
			{
				long loginId = AppAuthenticator.GetLoggedInUserId();

				if (scheduledReportInfo == null)
				{
					// With no body, the stored schedule is loaded by id.
					scheduledReportInfo = ScheduledReportInfo.GetScheduledReportInfo(id);
				}
				else
				{
					// A body object is never run in overwrite mode; its owner comes from the
					// stored record when it has an id, otherwise from the current user.
					scheduledReportInfo.isOverWriting = false;
                    if (scheduledReportInfo.id != 0)
                    {
                        ScheduledReportInfo existingScheduleInfo=ScheduledReportInfo.GetScheduledReportInfo(scheduledReportInfo.id);
                        scheduledReportInfo.addedBy=existingScheduleInfo.addedBy;
                        scheduledReportInfo.addedByScopeId=existingScheduleInfo.addedByScopeId;
                        scheduledReportInfo.addedByScopeType=existingScheduleInfo.addedByScopeType;
                    }
                    else
                    {
                        Account account = DelegationContext.GetCurrentContext().user;
                        scheduledReportInfo.addedBy = account.id;
                        scheduledReportInfo.addedByScopeType = account.dataSourceType;
                        scheduledReportInfo.addedByScopeId = account.dataSourceTypeId;
                    }
                }

				// A missing addedFromPortal is filled with the current product id from the
				// microservice context.
				if (scheduledReportInfo.addedFromPortal == default)
					scheduledReportInfo.addedFromPortal = MicroserviceContext.GetCurrentContext().GetCurrentProductId(default);

				// Write access is checked on the resolved object, which by now carries the stored
				// or current owner.
				if (!scheduledReportInfo.VerifyWriteAccess())
					return ApiResponse.Error("You don't have access!");

				// Every report in the schedule must pass the read check before anything runs.
				if (!ReportAccessVerifier.VerifyAll(scheduledReportInfo.reportsDetailsObject.Keys.ToList()))
				{
					Log.Preview("You don't have permission to temp trigger schedule with this report! " + scheduledReportInfo.reportsDetailsObject.Keys.ToList().ToJsonString());
					return ApiResponse.Error("Access Denied!. You have included one or more reports without permission.");
				}

				#region Tracker

				Tracker.UpdateUserEvent("Schedule-TriggerNow", $"id:{scheduledReportInfo.id}-{scheduledReportInfo.name} - {scheduledReportInfo.description} {(PeriodType)scheduledReportInfo.scheduleType}-{scheduledReportInfo.date}-{scheduledReportInfo.days}-{scheduledReportInfo.time}-{scheduledReportInfo.mailReportAs}-{scheduledReportInfo.status}");
				Tracker.UpdateUserEvent("Schedule-TriggerNow-Details", $"id:{scheduledReportInfo.id}-{String.Join(",", scheduledReportInfo.reportsDetailsObject.Keys)}");

				#endregion

				TaskInfo taskInfo = null;
				// An unsaved schedule (id 0) gets a temporary task prepared for the logged-in
				// user; a saved one uses its stored task.
				if (scheduledReportInfo.id == default)
				{
					taskInfo = TaskInfo.CreateTempTask<ScheduledReportJob>(2)
														.PrepareNew(loginId, scheduledReportInfo.name);
				}
				else
				{
					taskInfo = TaskInfo.Get<ScheduledReportJob>(scheduledReportInfo.id);
					// A stored task whose runStatus is 2 or 3 is answered with "already running"
					// instead of starting again.
					if (taskInfo.runStatus.EqualsAnyOf(2, 3))
					{
						return ApiResponse.Error("The schedule is already running!");
					}
					// When the schedule came only from the body, PrepareNew sets up a fresh run of
					// the stored task; with an id argument the stored task is used as loaded.
					if (id == default)
						taskInfo = taskInfo.PrepareNew(loginId, scheduledReportInfo.name);
				}

				// With an id argument the job first passes the on-hold validator and is started
				// through TaskManager by schedule id, returning "SUCCESS"; otherwise the body
				// object is queued and run directly, returning the export's status message.
				Func<object> fn = () =>
				{
					if (id != default)
					{
						ScheduleReportOrganizer.ExecuteOnHoldStatusValidator(scheduledReportInfo);
						TaskManager.Run<ScheduledReportJob>(scheduledReportInfo.id, loginId, scheduledReportInfo.name);
						return "SUCCESS";
					}
					else
					{
						// The using block keeps taskInfo as the task context for the queue call
						// and the run, and disposes the scope afterwards.
						using (TaskContext.SetTaskContext(taskInfo))
						{
							taskInfo.Queue(loginId);
							// The run uses the resolved owner id, not the id of the user who
							// triggered it.
							ExportResponse ret = ScheduledReportJob.TriggerNow(scheduledReportInfo, scheduledReportInfo.addedBy);
							return ret.statusMessage;
						}
					}
				};

				// The job runs through DataSyncHub under the user and task ids; whatever it
				// returns becomes the success payload, and the audit entry follows.
				object status = ProductCore.Essentials.DataSync.DataSyncHub.ExecuteAsync(fn, loginId, taskInfo.taskId);
				string boardName = scheduledReportInfo.additionalInfo != null && scheduledReportInfo.additionalInfo.ContainsKey("boardId") ? ReportBoardHelper.GetBoardName(int.Parse(scheduledReportInfo.additionalInfo["boardId"].ToString())) : null;
				AccountAuditTracker.AddAccountAuditTrack(loginId, ModulesEnum.Reporting, SubModulesEnum.Scheduler, ActionName.TRIGGERED_TO_EXECUTE, scheduledReportInfo.name, scheduledReportInfo.id, scheduledReportInfo, boardName);

				return ApiResponse.Success("Executed successfully.", status);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
				return new ApiResponse("Error", "Failed to execute.");
			}
		}

		/// <summary>
		/// Asks a schedule's owner to add the current user as a subscriber by sending a template
		/// mail.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/subscribeRequest")]
		public ApiResponse SubscribeRequest(int scheduleId)
		{
			ApiResponse resultObj;
			try
			{
				long userId = AppAuthenticator.GetLoggedInUserId();
				Account requestedUserAccount = AccountManager.GetTechnicianById(userId);
				ScheduledReportInfo schedulerInfoObj = ScheduledReportInfo.GetScheduledReportInfo(scheduleId);
				Account schedulerOwnerAccount = AccountManager.GetTechnicianById(schedulerInfoObj.addedBy);
				// The request id is computed from the schedule, its owner and the requester, and
				// is passed into the mail.
				var subscribeRequestId = ScheduleReportOrganizer.GetSubscribeRequestId(schedulerInfoObj, schedulerOwnerAccount, requestedUserAccount);

				EmailMessageResponse sendMailResponse;
				// AsyncContext.Run blocks this request until the asynchronous mail send completes.
				sendMailResponse = AsyncContext.Run(() => Zalmevan.Office365.Operations.Mailing.SendTemplateMail.SubscribeSchedulerResult(schedulerInfoObj, schedulerOwnerAccount, requestedUserAccount.loginName, requestedUserAccount.displayName, subscribeRequestId));

				// A successful send names the owner's login; a NotFound status points to the email
				// configuration; anything else gets a generic message with the support address.
				if (sendMailResponse.IsSuccessfullExecution)
				{
					resultObj = ApiResponse.Success("Subscription request has been sent to " + schedulerOwnerAccount.loginName + ".");
					Tracker.UpdateUserEvent("Schedule-SubscribeRequest", "Mail sent");
				}
				else if (sendMailResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
				{
					resultObj = ApiResponse.Error("Unable to send email. Verify the 'Email Config' under 'Settings' in ZalmeVan.");
					Tracker.UpdateUserEvent("Schedule-SubscribeRequest", "Error: Mailbox not Found");
				}
				else
				{
					resultObj = ApiResponse.Error("Error while sending the request. Please try again later or contact " + @WebSiteLink.supportEmail + ".");
					Tracker.UpdateUserEvent("Schedule-SubscribeRequest", "Error in sending mail");
                }
            }
			catch (Exception ex)
			{
				Log.Exception(ex);
				// Unlike most endpoints here, the exception message is included in the response
				// text.
				resultObj = ApiResponse.Error("Error while adding the user as a subscriber: " + ex.Message);
				Tracker.UpdateUserEvent("Schedule-Error", "SubscribeRequest " + ex.Message + " ");
			}
			return resultObj;
		}

		/// <summary>
		/// Approves or rejects a pending subscription request; the outcome comes entirely from
		/// ScheduleReportOrganizer.Subscribe.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/subscribe")]
		public ApiResponse Subscribe( string subscribeRequestedId, bool isApprove)
		{
			ApiResponse resultObj = ScheduleReportOrganizer.Subscribe(subscribeRequestedId, isApprove);
			if(resultObj.status == ApiResponse.SUCCESS)
			{
				Tracker.UpdateUserEvent("Schedule-Subscribe", "Successfully subscribed");
			}
			else
			{
				// Failures log the response text, with null logged as an empty string.
				Tracker.UpdateUserEvent("Schedule-Subscribe", resultObj.text??"");
			}
			return resultObj;
		}

		[AcceptVerbs("GET")]
		[Route("reportschedules/unsubscribe")]
		public ApiResponse UnSubscribe(int scheduleId, string selectedSubscriber)
		{
			// Removes the selected subscriber from the schedule; tracking mirrors the Subscribe
			// endpoint.
			ApiResponse resultObj = ScheduleReportOrganizer.UnSubscribe(scheduleId, selectedSubscriber);
			
			if(resultObj.status == ApiResponse.SUCCESS)
			{
				Tracker.UpdateUserEvent("Schedule-UnSubscribe", "Successfully unsubscribed");
			}
			else
			{
				Tracker.UpdateUserEvent("Schedule-UnSubscribe", resultObj.text??"");
			}
			return resultObj;
		}

		/// <summary>
		/// Looks up a subscription request by its GUID and returns its fields as a dictionary, or
		/// null when the GUID can't be parsed or no request matches.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/subscribeRequestDetails")]
		public Object SubscribeRequestDetails(string subscribeRequestedId)
		{
			long userId = AppAuthenticator.GetLoggedInUserId();

			IDictionary<string, object> subscribeObj = null;
			Guid subscribeRequested = Guid.Empty;
			Guid.TryParse(subscribeRequestedId, out subscribeRequested);

            SchedulerSubscribeDetails schedulerDetails= null;

			if (Guid.TryParse(subscribeRequestedId, out subscribeRequested))
            {
                // Matches on subscribeRequestedId with an NHibernate equality restriction and
                // takes the first row.
                schedulerDetails = DBService.FetchDatabaseFirstItem<SchedulerSubscribeDetails>(Restrictions.Eq("subscribeRequestedId", subscribeRequested));
                if (schedulerDetails != null)
                {
                    subscribeObj = schedulerDetails.AsDictionary();
                    // The schedule is read inside a DelegationContext.App scope that ends with the
                    // using block.
                    using (DelegationContext.App)
                    {
                        ScheduledReportInfo scheduledReportInfoObj = DBService.FetchDatabaseFirstItem<ScheduledReportInfo>(Restrictions.Eq("id", schedulerDetails?.schedulerId));
                        if (scheduledReportInfoObj != null)
                        {
                            // Only the schedule's owner gets the full schedule under
                            // "scheduledReportInfo"; anyone else gets "accessDenied" set to true,
                            // and a missing schedule adds neither key.
                            if (scheduledReportInfoObj.addedBy == userId)
                            {
                                subscribeObj.Add("scheduledReportInfo", scheduledReportInfoObj);
                            }
                            else
                            {
                                subscribeObj.Add("accessDenied", true);
                            }
                        }
                    }
                }
            }
			return subscribeObj;
		}

		/// <summary>
		/// Puts premium schedules on hold via UpdateOnHoldStatusForPremiumSchedulers(false) and
		/// returns an empty response.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/expireLicense")]
		public void ExpireLicense()
		{
			SchedulerOperation.UpdateOnHoldStatusForPremiumSchedulers(false);
		}

		/// <summary>
		/// Hands license activation handling to SchedulerOperation; returns nothing.
		/// </summary>
		[AcceptVerbs("GET")]
		[Route("reportschedules/activateLicense")]
		public void onActivateLicense()
		{
			SchedulerOperation.OnActivateLicense();
		}

		/// <summary>
		/// Sets every stored schedule to SharePoint storage with overwriting off.
		/// </summary>
		[AcceptVerbs("POST")]
        [Route("updateAllScheduleStorageType")]
        public void UpdateAllScheduleStorageType()
        {
            // Loads every schedule at once, so memory grows with the number of schedules.
            List<ScheduledReportInfo> allscheduledData= DBService.FetchDatabaseItems<ScheduledReportInfo>().ToList();
            SpoStorageInfo spoStorage=SpoStorageHelper.GetSpoStorageInfo(SpoStorageHelper.GetProductLevelSiteCloudStorageId());
            foreach(ScheduledReportInfo scheduledReport in allscheduledData)
            {
                scheduledReport.isOverWriting=false;
                scheduledReport.storageType = ProductCore.Essentials.SharePointCloudStorage.Config.StorageType.SharePoint;
            }
            // All changed rows are written back in a single bulk insert-or-update call.
            DBService.BulkInsertOrUpdate(allscheduledData);

        }
    }
}
