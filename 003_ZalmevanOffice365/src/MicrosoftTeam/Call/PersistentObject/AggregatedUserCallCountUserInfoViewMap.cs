/*
 * Maps a read-only database view that joins per-user aggregated call counts with user directory
 * details, and it also builds that view. The NHibernate mapping only tells the persistence layer
 * which columns to read. Creating the view is left to CreateView, which must run before the view
 * is queried. CreateView clears any table or, optionally, view that holds the name. It then issues
 * a CREATE OR REPLACE VIEW whose SQL is assembled from the table names exposed by UserMap and
 * AggregatedUserCallCountMap.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.Call.Data;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Tuple.Entity;
using System;
using System.Linq;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class AggregatedUserCallCountUserInfoViewMap : ClassMapping<AggregatedUserCallCountUserInfoView>
    {
        /// <summary>
        /// The view name is the prefix plus the entity type's name passed through
        /// CamelCaseToUnderscroreCase. The mapping and CreateView both use it, so renaming the
        /// class also renames the view.
        /// </summary>
        public static String viewName = "o365_call_record_" +(typeof(AggregatedUserCallCountUserInfoView).Name).CamelCaseToUnderscroreCase();
        public AggregatedUserCallCountUserInfoViewMap()
        {
            // SchemaAction.None keeps NHibernate schema export and update from creating or
            // altering this object as a table, so the view exists only through CreateView.
            this.SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            this.Table(viewName);
            // A view has no single key column, so rows are identified by these five columns
            // together. Rows that are equal in all five map to the same identity.
            this.ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.tenantId);
                map.Property(x => x.userId);
                map.Property(x => x.type);
                map.Property(x => x.date);
            });
            this.Property(x => x.userGuid);
            this.Property(x => x.userPrincipalName);
            this.Property(x => x.department);
            this.Property(x => x.isGuestUser);
            this.Property(x => x.totalCallInitiated);
            this.Property(x => x.totalCallParticipated);
            this.Property(x => x.timeSpentInSecs);
            this.Property(x => x.initiatedToExternalUsersCallCount);
            this.Property(x => x.participationCountByExternalPresence);
            this.Property(x => x.participationCountByExternalInitiatedcalls);
            this.Property(x => x.initiatedtoExternalTimeInSecs);
            this.Property(x => x.participatedinExternalTimeInSecs);
            this.Property(x => x.participatedInExternalInitiatedTimeInSecs);
            this.Property(x => x.audioTimeInSecs);
            this.Property(x => x.videoTimeInSecs);
            this.Property(x => x.videoBasedScreenSharingTimeInSecs);
            this.Property(x => x.screenSharingTimeInSecs);
            this.Property(x => x.dataTimeInSecs);
            this.Property(x => x.audioGoodSessions);
            this.Property(x => x.audioPoorSessions);
            this.Property(x => x.videoGoodSessions);
            this.Property(x => x.videoPoorSessions);
            this.Property(x => x.vbssGoodSessions);
            this.Property(x => x.vbssPoorSessions);
            this.Property(x => x.voiceCallCount);
            this.Property(x => x.missedCallCount);
            this.Property(x => x.failedSessionCount);
            this.Property(x => x.midCallFailedSessionCount);
            this.Property(x => x.setupFailedSessionCount);
            this.Property(x => x.wifiSessionCount);
            this.Property(x => x.wiredSessionCount);
            this.Property(x => x.mobileNetworkSessionCount);
            this.Property(x => x.tunnelSessionCount);
            this.Property(x => x.androidSessionCount);
            this.Property(x => x.hololensSesionCount);
            this.Property(x => x.iosSessionCount);
            this.Property(x => x.ipPhoneSessionCount);
            this.Property(x => x.macOsSessionCount);
            this.Property(x => x.roomSystemSessionCount);
            this.Property(x => x.surfaceHubSessionCount);
            this.Property(x => x.webSessionCount);
            this.Property(x => x.windowsSessionCount);
            this.Property(x => x.wifiStrength1_10);
            this.Property(x => x.wifiStrength11_20);
            this.Property(x => x.wifiStrength21_50);
            this.Property(x => x.wifiStrength51_100);
            this.Property(x => x.wifiBandFrequency24GHz);
            this.Property(x => x.wifiBandFrequency50GHz);
            this.Property(x => x.wifiBandFrequency60GHz);
            this.Property(x => x.audioMuteEventSessionCount11_50);
            this.Property(x => x.audioMuteEventSessionCount51_100);
            this.Property(x => x.audioZeroVolumeEventSessionCount11_50);
            this.Property(x => x.audioZeroVolumeEventSessionCount51_100);
            this.Property(x => x.avgTimePerCall);
            this.Property(x => x.userDomain);

            // These four come from user-table columns listed explicitly in CreateView's select,
            // not from the aggregated table's wildcard.
            this.Property(x => x.aad_isDeleted);
            this.Property(x => x.aad_isSoftDeleted);
            this.Property(x => x.photo48);
            this.Property(x => x.photo96);
            this.Property(x => x.oneOnOneReceivedCallCount);
        }

        /// <summary>
        /// Returns true when the view was created and false when any step threw. The exception is
        /// logged but not rethrown, so callers must check the result.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table holding the view's name is dropped first, because a view cannot be
                // created under a name a table already holds. This runs even when dropViewIfExists
                // is false.
                if(DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                // When dropViewIfExists is false, an existing view is not dropped and is left for
                // CREATE OR REPLACE to overwrite.
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info($"Creating View '{viewName}'...");
                // The inner join keeps only aggregated rows whose user_id text equals the user's
                // object_id cast to VARCHAR within the same tenant, so aggregated rows with no
                // matching user are missing from the view. Aliases rename object_id to user_guid
                // and user_domain_part to user_domain.
                string viewQuery = $@"CREATE OR REPLACE VIEW {viewName} 
                      AS SELECT
                      { UserMap.tableName}.user_principal_name ,
                      { UserMap.tableName}.{"isGuestUser".CamelCaseToUnderscroreCase()} as is_guest_user,
                      { UserMap.tableName}.department,
                      { UserMap.tableName}.user_domain_part as user_domain,
                      { UserMap.tableName}.aad_is_deleted,
                      { UserMap.tableName}.aad_is_soft_deleted,
                      { UserMap.tableName}.photo48,
                      { UserMap.tableName}.photo96,
                      { UserMap.tableName}.object_id as user_guid,
                      { AggregatedUserCallCountMap.tableName}.* 
                      from { AggregatedUserCallCountMap.tableName} join { UserMap.tableName} on CAST({ UserMap.tableName}.object_id as VARCHAR) =  { AggregatedUserCallCountMap.tableName}.user_id and { UserMap.tableName}.tenant_id = { AggregatedUserCallCountMap.tableName}.tenant_id ";

                DBService.CreateView(typeof(AggregatedUserCallCountUserInfoView), viewQuery);
            }
            catch(Exception e)
            {
                Log.Exception(e);
                return false;
            }
            return true;
        }
    }
}
