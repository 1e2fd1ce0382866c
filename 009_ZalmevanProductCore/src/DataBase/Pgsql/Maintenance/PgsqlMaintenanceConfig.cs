/*
 * Keeps the database maintenance schedule (day, time, paused flag, last run data) as one object
 * under a fixed cache key and exposes HTTP endpoints that read or change it. Reads go through Get
 * and writes through Put. The controller mostly forwards to PgsqlMaintenanceJob, which saves the
 * changed config and rebuilds the Quartz schedule, or to PgsqlMaintenanceManager for immediate
 * runs. Every action needs super-admin access, and all except isEnabled are also limited to
 * localhost. The trigger and vacuum actions start a background thread and reply at once, so their
 * outcome shows only in the logs.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Zalmevan.ProductCore.Essentials.Security;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Maintenance
{
    public class PgsqlMaintenanceConfig
    {
        /// <summary>
        /// Every Get and Put uses this one cache key, so there is a single shared config instance
        /// for the whole application.
        /// </summary>
        private static string Key = "PgsqlMaintenanceConfig";
        public bool IsPaused { get; set; }
        /// <summary>
        /// Day must be a name that Enum.Parse accepts for Days, and Time must be "H:M" digits;
        /// PgsqlMaintenanceJob.ParseSchedule reads both and throws otherwise.
        /// </summary>
        public string Day { get; set; }
        public string Time { get; set; }
        public DateTime LastRunTime { get; set; }
        public int LastRunDuration { get; set; }
        public static PgsqlMaintenanceConfig Get() => CacheManager.Get<PgsqlMaintenanceConfig>(Key);

        public static void Put(PgsqlMaintenanceConfig config) => CacheManager.Put(Key,config, true);


        /// <summary>
        /// Seeds the cache with Sunday at 12:00. IsPaused keeps its default false, so the job will
        /// schedule itself on the next Initialize. Returns true once Put succeeds; if Put throws,
        /// the error is logged and false is returned.
        /// </summary>
        public static bool CreateDefaultConfig()
        {
            try
            {
                PgsqlMaintenanceConfig config = new PgsqlMaintenanceConfig
                {
                    Day = "Sunday",
                    Time = "12:00"
                };

                Put(config);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex,"Error occured while creating default maintenance config.");
            }

            return false;
        }


    }


    [Route("api/dbMaintenance")]
    [ApiController]
    [AllowSuperAdminOnly]
    public class PgsqlMaintenanceController : ControllerBase
    {
        /// <summary>
        /// Returns the whole cached config object, last run fields included.
        /// </summary>
        [HttpGet]
        [Route("get")]
        [AllowLocalhostOnly]
        public object Get()
        {
            return PgsqlMaintenanceConfig.Get();
        }

        [HttpGet]
        [Route("isEnabled")]
        public object IsEnabled()
        {
            // Dereferences the cached config directly, so the config must already exist (for
            // example through CreateDefaultConfig) before this is called.
            return !PgsqlMaintenanceConfig.Get().IsPaused;
        }

        [HttpGet]
        [Route("pause")]
        [AllowLocalhostOnly]
        public object Pause()
        {
            PgsqlMaintenanceJob.Pause();
            return "Db Maintenance updated to paused state.";
        }

        [HttpGet]
        [Route("resume")]
        [AllowLocalhostOnly]
        public object Resume()
        {
            PgsqlMaintenanceJob.Resume();
            return "Db Maintenance updated to active state.";
        }

        [HttpGet]
        [Route("update")]
        [AllowLocalhostOnly]
        public object Update(string Time, string Day)
        {
            // The job parses Time and Day before saving, so a bad value throws here and leaves the
            // stored schedule unchanged. A successful update also clears the paused flag.
            PgsqlMaintenanceJob.ModifySchedule(Time, Day);
            return "Db Maintenance frequency updated.";
        }

        [HttpGet]
        [Route("setAggressiveMode")]
        [AllowLocalhostOnly]
        public object SetAggressiveMode(bool enabled)
        {
            PgsqlMaintenanceManager.SetAggressiveMode(enabled);
            return "Db Maintenance mode updated.";
        }

        [HttpGet]
        [Route("triggerNow")]
        [AllowLocalhostOnly]
        public object TriggerNow()
        {
            // Runs maintenance on a new thread that is separate from the Quartz schedule, so the
            // request returns before the work ends. Nothing here stops it from overlapping a
            // scheduled run.
            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                Log.Info("Db maintenance triggered by User.");
                PgsqlMaintenanceManager.execute();
            })).Start();
            return "Db Maintenance started.";
        }


        [HttpGet]
        [Route("VacuumDB/{isFull}/{tName}")]
        [AllowLocalhostOnly]
        public string VacuumDB(bool isFull, string tName)
        {
            // The route needs a non-empty segment, so "-" stands for "no table list" and selects a
            // vacuum of the whole database.
            if (tName.Equals("-"))
                tName = null;

            new System.Threading.Thread(new System.Threading.ThreadStart(() =>
            {
                if (tName != null)
                {
                    // tName is split on commas with no trimming, so "orders,items" yields two
                    // names, and "a,,b" also yields an empty entry.
                    PgsqlMaintenanceManager.VacuumByTableWise(isFull, new List<string>(tName.Split(',')));
                }
                else
                {
                    PgsqlMaintenanceManager.VacuumEntireDb(isFull, true);
                }
            })).Start();

            return "Started Vacuum. Results will be printed in logs.";
        }

    }
}
