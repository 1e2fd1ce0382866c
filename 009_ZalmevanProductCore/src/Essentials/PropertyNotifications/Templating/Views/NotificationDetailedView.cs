/*
 * Describes one row of a read-only database view that pairs each template notification with its
 * template's name and control type, its trigger's name, and the attribute and report reached
 * through the trigger's event and rule. The map binds the class to the view with a composite id of
 * productType and id. It also tells NHibernate's schema tools to leave the view alone, so the view
 * itself comes from the raw SQL in CreateView. CreateView builds the view when it is missing, and
 * in dev mode drops and rebuilds one that already exists.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.PropertyNotifications.Templating.Views
{
    /// <summary>
    /// Equality and hashing use only productType and id, matching the composite id in the map, so
    /// two rows with the same pair count as the same entity whatever their other columns hold.
    /// </summary>
    public class NotificationDetailedView
    {
        public virtual int productType { get; set; }
        public virtual long id { get; set; }
        public virtual int templateId { get; set; }
        public virtual int templateProfileType { get; set; }
        /// <summary>
        /// name, triggerName, attributeId, reportId and notificationControlType come from the
        /// joined template, trigger, event and rule tables; every other mapped property must come
        /// from the notification table's columns, which the view selects with {1}.*.
        /// </summary>
        public virtual string name { get; set; }
        public virtual long notifInfoId { get; set; }
        public virtual int tenantId { get; set; }
        public virtual long triggerId { get; set; }
        public virtual string triggerName { get; set; }
        public virtual DateTime notifiedTime { get; set; }
        public virtual string entityDisplayName { get; set; }
        public virtual string notificationMessage { get; set; }
        /// <summary>
        /// The new and old property values come as parallel typed columns, one per kind: string,
        /// Int32, Int64, Double, Bool and DateTime.
        /// </summary>
        public virtual string propertyValueStr { get; set; }
        public virtual string oldValueStr { get; set; }
        public virtual int propertyValueInt32 { get; set; }
        public virtual long propertyValueInt64 { get; set; }
        public virtual double propertyValueDouble { get; set; }
        public virtual bool propertyValueBool { get; set; }
        public virtual DateTime propertyValueDateTime { get; set; }
        public virtual int oldValueInt32 { get; set; }
        public virtual long oldValueInt64 { get; set; }
        public virtual double oldValueDouble { get; set; }
        public virtual bool oldValueBool { get; set; }
        public virtual DateTime oldValueDateTime { get; set; }
        public virtual int status { get; set; }
        public virtual int resolveStatus { get; set; }
        public virtual int recentFollowupNo { get; set; }
        public virtual bool isFollowupConfigured { get; set; }
        public virtual int followupSentCount { get; set; }
        public virtual int followupSentAvg { get; set; }
        public virtual DateTime recentlyNotified { get; set; }
        public virtual DateTime nextFollowupOn { get; set; }
        public virtual DateTime closedOn { get; set; }
        public virtual long resolveTime { get; set; }
        public virtual long resolveTimeAvg { get; set; }
        public virtual int assignees { get; set; }
        public virtual string assigneesInfo { get; set; }
        public virtual int attributeId { get; set; }
        public virtual int reportId { get; set; }
        public virtual int notificationControlType { get; set; }

        public override bool Equals(object obj)
        {
            if (obj is NotificationDetailedView)
            {
                var notificationDetailedView = (NotificationDetailedView)obj;
                if ((notificationDetailedView?.id == id) && (notificationDetailedView?.productType == productType))
                    return true;
                else
                    return false;
            }
            else return false;
        }

        public override int GetHashCode()
        {
            // Joins the two key values with '|'; for example, productType 2 and id 15 hash the
            // string "2|15", which stays consistent with Equals.
            return string.Join("|", new List<object>() { productType, id }).GetHashCode();
        }

    }

    public class NotificationDetailedViewMap : NHibernate.Mapping.ByCode.Conformist.ClassMapping<NotificationDetailedView>
    {
        /// <summary>
        /// Static name shared by Table() and CreateView, so the mapped name and the created view
        /// always match.
        /// </summary>
        public static string viewName = $"productcore_{StringUtil.CamelCaseToUnderscroreCase(nameof(NotificationDetailedView))}";

        public NotificationDetailedViewMap()
        {
            Table(viewName);
            // SchemaAction.None stops NHibernate's schema export and update from creating or
            // altering this object, because it is a view that CreateView builds.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            ComposedId(map =>
            {
                map.Property(x => x.productType);
                map.Property(x => x.id);
            });

            Property(x => x.templateId);
            Property(x => x.templateProfileType);
            Property(x => x.name);
            Property(x => x.notifInfoId);
            Property(x => x.tenantId);
            Property(x => x.triggerId);
            Property(x => x.triggerName);
            Property(x => x.notifiedTime);
            Property(x => x.entityDisplayName);
            Property(x => x.notificationMessage);
            Property(x => x.propertyValueStr);
            Property(x => x.oldValueStr);
            Property(x => x.propertyValueInt32);
            Property(x => x.oldValueInt32);
            Property(x => x.propertyValueInt64);
            Property(x => x.oldValueInt64);
            Property(x => x.propertyValueDouble);
            Property(x => x.oldValueDouble);
            Property(x => x.propertyValueBool);
            Property(x => x.oldValueBool);
            Property(x => x.propertyValueDateTime);
            Property(x => x.oldValueDateTime);
            Property(x => x.status);
            Property(x => x.resolveStatus);
            Property(x => x.recentFollowupNo);
            Property(x => x.isFollowupConfigured);
            Property(x => x.followupSentCount);
            Property(x => x.followupSentAvg);
            Property(x => x.recentlyNotified);
            Property(x => x.nextFollowupOn);
            Property(x => x.closedOn);
            Property(x => x.resolveTime);
            Property(x => x.resolveTimeAvg);
            Property(x => x.assignees);
            Property(x => x.assigneesInfo);
            Property(x => x.attributeId);
            Property(x => x.reportId);
            Property(x => x.notificationControlType);
        }

        /// <summary>
        /// Ensures the view exists. A missing view is created. An existing view is left unchanged
        /// outside dev mode, while in dev mode it is dropped with cascade and rebuilt from the
        /// current SQL. Any exception is logged and turned into a false result.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                bool createView = false;

                if (DBService.CheckViewExists(viewName))
                {
                    // Because an existing view is replaced only in dev mode, a change to the SQL
                    // below reaches other environments only where the view is absent.
                    if (AppConfig.IsDevMode)
                    {
                        DBService.CascadeDropView(viewName);
                        createView = true;
                    }
                }
                else
                {
                    createView = true;
                }

                if (createView)
                {
                    Log.Info($"Create View '{viewName}'..");

                    using (var session = DBService.GetSession())
                    {
                        // The inner joins keep only notifications whose template, trigger, event
                        // and rule rows all exist. The WHERE clause keeps only template rows
                        // flagged as the latest version. Placeholder {0} is the view name, and {1}
                        // to {5} are the five table names, in the order they are passed to
                        // FormatWith.
                        string query = @"CREATE OR REPLACE VIEW {0} AS SELECT {1}.*,
                            {2}.name, {2}.notification_control_type, {3}.trigger_name, {4}.attribute_id, {5}.report_id from {1}
                            inner join {2} on {1}.template_id = {2}.profile_id
                            inner join {3} on {1}.trigger_id = {3}.triggerid
                            inner join {4} on {3}.event_id = {4}.eventid
                            inner join {5} on {4}.rule_id = {5}.ruleid
                            WHERE {2}.is_latest_version = true".FormatWith(
                            viewName,
                            "productcore_template_notification",
                            "productcore_notifier_template",
                            "productcore_notification_trigger",
                            "productcore_notification_event",
                            "productcore_notification_rule");

                        // Runs the DDL as a raw SQL statement inside a session that is disposed
                        // when the using block ends; the affected-row result is discarded.
                        session.CreateSQLQuery(query).ExecuteUpdate();
                    }
                }

                // Reached both after creating the view and when an existing view was kept, so true
                // does not tell which of the two happened.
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
