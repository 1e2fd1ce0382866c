/*
 * Maps the read-only database view that joins each presence entry with its user's directory
 * details, and builds that view in SQL. The constructor tells NHibernate how to read view rows
 * into UserPresenceEntryUserInfoView, and CreateView writes the view that produces those rows. The
 * column aliases in the SQL and the mapped property names must stay in step, so a column added to
 * one side needs a matching change on the other. CreateView has to run before any query through
 * this mapping, because the mapping never creates the view itself.
 */
namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    using Zalmevan.Common;
    using Zalmevan.Common.Extensions;
    using Zalmevan.Common.Utils;
    using Office365.Operations.Reporter.Azure.DirectoryObject;
    using Zalmevan.ProductCore.Persistence;
    using System;
    using NHibernate.Mapping.ByCode;
    using NHibernate.Mapping.ByCode.Conformist;
    using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;

    public class UserPresenceEntryUserInfoViewMap : ClassMapping<UserPresenceEntryUserInfoView>
    {
        /// <summary>
        /// The view name is ReportsAPI.tablePrefix followed by the mapped type's name converted by
        /// StringUtil.CamelCaseToUnderscroreCase. The mapping and CreateView both use this one
        /// static value, so they always point at the same database object.
        /// </summary>
        public static string viewName = ReportsAPI.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(UserPresenceEntryUserInfoView).Name);

        public UserPresenceEntryUserInfoViewMap()
        {
            // With SchemaAction.None, NHibernate schema tools leave this object alone, so the view
            // is built only by CreateView and never as an ordinary table.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            this.Table(viewName);
            // A view row is identified by tenant, user and date together. Two presence entries
            // that share all three values would map to the same entity.
            ComposedId((IComposedIdMapper<UserPresenceEntryUserInfoView> map) =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.UserId);
                map.Property(x => x.Date);
            });
            // ActivityType comes from the presence table through the {1}.* part of the view. Each
            // is* flag below is computed from it.
            Property(x => x.ActivityType);
            Property(x => x.presenceActivityDisplayType);
            Property(x => x.outOfOfficeMessage);
            Property(x => x.statusMessageContent);
            Property(x => x.statusMessageContentType);
            Property(x => x.statusPublishedDateTime);
            Property(x => x.statusExpiryDateTime);
            Property(x => x.statusExpiryDateTimeTimeZone);
            Property(x => x.userPrincipalName);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.photo48);
            Property(x => x.photo96);
            Property(x => x.department);
            Property(x => x.jobTitle);
            Property(x => x.country);
            Property(x => x.state);
            Property(x => x.managerUpn);
            // The user-side fields from here down to aad_isSoftDeleted, and displayName, come from
            // the joined user table. userPrincipalName through department further up come from it
            // as well.
            Property(x => x.isGuestUser);
            // The view selects user_domain_part and renames it to user_domain, so this property
            // reads the renamed column.
            Property(x => x.userDomain);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            // Each is* property reads a 1 or 0 column that the view computes by testing one bit of
            // activity_type.
            Property(x => x.isAvailable);
            Property(x => x.isAway);
            Property(x => x.isBeRightBack);
            Property(x => x.isBusy);
            Property(x => x.isDoNotDisturb);
            Property(x => x.isInACall);
            Property(x => x.isInAConferenceCall);
            Property(x => x.isInActive);
            Property(x => x.isInAMeeting);
            Property(x => x.isOffline);
            Property(x => x.isOffWork);
            Property(x => x.isOutOfOffice);
            Property(x => x.isPerecenceUnknown);
            Property(x => x.isPresenting);
            Property(x => x.isUrgentInterruptionsOnly);
            Property(x => x.isAvailableIdle);
            Property(x => x.isBusyIdle);
            Property(x => x.isFirstAvailableRecord);
            // isActiveStatus is 1 when any of five bits is set: the bits behind is_available,
            // is_in_a_call, is_in_a_conference_call, is_in_a_meeting and is_presenting.
            Property(x => x.isActiveStatus);
            Property(x => x.displayName);
        }

        /// <summary>
        /// Returns true once the view has been created, and false if any step throws. In that case
        /// the exception is logged rather than passed to the caller.
        /// </summary>
        public static bool CreateView(bool dropViewIfExists = true)
        {
            try
            {
                // A table with the view's name is always dropped, whatever dropViewIfExists says,
                // so the view can take its place.
                if (DBService.CheckTableExists(viewName))
                    DBService.DropTable(viewName);

                // An existing view is dropped only when dropViewIfExists is true. When it is
                // false, CREATE OR REPLACE still overwrites the view.
                if (dropViewIfExists && DBService.CheckViewExists(viewName))
                    DBService.DropView(viewName);
                Log.Info("Creating View '{0}'...".FormatWith(viewName));

                // Placeholder {0} is the view name, {1} the presence entry table and {2} the user
                // table, and {3} to {20} are bit values. Each CASE ORs one bit into activity_type
                // and checks that the value did not change, which is true only when that bit is
                // already set. For example, with activity_type 5 the test with 4 gives 5|4 = 5, so
                // is_away is 1. The test with 8 gives 5|8 = 13, which is not 5, so is_busy is 0.
                // The inner join on object_id = user_id within the same tenant drops presence rows
                // that have no matching user.
                string query = ("CREATE OR REPLACE VIEW {0} \r\n" +
                       "                      AS SELECT\r\n                      {2}.user_principal_name ,\r\n                      {2}.city,\r\n                      {2}.company_name,\r\n                      {2}.job_title,\r\n                      {2}.country,\r\n                      {2}.state,\r\n                      {2}.manager_upn,\r\n" +
                       "                      {2}.photo48,\r\n" +
                       "                      {2}.photo96,\r\n" +
                       "                      {2}.department,\r\n" +
                       "                      {2}.is_guest_user,\r\n" +
                       "                      {2}.user_domain_part as user_domain,\r\n" +
                       "                      {2}.aad_is_deleted,\r\n" +
                       "                      {2}.aad_is_soft_deleted,\r\n" +
                       "                      {2}.display_name,\r\n" +
                       "                      {1}.*,\r\n" +
                       "                      case when {1}.activity_type | {3} = {1}.activity_type then 1 else 0 end as is_available,\r\n" +
                       "                      case when {1}.activity_type | {4} = {1}.activity_type then 1 else 0 end as is_away,\r\n" +
                       "                      case when {1}.activity_type | {5} = {1}.activity_type then 1 else 0 end as is_be_right_back,\r\n" +
                       "                      case when {1}.activity_type | {6} = {1}.activity_type then 1 else 0 end as is_busy,\r\n" +
                       "                      case when {1}.activity_type | {7} = {1}.activity_type then 1 else 0 end as is_do_not_disturb,\r\n" +
                       "                      case when {1}.activity_type | {8} = {1}.activity_type then 1 else 0 end as is_in_a_call,\r\n" +
                       "                      case when {1}.activity_type | {9} = {1}.activity_type then 1 else 0 end as is_in_a_conference_call,\r\n" +
                       "                      case when {1}.activity_type | {10} = {1}.activity_type then 1 else 0 end as is_in_active,\r\n" +
                       "                      case when {1}.activity_type | {11} = {1}.activity_type then 1 else 0 end as is_in_a_meeting,\r\n" +
                       "                      case when {1}.activity_type | {12} = {1}.activity_type then 1 else 0 end as is_offline,\r\n" +
                       "                      case when {1}.activity_type | {13} = {1}.activity_type then 1 else 0 end as is_off_work,\r\n" +
                       "                      case when {1}.activity_type | {14} = {1}.activity_type then 1 else 0 end as is_out_of_office,\r\n" +
                       "                      case when {1}.activity_type | {15} = {1}.activity_type then 1 else 0 end as is_perecence_unknown,\r\n" +
                       "                      case when {1}.activity_type | {16} = {1}.activity_type then 1 else 0 end as is_presenting,\r\n" +
                       "                      case when {1}.activity_type | {17} = {1}.activity_type then 1 else 0 end as is_urgent_interruptions_only,\r\n" +
                       "                      case when {1}.activity_type | {18} = {1}.activity_type then 1 else 0 end as is_available_idle,\r\n" +
                       "                      case when {1}.activity_type | {19} = {1}.activity_type then 1 else 0 end as is_busy_idle,\r\n" +
                       "                      case when {1}.activity_type | {20} = {1}.activity_type then 1 else 0 end as is_first_available_record,\r\n" +
                       "                      CASE\r\n" +
                       "                        WHEN (({1}.activity_type | {3}) = {1}.activity_type \r\n" +
                       "                        or ({1}.activity_type | {8}) = {1}.activity_type\r\n" +
                       "                        or ({1}.activity_type | {9}) = {1}.activity_type\r\n" +
                       "                        or ({1}.activity_type | {11}) = {1}.activity_type\r\n" +
                       "                        or ({1}.activity_type | {16}) = {1}.activity_type\r\n" +
                       "                        )\r\n                        THEN 1\r\n                        ELSE 0\r\n                        END AS is_active_status\r\n                      from {1} inner join {2} on {2}.object_id = {1}.user_id and {2}.tenant_id = {1}.tenant_id "
                       ).FormatWith(viewName, UserPresenceEntryMap.tableName, UserMap.tableName, 1, 4, 8, 16, 64, 1024, 2048, 4096, 131072, 128, 8192, 16384, 256, 32768, 65536, 2, 32, 262144);
                // The type is passed along with the SQL, and DBService.CreateView runs the
                // statement that was built above.
                DBService.CreateView(typeof(UserPresenceEntryUserInfoView), query);
            }
            catch (Exception e)
            {
                // Every failure from the drops, the query build or the create ends here, so
                // callers must check the return value.
                Log.Exception(e);
                return false;
            }
            return true;
        }
    }
}
