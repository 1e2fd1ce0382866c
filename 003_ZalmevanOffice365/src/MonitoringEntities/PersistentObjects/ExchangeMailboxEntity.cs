/*
 * Stores one Exchange mailbox as a monitoring entity that can be costed and queued for sync, along
 * with the checkpoints the email sync keeps between runs, and maps it to an NHibernate table.
 * Prepare seeds the page size and the delegation resync point. SyncNow starts an
 * EmailAnalyticsSyncJob limited to this mailbox's Guid. BeforeFullSync writes the doFullSync flag
 * and asks the sync queue to cancel any running sync, and RefreshEntityPropsOnFullSync clears the
 * checkpoints in memory. Identity is scope type, scope id and Guid, and Equals, GetHashCode and
 * the mapped key all use these three.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Utils.nHibernate.Attributes;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.Office365.ExchangeAnalytics.Data;
using Zalmevan.Office365.ExchangeAnalytics.HelperClasses;
using Zalmevan.Office365.ExchangeAnalytics.Sync_Data;
using Zalmevan.Office365.MonitoringEntities.PersistentObjects;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using System;
using Zalmevan.Office365.Operations.Delegation;

namespace Zalmevan.Office365.MonitoringEntities.PersistentObjects


{
    using Zalmevan.ProductCore.Entity.Sync;
    using System.Collections.Generic;
    using System.Linq;

    public class ExchangeMailboxEntity : CostableAndSyncQueueableMonitoringEntity<ExchangeUserView>
    {
        [MapFromEntity("Guid", true)]
        public virtual Guid Guid { get; set; }

        public virtual int TenantId
        {
            // This is ScopeId only when the scope type is the tenant delegation control, and 0
            // otherwise. For example, a tenant scope with ScopeId 42 gives 42. The setter discards
            // anything assigned to it, so the value is always derived.
            get => (ScopeType == Office365DelegationControl.Tenant.id) ? ScopeId : 0;
            set { }
        }

        [MapFromEntity("objectId", false)]
        public virtual Guid Id { get; set; }

        
        [MapFromEntity("ExchangeGuid", false)]
        public virtual Guid exchangeGuid { get; set; }

        [MapFromEntity("UserPrincipalName", false)]
        public virtual string mailboxUpn { get; set; }

        [MapFromEntity("RecipientTypeDetails", false)]
        public virtual long? recipientTypeDetail { get; set; }
        [MapFromEntity("MailboxTypeDetail", false)]
        public virtual string mailboxTypeDetail { get; set; }

        [MapFromEntity("userProxyAddresses", false)]
        public virtual string userProxyAddresses { get; set; }

        [MapFromEntity("SingleItemRecoveryEnabled", false)]
        public virtual bool? SingleItemRecoveryEnabled { get; set; }

        /// <summary>
        /// Unlike userAlias below, this is listed in the mapping, so it is the persisted form.
        /// </summary>
        public virtual string allUserAlias { get; set; }

        public virtual HashSet<string> userAlias { get; set; }

        // Sync Source, Analytics and Reporting
        public virtual string folderDeltalink { get; set; }

        /// <summary>
        /// A full refresh resets this to 0.
        /// </summary>
        public virtual int syncInfo { get; set; }

        // Generic Sync
        public virtual bool doFullSync { get; set; }

        public virtual int pageSize { get; set; }

        public virtual bool isInitialSync { get; set; }

        public virtual DateTime? folderLastSyncTime { get; set; }

        public virtual DateTime? folderLastSuccessfulSyncTime { get; set; }

        public virtual DateTime? messageLastSyncTime { get; set; }

        public virtual DateTime? messageLastSuccessfulSyncTime { get; set; }

        //Tracking summary    
        public virtual DateTime? replyTimeStartTime { get; set; }
        public virtual DateTime? replyTimeCompletedTime { get; set; }

        public virtual DateTime? psFolderLastSyncTime { get; set; }

        public virtual DateTime? psFolderLastSuccessfulSyncTime { get; set; }

        //Delegation resync datetime
        public virtual DateTime? delegationResyncDateTime { get; set; }

        /// <summary>
        /// This is non-nullable, so a full refresh resets it to DateTime.MinValue rather than null.
        /// </summary>
        [DateTimeWithMs]
        public virtual DateTime delegationLastProcessedInsertTime { get; set; }

        public virtual DateTime? minMailTimeProcessedInCurrentSync { get; set; }

        //minMailTimeProcessedToDataAnalytics - Adding to derive the messages count that are added to data analytics in case of delegated mailboxes.
        public virtual DateTime? minMailTimeProcessedToDataAnalytics { get; set; }

        /// <summary>
        /// Bit flags of MailboxEntitySetting, tested with HasSetting.
        /// </summary>
        public virtual int Settings { get; set; }

        public virtual bool HasSetting(MailboxEntitySetting setting)
        {
            // True only when every bit of the flag is set. For example, Settings 5 with flag 4
            // gives 5&4=4, which is true, and flag 2 gives 0, which is false. A flag whose value
            // is 0 would always test true.
            return (Settings & (int)setting) == (int)setting;
        }

        public virtual string cacheId
        {
            // Joins scope id and mailbox object id with a colon, for example "7:" followed by the
            // Id Guid. The setter ignores assignments.
            get => $"{ScopeId}:{Id.ToString()}";
            set { }
        }

        public override bool Equals(object obj)
        {
            var other = obj as ExchangeMailboxEntity;

            // Only scope type, scope id and Guid are compared. Id, UPN and the sync fields play no
            // part.
            return other?.ScopeType == ScopeType && other.ScopeId == ScopeId && other.Guid == Guid;
        }
        public override int GetHashCode()
        {
            // Joins the same three fields as Equals with "|" (for example "1|42|<guid>"), so
            // entities that are equal get equal hash codes.
            return string.Join("|", new List<object> { ScopeType, ScopeId, Guid }).GetHashCode();
        }

        public override void Prepare()
        {
            // Defaults are 250 items per page and a delegation resync point 30 days before now, in
            // UTC. RefreshEntityPropsOnFullSync repeats the 30-day reset.
            pageSize = 250;
            delegationResyncDateTime = DateTime.UtcNow.AddDays(-30);
        }

        public override (bool, string) SyncNow()
        {
            // ScopeId is passed as the tenant whatever the scope type is, unlike the TenantId
            // property.
            var tenantId = ScopeId;
            var userId = DelegationContext.GetCurrentContext().user.id;
            var taskName = SyncSourceConfig.GetTaskName<EmailAnalyticsSyncJob>();
            var invokerId = 0;
            // The criterion under the job's CriterionKey limits the run to the row with this
            // mailbox's Guid.
            var context = new Dictionary<string, object>
            {
                { EmailAnalyticsSyncJob.CriterionKey, Restrictions.Where<ExchangeMailboxEntity>(m => m.Guid == this.Guid) }
            };
            var task = TaskManager.Run<EmailAnalyticsSyncJob>(tenantId, userId, taskName, invokerId, context);

            // On failure the caller gets the task's own message instead of the success text.
            return (task.isSuccess, task.isSuccess ? $"Sync started successfully for '{Name}'." : task.message);
        }


        public override bool BeforeFullSync()
        {
            try
            {
                ExchAnalyticsLogger.ExchLog.Info($"FullSyncTriggered for mailbox : {Id} ");

                // The flag is written to the database before cancellation is requested. If the
                // cancellation call throws, the flag stays written even though false is returned.
                DBService.DynamicUpdate<ExchangeMailboxEntity>(this, m => m.doFullSync = true);

                SyncQueue.RequestCancellationIfIsCurrentlySyncing(this, $"{Name} is Requested for Resync");

            }
            catch (Exception ex)
            {
                // Failures are logged to both the general log and the Exchange analytics log, then
                // reported as false instead of being rethrown.
                Log.Exception(ex, "Exception in Full Sync preparation.", true);
                ExchAnalyticsLogger.ExchLog.Exception(ex, "Exception in Full Sync preparation.", true);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears every folder, message, reply-time and PowerShell-folder checkpoint, turns
        /// doFullSync back off, and sets the base sync times to DateTime.MinValue. It changes only
        /// this object, and saving it is left to the caller.
        /// </summary>
        public virtual void RefreshEntityPropsOnFullSync()
        {
            folderDeltalink = null;
            syncInfo = 0;
            doFullSync = false;
            folderLastSyncTime = null;
            folderLastSuccessfulSyncTime = null;
            messageLastSyncTime = null;
            messageLastSuccessfulSyncTime = null;

            replyTimeStartTime = null;
            replyTimeCompletedTime = null;

            folderLastSyncTime = null;
            folderLastSuccessfulSyncTime = null;

            psFolderLastSyncTime = null;
            psFolderLastSuccessfulSyncTime = null;

            minMailTimeProcessedInCurrentSync = null;
            minMailTimeProcessedToDataAnalytics = null;

            //Delegation resync datetime updation
            delegationResyncDateTime = DateTime.UtcNow.AddDays(-30);
            delegationLastProcessedInsertTime = DateTime.MinValue;
            LastSyncTime = DateTime.MinValue;
            LastSuccessfulSyncTime = DateTime.MinValue;
        }

        /// <summary>
        /// Parses a JSON array of proxy strings and keeps only the lowercased address of entries
        /// prefixed exactly "SMTP" or "smtp". For example, "SMTP:&lt;address&gt;" yields
        /// "&lt;address&gt;" in lowercase, while "X500:..." or "Smtp:..." are skipped.
        /// </summary>
        public virtual HashSet<string> FormatProxy(string ProxyAddresses)
        {
            var HostAddress = new HashSet<string>();

            ExceptionUtil.JustTry(() =>
            {
                var List = ProxyAddresses.DeserializeFromJson<List<string>>();

                // For Now we are concentrating only for SMTP (External Email type which we are concern)
                foreach (var Proxy in List)
                {
                    // Split breaks on every colon, so only the text between the first and second
                    // colon is kept.
                    var hArray = Proxy.Split(":");

                    if (hArray.Length > 1 && (hArray[0] == "SMTP" || hArray[0] == "smtp"))
                    {
                        HostAddress.Add((hArray[1]).ToLower());
                    }
                }
            });

            return HostAddress;
        }


        /// <summary>
        /// True while folderDeltalink is null or whitespace, which is the state after
        /// RefreshEntityPropsOnFullSync sets it to null.
        /// </summary>
        public virtual bool IsInitalSync()
        {
            if (folderDeltalink.IsNullOrWhiteSpace())
            {

                return true;

            }

            return false;
        }


    }

    public class MailboxMonitoringEntityMap : EntityTrackingMapping<ExchangeMailboxEntity>
    {
        /// <summary>
        /// The table is named "Email_" followed by the class name converted by StringUtil from
        /// camel case to underscore form.
        /// </summary>
        public static string tableName = "Email_" + StringUtil.CamelCaseToUnderscroreCase(typeof(ExchangeMailboxEntity).Name);

        public MailboxMonitoringEntityMap() : base(true, true)
        {

            Table(tableName);

            // With the scope type and scope id that the base mapping keys on, Guid makes the three-field key that Equals compares.
            ComposedId(map => map.Property(x => x.Guid));

            // TenantId is computed but still written as a column. Values loaded back are dropped
            // by its empty setter.
            Property(x => x.TenantId);

            Property(x => x.Id, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.exchangeGuid, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.mailboxUpn, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.recipientTypeDetail, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.mailboxTypeDetail, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.SingleItemRecoveryEnabled, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.userProxyAddresses, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.allUserAlias, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.folderDeltalink, mapping =>
            {
                mapping.Length(4001);
            });
            Property(x => x.syncInfo);
            Property(x => x.pageSize
            , mapping =>
            {
                mapping.Length(4001);
            }
            );

            Property(x => x.folderLastSyncTime);
            Property(x => x.folderLastSuccessfulSyncTime);
            Property(x => x.messageLastSyncTime);
            Property(x => x.messageLastSuccessfulSyncTime);

            Property(x => x.delegationResyncDateTime);

            Property(x => x.delegationLastProcessedInsertTime);

            Property(x => x.replyTimeStartTime);
            Property(x => x.replyTimeCompletedTime);


            Property(x => x.psFolderLastSyncTime);
            Property(x => x.psFolderLastSuccessfulSyncTime);

            Property(x => x.minMailTimeProcessedInCurrentSync);
            Property(x => x.minMailTimeProcessedToDataAnalytics);

            Property(x => x.Settings);
            Property(x => x.doFullSync);
        }
    }

}
