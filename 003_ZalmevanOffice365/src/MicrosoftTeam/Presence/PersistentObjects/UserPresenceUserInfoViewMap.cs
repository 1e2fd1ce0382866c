/*
 * Maps a read-only database view that joins each user-presence row with its matching directory
 * user and expands the activity bitmask into one 0 or 1 column per status. The mapping class has
 * NHibernate read the view under a four-part key and leave its schema alone. CreateView builds the
 * SQL by filling numbered placeholders with the view name, the two source table names and the
 * integer value of each presence status. It can first drop whatever table or view already holds
 * that name, and it returns false instead of throwing when any step fails.
 */
using System;
using System.Linq;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.MicrosoftTeam.Presence.PersistentObjects
{
    /// <summary>
    /// Registers UserPresenceUserInfoView against the view, so queries on that entity read the
    /// joined, flag-expanded rows.
    /// </summary>
    public class UserPresenceUserInfoViewMap: ClassMapping<UserPresenceUserInfoView>
    {
        /// <summary>
        /// The same name is used to query the view and to check, drop and create it in CreateView.
        /// </summary>
        public static string viewName = Zalmevan.Office365.MicrosoftTeam.PersistentObjects.ReportsAPI.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(UserPresenceUserInfoView).Name);
        public UserPresenceUserInfoViewMap()
        {
            
            // SchemaAction.None keeps NHibernate schema tools from creating, altering or dropping
            // this object, since CreateView produces it.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            Table(viewName);
            // The view has no single key column, so rows are identified by period, tenant, user
            // and date together; two rows sharing all four are treated as the same entity.
            ComposedId(map =>
            {
                map.Property(x => x.period);
                map.Property(x => x.TenantId);
                map.Property(x => x.UserId);
                map.Property(x => x.Date);
            });
            // These is* columns are not among the directory columns or computed flags the view
            // selects, so they can only come through the presence table's columns pulled in by
            // {1}.*.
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
            // dummy1 to dummy18 read the per-status flag columns the view computes, in the order
            // of the statuses passed to the query, from Available through Focusing.
            Property(x => x.dummy1);
            Property(x => x.dummy2);
            Property(x => x.dummy3);
            Property(x => x.dummy4);
            Property(x => x.dummy5);
            Property(x => x.dummy6);
            Property(x => x.dummy7);
            Property(x => x.dummy8);
            Property(x => x.dummy9);
            Property(x => x.dummy10);
            Property(x => x.dummy11);
            Property(x => x.dummy12);
            Property(x => x.dummy13);
            Property(x => x.dummy14);
            Property(x => x.dummy15);
            Property(x => x.dummy16);
            Property(x => x.dummy17);
            Property(x => x.dummy18);
            Property(x => x.ActivityType);
            Property(x => x.perUnitTimeAssumption);
            Property(x => x.userPrincipalName);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.photo48);
            Property(x => x.photo96);
            Property(x => x.managerUpn);
            Property(x => x.department);
            Property(x => x.jobTitle);
            Property(x => x.city);
            Property(x => x.companyName);
            Property(x => x.country);
            Property(x => x.state);
            Property(x => x.isGuestUser);
            // userDomain reads user_domain, the alias the view gives the directory column
            // user_domain_part.
            Property(x => x.userDomain);
            Property(x => x.aad_isDeleted);
            Property(x => x.aad_isSoftDeleted);
            Property(x => x.isActiveStatus);
            Property(x => x.firstAvailableRecordDateTime);
        }

        /// <summary>
        /// Returns true only when the checks, drops and view creation all finish without an
        /// exception; with dropOldView false, an existing view is left to CREATE OR REPLACE.
        /// </summary>
        public static bool CreateView(bool dropOldView = true)
        {
            try
            {
                // The table check runs before the view check, so a table of that name is cleared
                // as well as an older view before the new view is created.
                if (dropOldView)
                {
                    if (DBService.CheckTableExists(UserPresenceUserInfoViewMap.viewName))
                        DBService.DropTable(UserPresenceUserInfoViewMap.viewName);

                    if (DBService.CheckViewExists(UserPresenceUserInfoViewMap.viewName))
                        DBService.DropView(UserPresenceUserInfoViewMap.viewName);
                }
                Log.Info("Creating View '{0}'...", viewName);
                // Each flag column tests (activity_type | v) = activity_type, which holds exactly
                // when every bit of v is already set; e.g. activity_type 6 with v 2 gives 6, so 1,
                // while v 1 gives 7, so 0. is_active_status is 1 when any of Available, InACall,
                // InAConferenceCall, InAMeeting or Presenting is set. The inner join keeps only
                // presence rows whose user_id and tenant_id match a directory user's object_id and
                // tenant_id.
                string query =
                    @"CREATE OR REPLACE VIEW {0} 
                      AS SELECT
                      {2}.user_principal_name ,
                      {2}.city,
                      {2}.company_name,
                      {2}.photo48,
                      {2}.photo96,
                      {2}.department,
                      {2}.is_guest_user,
                      {2}.user_domain_part as user_domain,
                      {2}.aad_is_deleted,
                      {2}.aad_is_soft_deleted,
                      {2}.job_title,
                      {2}.state,
                      {2}.country,
                      {2}.manager_upn,
                      {1}.* ,
                      CASE
                        WHEN (({1}.activity_type | {3}) = {1}.activity_type 
                        or ({1}.activity_type | {8}) = {1}.activity_type
                        or ({1}.activity_type | {9}) = {1}.activity_type
                        or ({1}.activity_type | {11}) = {1}.activity_type
                        or ({1}.activity_type | {16}) = {1}.activity_type
                        )
                        THEN 1
                        ELSE 0
                        END AS is_active_status,
                      case when {1}.activity_type | {3} = {1}.activity_type then 1 else 0 end as dummy1,
                      case when {1}.activity_type | {4} = {1}.activity_type then 1 else 0 end as dummy2,
                      case when {1}.activity_type | {5} = {1}.activity_type then 1 else 0 end as dummy3,
                      case when {1}.activity_type | {6} = {1}.activity_type then 1 else 0 end as dummy4,
                      case when {1}.activity_type | {7} = {1}.activity_type then 1 else 0 end as dummy5,
                      case when {1}.activity_type | {8} = {1}.activity_type then 1 else 0 end as dummy6,
                      case when {1}.activity_type | {9} = {1}.activity_type then 1 else 0 end as dummy7,
                      case when {1}.activity_type | {10} = {1}.activity_type then 1 else 0 end as dummy8,
                      case when {1}.activity_type | {11} = {1}.activity_type then 1 else 0 end as dummy9,
                      case when {1}.activity_type | {12} = {1}.activity_type then 1 else 0 end as dummy10,
                      case when {1}.activity_type | {13} = {1}.activity_type then 1 else 0 end as dummy11,
                      case when {1}.activity_type | {14} = {1}.activity_type then 1 else 0 end as dummy12,
                      case when {1}.activity_type | {15} = {1}.activity_type then 1 else 0 end as dummy13,
                      case when {1}.activity_type | {16} = {1}.activity_type then 1 else 0 end as dummy14,
                      case when {1}.activity_type | {17} = {1}.activity_type then 1 else 0 end as dummy15,
                      case when {1}.activity_type | {18} = {1}.activity_type then 1 else 0 end as dummy16,
                      case when {1}.activity_type | {19} = {1}.activity_type then 1 else 0 end as dummy17,
                      case when {1}.activity_type | {20} = {1}.activity_type then 1 else 0 end as dummy18
                      from {1} inner join {2} on {2}.object_id = {1}.user_id and {2}.tenant_id = {1}.tenant_id ";

                // Argument order fixes the placeholders: {0} view name, {1} presence table, {2}
                // directory user table, then {3} to {20} the integer values of the eighteen
                // statuses from Available to Focusing, which become dummy1 to dummy18; inserting
                // or reordering a status shifts every later column.
                DBService.CreateView(typeof(UserPresenceUserInfoView), query.FormatWith(viewName, UserPresenceMap.tableName,
                                                                                                       Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.UserMap.tableName,
                                                                                                       (int)PresenceActivityType.Available,
                                                                                                       (int)PresenceActivityType.Away,
                                                                                                       (int)PresenceActivityType.BeRightBack,
                                                                                                       (int)PresenceActivityType.Busy,
                                                                                                       (int)PresenceActivityType.DoNotDisturb,
                                                                                                       (int)PresenceActivityType.InACall,
                                                                                                       (int)PresenceActivityType.InAConferenceCall,
                                                                                                       (int)PresenceActivityType.Inactive,
                                                                                                       (int)PresenceActivityType.InAMeeting,
                                                                                                       (int)PresenceActivityType.Offline,
                                                                                                       (int)PresenceActivityType.OffWork,
                                                                                                       (int)PresenceActivityType.OutOfOffice,
                                                                                                       (int)PresenceActivityType.PresenceUnknown,
                                                                                                       (int)PresenceActivityType.Presenting,
                                                                                                       (int)PresenceActivityType.UrgentInterruptionsOnly,
                                                                                                       (int)PresenceActivityType.AvailableIdle,
                                                                                                       (int)PresenceActivityType.BusyIdle,
                                                                                                       (int)PresenceActivityType.Focusing
                                                                                                       ));

            }
            catch (Exception e)
            {
                // Any failure in the checks, drops or creation is logged and reported to the
                // caller as false rather than rethrown.
                Log.Exception(e);
                return false;
            }
            return true;
        }
    }
}
