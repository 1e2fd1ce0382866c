using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.Criterion;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.Office365.Controllers;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Extensions;
using Zalmevan.Office365.MicrosoftTeam.TeamsEntities;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.DataBase.Retention;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management;
using Zalmevan.Office365.Azure.AzureApplicationInstance.Management.Config;
using Zalmevan.Office365.Operations.Setup.Tenant;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject;
using Zalmevan.ProductCore.AutomatedDataCollection;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Configurations;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules;
using Zalmevan.ProductCore.Essentials.PropertyUpdateRules.ChangeManagement.Aggregation;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Essentials.Notification.Controller;
using Zalmevan.ProductCore.Helpers.Patch;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.Call.View;
using Zalmevan.Office365.Extensions;
using System.Threading.Tasks;
using NHibernate;

namespace Zalmevan.Office365.Helpers.Patch
{
    public class Office365_Version_6000_to_6001
    {

        private static readonly BatchExecutionTracker _batchExecutionTracker;
        private static readonly string patchId;

        static Office365_Version_6000_to_6001()
        {
            // The patch id combines product version and plugin name, so the tracker records its
            // steps separately for each version and plugin.
            patchId = "Patch-" + InstallationConfig.productVersion + "-" + Plugin.Office365.name;
            _batchExecutionTracker = new BatchExecutionTracker(patchId, true);
        }

        /// <summary>
        /// We are logging the patch status as NA (i.e. Not Applicable) when there are no changes in this patch
        /// </summary>
        public static void NoPatch()
        {
            _batchExecutionTracker.NoPatch();
        }

        public static void DoPreLoadPatch()
        {
            // If every step has already been recorded for this patch id, nothing below runs, which
            // keeps a restart from repeating the upgrade.
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("PreLoad Patching...");
                    // The rule spreadsheets are reloaded only outside dev mode.
                    if (!AppConfig.IsDevMode)
                    {
                        // Reloading the rules deletes all existing rule data first, so it comes
                        // before the steps that remove or reload specific rules and attributes.
                        _batchExecutionTracker.Execute("LoadPuRuleXls", LoadPuRuleXls);
                    }
                    
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);

                    //EXO Changes
                    _batchExecutionTracker.Execute("DropChangeManagementTables", DropChangeManagementTables);
                    _batchExecutionTracker.Execute("RemoveDPMAndAttributes", RemoveDPMAndAttributes);
                    _batchExecutionTracker.Execute("RemovePuruleAndPuAttributesForCM", RemovePuruleAndPuAttributesForCM);
                    _batchExecutionTracker.Execute("DeleteServiceAccountTableInfo", DeleteServiceAccountTableInfo);
                    _batchExecutionTracker.Execute("UpdateMessageTraceKey", UpdateMessageTraceKey);
                    // Rule attributes are reloaded last, after the obsolete rules and attributes
                    // are gone, so only current rules get attributes loaded.
                    _batchExecutionTracker.Execute("LoadAllPuRuleAttributes", LoadAllPuRuleAttributes);
                }
                catch (Exception ex)
                {
                    // One failing step that throws stops the rest of the pre-load steps in this
                    // call; steps already recorded stay recorded.
                    Log.Exception(ex, " ");
                }
            }
        }

        public static void DoPatch()
        {
            if (_batchExecutionTracker.HasAnyPendingTask())
            {
                try
                {
                    Log.Info("Patching...");
                    _batchExecutionTracker.Execute("SamplePatchFunction", SamplePatchFunction);
                    _batchExecutionTracker.Execute("RemoveDelegationItemAccessCountTable", RemoveDelegationItemAccessCountTable);
                    _batchExecutionTracker.Execute("UpdateIsUserPropInNotify", Essentials_Version_5136_to_6000.UpdateIsUserPropInNotify);
                    _batchExecutionTracker.Execute("UpdateTeamsGroupChatAndChannelRecipientsIsCustomProp", Essentials_Version_5136_to_6000.UpdateTeamsGroupChatAndChannelRecipientsIsCustomProp);
                    _batchExecutionTracker.Execute("UpdateTeamsTemplateId", UpdateTeamsTemplateId);
                    _batchExecutionTracker.Execute("UpdateRecipientsIdentityInAllNotify", UpdateRecipientsIdentityInAllNotify);
                    _batchExecutionTracker.Execute("UpdateDroidIdInAzureAppAuthInfo", TestController.UpdateDroidIdInAzureAppAuthInfo);
                    _batchExecutionTracker.Execute("UpdateDroidIdInServiceAppAuthInfo", TestController.UpdateDroidIdInServiceAppAuthInfo);
                    _batchExecutionTracker.Execute("UpdateStatsPatch", UpdateStatsPatch);
                    _batchExecutionTracker.Execute("TeamsReactionUpdatePatchFunction", TeamsReactionUpdatePatchFunction);
                    // A counter appended to a step name gives it a fresh tracker key, so a step
                    // that was already recorded runs again. "...View1" is a different key from
                    // "...View".
                    _batchExecutionTracker.Execute("CallSessionChatInfoChannelInfoView" + 1.ToString(), CallSessionChatInfoChannelInfoView);
                    _batchExecutionTracker.Execute("UpdateTenantSecureScoresControlScoresColumnTypeToText", UpdateTenantSecureScoresControlScoresColumnTypeToText);
                    _batchExecutionTracker.Execute("PatchMissedSuperAdminProperties", PatchMissedSuperAdminProperties);
                    _batchExecutionTracker.Execute("updateO365AuditDBretentionConfig" + 1.ToString(), updateO365AuditDBretentionConfig);
                    _batchExecutionTracker.Execute("UpdateServiceAppPermission", UpdateServiceAppPermission);
                    _batchExecutionTracker.Execute("PresenceRemoveOutofofficeValue", PresenceRemoveOutofofficeValue);
                    _batchExecutionTracker.Execute("UpdateConcurrentServiceData" + 6.ToString(), UpdateConcurrentServiceData);
                    _batchExecutionTracker.Execute("ReComputePuRuleTrendFromHalfHourly" + 2.ToString(), ReComputePuRuleTrendFromHalfHourly);
                    _batchExecutionTracker.Execute("ReComputeScheduleReports", ReComputeScheduleReports);
                    _batchExecutionTracker.Execute("UpdateNullUserFields", UpdateNullUserFields);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                finally
                {
                    // Done and the app event are written even when a step throws, so the stored
                    // status always shows how far the batch got.
                    _batchExecutionTracker.Done();
                    // The whole tracker is serialized as the event value, so the status of every
                    // step is saved under one key for this product version.
                    Tracker.UpdateAppEvent(InstallationConfig.productVersion + "-" + "UpdateStatus" + "-" + "Batch", JsonConvert.SerializeObject(_batchExecutionTracker));
                }
            }
        }

        public static bool TeamsReactionUpdatePatchFunction()
        {
            try
            {
                // The remap runs on a background task, so this method returns true as soon as the
                // task is queued; an exception inside the task is not caught here, and the tracker
                // still records the step as done.
                Task.Run(() => {
                    // Keys are old stored reaction codes and values are the codes they become.
                    // Several old codes collapse onto one new code, for example 182 through 185
                    // all become 23, so the remap cannot be reversed from the data afterwards.
                    Dictionary<int, object> updateValue = new Dictionary<int, object>() {
                {9,8},
                {12,4},
                {86,3},
                {88,6},
                {91,20},
                {95,85},
                {107,103},
                {108,73},
                {111,2},
                {150,5},
                {162,5},
                {177,80},
                {179,80},
                {180,124},
                {182,23},
                {183,23},
                {184,23},
                {185,23},
                {186,10},
                {187,10},
                {188,10},
                {189,10},
                {190,3},
                {191,3},
                {192,124},
                {193,3},
                {194,60},
                {195,109},
                {197,78},
                {199,82},
                {201,16},
                {202,53},
                {206,1},
                {210,41},
                {211,47},
                {212,16},
                {213,3},
                {214,52},
                {215,204},
                {216,13},
                {219,208},
                {221,220},
                {222,220},
                {223,220},
                {224,220},
                {226,205},
                {229,204},
                {241,218},
                {244,207},
                {245,203},
                {252,1},
                {258,208},
                {259,220},
                {267,209},
                {341,217},
                {489,316},
                {517,516},
                {550,178},
                {558,125},
                {604,181},
                {632,631},
                {672,613},
                {673,619},
                {674,16},
                {675,555},
                {676,546},
                {840,612},
                {982,981},
                {1059,854},
                {1061,867},
                {1063,1062},
                {1064,1062},
                {1065,1062},
                {1066,1062},
                {1067,1062},
                {1130,286},
                {1131,196},
                {1176,198},
                {1354,516},
                {1370,200},
                {1412,1345},
                {1637,657},
                {1639,1401},
                {1640,1033},
                {1641,1157},
                {1642,1160},
                {1644,1407},
                {1645,1046},
                {1646,1167},
                {1647,1159},
                {1648,692},
                {1649,1025},
                {1650,16},
                {1651,1173},
                {1652,1407},
                {1653,657},
                {1654,1227},
                {1655,845},
                {1656,1241},
                {1657,1161},
                {1658,1169},
            };
                    // The same map is applied to every table that stores a reaction code, so that
                    // chat, member, channel and interaction rows stay consistent with the reaction
                    // rows.
                    TeamsAnalyticsCPanel.UpdateTeamsReactionColumns(typeof(Reactions), "reactionType", "reactionType", updateValue);
                    TeamsAnalyticsCPanel.UpdateTeamsReactionColumns(typeof(ChatWindowMember), "lastReactionType", "lastReactionType", updateValue);
                    TeamsAnalyticsCPanel.UpdateTeamsReactionColumns(typeof(ChatWindow), "lastReactionType", "lastReactionType", updateValue);
                    TeamsAnalyticsCPanel.UpdateTeamsReactionColumns(typeof(TeamsChannelEntity), "lastReactionType", "lastReactionType", updateValue);
                    TeamsAnalyticsCPanel.UpdateTeamsReactionColumns(typeof(InteractionsByReactions), "reactionType", "reactionType", updateValue);
                });
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }


        public static bool SamplePatchFunction()
        {
            return true;
        }

        /// <summary>
        /// As service account persistent object has changed we are deleting TableInformation
        /// Updating TableInformation will mess the column. So, we delete Info
        /// Otherwise XLSX columns will mix in the columns
        /// </summary>
        /// <returns></returns>
        public static bool DeleteServiceAccountTableInfo()
        {
            try
            {
                Log.Info("Deleting ServiceAccount Table Info");
                DBService.DeleteDatabaseItems<ServiceAccountInfo>();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        public static bool RemoveDelegationItemAccessCountTable()
        {
            // The result of the drop is returned as given, so a failed drop leaves this step
            // pending for the next run.
            return DBService.DropTable("productcore_delegated_item_access_count");
        }

        public static bool DropChangeManagementTables()
        {
            try
            {
                List<string> memberTables = new List<string>
                {
                    "dc_exo_mailtraffic_attributesnapshothistory", "dc_exo_mailtraffic_attributesnapshotsummary",
                    "dc_exo_mailtraffic_objectsnapshothistory", "dc_exo_mailtraffic_objectsnapshotsummary",
                    
                    "dc_exo_spoofmailreport_attributesnapshothistory", "dc_exo_spoofmailreport_attributesnapshotsummary",
                    "dc_exo_spoofmailreport_objectsnapshothistory", "dc_exo_spoofmailreport_objectsnapshotsummary",

                    "dc_teams_channelmembers_attributesnapshothistory", "dc_teams_channelmembers_attributesnapshotsummary",
                    "dc_teams_channelmembers_objectsnapshothistory", "dc_teams_channelmembers_objectsnapshotsummary"
                };

                foreach (string table in memberTables)
                {
                    // The result of each drop is ignored, so one table that is missing or cannot
                    // be dropped does not stop the others, and the step still counts as done.
                    DBService.DropTable(table);
                }
                return true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool RemovePuruleAndPuAttributesForCM()
        {
            try
            {
                List<string> memberTables = new List<string>
                {
                    "DynamicallyCreatedClasses.Teams_ChannelMembers_AttributeSnapshotHistory",

                    "DynamicallyCreatedClasses.EXO_MailTraffic_AttributeSnapshotHistory",

                    "DynamicallyCreatedClasses.EXO_SpoofMailReport_AttributeSnapshotHistory"
                };

                // Rules are matched on their manual destination table name. Only the attribute
                // snapshot history models are listed because only those carry rules.
                AbstractCriterion criterion = Restrictions.In(nameof(Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRule.destinationTableNameManual), memberTables);
                DBService.DeleteDatabaseItems<PuRule>(criterion);

                // The rule table attributes for the same three models are removed too, so no
                // attribute is left without its rule.
                criterion = Restrictions.In(nameof(PuRuleTableAttributes.puRuleTableName), memberTables);
                DBService.DeleteDatabaseItems<PuRuleTableAttributes>(criterion);
                return true;
            }
            catch(Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool RemoveDPMAndAttributes()
        {
            try
            {
                List<string> memberTables = new List<string>
                {
                    "DynamicallyCreatedClasses.Teams_ChannelMembers_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.Teams_ChannelMembers_AttributeSnapshotSummary",
                    "DynamicallyCreatedClasses.Teams_ChannelMembers_ObjectSnapshotHistory",
                    "DynamicallyCreatedClasses.Teams_ChannelMembers_ObjectSnapshotSummary",

                    "DynamicallyCreatedClasses.EXO_MailTraffic_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.EXO_MailTraffic_AttributeSnapshotSummary",
                    "DynamicallyCreatedClasses.EXO_MailTraffic_ObjectSnapshotHistory",
                    "DynamicallyCreatedClasses.EXO_MailTraffic_ObjectSnapshotSummary",

                    "DynamicallyCreatedClasses.EXO_SpoofMailReport_AttributeSnapshotHistory",
                    "DynamicallyCreatedClasses.EXO_SpoofMailReport_AttributeSnapshotSummary",
                    "DynamicallyCreatedClasses.EXO_SpoofMailReport_ObjectSnapshotHistory",
                    "DynamicallyCreatedClasses.EXO_SpoofMailReport_ObjectSnapshotSummary"
                };

                // The metadata and attribute rows are matched on the persistent model name, so the
                // names in the list must match the stored model names exactly, namespace included.
                AbstractCriterion criterion = Restrictions.In(nameof(Zalmevan.ProductCore.AutomatedDataCollection.DynamicTableMetaDataInfo.persistentModel), memberTables);
                DBService.DeleteDatabaseItems<DynamicTableMetaDataInfo>(criterion);


                criterion = Restrictions.In(nameof(Zalmevan.ProductCore.Essentials.Configurations.Attributes.Attributes.persistentModel), memberTables);
                DBService.DeleteDatabaseItems<ProductCore.Essentials.Configurations.Attributes.Attributes>(criterion);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool UpdateStatsPatch()
        {
            try
            {
                List<string> reportTableNames = new List<string> { "AADAdminStats",
                                                        "MailboxTypeStats",
                                                    };

                // Stats are rebuilt for every tenant scope and for each report table; with no
                // scopes cached, nothing is computed and the step still succeeds.
                foreach (var scopeId in ScopeInfoCache<TenantInfo>.GetAllScopeIds())
                {
                    foreach (var reportTableName in reportTableNames)
                    {
                        var persistentModelName = ProductCore.AutomatedDataCollection.Constants.DynamicClassesNamespace + "." + reportTableName;
                        StatsComputationFinal.ComputeStats(scopeId, persistentModelName, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private static bool UpdateRecipientsIdentityInAllNotify()
        {
            try
            {
                var notifyController = new NotifyController();
                notifyController.UpdateRecipientsIdentityInAllNotify();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool updateO365AuditDBretentionConfig()
        {
            try
            {
                RetentionConfig retentionConfig = DBService.FetchDatabaseFirstItem<RetentionConfig>(Restrictions.Eq("ConfigName", "Audit"));
                // A missing "Audit" config, or one whose map already holds this table, ends in an
                // exception, and the step is left pending.
                var tableNameVsColumns = retentionConfig.TableNameVsColumns.DeserializeFromJson<Dictionary<string, string>>();
                // The value is the column that retention uses to age rows in that table.
                tableNameVsColumns.Add("o365audit_audit_record_process_status", "creation_time");
                retentionConfig.TableNameVsColumns = tableNameVsColumns.ToJsonString();
                DBService.TryInsertOrUpdate(retentionConfig);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        public static bool CallSessionChatInfoChannelInfoView()
        {
            try
            {
                CallSessionChatInfoChannelInfoViewMap.CreateView();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private static bool UpdateTenantSecureScoresControlScoresColumnTypeToText()
        {
            try
            {
                DbPatchHelper.UpdateColumnType(typeof(TenantSecureScoresControlScores), "implementationStatus", "text", false);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool PatchMissedSuperAdminProperties()
        {
            try
            {
                // Only the cache is changed; cacheOnly keeps these values from being written to
                // the database, so they must be set again on every load.
                foreach (var account in TableCache.Get<Account>().Where(x => x.isSuperAdmin))
                {
                    account.AdminType = (int)AdminTypes.SuperAdmin;
                    account.UserRoleType = (int)UserRoleTypes.Admin;
                    TableCache.Put(account, false);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private static bool UpdateServiceAppPermission()
        {
            try
            {
                return ServiceAppManagement.UpdateServiceAppPermissionForAllTenants(ServiceApplicationType.ZalmevanServiceApplication);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool ReComputePuRuleTrendFromHalfHourly()
        {
            try
            {
                // Only a host clock that is behind UTC needs the half-hourly trend rebuilt. At
                // UTC-05:00 the offset is negative and the rebuild runs; at UTC+05:30 it is
                // skipped.
                var tz = TimeZoneInfo.Local;
                // The offset is taken at the current moment, so daylight saving in effect now
                // decides whether the rebuild runs.
                var currentOffset = tz.GetUtcOffset(DateTime.UtcNow);
                if (currentOffset >= TimeSpan.Zero)
                {
                    //No need to patch for Timezone with postive UTC offset
                    return true;
                }
                PuRuleUtil.ReComputePuRuleTrendFromHalfHourly();
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            // True is returned even after an exception, so a failed rebuild is still recorded as
            // done and is not retried.
            return true;
        }

        /// <summary>
        /// Patch to UnSet Outofoffice (16384) value in Activity Type and Is OutofOffice(assigned) columns
        /// </summary>
        /// <returns></returns>
        private static bool PresenceRemoveOutofofficeValue()
        {
            try
            {
                // The updates run on a background task, so the true returned below only means the
                // work was started; a failed query is not reported back to the tracker.
                Task.Run(() => {
                 // 16384 is the out-of-office bit in the activity_type bit mask; "& ~16384" clears
                 // only that bit and keeps every other activity flag.
                 string entry_query = $@"UPDATE office365_reports_user_presence_entry
SET activity_type = activity_type & ~16384
WHERE (activity_type & 16384) <> 0;";

                // The summary table also resets is_out_of_office, because that column mirrors the
                // bit being cleared; the entry table has no such column.
                string summary_query = @"UPDATE office365_reports_user_presence
SET activity_type = activity_type & ~16384, is_out_of_office = 0 
WHERE (activity_type & 16384) <> 0;";

                // The summary is updated before the entries; the two statements share one session,
                // but no transaction is opened around them.
                using (ISession session = DBService.GetSession())
                {
                    session.CreateSQLQuery(summary_query).ExecuteUpdate();
                    session.CreateSQLQuery(entry_query).ExecuteUpdate();
                }

                Log.Info("PresenceRemoveOutofofficeValue finished");
                });
                return true;

            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public static bool UpdateTeamsTemplateId()
        {
            try
            {
                return Essentials_Version_5136_to_6000.UpdateTeamsTemplateId((int)TeamsTemplateId.CollaborationWithSharedContent);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// to Update MessageTrace key with version sensitive key V2
        /// </summary>
        /// <returns></returns>
        private static bool UpdateMessageTraceKey()
        {
            try
            {
                string oldkey = "Email-Rws-Get-MessageTrace";
                string newKey = "Email-Rws-Get-MessageTraceV2";
                using (var session = DBService.GetSession())
                {
                    //execute hql query
                    string queryString = $"update {nameof(ProductCore.Essentials.Caching.ProfileSettingsCache)} set {nameof(ProductCore.Essentials.Caching.ProfileSettingsCache.key)}='{newKey}' where {nameof(ProductCore.Essentials.Caching.ProfileSettingsCache.key)}='{oldkey}'";
                    var query = session.CreateQuery(queryString);
                    int result = query.ExecuteUpdate();
                    // A count of zero is only logged and the step still succeeds, for example when
                    // the key was already renamed or never stored.
                    if (!(result > 0))
                    {
                        Log.Error("No MessageTrace key not updated");
                    }
                }
                // refreshing cache, updating Tables in DB is not enough
                ProfileSettingsManager.Initialize(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        private static bool UpdateConcurrentServiceData()
        {
            try
            {
                // The User table has views built on it. The update runs inside the rebuild action,
                // so the views are dropped before the update and created again after it.
                List<Type> viewsToReload = new List<Type>();
                viewsToReload.Add(typeof(User));
                // putting in single action. session.close will remove the views and add all at end
                DBService.RebuildViewsOnTable(viewsToReload, () =>
                {
                    Log.Info("Updating Concurrent Service Data...");
                    // Only rows flagged as having concurrent services while holding an empty list
                    // are reset; a row with any services listed keeps its value.
                    string query = $"UPDATE {DirectoryObject.GetTableName(typeof(User))} SET {StringUtil.CamelCaseToUnderscroreCase("hasConcurrentServices")} = false, {StringUtil.CamelCaseToUnderscroreCase("concurrentServices")} = NULL WHERE {StringUtil.CamelCaseToUnderscroreCase("hasConcurrentServices")} = true AND {StringUtil.CamelCaseToUnderscroreCase("concurrentServices")} = ''";
                    var session = DBService.GetSession();
                    var dbQuery = session.CreateSQLQuery(query);
                    dbQuery.ExecuteUpdate();
                    Log.Info("Concurrent Service column updated sucessfully...");
                });
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static bool LoadAllPuRuleAttributes()
        {
            try
            {
                PuRuleUtil.LoadAllPuRuleAttributes();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        private static bool LoadPuRuleXls()
        {
            try
            {
                PuRule.DeleteAllPuRuleStuff();
                Office365PluginStateController.LoadAllPuRulesXls();
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        public static bool ReComputeScheduleReports()
        {
            try
            {
                Log.Info("Starting RecomputeScheduleReports");

                // At most 1000 scheduled reports are fetched, so any beyond that are not
                // recomputed by this step.
                var scheduledReportList = DBService.FetchDatabaseItems<ScheduledReportInfo>(null, null, 1000);
                bool updateReport = false;
                foreach (ScheduledReportInfo scheduledReport in scheduledReportList)
                {
                    // The flag is reset for each report, so only a report that had a detail
                    // changed is saved.
                    updateReport = false;
                    foreach (ReportDetails reportDetail in scheduledReport.reportsDetailsObject.Values)
                    {
                        // Only grouped reports are changed, and only when they do not use the
                        // aggregate rule functionality.
                        if (ReportConfigCache.Get(reportDetail.reportId).groupBy != null)
                        {
                            if (!ReportHelper.IsAggregateDpmFunctionalityUsed(reportDetail, true))
                            {
                                // The schedule's usage record is released before the temporary
                                // model reference is cleared; otherwise the usage tracker would
                                // keep counting a model the schedule no longer uses.
                                if (IntermediateViewTrackerCache.IsIntermediatePersistentModel(reportDetail.tempPeristentModel))
                                    IntermediateViewTrackerCache.RemoveUsageInfo(new List<string>() { "scheduleId:" + scheduledReport.id });
                                else if (PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(reportDetail.tempPeristentModel))
                                    DynamicPersistentModelUsageTracker.removeExistingValue("scheduleId:" + scheduledReport.id, new List<string> { reportDetail.tempPeristentModel });

                                reportDetail.tempPeristentModel = null;
                                // Only columns whose attribute belongs to the report's own
                                // persistent model are kept; columns that came from the temporary
                                // model are removed.
                                if (reportDetail.selectedColumns != null && reportDetail.selectedColumns.Count > 0)
                                    reportDetail.selectedColumns.RemoveWhere(attributeId => !Zalmevan.ProductCore.Essentials.Configurations.Attributes.AttributesCache.GetAttributeObj(Convert.ToInt32(attributeId)).persistentModel.Equals(ReportConfigCache.Get(reportDetail.reportId).persistentModel));
                                updateReport = true;
                            }
                        }
                    }
                    if (updateReport)
                        ScheduleReportOrganizer.Update(scheduledReport.addedBy, scheduledReport);
                }
                Log.Info("Completed ReComputeScheduleReports");
                return true;

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }


        public static bool UpdateNullUserFields()
        {
            try
            {
                // If no domain is marked as default, the domain name is left null and only the
                // password source is filled in.
                string defaultDomain = string.Empty;
                Domain domainObj = DBService.FetchDatabaseFirstItem<Domain>(Restrictions.Eq(nameof(Domain.isDefault), true));
                if (domainObj != null)
                    defaultDomain = domainObj.DomainName;
                using (ISession session = DBService.GetSession())
                {
                    // Rows with a null password source are set to 0. The counts from both updates
                    // are not checked, so updating no rows still counts as success.
                    string query = $"update {UserMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase(nameof(User.PasswordNeverExpiresSource))} = 0 Where {StringUtil.CamelCaseToUnderscroreCase(nameof(User.PasswordNeverExpiresSource))} IS NULL";
                    int count = session.CreateSQLQuery(query).ExecuteUpdate();
                    if (defaultDomain.IsNotNullOrNonEmpty())
                    {
                        // The domain is passed as a bound parameter, not placed into the SQL text.
                        query = $"update {UserMap.tableName} set {StringUtil.CamelCaseToUnderscroreCase(nameof(User.DomainName))} = :defaultDomain Where {StringUtil.CamelCaseToUnderscroreCase(nameof(User.DomainName))} IS NULL";
                        count = session.CreateSQLQuery(query).SetParameter("defaultDomain", defaultDomain).ExecuteUpdate();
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

    }
}
