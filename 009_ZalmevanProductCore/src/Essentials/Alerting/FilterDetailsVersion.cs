/*
 * Stores a versioned snapshot of an alert policy's filter configuration. Prepare flattens the
 * policy's settings type, compare mode, report, expanded dynamic scope, filters and group-by
 * attributes into scalar and JSON string columns. GetFilterDetailsVersion searches for a stored
 * row equal on every one of those columns and returns it, or inserts the prepared snapshot.
 * Identical configurations therefore share one row. Get reads back the row a policy points to
 * through its id and filterDetailsVersionId. The properties are virtual so NHibernate can proxy
 * the mapped class.
 */
using System;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Models;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation.DynamicScope;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Alerting
{
    public class FilterDetailsVersion
    {
        /// <summary>
        /// Left out of the match in GetFilterDetailsVersion; a policy refers to its snapshot by
        /// this value together with alertPolicyId.
        /// </summary>
        public virtual int versionId { get; set; }
        public virtual long alertPolicyId { get; set; }
        public virtual int alertSettingsType { get; set; }
        public virtual int compareTo { get; set; }
        public virtual int reportId { get; set; }
        public virtual string flattenedDynamicScopeString { get; set; }
        public virtual int filterId { get; set; }
        public virtual string searchStr { get; set; }
        public virtual string easyFilterForServer { get; set; }
        public virtual string unSavedFilterRules { get; set; }
        public virtual string groupByAttributes { get; set; }

        /// <summary>
        /// Returns the stored snapshot matching the policy's current configuration, inserting a new
        /// one when none matches. Returns null after logging if preparing, querying or inserting
        /// throws.
        /// </summary>
        public static FilterDetailsVersion GetFilterDetailsVersion(AlertPolicy alertPolicy)
        {
            try
            {
                using (ISession session = DBService.GetSession())
                {
                    FilterDetailsVersion prepared = Prepare(alertPolicy);
                    // Every column Prepare fills is compared, so any change in scope, filters,
                    // search text or grouping yields a new snapshot.
                    var whereClause = new Conjunction()
                                            .Add(Restrictions.Eq("alertPolicyId", prepared.alertPolicyId))
                                            .Add(Restrictions.Eq("alertSettingsType", prepared.alertSettingsType))
                                            .Add(Restrictions.Eq("compareTo", prepared.compareTo))
                                            .Add(Restrictions.Eq("reportId", prepared.reportId))
                                            .Add(Restrictions.Eq("flattenedDynamicScopeString", prepared.flattenedDynamicScopeString))
                                            .Add(Restrictions.Eq("filterId", prepared.filterId))
                                            .Add(Restrictions.Eq("searchStr", prepared.searchStr))
                                            .Add(Restrictions.Eq("easyFilterForServer", prepared.easyFilterForServer))
                                            .Add(Restrictions.Eq("unSavedFilterRules", prepared.unSavedFilterRules))
                                            .Add(Restrictions.Eq("groupByAttributes", prepared.groupByAttributes));
                    FilterDetailsVersion existingVersion = DBService.FetchDatabaseFirstItem<FilterDetailsVersion>(whereClause);

                    if (existingVersion != null)
                    {
                        return existingVersion;
                    }
                    else
                    {
                        // Only reached when no stored row matches, so identical configurations are
                        // never inserted twice by this path.
                        DBService.Insert(prepared);
                        return prepared;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Looks up the snapshot for this policy's id and its filterDetailsVersionId; returns null
        /// when none exists or the query throws.
        /// </summary>
        public static FilterDetailsVersion Get(AlertPolicy alertPolicy)
        {
            try
            {
                var whereClause = new Conjunction()
                                                .Add(Restrictions.Eq("alertPolicyId", alertPolicy.id))
                                                .Add(Restrictions.Eq("versionId", alertPolicy.filterDetailsVersionId));
                return DBService.FetchDatabaseFirstItem<FilterDetailsVersion>(whereClause);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return null;
        }

        /// <summary>
        /// Builds an unsaved snapshot from the policy. It throws NullReferenceException if
        /// alertSettings or reportDetails is null. Collections and the expanded dynamic scope are
        /// serialized to JSON strings so they can be matched with plain equality.
        /// </summary>
        public static FilterDetailsVersion Prepare(AlertPolicy alertPolicy)
        {
            FilterDetailsVersion instanceData = new FilterDetailsVersion();
            instanceData.alertPolicyId = alertPolicy.id;
            instanceData.alertSettingsType = (int)alertPolicy.alertSettings.type;
            instanceData.compareTo = (int)alertPolicy.alertSettings.alertCompareTo;
            instanceData.reportId = alertPolicy.reportDetails.reportId;
            // The scope is expanded for the policy's creator before serializing, so the stored
            // text reflects the resolved scope, not just its definition.
            instanceData.flattenedDynamicScopeString = DynamicScopeManager.GetExpandedScopeData(alertPolicy.dynamicScope, alertPolicy.addedBy).ToJsonString();
            instanceData.searchStr = alertPolicy.reportDetails.searchStr;
            instanceData.filterId = alertPolicy.reportDetails.filterId;
            instanceData.easyFilterForServer = alertPolicy.reportDetails.easyFilterForServer.ToJsonString();
            instanceData.unSavedFilterRules = alertPolicy.reportDetails.unSavedFilterRules.ToJsonString();
            instanceData.groupByAttributes = alertPolicy.alertSettings.groupByAttributes.ToJsonString();
            return instanceData;
        }

        /// <summary>
        /// Returns the stored or newly inserted snapshot from GetFilterDetailsVersion, or null if
        /// that failed.
        /// </summary>
        public static FilterDetailsVersion AddNew(AlertPolicy alertPolicy)
        {
            FilterDetailsVersion prepared = Prepare(alertPolicy);
            prepared = GetFilterDetailsVersion(alertPolicy);   // To get the autogenerated auto Id
            return prepared;
        }
    }
}
