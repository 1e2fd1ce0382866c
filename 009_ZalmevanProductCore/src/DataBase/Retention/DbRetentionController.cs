/*
 * Exposes super-admin HTTP endpoints under api/dbRetConfig for reading and changing data-retention
 * configurations. The list, status and period actions go through RetentionConfig, frequency
 * changes go through DbRetentionScheduler.ModifySchedule, and runNow starts RetentionHandler on a
 * thread of its own. Each action reports its outcome as an ApiResponse message.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.DataBase;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Essentials.Tracking;

using Microsoft.AspNetCore.Mvc;

namespace Zalmevan.ProductCore.DataBase.Retention
{
    [Route("api/dbRetConfig")]
    [ApiController]
    [AllowSuperAdminOnly]
    public class DbRetentionController : ControllerBase
    {
        [Route("getAllConfig")]
        public ApiResponse GetDbRetentionSchedules()
        {
            try
            {
                // Any failure while fetching is logged and returned as a generic error message.
                return ApiResponse.Success("", RetentionConfig.GetConfigList(true));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ApiResponse.Error("Unable to fetch Retention Configuration.");
            }
        }

        [Route("runNow")]
        [AcceptVerbs("POST")]
        public ApiResponse PerformRetentionNow(int configId)
        {
            try
            {
                // The user id is read on the request thread, before the worker starts, and passed
                // to the handler as the profile id.
                int profileId = AppAuthenticator.GetLoggedInUserId();

                // The response returns while the retention runs in the background. The catch below
                // covers only creating and starting the thread, not exceptions thrown inside it.
                Thread thread = new Thread(() =>
                {
                    Log.Info($"Executing Retention Operation for Config ID: {configId}");
                    RetentionHandler.ExecuteRetentionFromConfig(configId, profileId);
                });
                thread.Start();

                return ApiResponse.Success("Cleaning up the mentioned data in the background.");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ApiResponse.Error("Unable to clear old records. Please try again later.");
            }
        }

        [Route("toggleStatus")]
        [AcceptVerbs("POST")]
        public ApiResponse ToggleStatus(int configId, bool shouldEnable)
        {
            // The new status is saved first, and only on success is the config reloaded for the
            // audit entry. The audit records DISABLE when shouldEnable is false and ENABLE
            // otherwise.
            var isSuccessful = RetentionConfig.ChangeConfigStatus(configId, shouldEnable);
            if (isSuccessful)
            {
                var config = RetentionConfig.GetConfig(configId);
                AccountAuditTracker.AddAccountAuditTrack(DelegationContext.GetCurrentContext().userId, Zalmevan.Configurations.Enums.ModulesEnum.Settings, Zalmevan.Configurations.Enums.SubModulesEnum.DBLibrary, !shouldEnable ? Zalmevan.Configurations.Enums.ActionName.DISABLE : Zalmevan.Configurations.Enums.ActionName.ENABLE, config.ConfigName, config.ConfigId, config);
                
                // The next run time is added only when enabling and the scheduler has one. It is
                // formatted as short weekday, day-month-year and 12-hour time with AM/PM. This
                // action does not change the schedule, so the time comes from the existing
                // trigger.
                var scheduleStatus = shouldEnable && DbRetentionScheduler.GetNextRunTime(configId).HasValue ? "The old data cleanup will start at " + (DbRetentionScheduler.GetNextRunTime(configId)?.ToString("ddd. dd-MMM-yyyy, hh:mm tt") ?? null) + "." : "";
                return ApiResponse.Success($"'{config.ConfigName}' Retention schedule is {(shouldEnable ? "enabled" : "disabled")} successfully. {scheduleStatus}");
            }
            return ApiResponse.Error("Some Error occurred. Please try again later.");
        }

        [Route("updateRetentionPeriod")]
        [AcceptVerbs("POST")]
        public ApiResponse UpdateRetentionPeriod(int configId, int retentionPeriod)
        {
            // Zero or negative periods are rejected before anything is written, so a value of 0
            // returns this error.
            if (retentionPeriod <= 0) return ApiResponse.Error("Invalid retention period given. Please try with a proper value.");
            var isSuccessful = RetentionConfig.ChangeRetentionPeriod(configId, retentionPeriod);
            if (isSuccessful) return ApiResponse.Success("Successfully updated the retention period.");
            return ApiResponse.Error("Some Error occurred. Please try again later.");
        }

        [Route("updateFrequency")]
        [AcceptVerbs("POST")]
        public ApiResponse UpdateConfigFrequency(int configId, string strFrequency)
        {
            // The frequency arrives as a JSON string. ModifySchedule saves it and rebuilds the
            // trigger, and a false result gives the error message.
            var scheduleFrequency = strFrequency.DeserializeFromJson<ScheduleFrequency>();
            if (DbRetentionScheduler.ModifySchedule(configId, scheduleFrequency)) return ApiResponse.Success("Updated Retention Schedule Frequency.");
            return ApiResponse.Error("Some Error occurred when updating schedule frequency.");
        }
    }
}
