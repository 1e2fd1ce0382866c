/*
 * Maps a read-only entity onto a database view that joins each recipient row to its alert policy,
 * and creates that view. The constructor binds AlertPolicyRecipientView to the view with schema
 * generation turned off. As a result, the view exists only once CreateView has run. CreateView
 * drops any existing view and then issues a CREATE OR REPLACE VIEW statement as raw SQL. The
 * view's columns come from the recipient table and the policy table, named by their own map
 * classes.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class AlertPolicyRecipientViewMap : ClassMapping<AlertPolicyRecipientView>
    {
        /// <summary>
        /// The mapping and CreateView both read this name, so the entity queries the same view that
        /// CreateView builds.
        /// </summary>
        public static string viewName = "alert_policy_recipient_view";

        public AlertPolicyRecipientViewMap()
        {
            Table(viewName);
            // Schema tools leave this view alone, so it must be built by CreateView before the
            // entity is queried.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);

            // A policy id repeats once for each of its recipients in the view, so the pair of
            // email and policy id identifies a row.
            ComposedId(map =>
            {
                map.Property(x => x.email);
                map.Property(x => x.id);
            });

            Property(x => x.name);
            Property(x => x.description);
            Property(x => x.createdDate);
            Property(x => x.modifiedDate);
            Property(x => x.addedBy);
            Property(x => x.addedByScopeType);
            Property(x => x.addedByScopeId);
            Property(x => x.dynamicScope);
            Property(x => x.lastTriggeredTime);
            Property(x => x.alertSettingsString);
            Property(x => x.reportsDetailsString);
            Property(x => x.severity);
            Property(x => x.label);
            Property(x => x.lastCheckedTime);
            Property(x => x.dailyNotificationLimit);
            Property(x => x.isTemporary);
            Property(x => x.addedFromPortal);
        }

        public static bool CreateView()
        {
            try
            {
                // Any existing view is dropped before the create statement runs.
                if (DBService.CheckViewExists(viewName))
                {
                    DBService.DropView(viewName);
                }
                using (NHibernate.ISession session = DBService.GetSession())
                {
                    // {1} is the recipient table and {2} is the policy table. Because of the left
                    // join, every recipient row appears, and its policy columns are null when no
                    // policy has that alert_policy_id.
                    string sql = "CREATE OR REPLACE VIEW {0} as (select {1}.email, {2}.id, {2}.name, {2}.description, {2}.created_date, {2}.modified_date, {2}.added_by, {2}.added_by_scope_type, {2}.added_by_scope_id, {2}.severity, {2}.label, {2}.daily_notification_limit, {2}.dynamic_scope, {2}.last_triggered_time, {2}.last_checked_time, {2}.alert_settings_string, {2}.reports_details_string, {2}.added_from_portal, {2}.is_temporary from {1} left join {2} on {1}.alert_policy_id={2}.id)".FormatWith(viewName, AlertPolicyToRecipientMap.tableName, AlertPolicyMap.tableName);
                    session.CreateSQLQuery(sql).ExecuteUpdate();
                }
                return true;
            }
            catch (Exception exception)
            {
                // Failures are logged and reported as false rather than rethrown.
                Common.Utils.Log.Exception(exception);
                return false;
            }
        }
    }
}
