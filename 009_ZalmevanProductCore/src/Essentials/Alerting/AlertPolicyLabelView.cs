/*
 * Maps a read-only database view onto an NHibernate entity; the view joins alert policies, their
 * notification counts per generated date and the labels linked to them. AlertPolicyLabelView holds
 * one row of that view. AlertPolicyLabelViewMap binds the entity to the view named in viewName and
 * uses policy id, label id and generated date as a composite key. CreateView builds or replaces
 * the view with raw SQL. The mapping turns off NHibernate schema actions, so the view must already
 * exist, for example through CreateView, before queries against this entity can run.
 */
using System;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Newtonsoft.Json;
using Zalmevan.Common;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// One view row combines a policy's notification count for one generated date, the policy's own
    /// columns and one label linked to that policy.
    /// </summary>
    public class AlertPolicyLabelView
    {
        /// <summary>
        /// Members are virtual because NHibernate needs to override them when it builds proxies for
        /// the entity.
        /// </summary>
        public virtual long policyId { get; set; }
        public virtual DateTime generatedDate { get; set; }
        public virtual int count { get; set; }
        public virtual bool isLimitReached { get; set; }
        public virtual int configuredDailyLimit { get; set; }
        /// <summary>
        /// Filled from the id mapper's profile_id column, which the view renames to alert_label_id.
        /// </summary>
        public virtual long alertLabelId { get; set; }
        public virtual string name { get; set; }
        public virtual bool isTemporary { get; set; }
        public virtual DateTime createdDate { get; set; }
        public virtual DateTime modifiedDate { get; set; }
        public virtual string description { get; set; }
        public virtual long addedBy { get; set; }
        public virtual string dynamicScope { get; set; }
        public virtual int filterDetailsVersionId { get; set; }
        public virtual int status { get; set; }
        public virtual int onHoldReason { get; set; }
        public virtual int templateId { get; set; }
        public virtual int versionId { get; set; }
        public virtual DateTime recentExecution { get; set; }
        public virtual DateTime lastTriggeredTime { get; set; }
        public virtual DateTime lastCheckedTime { get; set; }
        public virtual int severity { get; set; }
        public virtual int accuracyMinutes { get; set; }
        public virtual bool includeAttachments { get; set; }
        public virtual int alertSettingsType { get; set; }
        public virtual int reportId { get; set; }
        public virtual bool isInternal { get; set; }
        public virtual int addedFromPortal { get; set; }
        /// <summary>
        /// Holds the label's display_name; name above is the policy's name.
        /// </summary>
        public virtual string labelName { get; set; }
        public virtual bool isDefault { get; set; }
        /// <summary>
        /// NHibernate needs composite-id entities to override Equals and GetHashCode; equality here
        /// uses only the three key fields, so two rows with the same key are equal even if their
        /// other columns differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            var obj1 = (AlertPolicyLabelView)obj;
            if (obj1.policyId == policyId && obj1.alertLabelId == alertLabelId && obj1.generatedDate == generatedDate)
                return true;
            else return false;
        }
        /// <summary>
        /// Hashes the same three key fields joined with "|", for example "5|7|" plus the date text,
        /// so equal objects give equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return (policyId.ToString() + "|" + alertLabelId.ToString() + "|" + generatedDate.ToString()).GetHashCode();
        }

    }
    public class AlertPolicyLabelViewMap : ClassMapping<AlertPolicyLabelView>
    {
        /// <summary>
        /// Both Table() and CreateView's SQL use this name, so changing it renames the mapped view
        /// and the created view together.
        /// </summary>
        public static string viewName = "alert_policy_label_view"; 
        public AlertPolicyLabelViewMap()
        {
            Table(viewName);
            // Keeps schema export and update from creating or altering an object with this name,
            // because it is a view and not a table.
            SchemaAction(NHibernate.Mapping.ByCode.SchemaAction.None);
            // No single column is unique, so these three columns together identify a row.
            ComposedId(map =>
            {
                map.Property(x => x.policyId);
                map.Property(x => x.alertLabelId);
                map.Property(x => x.generatedDate);
            });
            Property(x => x.count);
            Property(x => x.isLimitReached);
            Property(x => x.configuredDailyLimit);
            Property(x => x.isTemporary);
            Property(x => x.name);
            Property(x => x.description);
            Property(x => x.createdDate);
            Property(x => x.modifiedDate);
            Property(x => x.addedBy);
            Property(x => x.dynamicScope);
            Property(x => x.filterDetailsVersionId);
            Property(x => x.status);
            Property(x => x.onHoldReason);
            Property(x => x.recentExecution);
            Property(x => x.lastTriggeredTime);
            Property(x => x.lastCheckedTime);
            Property(x => x.severity);
            Property(x => x.alertSettingsType);
            Property(x => x.reportId);
            Property(x => x.templateId);
            Property(x => x.isInternal);
            Property(x => x.versionId);
            Property(x => x.addedFromPortal);
            Property(x => x.labelName);
            Property(x => x.isDefault);
        }

        /// <summary>
        /// Returns true once the DDL runs; any exception is logged and turned into false, so
        /// callers learn of failure only from the return value.
        /// </summary>
        public static bool CreateView()
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    // All joins are inner, so a policy appears only if it has count rows and a
                    // label match on both profile_id and barrier_id; a policy with 2 labels and 3
                    // count dates yields 6 rows.
                    var sql = @"CREATE OR REPLACE VIEW {0} AS SELECT 
    productcore_alert_notification_count.policy_id,
    productcore_alert_notification_count.generated_date,
    productcore_alert_notification_count.count,
    productcore_alert_notification_count.is_limit_reached,
    productcore_alert_notification_count.configured_daily_limit,
    label_alertpolicy_objectusage_idmapper.profile_id as alert_label_id,
    productcore_alert_policy.is_temporary,
    productcore_alert_policy.name,
    productcore_alert_policy.description,
    productcore_alert_policy.created_date,
    productcore_alert_policy.modified_date,
    productcore_alert_policy.added_by,
    productcore_alert_policy.dynamic_scope,
    productcore_alert_policy.filter_details_version_id,
    productcore_alert_policy.status,
    productcore_alert_policy.on_hold_reason,
    productcore_alert_policy.recent_execution,
    productcore_alert_policy.last_triggered_time,
    productcore_alert_policy.last_checked_time,
    productcore_alert_policy.severity,
    productcore_alert_policy.alert_settings_type,
    productcore_alert_policy.report_id,
    productcore_alert_policy.template_id,
    productcore_alert_policy.is_internal, 
    productcore_alert_policy.version_id,
    productcore_alert_policy.added_from_portal,
    productcore_label.display_name as label_name,
    productcore_label.is_default as is_default

    FROM productcore_alert_policy
     JOIN productcore_alert_notification_count ON productcore_alert_policy.id = productcore_alert_notification_count.policy_id
     JOIN label_alertpolicy_objectusage_idmapper on label_alertpolicy_objectusage_idmapper.id = productcore_alert_policy.id
     JOIN productcore_label on label_alertpolicy_objectusage_idmapper.profile_id = productcore_label.profile_id and label_alertpolicy_objectusage_idmapper.barrier_id = productcore_label.barrier_id;"
                    .FormatWith(viewName);
                    // ExecuteUpdate runs the DDL statement directly; no entity is loaded or saved.
                    session.CreateSQLQuery(sql).ExecuteUpdate();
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
