/*
 * Stores one domain computer tracked for Security-log audit collection, keyed by tenant and
 * machine, together with the NHibernate mapping that persists it and a helper that reads the
 * remote Security log's size, retention mode and full flag. The monitoring lifecycle hooks keep
 * StatusMessage and IsPreviousSyncSuccess current: Prepare, OnEnable and OnDisable do so directly,
 * and SyncNow and BeforeFullSync run the audit sync job under the negated machine id. Bookmarks
 * and recent-data times come from jsonb columns first and fall back to older columns.
 */
using Zalmevan.ActiveDirectory.Configurations;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Newtonsoft.Json;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Npgsql.NameTranslation;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.Common.Utils;
using Console1 = System.Console;
using Log = Zalmevan.Common.Utils.Log;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Operations.Activity;
using Constants = Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Maintenance;
using System.Linq.Expressions;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.ProductCore.Essentials.Delegation;
using static Zalmevan.ActiveDirectory.Operations.Activity.ActiveDirectoryActivityClient;

namespace Zalmevan.ActiveDirectory.ADEntities
{
    public class ADComputersEntity : CostableAndSyncQueueableMonitoringEntity<ADComputers>, IADAuditEntity
    {
        /// <summary>
        /// MachineId and TenantId together form the composite key in the mapping, and Equals and
        /// GetHashCode compare only these two.
        /// </summary>
        [MapFromEntity("MachineId", true)]
        public virtual int MachineId { get; set; }
        [MapFromEntity("TenantId", true)]
        public virtual int TenantId { get; set; }
        [MapFromEntity("Name", false)]
        public virtual string MachineName { get; set; }
        [MapFromEntity("DnsHostName", false)]
        public virtual string DnsHostName { get; set; }
        [MapFromEntity("DistinguishedName", false)]
        public virtual string DistinguishedName { get; set; }
        public virtual long TotalEventsCollected { get; set; }
        public virtual int EventsCollectedInPreviousSync { get; set; }
        public virtual string StatusMessage { get; set; }
        public virtual string FailureReason { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public virtual Dictionary<string, Dictionary<string, long?>> BookMarkBlob { get; set; }
        private Dictionary<string, Dictionary<string, long?>> _bookMark;
        /// <summary>
        /// The getter returns the value mapped to book_mark_json when it is non-null and otherwise
        /// falls back to the legacy BookMarkBlob column. The setter writes only the JSON-backed
        /// field, so a row holding data only in book_mark reads through to it until BookMark is
        /// assigned.
        /// </summary>
        public virtual Dictionary<string, Dictionary<string, long?>> BookMark
        {
            get => _bookMark ?? BookMarkBlob;
            set => _bookMark = value;
        }

        public virtual string BookMarkString { get; set; }

        public virtual long TimeTakenForPreviousSync { get; set; }
        /// <summary>
        /// Prepare, OnEnable and OnDisable also write 0, meaning no sync has run since the computer
        /// was prepared, enabled or disabled.
        /// </summary>
        public virtual int IsPreviousSyncSuccess { get; set; } // 1 indicates success, 2 indicates partial success, 3 indicates failure, 4 indicates sync error 

        /// <summary>
        /// The IsPreviousSyncSuccess numbers that the audit collection writes by name: 1 for a
        /// good run, 2 while a run is going on (the collection progress picks these machines up
        /// first, and disabling keeps their message), 3 for a run that ended with an error.
        /// It hides the inherited SyncStatus queue number only as a name inside this class.
        /// </summary>
        public new enum SyncStatus
        {
            SUCCESS = 1,
            IN_PROCESS = 2,
            FAILED = 3
        }
        public virtual long MaximumLogSize { get; set; }
        public virtual bool? IsLogFull { get; set; }
        public virtual string LogMode { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public virtual Dictionary<string, DateTime> RecentDataTimeBlob { get; set; }
        private Dictionary<string, DateTime> _recentDataTime;
        /// <summary>
        /// This uses the same fallback as BookMark: recent_data_time_json first, then the legacy
        /// recent_data_time column.
        /// </summary>
        public virtual Dictionary<string, DateTime> RecentDataTime
        {
            get => _recentDataTime ?? RecentDataTimeBlob;
            set => _recentDataTime = value;
        }
        public virtual string RecentDataTimeString { get; set; }
        [MapFromEntity("ServerTrustAccount", false)]
        public virtual bool ServerTrustAccount { get; set; }
        [MapFromEntity("WorkstationTrustAccount", false)]
        public virtual bool WorkstationTrustAccount { get; set; }
        [MapFromEntity("OperatingSystem", false)]
        public virtual string OperatingSystem { get; set; }
        [MapFromEntity("MachineTypeId", false)]
        public virtual int MachineType { get; set; }
        public virtual string PreConfigure { get; set; }
        public virtual bool IsPreconfigured { get; set; }
        public virtual bool IsAutomaticConfigEnabled { get; set; }

        /// <summary>
        /// Equality uses TenantId and MachineId only. obj is cast directly, so callers must pass
        /// either null or an ADComputersEntity, because any other type throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var t = (ADComputersEntity)obj;
            if (this.TenantId == t.TenantId && this.MachineId == t.MachineId)
                return true;

            return false;
        }

        /// <summary>
        /// The hash is built from the string "TenantId|MachineId", for example "3|17" for tenant 3
        /// and machine 17, so equal entities hash alike.
        /// </summary>
        public override int GetHashCode() => String.Join("|", new List<object> { TenantId, MachineId }).GetHashCode();

        public override ValueTuple<bool, string> SyncNow()
        {
            var parameterValues = new Dictionary<string, object>
            {
                {
                    ActiveDirectoryAuditSyncJob.CriterionKey,
                    Restrictions.Where<ADComputersEntity>(
                        s => s.MachineId == MachineId &&
                             s.MachineId == MachineId)
                }
            };

            // The job runs under the task id MachineId * -1 (machine 17 gives -17), the same id
            // BeforeFullSync looks up, on behalf of the current delegated user.
            var taskResult = Zalmevan.ProductCore.Essentials.PeriodicTaskManagement.TaskManager.Run<ActiveDirectoryAuditSyncJob>(MachineId * -1, ProductCore.Essentials.Delegation.DelegationContext.GetCurrentContext().user.id, SyncSourceConfig.GetTaskName<ActiveDirectoryAuditSyncJob>(), 0, null);
            return (taskResult.isSuccess, taskResult.isSuccess ? $"Sync started successfully for '{this.Name}'." : taskResult.message);
        }
        public override bool BeforeFullSync()
        {
            // TaskInfo is fetched before the try block so that the catch can still finish the task
            // as failed.
            TaskInfo taskInfo = TaskInfo.Get<ActiveDirectoryAuditSyncJob>(MachineId * -1);

            try
            {
                var syncJob = new ActiveDirectoryAuditSyncJob();

                // A new run starts only if the task is not Running, Resume or BackgroundQueued and
                // the job's CanStart check succeeds. Otherwise the method returns false without
                // changing the task.
                if ((!taskInfo.runStatus.EqualsAnyOf(TaskRunStatus.Running, TaskRunStatus.Resume, TaskRunStatus.BackgroundQueued)) && syncJob.CanStart(MachineId * -1, null).isSuccess)
                {
                    var taskName = taskInfo.taskName;
                    // The task is reset for a new run under its existing name before the context
                    // is set.
                    taskInfo.PrepareNew(0, taskName, 0, true);

                    using (TaskContext.SetTaskContext(taskInfo))
                    {
                        // Once the disk-storage warning threshold is reached, the warning is
                        // recorded and the task is finished as failed, with the configured percent
                        // in the message. The event fetch is skipped and the method returns false.
                        if (ETService.ProductWarningStorageReached())
                        {
                            syncJob.DiskStorageWarningPercentReached($"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped.");
                            taskInfo.Finish(new TaskResult(false, $"Your disk storage is below warning percent {DiskWatcherConfig.GetWarningNotificationConfig().NotifyPercent}%. So, the sync has been stopped."));
                            return false;
                        }

                        // The entity is reloaded from the database by MachineId alone and the
                        // first row is taken. An empty result throws ArgumentOutOfRangeException,
                        // which the catch below handles.
                        ADComputersEntity adComputersEntity = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", MachineId)).List<ADComputersEntity>()[0];

                        //Fetching Events
                        return ActiveDirectoryActivityClient.FetchEvents(adComputersEntity, true).StatusFlag;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                // On any failure the row is marked 4 with the exception message, the task is
                // finished as failed and the exception is logged. If this reload throws as well,
                // the exception leaves the method.
                ADComputersEntity adComputersEntity = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", MachineId)).List<ADComputersEntity>()[0];
                DBService.DynamicUpdate(adComputersEntity, (entity) =>
                {
                    entity.IsPreviousSyncSuccess = 4;
                    entity.StatusMessage = ex.Message;
                });
                taskInfo.Finish(new TaskResult(false, ex.Message));
                Log.Exception(ex, null, true);
                return false;
            }

        }

        public override void OnEnable()
        {
            DateTime currentTime = DateTime.Now;
            DBService.DynamicUpdate(this, (entity) =>
            {
                // The next sync time is the current hour plus the next whole ten minutes after the
                // current minute. 14:37 gives 14:00 + 40 = 14:40, 14:40 gives 14:50, and 14:55
                // gives 15:00.
                entity.StatusMessage = $"Audit collection is enabled. Sync will start at {new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, 0, 0).AddMinutes(((currentTime.Minute / 10) + 1) * 10)} or you can start sync by selecting the computer and click 'Full Sync'.";
                entity.IsPreviousSyncSuccess = 0;
            });

            // Enabling a computer starts the InsightsAuditPack trial whenever that license
            // component is not yet activated.
            if (!ADLicenseComponents.InsightsAuditPack.activated)
            {
                ADLicenseComponents.InsightsAuditPack.StartTrialV2(false, 0, 15);
            }
        }

        public override void OnDisable()
        {
            base.OnDisable();
            // Only statuses 1 and 2 keep their message. A status of 0, 3, 4 or any other value is
            // replaced with the disabled message and reset to 0.
            if (IsPreviousSyncSuccess != (int)SyncStatus.SUCCESS && IsPreviousSyncSuccess != (int)SyncStatus.IN_PROCESS)
            {
                DBService.DynamicUpdate(this, (entity) =>
                {
                    entity.StatusMessage = $"Audit collection was disabled on {DateTime.Now}. Enable it to track actions on this device.";
                    entity.IsPreviousSyncSuccess = 0;
                });
            }
        }

        /// <summary>
        /// Unlike OnEnable, this sets the fields in memory without a DynamicUpdate, so they are
        /// persisted only when the caller saves the entity. The same ten-minute rounding is used
        /// for the scheduled time.
        /// </summary>
        public override void Prepare()
        {
            IsPreviousSyncSuccess = 0;
            DateTime currentTime = DateTime.Now;
            StatusMessage = $"Sync will start at {new DateTime(currentTime.Year, currentTime.Month, currentTime.Day, currentTime.Hour, 0, 0).AddMinutes(((currentTime.Minute / 10) + 1) * 10)}  or you can start sync by selecting the computer and click 'Full Sync'.";
            // A TaskInfo is created for "ActiveDirectoryAuditSyncJob/{ScopeId}" only when none is
            // found in the table cache under that key.
            if (TableCache.Get<TaskInfo>($"ActiveDirectoryAuditSyncJob/{this.ScopeId}") == null)
            {
                new TaskInfo("ActiveDirectoryAuditSyncJob", this.ScopeId);
            }
        }
    }

    public class ADComputersEntityMap : EntityTrackingMapping<ADComputersEntity>
    {
        public static string tableName = "ad_entities_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ADComputersEntity).Name);
        public ADComputersEntityMap() : base(true, true)
        {
            Table(tableName);
            // The composite key matches the fields used by Equals, so a tenant can hold each
            // MachineId only once.
            ComposedId(map =>
            {
                map.Property(x => x.MachineId);
                map.Property(x => x.TenantId);
            });

            Property(x => x.MachineName);
            Property(x => x.DnsHostName);
            Property(x => x.TotalEventsCollected);
            Property(x => x.EventsCollectedInPreviousSync);
            // BookMark is serialized through JsonType into the jsonb column book_mark_json, while
            // BookMarkBlob stays mapped to book_mark so the getter fallback can read older rows.
            Property(x => x.BookMark, (map) =>
            {
                map.Type<JsonType<Dictionary<string, Dictionary<string, long?>>>>();
                map.Column(col =>
                {
                    col.Name("book_mark_json");
                    col.SqlType("jsonb");
                });

            });
            Property(x => x.BookMarkBlob, map => map.Column("book_mark")); //for backward compatibility
            Property(x => x.BookMarkString, mapping => mapping.Length(4001));
            Property(x => x.TimeTakenForPreviousSync);
            Property(x => x.IsPreviousSyncSuccess);
            Property(x => x.StatusMessage, mapping => mapping.Length(4001));
            Property(x => x.FailureReason, mapping => mapping.Length(4001));
            Property(x => x.MaximumLogSize);
            Property(x => x.IsLogFull);
            Property(x => x.LogMode);
            Property(x => x.ServerTrustAccount);
            Property(x => x.WorkstationTrustAccount);
            Property(x => x.OperatingSystem);
            Property(x => x.MachineType);
            // RecentDataTime follows the same split: jsonb in recent_data_time_json, and legacy
            // data in recent_data_time via RecentDataTimeBlob.
            Property(x => x.RecentDataTime, map =>
            {
                map.Type<JsonType<Dictionary<string, DateTime>>>();
                map.Column(col =>
                {
                    col.Name("recent_data_time_json");
                    col.SqlType("jsonb");
                });
            });
            Property(x => x.RecentDataTimeBlob, map => map.Column("recent_data_time"));
            Property(x => x.RecentDataTimeString, mapping => mapping.Length(4001));
            Property(x => x.DistinguishedName);
            Property(x => x.PreConfigure);
            Property(x => x.IsPreconfigured);
            Property(x => x.IsAutomaticConfigEnabled);
        }
    }

    public class AuditLogProperties
    {
        /// <summary>
        /// The Security log's configuration and runtime information are read through the given
        /// session and written onto the entity in a single DynamicUpdate.
        /// </summary>
        public static void GetAuditLogProperties(System.Diagnostics.Eventing.Reader.EventLogSession session, ADComputersEntity adComputersEntity)
        {
            try
            {
                System.Diagnostics.Eventing.Reader.EventLogConfiguration eventLogConfiguration = new System.Diagnostics.Eventing.Reader.EventLogConfiguration("Security", session);
                System.Diagnostics.Eventing.Reader.EventLogInformation eventLogInfo = session.GetLogInformation(eventLogConfiguration.LogName, System.Diagnostics.Eventing.Reader.PathType.LogName);

                DBService.DynamicUpdate(adComputersEntity, a =>
                 {
                     // The size is stored in kilobytes using integer division. 20971520 bytes
                     // becomes 20480, and any remainder under 1024 bytes is dropped.
                     a.MaximumLogSize = eventLogConfiguration.MaximumSizeInBytes / 1024;
                     // Circular and AutoBackup get their own descriptions, and every other mode,
                     // such as Retain, gets the manual-clear text.
                     a.LogMode = eventLogConfiguration.LogMode.ToString() == "Circular" ? "Overwrite events as needed (oldest events first)." : eventLogConfiguration.LogMode.ToString() == "AutoBackup" ? "Archive the log when full, do not overwrite events." : "Do not overwrite events (clear logs manually).";
                     a.IsLogFull = eventLogInfo.IsLogFull;
                 });

                eventLogConfiguration.Dispose();
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level and swallowed, so the caller gets no signal
                // and the entity keeps its earlier values.
                Log.Info(ex.Message);
            }

        }
    }
}
