/*
 * Tracks and reports the progress of one tenant's Exchange data collection. The per-record methods
 * increase counters, rewrite the status lines in scanInfo and enrich mailbox records in place.
 * UpdateProgress decides when to push scanInfo to clients through the task returned by
 * TaskContext.GetCurrent() when the object was built. The stat dictionary holds the group counter
 * objects themselves, so their totals stay current in it without being added again. stat is saved
 * under the "EXO-DataCollectionProgress" profile key on pushes during an initial sync, and also by
 * WriteStat and Persist. WriteStat finishes the task, so it comes after the last update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using Zalmevan.Configurations;
using Zalmevan.Office365.Exchange.Data;
using Zalmevan.Office365.Exchange.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.History;
using Zalmevan.ProductCore.Essentials.Reporting.Dashboard;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.Office365.Operations.Sync;
using System.Reflection.Emit;
using DocumentFormat.OpenXml.InkML;
using NHibernate.Criterion;
using Zalmevan.Office365.Operations.Reporting;
using Microsoft.SharePoint.Client;
using NPOI.SS.Formula.PTG;

namespace Zalmevan.Office365.Exchange.Operations.Reporting
{
    public class DataCollectionProgress
    {
        /// <summary>
        /// Handed out through LockObject. The methods here do not lock it themselves, so
        /// serializing concurrent updates is left to callers that lock it.
        /// </summary>
        private object _lockObject = new object();
        public object LockObject => _lockObject;
        private TaskInfo taskInfo;
        public int tenantId;
        /// <summary>
        /// Counts kept by Update&lt;T&gt;, keyed by the static type argument T and not by the
        /// record's runtime type.
        /// </summary>
        public Dictionary<Type, int> _updatedMailboxes;
        public bool isInitialSync;
        public bool isManualSync;
        public ScanInfo scanInfo;

        public CASMailboxInfo casMailboxStat;
        public MailboxStuffs mailboxStuffs;
        public GeneralInfo dynamicDistGrp;
        public GeneralInfo roleGroup;
        public GeneralInfo distributionGrp;
        /// <summary>
        /// The snapshot saved as the tenant's progress profile. id, initialData and status are set
        /// here, and the three GeneralInfo entries are the live counter objects.
        /// </summary>
        public Dictionary<string, object> stat;
        /// <summary>
        /// The number of mailboxes passed to UpdateMailbox, which is also the denominator in the
        /// permission-analysis status line.
        /// </summary>
        public int MailboxCount;

        public DataCollectionProgress(int tenantId, bool isManualSync, bool isInitialSync)
        {
            this.tenantId = tenantId;
            this.isInitialSync = isInitialSync;
            this.isManualSync = isManualSync;
            // Captured once here, and every later client update and the final Finish go to this
            // task.
            this.taskInfo = TaskContext.GetCurrent();
            scanInfo = new ScanInfo();
            casMailboxStat = new CASMailboxInfo();
            dynamicDistGrp = new GeneralInfo();
            roleGroup = new GeneralInfo();
            distributionGrp = new GeneralInfo();
            mailboxStuffs = new MailboxStuffs();
            stat = new Dictionary<string, object>();
            stat.Add("id", tenantId);
            stat.Add("initialData", isInitialSync);
            stat.Add("dynamicDistGrp", dynamicDistGrp);
            stat.Add("roleGroup", roleGroup);
            stat.Add("distributionGrp", distributionGrp);
            // Stays "running" until WriteStat sets it to "success" or "failure".
            stat.Add("status", "running");
            this._updatedMailboxes = new Dictionary<Type, int>();
            this.MailboxCount = 0;
        }

        /// <summary>
        /// Counts records per T. On every 1000th record of a type it logs the count and, during an
        /// initial sync, records an app event. For example, the 2000th Mailbox logs "done for
        /// 2000". The first record of a type sets the count to 1, because there is no key yet to
        /// increment.
        /// </summary>
        public void Update<T>(T mailbox)
        {
            if (!_updatedMailboxes.ContainsKey(typeof(T)))
                _updatedMailboxes[typeof(T)] = 1;
            else
                _updatedMailboxes[typeof(T)]++;
            if (_updatedMailboxes[typeof(T)] % 1000 == 0)
            {
                if (isInitialSync)
                    Tracker.UpdateAppEvent("ExchangeDataCollection", typeof(T).Name, _updatedMailboxes[typeof(T)]);
                Log.Info($"Mailbox DataCollection done for {_updatedMailboxes[typeof(T)]}");
            }
        }

        /// <summary>
        /// Sends a collected record to the handler for its sourceType. For the three group types
        /// the handler is written inline: it increases the group's total, sets the status lines,
        /// points scanInfo at that group's counter, and offers the total to UpdateProgress. Any
        /// other sourceType falls through and does nothing.
        /// </summary>
        public void UpdateProgress<T>(T mailbox, Type sourceType) where T : IPartitionRecord {
            if (sourceType == typeof(Mailbox))
                UpdateMailbox(mailbox as Mailbox);
            else if (sourceType == typeof(MailboxStatistics))
                UpdateMailboxStat(mailbox as Mailbox);
            else if (sourceType == typeof(CASMailbox))
                UpdateCASMailbox(mailbox as CASMailbox);
            else if (sourceType == typeof(DynamicDistributionGroup)) {
                DynamicDistributionGroup dynamicDistributionGroup = mailbox as DynamicDistributionGroup;
                dynamicDistGrp.total++;
                scanInfo.SetStatus(
                    "Scanning Dynamic Distribution Groups...",
                    $"Scanning for '{dynamicDistributionGroup.Identity}'",
                    $"Scanned {dynamicDistGrp.total} of Many");
                scanInfo.currentItem = dynamicDistGrp;
                // currentKey uses the same name as this group's entry in stat.
                scanInfo.currentKey = "dynamicDistGrp";
                UpdateProgress(dynamicDistGrp.total);
            }
            else if (sourceType == typeof(RoleGroup)) {
                RoleGroup roleGroupItem = mailbox as RoleGroup;
                roleGroup.total++;
                scanInfo.SetStatus(
                    "Scanning Role Groups...",
                    $"Scanning for '{roleGroupItem.Identity}'",
                    $"Scanned {roleGroup.total} of Many");
                scanInfo.currentItem = roleGroup;
                scanInfo.currentKey = "roleGroup";
                UpdateProgress(roleGroup.total);
            }
            else if (sourceType == typeof(DistributionList)) {
                DistributionList distributionGroup = mailbox as DistributionList;
                distributionGrp.total++;
                scanInfo.SetStatus(
                    "Scanning Distribution Groups...",
                    $"Scanning for '{distributionGroup.Identity}'",
                    $"Scanned {distributionGrp.total} of Many");
                scanInfo.currentItem = distributionGrp;
                scanInfo.currentKey = "distributionGrp";
                UpdateProgress(distributionGrp.total);
            }
        }
        /// <summary>
        /// Shows a reconnecting message and forces a push. The count passed in has no effect,
        /// because a forced push ignores it.
        /// </summary>
        public void UpdateInterruptStatus()
        {
            scanInfo.progress = "Trying to Reconnect...";
            scanInfo.finishedInfo = "Unable to Reach Microsoft 365 Server";
            UpdateProgress(mailboxStuffs.mailboxScanned, true);
        }

        /// <summary>
        /// Enriches one Mailbox in place inside ExceptionUtil.Try. It updates aliases, sets
        /// MailboxDeletionType from the soft-delete flags, counts the mailbox, works out forwarding
        /// targets for mailboxes that are not deleted, and then fills in the active Exchange
        /// service.
        /// </summary>
        public void UpdateMailbox(Mailbox mailboxInfo)
        {
            ExceptionUtil.Try(() =>
            {
                MailAlias.Update(mailboxInfo);
                    // Disable wins when both flags are set. When neither flag is set,
                    // MailboxDeletionType keeps the value it arrived with.
                    if (mailboxInfo.IsSoftDeletedByDisable)
                {
                    mailboxInfo.MailboxDeletionType = (int)MailboxDeletionType.SoftDeletedByDisable;
                }
                else if (mailboxInfo.IsSoftDeletedByRemove)
                {
                    mailboxInfo.MailboxDeletionType = (int)MailboxDeletionType.SoftDeletedByRemove;
                }

                // MailboxCount is incremented inside the status text, so the message and the count
                // move together before UpdateProgress sees the new value.
                scanInfo.SetStatus(
                    "Scanning Mailboxes...",
                    $"Scanning for '{mailboxInfo.DisplayName ?? mailboxInfo.Identity}'",
                    $"Scanned {++MailboxCount} of Many");
                UpdateProgress(MailboxCount);
                // Forwarding analysis runs only when the deletion type is None. Both sets are
                // replaced first, so they hold only the targets found below.
                if (mailboxInfo.MailboxDeletionType == (int)MailboxDeletionType.None)
                {
                    mailboxInfo.ForwardingEmailsSet = new HashSet<string>();
                    mailboxInfo.ExtForwardingEmailsSet = new HashSet<string>();
                    if (mailboxInfo.ForwardingAddress != null || mailboxInfo.ForwardingSmtpAddress != null)
                    {
                        if (mailboxInfo.ForwardingAddress != null)
                        {
                            // A ForwardingAddress in GUID form is replaced by the UPN that
                            // UserIdCache holds for this tenant, and any other string is kept as
                            // given. In both cases it counts as internal forwarding.
                            if (Guid.TryParse(mailboxInfo.ForwardingAddress, out Guid id))
                            {
                                mailboxInfo.ForwardingAddress = UserIdCache.getUpn(this.tenantId, id);
                            }
                            mailboxInfo.ForwardingSet |= (int)ForwardingType.Internal;
                            mailboxInfo.ForwardingEmailsSet.Add(mailboxInfo.ForwardingAddress);
                        }
                        if (mailboxInfo.ForwardingSmtpAddress != null)
                        {
                            string email = InboxRule.ParseEmailId(mailboxInfo.ForwardingSmtpAddress);
                            if (email.Contains('@') && !AcceptedDomainCache.DoesMatchEmailId(this.tenantId, email))
                            {
                                mailboxInfo.ForwardingSet |= (int)ForwardingType.External;
                                mailboxInfo.ForwardingSet |= (int)ForwardingTypeExt.Owner;
                                mailboxInfo.ExtForwardingEmailsSet.Add(email);
                            }
                            else
                            {
                                mailboxInfo.ForwardingSet |= (int)ForwardingType.Internal;
                                mailboxInfo.ForwardingSet |= (int)ForwardingTypeExt.Other;
                                mailboxInfo.ForwardingEmailsSet.Add(email);
                            }
                        }
                    }
                    // The JSON columns are written only when a set is non-empty. Otherwise
                    // ForwardingEmails and ExtForwardingEmails keep the values they arrived with.
                    if (mailboxInfo.ForwardingEmailsSet?.Count > 0)
                        mailboxInfo.ForwardingEmails = mailboxInfo.ForwardingEmailsSet.ToJsonString();
                    if (mailboxInfo.ExtForwardingEmailsSet?.Count > 0)
                        mailboxInfo.ExtForwardingEmails = mailboxInfo.ExtForwardingEmailsSet.ToJsonString();
                }
                // Runs for every mailbox, deleted or not.
                AnalyzeExchangeActiveService(mailboxInfo);
            });
        }

        public void UpdateMailboxStat(Mailbox mailboxStatistics,
            bool isArchiveMailbox = false)
        {
        }

        /// <summary>
        /// Counts the record, updates the status lines and passes the record to ChangeTrackPuRule
        /// under the CASMailbox audit module. It does not call UpdateProgress, so these records
        /// never cause a count-based push.
        /// </summary>
        public void UpdateCASMailbox(CASMailbox casMailbox)
        {
            ExceptionUtil.Try(() =>
            {
                casMailboxStat.total++;
                scanInfo.SetStatus(
                    "Scanning Mailbox Client Access Settings",
                    $"Scanning for '{casMailbox.DisplayName}'",
                    $"Scanned {casMailboxStat.total} of Many");
                // Unlike the group handlers, currentItem is blank here, and casMailboxStat has no
                // entry in stat.
                scanInfo.currentItem = "";
                scanInfo.currentKey = "casMailboxStat";
                ChangeTrackPuRule.AddToChangeTrack(casMailbox, typeof(CASMailbox),
                        ProductCore.Essentials.PropertyUpdateRules.AuditDataModule.CASMailbox, true);
            });
        }

        /// <summary>
        /// Adds the mailbox's device, external-forwarding, permission and inbox-rule counts to the
        /// running totals in mailboxStuffs. It sets a per-mailbox message for each, using "-" when
        /// the count is zero, and then forces a push.
        /// </summary>
        public void UpdateMailboxStuffs(
            Mailbox mailboxInfo,
            int totalPermissions)
        {
            ExceptionUtil.Try(() =>
            {
                mailboxStuffs.mailboxScanned++;

                // The line reads "Analyzed n of MailboxCount Mailboxes", for example "Analyzed 3
                // of 120 Mailboxes", so it relies on UpdateMailbox having counted the mailboxes
                // first.
                scanInfo.SetStatus(
                    "Analyzing Mailbox Permissions & Security...",
                    $"Analyzing for '{mailboxInfo.DisplayName}'",
                    $"Analyzed {mailboxStuffs.mailboxScanned} of {MailboxCount} Mailboxes");
                scanInfo.currentItem = mailboxStuffs;
                scanInfo.currentKey = "mailboxStuffs";

                //Mobiles
                mailboxStuffs.mobileDevicesScanned += mailboxInfo.ActiveSyncCount;
                mailboxStuffs.mobileDeviceMsg = mailboxInfo.ActiveSyncCount > 0 ? mailboxInfo.ActiveSyncCount.ToString() : "-";

                //Ext. Forward
                mailboxStuffs.externalForwarding += mailboxInfo.TotalExternalForwardingRules;
                mailboxStuffs.externalForwardingMsg = mailboxInfo.TotalExternalForwardingRules > 0 ? mailboxInfo.TotalExternalForwardingRules.ToString() : "-";

                //Permission
                mailboxStuffs.permissionScanned += totalPermissions;
                // Reports delegation when either SendAsRights or FullAccessRights is non-null,
                // whatever totalPermissions is.
                mailboxStuffs.permissionMsg = mailboxInfo.SendAsRights != null || mailboxInfo.FullAccessRights != null ? "Mailbox Delegated" : "No Delegation";

                //Inbox Rules
                mailboxStuffs.inboxRulesCount += mailboxInfo.TotalInboxRules;
                mailboxStuffs.inboxRulesMessage = mailboxInfo.TotalInboxRules > 0 ? mailboxInfo.TotalInboxRules.ToString() : "-";
                
                UpdateProgress(mailboxStuffs.mailboxScanned, true);
            });
        }

        public void UpdateInboxForwardingRules(Mailbox mailboxInfo,
            bool hasInternalForward, bool hasExternalForward)
        {

        }

        public void UpdatePermissionDetails(Mailbox mailboxInfo, int newDelegatedUsersAny)
        {

        }

        /// <summary>
        /// Pushes scanInfo to clients and returns whether it did. A forced call always pushes.
        /// During an initial or manual sync it pushes at counts 1, 10 and 50 and at every multiple
        /// of 100, and in any other run only at multiples of 100. For example, in a manual sync
        /// counts 1, 50 and 200 push, while 2 and 150 do not. A count of 0 also passes the
        /// multiple-of-100 test.
        /// </summary>
        public bool UpdateProgress(int count, bool forceUpdate = false)
        {
            bool isUpdated = false;
            if (forceUpdate)
            {
                taskInfo.UpdateClients("", new TaskProgress(scanInfo));
                isUpdated = true;
            }
            else if ((isInitialSync || isManualSync) &&
                (count.EqualsAnyOf(1, 10, 50) || count % 100 == 0))
            {
                taskInfo.UpdateClients("", new TaskProgress(this.scanInfo));
                isUpdated = true;
            }
            else if (!isInitialSync && !isManualSync && count % 100 == 0)
            {
                taskInfo.UpdateClients("", new TaskProgress(scanInfo));
                isUpdated = true;
            }
            // Only during an initial sync is stat saved on every push.
            if (isInitialSync && isUpdated)
                ProfileTypeTenantManager.Put(
                    "EXO-DataCollectionProgress",
                    Zalmevan.Configurations.Enums.ModulesEnum.Exchange,
                    stat,
                    tenantId);
            return isUpdated;
        }

        /// <summary>
        /// Ends the run. It pushes the final scanInfo, finishes the task as Success or Error, and
        /// sets stat's status to match. stat is saved on success, and on failure only during an
        /// initial sync. An initial sync also writes initCollection-exo.info under the tenant-id
        /// path with an empty summary.
        /// </summary>
        public void WriteStat(bool isSuccess = true)
        {
            ExceptionUtil.Try(() =>
            {
                Log.Info("EXO data sync is over.");
                taskInfo.UpdateClients("", new TaskProgress(scanInfo));
                if (isSuccess)
                {
                    taskInfo.Finish(TaskResult.Success);
                    if (stat.ContainsKey("status"))
                        stat["status"] = "success";
                }
                else
                {
                    taskInfo.Finish(TaskResult.Error);
                    if (stat.ContainsKey("status"))
                        stat["status"] = "failure";
                }

                if (isSuccess || isInitialSync)
                {
                    ProfileTypeTenantManager.Put(
                        "EXO-DataCollectionProgress",
                        Zalmevan.Configurations.Enums.ModulesEnum.Exchange,
                        stat,
                        tenantId);
                    PersistStats();
                }
                
                if (isInitialSync)
                {
                    var scanSummary = "";
                    Plugin.Office365.CreateInitFile($"{tenantId}\\initCollection-exo.info", scanSummary);
                    Log.Info($"InitCollection-Exo:\n{scanSummary}");
                }
            });
        }
        /// <summary>
        /// Saves stat without changing its status or finishing the task, then writes stat as
        /// indented JSON both to initCollection-mailbox.info under the tenant-id path and to the
        /// log.
        /// </summary>
        public void Persist()
        {
            ProfileTypeTenantManager.Put(
                        "EXO-DataCollectionProgress",
                        Zalmevan.Configurations.Enums.ModulesEnum.Exchange,
                        stat,
                        tenantId);
            PersistStats();
            var mStats = $"Metrics: {stat.ToJsonString(true)}";
            Plugin.Office365.CreateInitFile($"{tenantId}\\initCollection-mailbox.info", mStats);
            Log.Info($"InitCollection-Mailbox:\n{mStats}");
        }

        private void PersistStats()
        {
        }

        /// <summary>
        /// Splits PersistedCapabilities on spaces and sets ActiveExchangeService to the display
        /// name of the first table entry, in the dictionary's enumeration order, whose key is among
        /// the tokens, or to "" when no key matches. For example, "X BPOS_S_Deskless" gives
        /// "Exchange Online Kiosk". A null or empty string leaves ActiveExchangeService unchanged.
        /// </summary>
        public void AnalyzeExchangeActiveService(Mailbox mailbox)
        {
            try
            {
                Dictionary<string, string> services = new Dictionary<string, string> {
                    { "BPOS_S_Essentials" , "Exchange Online Essentials"},
                    { "BPOS_S_Deskless" , "Exchange Online Kiosk"},
                    { "BPOS_S_Standard" , "Exchange Online (Plan 1)"},
                    { "BPOS_S_Enterprise" , "Exchange Online (Plan 2)"}
                };
                if(!mailbox.PersistedCapabilities.IsNullOrEmpty())
                {
                    List<string> capabilities = mailbox.PersistedCapabilities.Split(' ').ToList();
                    var storedServices = services.Where(service => capabilities.Contains(service.Key)).Select(service => services[service.Key]);
                    mailbox.ActiveExchangeService = storedServices.Count() > 0 ? storedServices.FirstOrDefault() : "";
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Replaces averageStorageUsed with averageStorageUsed divided by total, with both read by
        /// name through cached descriptors for the stat's runtime type. Integer division truncates,
        /// so 1000 over 3 gives 333, and a total of 0 gives 0 instead of throwing. A missing
        /// property or an unparsable value throws before SetValue runs, so the error is logged and
        /// the stat is left unchanged.
        /// </summary>
        public static void MailboxTypeStatsPostCollection(CrunchedStat crunchedStat)
        {
            try
            {
                Type statType = crunchedStat.GetType();
                PropertyDescriptorCollection props = Zalmevan.ProductCore.Essentials.Reporting.Configuration.PropertyDescriptorCollectionCache.Get(statType);
                PropertyDescriptor averageStorageUsedProp = props.Find("averageStorageUsed", false);
                PropertyDescriptor totalProp = props.Find("total", false);
                long averageStorageUsed = long.Parse(averageStorageUsedProp.GetValue(crunchedStat).ToString());
                int total = int.Parse(totalProp.GetValue(crunchedStat).ToString());
                averageStorageUsed = total != 0 ? averageStorageUsed / total : 0;
                averageStorageUsedProp.SetValue(crunchedStat, averageStorageUsed);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
