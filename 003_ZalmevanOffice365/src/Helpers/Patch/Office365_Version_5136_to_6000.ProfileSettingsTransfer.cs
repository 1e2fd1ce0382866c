/*
 * Moves per-tenant entries out of the persistent cache table into profile-settings cache rows, and
 * carries out a set of one-off schema and data cleanups during an upgrade.
 * TransferingDataFromPersistentCacheToProfileSettingsCache tests every persistent cache key
 * against a table of regex patterns. For each match it derives a new key and a tenant id,
 * deserializes the stored JSON value by its recorded type name, and hands the result to
 * PutPatchDataForTableTransfer, which inserts or updates a ProfileSettingsCache row. Once all keys
 * are processed it reinitializes ProfileSettingsManager. The other methods drop columns, tables
 * and views, clear profiled attribute entries, or rewrite rows, and each reports success or
 * failure as a bool.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations.Enums;
using Zalmevan.Office365.Azure.Msol.PersistentObjects;
using Zalmevan.Office365.Exchange.Operations;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Notification.Config;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.ProductLabels;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using Zalmevan.ProductCore.Persistence;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zalmevan.Office365.Helpers.Patch
{
    public partial class Office365_Version_5136_to_6000
    {
        /// <summary>
        /// Transfer cache key values from presist cache table to profile settings cache table
        /// </summary>
        public static bool TransferingDataFromPersistentCacheToProfileSettingsCache() {
            // Maps each old-key regex to its replacement key, the position of the tenant id after
            // splitting on splitWith, and an optional group name. For example,
            // "o365_mailbox_stats:42" split on ':' gives ["o365_mailbox_stats","42"], so index 1
            // yields tenant 42.
            Dictionary<string, TenantKeyDetails> diction = new Dictionary<string, TenantKeyDetails>();
            diction.Add("^[0-9]+-HasPendingMSOLSync$", new TenantKeyDetails() { newKey = "MSOL-HasPendingSync", index = 0, splitWith = '-' });
            diction.Add("^[0-9]+-msol-dataCollection$", new TenantKeyDetails() { newKey = "MSOL-LastDataCollection", index = 0, splitWith = '-' });
            diction.Add("^o365_mailbox_stats:[0-9]+$", new TenantKeyDetails() { newKey = "EXO-DataCollectionProgress", index = 1, splitWith = ':' });
            diction.Add("^AuditEnableAuthorize:[0-9]+$", new TenantKeyDetails() { newKey = "Audit-AuthorizeEnableTime", index = 1, splitWith = ':' });
            // For "o365-photoCollectionInfo-42", splitting on '-' gives three parts, so the tenant
            // id sits at index 2.
            diction.Add("^o365-photoCollectionInfo-[0-9]+$", new TenantKeyDetails() { newKey = "Photo-LastDataCollection", index = 2, splitWith = '-' });
            diction.Add("^ServiceAccountAuthorize:[0-9]+$", new TenantKeyDetails() { newKey = "ServiceAccount-AuthorizeTime", index = 1, splitWith = ':' });
            diction.Add("^SharePointDataCollectionConfig:[0-9]+$", new TenantKeyDetails() { newKey = "SPO-DataCollectionConfig", index = 1, splitWith = ':' });
            // The trailing ".*" lets keys carry a suffix after the tenant id, such as
            // "o365-usgReport-42-mailbox". The suffix is kept in the new key by the special branch
            // below.
            diction.Add("^o365-usgReport-[0-9]+.*$", new TenantKeyDetails() { newKey = "UsageReport", index = 2, splitWith = '-', groupName = "UsageReport" });
            // For "o365-rws-42-7", part 2 is the tenant id and part 3 is the reporting web service
            // id, which the rws branch resolves to a cmdlet name.
            diction.Add("^o365-rws-[0-9]+-[0-9]+$", new TenantKeyDetails() { newKey = "Email-Rws", index = 2, splitWith = '-', groupName = "EmailRws" });
            diction.Add("^[0-9]+-O365Audit_[0-9]+$", new TenantKeyDetails() { newKey = "Audit-LastDataCollection", index = 0, splitWith = '-', groupName = "AuditLastDataCollection" });
            // Part 1 of "o365-42_AzureSignIns" is "42_AzureSignIns", which is not a plain number,
            // so this pattern is handled by its own branch instead of
            // putDataInProfileSettingsManager.
            diction.Add("^o365-[0-9]+_AzureSignIns$", new TenantKeyDetails() { newKey = "SignIn-LastDataCollection", index = 1, splitWith = '-' });
            diction.Add("^EmailAggregationInfo-[0-9]+$", new TenantKeyDetails() { newKey = "Email-AggregationInfo", index = 1, splitWith = '-' });
            // For "1221561-O365-1", part 0 is the tenant id and part 2 is appended to the new key.
            diction.Add("^[0-9]+-O365-[0-9]+$", new TenantKeyDetails() { newKey = "Activity-LastDataCollection", index = 0, splitWith = '-' });
            diction.Add("^InitialTenantName:[0-9]+$", new TenantKeyDetails() { newKey = "InitialTenantName", index = 1, splitWith = ':' });
            diction.Add("^[0-9]+-" + MsolDirectoryObject.tablePrefix + "dataCollection$",
                new TenantKeyDetails()
                {
                    newKey = "MSOL-DataCollection-" + MsolDirectoryObject.tablePrefix,
                    index = 0,
                    splitWith = '-'
                });
            diction.Add("^[0-9]+-" + DevHelper.TablePrefix + "dataCollection$",
                new TenantKeyDetails() { newKey = "EXO-LastDataCollection", index = 0, splitWith = '-' });
            diction.Add("^[0-9]+-AuditStatusInfo$",
                new TenantKeyDetails() { newKey = "Audit-StatusInfo", index = 0, splitWith = '-' });
            diction.Add("^AuditDeletion-TenantId:[0-9]+$",
                new TenantKeyDetails() { newKey = "Audit-TenantDataDeletionStatus", index = 1, splitWith = ':' });
            diction.Add("^callrecord-endpoint-lastUpdatedDateTime-T:[0-9]+$",
                new TenantKeyDetails() { newKey = "callrecord-endpoint-lastUpdatedDateTime", index = 1, splitWith = ':' });
            diction.Add("^ChatSettings-[0-9]+$",
                new TenantKeyDetails() { newKey = "ChatSettings", index = 1, splitWith = '-' });
            diction.Add("^FirstLevelAggreationForBaseTableScopedUserActivityInfo-[0-9]+$",
                new TenantKeyDetails() { newKey = "FirstLevelAggreationForBaseTableScopedUserActivityInfo", index = 1, splitWith = '-' });
            diction.Add("^PresenceSettings-[0-9]+$",
                new TenantKeyDetails() { newKey = "PresenceSettings", index = 1, splitWith = '-' });
            diction.Add("^PresenceDataAggregationInfo-[0-9]+$",
                new TenantKeyDetails() { newKey = "PresenceDataAggregationInfo", index = 1, splitWith = '-' });
            // This pattern splits on '_': "O365_AuditBackgroundSync_42" gives
            // ["O365","AuditBackgroundSync","42"], so the tenant id is at index 2.
            diction.Add("^O365_AuditBackgroundSync_[0-9]+$",
                new TenantKeyDetails() { newKey = "AuditBackGroundSyncInfo", index = 2, splitWith = '_' });
            // This pattern has no closing "$", so any key that begins with the digits followed by
            // "-O365Audit_AggregationInfo" also matches.
            diction.Add("^[0-9]+-O365Audit_AggregationInfo",
                new TenantKeyDetails() { newKey = "AuditLogAggregation", index = 0, splitWith = '-' });
            diction.Add("^BotTenantConfigStatus-[0-9]+$",
                new TenantKeyDetails() { newKey = "BotTenantConfigStatus", index = 1, splitWith = '-' });
            // "featureV-callRecord-CallrecordSettings-42" splits into four parts, with the tenant
            // id at index 3. The next pattern has one more segment, so its index is 4.
            diction.Add("^featureV-callRecord-CallrecordSettings-[0-9]+$",
                new TenantKeyDetails() { newKey = "featureV-callRecord-CallrecordSettings", index = 3, splitWith = '-' });
            diction.Add("^featureV-callRecord-dev-AzureFuncInfo-[0-9]+$",
                new TenantKeyDetails() { newKey = "featureV-callRecord-AzureFuncInfo", index = 4, splitWith = '-' });
            // Runs before the loop because the rws branch reads ReportingWebServiceConfig.Cache to
            // name the new key.
            Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportingWebServiceConfig.Initialize();
            try
            {

                // Loads every persistent cache row at once. The outer try turns a failure here
                // into a false result.
                List<PersistentCache> persitetCacheData = DBService.FetchDatabaseItems<PersistentCache>();
                foreach (PersistentCache cache in persitetCacheData)
                {
                    long profileID = 0;
                    // Reset for each cache row so that a derived key from one row does not carry
                    // over to the next.
                    string newKey = "";
                    Log.Info("Cache key = " + cache.key);
                    // No break follows a match, so a key that matches several patterns is written
                    // once for each pattern it matches.
                    foreach (KeyValuePair<string, TenantKeyDetails> details in diction)
                    {
                        // This try wraps each pattern separately, so a parse or deserialize
                        // failure on one entry is logged and the loop continues with the remaining
                        // patterns and rows.
                        try
                        {
                            if (Regex.IsMatch(cache.key, details.Key))
                            {
                                Log.Info($"Cache key '{cache.key}' matched with pattern '{details.Key}'");
                                // A branch is chosen by comparing the matched pattern string
                                // itself. These literals must stay identical to the dictionary
                                // keys above.
                                if (details.Key == "^o365-usgReport-[0-9]+.*$")
                                {
                                    //same prefix's for func-usage reports
                                    string[] keys = cache.key.Split("-");
                                    // For "o365-usgReport-42-mailbox-daily", Skip(3) leaves
                                    // "mailbox" and "daily", giving "UsageReport-mailbox-daily". A
                                    // bare "o365-usgReport-42" leaves nothing to join and yields
                                    // "UsageReport-".
                                    newKey = details.Value.newKey + "-" + string.Join("-", keys.Skip(details.Value.index + 1));
                                    putDataInProfileSettingsManager(cache, details, newKey);
                                }
                                else if (details.Key == "^[0-9]+-O365-[0-9]+$")
                                {
                                    //key was like 1221561-O365-1, new key = Activity-LastDataCollection-1
                                    string[] keys = cache.key.Split("-");
                                    // For "1221561-O365-1", keys[2] is "1", giving
                                    // "Activity-LastDataCollection-1". The tenant id 1221561 is
                                    // later parsed from index 0 inside
                                    // putDataInProfileSettingsManager.
                                    newKey = details.Value.newKey + "-" + keys[2];
                                    putDataInProfileSettingsManager(cache, details, newKey);
                                }
                                else if (details.Key == "^o365-[0-9]+_AzureSignIns$") //SignIn-LastDataCollection
                                {
                                    // For "o365-42_AzureSignIns", this takes "42_AzureSignIns".
                                    // The next line cuts at '_' and parses 42 as the profile id.
                                    string data = cache.key.Split("-")[1];
                                    int id = int.Parse(data.Split("_")[0]);
                                    string newKeyName = "SignIn-LastDataCollection";
                                    //deserialise cache value
                                    Type obj = Type.GetType(cache.type);
                                    object insertObject = (JsonConvert.DeserializeObject(cache.value, obj));
                                    // Writes directly with an empty group name, bypassing
                                    // putDataInProfileSettingsManager and its index-based tenant
                                    // parsing.
                                    PutPatchDataForTableTransfer(newKeyName, insertObject, id, cache.key, ConfigurationProfileType.Tenant, ModulesEnum.Office365, "");
                                }
                                else if (details.Key == "^o365-rws-[0-9]+-[0-9]+$")
                                {
                                    string[] keys = cache.key.Split("-"); //ReportingWebSeviceCache uid
                                    // For "o365-rws-42-7", keys[3] is "7". A non-numeric part
                                    // would throw here and be caught by the per-pattern handler.
                                    int rwsId = int.Parse(keys[3]);
                                    // If the id is unknown, newKey keeps its current value. When
                                    // nothing has set it for this row it is empty, and
                                    // putDataInProfileSettingsManager falls back to plain
                                    // "Email-Rws".
                                    if (ReportingWebServiceConfig.Cache.ContainsKey(rwsId))
                                    {
                                        newKey = details.Value.newKey + "-" + ReportingWebServiceConfig.Cache[rwsId].powerShellCmdLet;
                                    }
                                    putDataInProfileSettingsManager(cache, details, newKey);
                                }
                                else if (details.Key == "^[0-9]+-O365Audit_[0-9]+$")
                                {
                                    // For "42-O365Audit_5", part 1 is "O365Audit_5" and its second
                                    // '_' part is "5", giving "Audit-LastDataCollection-5".
                                    string data = cache.key.Split("-")[1];
                                    string rwsNameKey = data.Split("_")[1];
                                    newKey = details.Value.newKey + "-" + rwsNameKey;
                                    putDataInProfileSettingsManager(cache, details, newKey);
                                }
                                else
                                {
                                    // Passing no key lets the method use the pattern's fixed
                                    // newKey.
                                    putDataInProfileSettingsManager(cache, details);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The log shows the pattern's base key, not any suffixed key derived
                            // for this row.
                            Log.Exception(ex, $"Error while tenant data transfer to profile_settings_cache table, old key ='{cache.key}' , new key ='{details.Value.newKey}'");
                        }
                    }

                }
                // Runs only after every row has been written, so the manager is rebuilt from the
                // newly populated table.
                ProfileSettingsManager.Initialize(true);
                // Returns true even if individual entries failed. Only an exception outside the
                // per-pattern handler, such as a failed fetch, produces false.
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Error while TransferingDataFromPersistentCacheToProfileSettingsCache during patch old Key");
                return false;
            }
        }
        /// <summary>
        /// For usage report group name need to be added. Thats why groupName para is given.
        /// </summary>
        private static bool putDataInProfileSettingsManager(PersistentCache cache,
            KeyValuePair<string, TenantKeyDetails> details, string newKey = "")
        {
            try
            {
                // An empty group name is stored as null rather than as an empty string.
                string groupName =
                    !details.Value.groupName.IsNullOrEmpty() ? details.Value.groupName : null;
                // Splits the old key with the pattern's separator and parses the part at its
                // index. For "AuditEnableAuthorize:42" with ':' and index 1 this gives 42. A
                // non-numeric part throws, is logged below, and makes the method return false.
                int tenantID = int.Parse(cache.key.Split(details.Value.splitWith)[details.Value.index]);
                //deserialise cache value
                Type obj = Type.GetType(cache.type);
                // Same type-driven deserialization as the sign-in branch. An unresolvable type
                // name or malformed JSON lands in the catch block.
                object insertObject = (JsonConvert.DeserializeObject(cache.value, obj));

                //set new key to create profile setting cache object
                if (newKey.IsNullOrEmpty())
                {
                    // An explicit derived key from the caller wins, and the pattern's base key is
                    // used only when none was given.
                    newKey = details.Value.newKey;
                }
                // All transferred rows are written as Tenant-profile, Office365-module settings
                // keyed by the parsed tenant id.
                PutPatchDataForTableTransfer(newKey, insertObject, tenantID, cache.key, ConfigurationProfileType.Tenant,
                    ModulesEnum.Office365, groupName);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Faield in putDataInProfileSettingsManager in tenant data transfer , oldKey-'{cache.key}' , newKey-'{details.Value.newKey}'");
                return false;
            }
        }
        /// <summary>
        /// Create profile_settings_cache object and put data into it
        /// </summary>
        /// <param name="oldKey">No change , just for logging purpose</param>
        /// <param name="groupName">This is needed only for few keys</param>
        private static bool PutPatchDataForTableTransfer(string newKey, object value, long profileId, string oldKey, ConfigurationProfileType profileType, ModulesEnum modulesId, string groupName)
        {
            try
            {
                // The old key does not reach the stored row; it is only used in the failure log
                // below.
                ProfileSettingsCache profileCache = new ProfileSettingsCache(
                    newKey,
                    value,
                    (int)profileType,
                    (int)modulesId,
                    profileId,
                    groupName);
                // A rejected insert or update is only logged, and the method still returns true.
                // Only a thrown exception gives false.
                if (!DBService.TryInsertOrUpdate(profileCache))
                {
                    Log.Info($"NewKey:'{newKey}'-is failed to put in DBservice during patch for TransferingDataFromPersistentCacheToProfileSettingsCache");
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e, $"Failed in Tenant data tableConversion patch old key-'{oldKey}' , newKey-'{newKey}'");
                return false;
            }
        }

        /// <summary>
        /// Back-fills the group name on existing tenant rows of the Office365 module whose key
        /// starts with one of three prefixes. For example, a key "Email-Rws-Get-X" receives group
        /// "EmailRws".
        /// </summary>
        public static bool addNewGroupValue()
        {
            try
            {

                using (ISession session = Zalmevan.ProductCore.Persistence.DBService.GetSession())
                {
                    int tenantType = (int)Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile.ConfigurationProfileType.Tenant;
                    int office365Id = (int)Zalmevan.Configurations.Enums.ModulesEnum.Office365;
                    // These prefix and group pairs match the groupName entries given to the
                    // UsageReport, Email-Rws and Audit-LastDataCollection patterns in the transfer
                    // map.
                    var valueArray = new List<dynamic> { new {
                                keyprefix = "Email-Rws",
                                groupName = "EmailRws"
                            },
                            new {
                                keyprefix = "Audit-LastDataCollection",
                                groupName = "AuditLastDataCollection"
                            },
                        new {
                                keyprefix = "UsageReport",
                                groupName = "UsageReport"
                        }};

                    foreach (var i in valueArray)
                    {
                        // Builds an HQL update against the ProfileSettingsCache entity with "like
                        // 'prefix%'" as a starts-with test. The values are fixed literals in this
                        // method, and the enum values are inserted as integers.
                        session.CreateQuery(string.Format("update {0} set {1} = '{2}' where ({3} like '{4}%') AND ({5} = {6}) AND ({7} = {8})", "ProfileSettingsCache", "groupName", i.groupName, "key", i.keyprefix, "profileType", tenantType, "moduleId", office365Id)).ExecuteUpdate();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }

        }
        public static bool  RemovedEndpointExposerConfig()
        {
            try
            {
                // Removes the cache entry stored under "Endpoint-Exposer". Any exception is logged
                // and reported as false.
                CacheManager.Delete("Endpoint-Exposer", true);
                return true;
            }
            catch (Exception ex) 
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool DropNotifyColumns()
        {
            try
            {
                // Removes the two base-profile columns from the table mapped for Notify. If the
                // first drop throws, the second does not run.
                DbPatchHelper.DropColumn(typeof(Notify), "base_profile_id");
                DbPatchHelper.DropColumn(typeof(Notify), "use_base_profile_content");
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool UpdateDefaultServiceIdValueForTaskDetail()
        {
            try
            {
                // The update runs on a background task, so the method returns true before the
                // update finishes. Failures inside the task are only logged and never change the
                // return value.
                Task.Run(() =>
                {
                    try
                    {
                        using (var session = Zalmevan.ProductCore.Persistence.DBService.GetSession())
                        {
                            // Selects only TaskDetail rows whose executor is not
                            // ServiceExecutors.None, so rows with no executor keep their current
                            // service id.
                            var criteria = session.CreateCriteria<TaskDetail>().
                            Add(Restrictions.Not(Restrictions.Eq("executor", (long)(ServiceExecutors.None))));

                            // Sets the column derived from "serviceId" by StringUtil to the
                            // DataCollection service number for every selected row, in one update
                            // statement built from the criteria.
                            criteria.Update($"{StringUtil.CamelCaseToUnderscroreCase("serviceId")} = {(int)(Zalmevan.AsyncJobProcessor.ServiceIdentifier.Services.DataCollection)}");
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Exception(ex);
                    }
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool UpdateLabelTableIDColName()
        {
            try
            {
                // Runs only while the old "profileid" column still exists. After a successful run
                // the column is gone, so later runs change nothing.
                if(DbPatchHelper.CheckColumnExists("productcore_label", "profileid"))
                {
                    // An existing "profile_id" column is dropped first, because the rename on the
                    // next line targets that same name.
                    DbPatchHelper.DropColumn(typeof(Label), "profile_id");
                    DbPatchHelper.RenameColumnName(typeof(Label), "profileid", "profile_id");
                    DbPatchHelper.UpdateDefaultValueForColumn(typeof(Label), "barrierId", 1);
                    // Makes barrier_id and profile_id together the table's primary key, after the
                    // renamed column is in place.
                    DbPatchHelper.UpdatePrimaryKey("productcore_label", new List<string>() { "barrier_id", "profile_id" });
                    Log.Info($"Column Name updated for Label");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool UpdateInitialStatsPatch()
        {
            try
            {
                // Recomputes initial sync statistics for the SharePoint sync job across every
                // tenant scope id held in the tenant scope cache.
                InitialSyncStats.UpdateInitialSyncStats(ScopeInfoCache<Zalmevan.Office365.Operations.Setup.Tenant.TenantInfo>.GetAllScopeIds(false), new List<string>() { nameof(Common.Collector.SharePoint.SharePointSyncJob) } , false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static bool DeleteStatTables()
        {
            try
            {
                using (var session = Zalmevan.ProductCore.Persistence.DBService.GetSession())
                {
                    // "IF EXISTS" lets this run when some or all of the listed stats tables are
                    // already gone, instead of failing the whole statement.
                    string query = $@"DROP TABLE IF EXISTS office365_aad_admin_stats, office365_aad_group_stats,
                                    office365_aad_license_detail_stats, office365_aad_license_stats,
                                    office365_aad_subscription_stats, office365_teams_settings_stat,
                                    office365_aad_user_stats, office365_channel_settings_stats,
                                    office365_email_traffic_stat, office365_mailbox_audit_config_stats, 
                                    office365_mailbox_general_stats, office365_mailbox_type_stats, 
                                    office365_mailbox_usage_stats, office365_msol_user_stats,
                                    office365_spo_list_stats, office365_spo_site_group_stats,
                                    office365_spo_site_stats, office365_spo_web_stats, office365_aad_service_principal_stats;";
                    // Sent as native SQL through the session, not HQL, so the table names must
                    // match the real database tables.
                    session.CreateSQLQuery(query).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        private static bool ClearWronglyAddedSelectedColumnEntries()
        {
            try
            {
                // Clears selected-column entries for the listed report ids. Exceptions are
                // swallowed without logging and only reported as false.
                ProfiledReportAttributesCache.Clear(new List<int> { 0, 1, 110073 }, ProfiledAttributesConfigTypes.selectedColumns, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /*ALERTS STARTS*/

        /* While upgrading with the oldSelectedcolumn's file we cannot update in alert due to old class reference so manually clear the DB entry
         * 100005 -> alerts id 
         * */
        private static bool ClearOldSelectedColumnEntriesInAlerts()
        {
            try
            {
                ProfiledReportAttributesCache.Clear(new List<int> { 100005 }, ProfiledAttributesConfigTypes.selectedColumns, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /* While upgrading with the oldSelectedcolumn's file we cannot update in reminder due to old class reference so manually clear the DB entry
         * 120001,120002,120003.. -> reminder id's
         * */
        private static bool ClearOldSelectedColumnEntriesInReminder()
        {
            try
            {
                // Two clears run in order. If the selected-column clear throws, the detailed-view
                // clear for id 26 is skipped.
                ProfiledReportAttributesCache.Clear(new List<int> { 120001, 120002, 120003, 120006, 120007, 120008, 120009 }, ProfiledAttributesConfigTypes.selectedColumns, false);
                ProfiledReportAttributesCache.Clear(new List<int> { 26 }, ProfiledAttributesConfigTypes.detailedView, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Clear selected column entries of the reminder notifier templates
        /// </summary>
        private static bool RecreateTemplateSelectedColumnEntriesInReminder()
        {
            try
            {
                // Fetches notifier templates with profile id 4 or 16, collects their
                // templateReportId values without duplicates, and clears the selected-column
                // entries for those report ids.
                var arr = new List<int> { 4, 16 };
                var templateNotifier = DBService.FetchDatabaseItems<NotifierTemplate>(Restrictions.In("profileId",arr)).ToList();
                var oldFileTemplateId = templateNotifier.Select(x => x.templateReportId).ToHashSet();
                ProfiledReportAttributesCache.Clear(oldFileTemplateId.ToList(), ProfiledAttributesConfigTypes.selectedColumns, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Clear reportId follwed views for reminder
        /// </summary>
        private static bool ClearOldViewsReminder()
        {
            try
            {
                // Finds dynamic table metadata whose persistentModel contains the notification
                // detailed-view class path. Each match names a view to drop.
                var oldReminderDynamicEntries = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Like("persistentModel", "%DynamicallyCreatedClasses.NotificationDetailedView%")).ToList();
                foreach (var i in oldReminderDynamicEntries)
                {
                    // Takes the second dot-separated part of the model name, converts it to
                    // underscore case and lowercases it to get the view name. For
                    // "DynamicallyCreatedClasses.NotificationDetailedView1" the part used is
                    // "NotificationDetailedView1". An exception on any view stops the loop and
                    // returns false.
                    string viewName = StringUtil.CamelCaseToUnderscroreCase(i.persistentModel.Split(".")[1]).ToLower();
                    DBService.DropView(viewName);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private static bool DeleteDefaultSelectedColumnEntries()
        {
            try
            {
                // Deletes only rows that meet both conditions: profileId 0 and the selectedColumns
                // config type.
                DBService.DeleteDatabaseItems<ProfiledReportAttributes>(Restrictions.Conjunction().Add(Restrictions.Eq("profileId", (long)(0))).Add(Restrictions.Eq("configType", (int)(ProfiledAttributesConfigTypes.selectedColumns))));
                return true;
            }
            catch
            {
                return false;
            }
        }
        /*ALERTS ENDS*/
        private static bool DropTableInFirstSetup()
        {
            try
            {
                // Drops the report board tables, then rebuilds the schema and the in-memory board
                // cache. Both item tables use a cascade drop, while the board, category and tab
                // tables use a plain drop.
                Log.Info("The report board tables deleting bor new product....");
                DBService.CascadeDropTable("productcore_reportboard_board_item");
                DBService.DropTable("productcore_reportboard_board");
                DBService.DropTable("productcore_reportboard_board_category");

                DBService.DropTable("productcore_reportboard_board_tab");
                DBService.CascadeDropTable("productcore_reportboard_expanded_board_item");


                // Runs after all drops, so the schema update sees the tables as absent.
                Zalmevan.ProductCore.Persistence.PersistentManager.NHibernatePersistentManager.UpdateSchema();
                // Replaces the board cache with an empty dictionary so that no boards loaded from
                // the dropped tables stay in memory.
                ReportBoard.BoardTableCache = new Dictionary<int, Dictionary<int, Board>>();
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, failures here go through Log.Error with the exception
                // text appended.
                Log.Error("The DropTableInFirstSetup is returns error : " + ex?.ToString());
                return false;
            }
        }
    }
}
