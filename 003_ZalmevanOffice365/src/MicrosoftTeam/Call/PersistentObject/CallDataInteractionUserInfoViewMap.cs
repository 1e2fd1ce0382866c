/*
 * Maps CallDataInteractionUserInfoView onto a database view and builds that view with raw SQL. The
 * view joins the call interaction table to the user table twice, once for the source user and once
 * for the target user. Schema tooling is told to leave the object alone, so it exists only after
 * CreateView runs, and the base table and user table must already exist by then. Each mapped
 * property corresponds to an underscored column alias in the view SQL.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.MicrosoftTeam.Call.PersistentObject
{
    public class CallDataInteractionUserInfoViewMap : ClassMapping<CallDataInteractionUserInfoView>
    {
        public static string viewName = "o365_call_record_" + StringUtil.CamelCaseToUnderscroreCase(typeof(CallDataInteractionUserInfoView).Name);

        public CallDataInteractionUserInfoViewMap()
        {
            // With SchemaAction.None, NHibernate schema export and update skip this mapping and
            // never create the view's name as a table.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // The key columns come through the {1}.* part of the view SQL, so they are the same
            // five columns as the base table's composed id.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.tenantId);
                map.Property(x => x.date);
                map.Property(x => x.sourceUserObjectId);
                map.Property(x => x.targetUserObjectId);

            });
            // These properties match the aliases in the CREATE VIEW text, for example
            // sourceUserPrincipalName and source_user_principal_name. Renaming either side without
            // the other leaves the property without a column.
            Property(x => x.sourceUserPrincipalName);
            Property(x => x.isSourceUserIsGuest);

            Property(x => x.targetUserPrincipalName);
            Property(x => x.isTargetUserIsGuest);

            Property(x => x.sourceUserDepartment);
            Property(x => x.targetUserDepartment);

            // The tenant id strings come from the base table through {1}.*. The domains come from
            // each user's user_domain_part column.
            Property(x => x.sourceUserTenantidString);
            Property(x => x.sourceUserDomain);

            Property(x => x.targetUserTenantidString);
            Property(x => x.targetUserDomain);


            Property(x => x.peerToPeerCallCount);
            Property(x => x.groupCallCount);
            Property(x => x.channelMeetingCount);
            Property(x => x.calendarMeetingCount);
            Property(x => x.totalPartcipantionCount);
            Property(x => x.peerToPeerSourceUserCallInitiated);
            Property(x => x.peerToPeerTargetUserCallInitiated);
            Property(x => x.groupCallSourceUserCallInitiated);
            Property(x => x.groupCallTargetUserCallInitiated);
            Property(x => x.channelMeetingSourceUserCallInitiated);
            Property(x => x.channelMeetingTargetUserCallInitiated);
            Property(x => x.calendarMeetingSourceUserCallInitiated);
            Property(x => x.calendarMeetingTargetUserCallInitiated);
            Property(x => x.peerToPeerAudioSec);
            Property(x => x.peerToPeerVideoSec);
            Property(x => x.peerToPeerVbssSec);
            Property(x => x.peerToPeerScreenSharingSec);
            Property(x => x.peerToPeerDataSec);
            Property(x => x.peerToPeerTotalSec);
            Property(x => x.TotalMeetingCount);

            // The deletion flags and photo columns are aliased from sourceuser and targetuser in
            // the view SQL.
            Property(x => x.sourceUser_aad_isDeleted);
            Property(x => x.sourceUser_aad_isSoftDeleted);
            Property(x => x.targetUser_aad_isDeleted);
            Property(x => x.targetUser_aad_isSoftDeleted);

            Property(x => x.sourceUserPhoto48);
            Property(x => x.sourceUserPhoto96);
            Property(x => x.targetUserPhoto48);
            Property(x => x.targetUserPhoto96);
        }

        /// <summary>
        /// Returns true once the view is created. If any step throws, the exception is logged and
        /// the method returns false instead of propagating it.
        /// </summary>
        public static bool CreateView(bool dropViewIfExist = true)
        {
            try
            {
                // A real table holding the view's name is dropped first, since a view cannot be
                // created over an existing table of the same name. This runs whatever
                // dropViewIfExist is set to.
                if (DBService.CheckTableExists(viewName)) DBService.DropTable(viewName);
                // Dropping the view first lets its column list change freely. With dropViewIfExist
                // false, an existing view is left for CREATE OR REPLACE, which may reject a
                // changed column list.
                if (dropViewIfExist && DBService.CheckViewExists(viewName)) DBService.DropView(viewName);

                //create view
                Log.Info($"Creating View '{viewName}'...");
                // The placeholders are {0} for the view name, {1} for
                // CallDataInteractionMap.tableName, {2} for UserMap.tableName, and {3} for the
                // underscored form of isGuestUser used as the guest column. Both joins are inner
                // joins on tenant and object id, so an interaction row drops out of the view when
                // either user has no user row in the same tenant. More than one matching user row
                // multiplies it.
                string createView = @"CREATE OR REPLACE VIEW {0} 
                      AS SELECT
                      sourceuser.user_principal_name as source_user_principal_name,
                      sourceuser.{3} as is_source_user_is_guest,
                      targetuser.user_principal_name as target_user_principal_name,
                      targetuser.{3} as is_target_user_is_guest,
                      sourceuser.department as source_user_department,
                      targetuser.department as target_user_department,
                      sourceuser.aad_is_deleted as source_user_aad_is_deleted,
                      sourceuser.aad_is_soft_deleted as source_user_aad_is_soft_deleted,
                      targetuser.aad_is_deleted as target_user_aad_is_deleted,
                      targetuser.aad_is_soft_deleted as target_user_aad_is_soft_deleted,
                      sourceuser.photo48 as source_user_photo48,
                      sourceuser.photo96 as source_user_photo96,
                      targetuser.photo48 as target_user_photo48,
                      targetuser.photo96 as target_user_photo96,
                      sourceuser.user_domain_part as source_user_domain,
                      targetuser.user_domain_part as target_user_domain,
                      {1}.* 
                      from {1} 
                      join {2} sourceuser on sourceuser.tenant_id = {1}.tenant_id and sourceuser.object_id = {1}.source_user_object_id 
                      join {2} targetuser on targetuser.tenant_id = {1}.tenant_id and targetuser.object_id = {1}.target_user_object_id
".FormatWith(viewName, CallDataInteractionMap.tableName, UserMap.tableName, StringUtil.CamelCaseToUnderscroreCase("isGuestUser"));

                // The view type and the formatted SQL are handed to DBService.CreateView together.
                DBService.CreateView(typeof(CallDataInteractionUserInfoView), createView);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }
    }
}
