/*
 * Builds and runs maintenance actions for the Teams analytics data. It patches column values in an
 * entity's table, queues sync jobs per tenant for a chosen set of modules, and rebuilds the
 * database views that the analytics use. Each method stands alone and shares no state with the
 * others, apart from the static logger. The view methods call the view maps in a fixed order:
 * presence, call, chat, then the channel tree.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Helper;
using Zalmevan.ProductCore;
using System.Collections.Generic;
using Zalmevan.ProductCore.Entity;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam;
using Zalmevan.Office365.MicrosoftTeam.Call;
using Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject;
using Zalmevan.Office365.MicrosoftTeam.Call.View;
using Zalmevan.Office365.MicrosoftTeam.Chat;
using Zalmevan.Office365.MicrosoftTeam.Chat.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Chat.Views;
using Zalmevan.Office365.MicrosoftTeam.Presence;
using Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.Presence.TeamsPresenceSync_test;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.MicrosoftTeam.SyncJob;
using Zalmevan.Office365.Operations.Setup.Tenant;
using NHibernate;
using NHibernate.Persister.Entity;
using System;
using Zalmevan.Office365.Operations.Setup;

namespace Zalmevan.Office365.MicrosoftTeam
{
    public class TeamsAnalyticsCPanel
    {
        /// <summary>
        /// Set once by the static constructor, which writes to TeamsAnalytics.txt in the webapp
        /// folder under the product log root.
        /// </summary>
        public static CustomLogger logger;
        static TeamsAnalyticsCPanel()
        {
            logger = new CustomLogger("TeamsAnalytics", Zalmevan.Configurations.ProductFolder.logRoot + "\\webapp\\TeamsAnalytics.txt");
        }
        /// <summary>
        /// For each dictionary entry, sets toUpdateColumn to the entry's value on every row whose
        /// conditionCheckColumn equals the entry's key. Returns false only when the type has no
        /// AbstractEntityPersister metadata or when an exception escapes the per-entry handling.
        /// </summary>
        public static bool UpdateTeamsReactionColumns(Type entityType, string conditionCheckColumn, string toUpdateColumn, Dictionary<int, object> conditionalAndColumnValues)
        {
            try
            {
                using (var dbSession = DBService.GetSession(false))
                {
                    // The table name comes from the NHibernate mapping of entityType. Both column
                    // names are passed through CamelCaseToUnderscroreCase, so callers pass
                    // property-style names.
                    if (PersistentManager.NHibernatePersistentManager.GetSessionFactory().GetClassMetadata(entityType) is AbstractEntityPersister entityPersister)
                    {

                        Log.Info($"Patching reaction types in '{entityPersister.TableName}' table.");
                        // One parameterised statement is reused for all entries: p1 matches the
                        // old value and p0 is the new value.
                        var queryText = $"UPDATE {entityPersister.TableName} SET {toUpdateColumn.CamelCaseToUnderscroreCase()} = :p0 WHERE {conditionCheckColumn.CamelCaseToUnderscroreCase()} = :p1 ";
                        var query = dbSession.CreateSQLQuery(queryText);
                        // Example: {1: 5, 2: 7} runs two updates, first old value 1 to 5, then 2
                        // to 7.
                        foreach (var (value, convertedValue) in conditionalAndColumnValues)
                        {
                            // A failing entry is logged and skipped, and the loop goes on, so the
                            // method still returns true when some entries failed.
                            try
                            {
                                query.SetParameter("p1", value)
                                .SetParameter("p0", convertedValue);
                                query.ExecuteUpdate();
                            }
                            catch (Exception e)
                            {
                                Log.Exception(e, $" Updating will result in duplicate rows with composite primary key. ");
                            }
                        }
                        return true;
                    }
                    else
                        return false;
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, " ");
                return false;
            }
        }

        /// <summary>
        /// Turns module flags into one sync job type and runs that job for each tenant that
        /// GetTenantsForSync returns for tenantId.
        /// </summary>
        public static void SyncModules(int tenantId, TeamsAnalyticsModuleType module, bool isFullSync)
        {
            Type syncJobType = null;
            Dictionary<string, object> extraDetails = new Dictionary<string, object>();

            // syncJobType is overwritten for every set flag, so when several flags are set, the
            // one that comes last in Enum.GetValues order decides the job. extraDetails keeps
            // isFullSync if any chosen flag other than Presence set it.
            foreach (TeamsAnalyticsModuleType flag in Enum.GetValues(typeof(TeamsAnalyticsModuleType)))
            {
                if (module.HasFlag(flag))
                {
                    switch (flag)
                    {
                        case TeamsAnalyticsModuleType.Presence:
                            syncJobType = typeof(TeamsPresenceSyncJob);
                            break;
                        case TeamsAnalyticsModuleType.ShiftPrediction:
                            syncJobType = typeof(PresenceShiftPredictionSyncJob);
                            extraDetails["isFullSync"] = isFullSync;
                            break;
                        case TeamsAnalyticsModuleType.UserMessages:
                            syncJobType = typeof(TeamsChatMessageSyncJob);
                            extraDetails["isFullSync"] = isFullSync;
                            break;
                        case TeamsAnalyticsModuleType.TeamsMessages:
                            syncJobType = typeof(TeamsChannelMessagesSyncJob);
                            extraDetails["isFullSync"] = isFullSync;
                            break;
                        case TeamsAnalyticsModuleType.CallAndMeetings:
                            syncJobType = typeof(TeamsCallsAndMeetingsSyncJob);
                            extraDetails["isFullSync"] = isFullSync;
                            break;
                        // Any set flag outside these five cases throws, and nothing is queued.
                        default:
                            throw new InvalidOperationException();
                    }
                }
            }

            // At least one of the five flags must be set. Otherwise syncJobType is still null
            // here. Every tenant's task gets the same extraDetails dictionary instance.
            foreach (var tenant in TenantInfo.GetTenantsForSync(tenantId, false))
            {
                TaskManager.Run(syncJobType.Name, tenant.TenantId, 0, SyncSourceConfig.GetTaskName(syncJobType.Name, false), taskData: extraDetails);
            }
        }

        /// <summary>
        /// Creates every Teams analytics view. dropViewIfExist is passed to each view map
        /// unchanged. The first exception stops the sequence and returns false, and views created
        /// before it stay in place.
        /// </summary>
        public static bool CreateViews(bool dropViewIfExist = true)
        {
            try
            {
                Log.Info("Updating table views");
                // presence
                UserPresenceEntryUserInfoViewMap.CreateView(dropViewIfExist);
                UserPresenceUserInfoViewMap.CreateView(dropViewIfExist);

                //call
                AggregatedUserCallCountUserInfoViewMap.CreateView(dropViewIfExist);
                CallDataInteractionUserInfoViewMap.CreateView(dropViewIfExist);
                CallSegmentChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                CallSessionChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                OverallCallStatChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);

                //chat
                UserToUserInteractionViewMap.CreateView(dropViewIfExist);
                ChatidActivityStatsChatInfoViewMap.CreateView(dropViewIfExist);
                InteractionsByMentionsUserInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                InteractionsByReactionsUserInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                UserActivityStatsUserInfoViewMap.CreateView(dropViewIfExist);

                // The channel tree view is created last, after the presence, call and chat views.
                TeamsChannelsTreeViewMap.CreateView(dropViewIfExist);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Re-creates only the call, chat and channel-tree views from CreateViews, always with
        /// dropViewIfExist false. The presence views, the aggregated call count view, the call
        /// interaction view and the user activity view are left as they are.
        /// </summary>
        public static bool UpdatePartitionDependentViews()
        {
            try
            {
                bool dropViewIfExist = false;
                Log.Info("Updating table views");

                //call
                CallSegmentChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                CallSessionChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                OverallCallStatChatInfoChannelInfoViewMap.CreateView(dropViewIfExist);

                //chat
                UserToUserInteractionViewMap.CreateView(dropViewIfExist);
                ChatidActivityStatsChatInfoViewMap.CreateView(dropViewIfExist);
                InteractionsByMentionsUserInfoChannelInfoViewMap.CreateView(dropViewIfExist);
                InteractionsByReactionsUserInfoChannelInfoViewMap.CreateView(dropViewIfExist);

                TeamsChannelsTreeViewMap.CreateView(dropViewIfExist);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Does nothing outside dev mode. In dev mode it drops and rebuilds only the channel tree
        /// view.
        /// </summary>
        public static void RunDevPatch()
        {
            if(ProductCore.AppEnvironment.AppConfig.IsDevMode)
            {
                Log.Info("Applying dev patch");
                TeamsChannelsTreeViewMap.CreateView(true);
            }
        }

    }
}
