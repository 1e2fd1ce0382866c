/*
 * Records which service ids a configuration profile belongs to and saves those links through
 * DBService. It also keeps an in-memory index, but only for the management-profile type, grouped
 * by profile id. InitializeCache rebuilds that index from the database and has to run before
 * GetManagementProfileMaps is read. Put and CreateConfigurationProfileRequest add links, and
 * Delete removes a profile's links from both the index and the database. The other static methods
 * tag or filter scheduled reports, alert policies and alerts by the single product id in the
 * current MicroserviceContext. A second class maps the entity to a table keyed by three columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Alerting;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Scheduler;
using Zalmevan.ProductCore.Persistence;

using NHibernate.Criterion;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    public class ConfigurationProfileServiceIdMap : IMicroserviceId
    {
        /// <summary>
        /// Shared static index: profile type, then profile id, then the links. Put only ever adds
        /// ManagementProfile entries, and InitializeCache replaces the whole structure.
        /// </summary>
        public static Dictionary<ConfigurationProfileType, Dictionary<int, List<ConfigurationProfileServiceIdMap>>> managementProfileTypeCache = new Dictionary<ConfigurationProfileType, Dictionary<int, List<ConfigurationProfileServiceIdMap>>>();

        public virtual int ServiceId { get; set; }

        public virtual int ManagementProfileType { get; set; }

        public virtual int ManagementProfileId { get; set; }

        public virtual bool isDefaultRole { get; set; }

        public virtual bool isConfigFromXls { get; set; }

        public virtual string RoleName { get; set; }

        /// <summary>
        /// Identity is the same three fields that form the composite id in the mapping below, so
        /// role flags and RoleName play no part. A non-map argument falls back to object reference
        /// equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is ConfigurationProfileServiceIdMap info)
            {
                return ServiceId == info.ServiceId &&
                       ManagementProfileId == info.ManagementProfileId &&
                       ManagementProfileType == info.ManagementProfileType;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields as Equals, so equal maps hash alike. For example,
            // service 3, profile 12, type 1 hashes "3|12|1". The separator keeps service 1 with
            // profile 23 distinct from service 12 with profile 3.
            return $"{ServiceId}|{ManagementProfileId}|{ManagementProfileType}".GetHashCode();
        }

        public static void InitializeCache()
        {
            // Starting from an empty dictionary drops entries from any earlier load. Passing false
            // at the Put call avoids writing back rows that were just read.
            managementProfileTypeCache = new Dictionary<ConfigurationProfileType, Dictionary<int, List<ConfigurationProfileServiceIdMap>>>();
            // Only ManagementProfile rows are read, because those are the only rows Put indexes.
            foreach (var placementToProducts in DBService.FetchDatabaseItems<ConfigurationProfileServiceIdMap>(Restrictions.Eq(nameof(ManagementProfileType), (int)ConfigurationProfileType.ManagementProfile)))
            {
                Put(placementToProducts, false);
            }
        }

        public static void CreateConfigurationProfileRequest(ConfigurationProfileInfo profileInfo)
        {
            // With no context set, nothing is recorded for the profile.
            if (MicroserviceContext.GetCurrentContext().IsSet)
            {
                // Creates one link per product id in the context. RoleName and isConfigFromXls
                // keep their defaults.
                foreach (var sid in MicroserviceContext.GetCurrentContext().productIds)
                {
                    var mp = new ConfigurationProfileServiceIdMap
                    {
                        ServiceId = sid,
                        ManagementProfileType = profileInfo.profileType,
                        ManagementProfileId = profileInfo.profileId,
                        isDefaultRole = profileInfo.isDefault
                    };

                    Put(mp, true);
                }
            }
        }

        public static void Put(ConfigurationProfileServiceIdMap map, bool persist = true)
        {
            // Other profile types skip the index and are only persisted. Adding the same link
            // twice gives two list entries, because List.Add does not remove duplicates.
            if (map.ManagementProfileType == (int)ConfigurationProfileType.ManagementProfile)
            {
                //special case to track mapping
                if (!managementProfileTypeCache.ContainsKey((ConfigurationProfileType)map.ManagementProfileType))
                    managementProfileTypeCache[(ConfigurationProfileType)map.ManagementProfileType] = new Dictionary<int, List<ConfigurationProfileServiceIdMap>>();

                if (!managementProfileTypeCache[(ConfigurationProfileType)map.ManagementProfileType].ContainsKey(map.ManagementProfileId))
                    managementProfileTypeCache[(ConfigurationProfileType)map.ManagementProfileType][map.ManagementProfileId] = new List<ConfigurationProfileServiceIdMap>();

                managementProfileTypeCache[(ConfigurationProfileType)map.ManagementProfileType][map.ManagementProfileId].Add(map);
            }

            // InitializeCache passes false here, since its rows already come from the database.
            if (persist)
                DBService.TryInsertOrUpdate(map);
        }

        public static void Delete(int profileType, int profileId)
        {
            // Drops every cached link for the profile id, then deletes the matching rows for all
            // service ids.
            if (managementProfileTypeCache.ContainsKey((ConfigurationProfileType)profileType))
                managementProfileTypeCache[(ConfigurationProfileType)profileType].Remove(profileId);

            DBService.DeleteDatabaseItems<ConfigurationProfileServiceIdMap>(Restrictions.And(Restrictions.Eq(nameof(ManagementProfileType), profileType), Restrictions.Eq(nameof(ManagementProfileId), profileId)));
        }

        public static Dictionary<int, List<ConfigurationProfileServiceIdMap>> GetManagementProfileMaps()
        {
            // Throws KeyNotFoundException unless at least one management-profile link has been
            // indexed since the last InitializeCache. The dictionary returned is the live cache,
            // so changes made by callers change the index.
            return managementProfileTypeCache[ConfigurationProfileType.ManagementProfile];
        }

        #region Scheduled reports

        public static void CreateScheduledReportRequest(ScheduledReportInfo scheduledReportInfo)
        {
            var context = MicroserviceContext.GetCurrentContext();
            // With exactly one product id, the report is tagged with that id. With several ids,
            // the method logs and throws. With no ids, the report is left untagged.
            if (context.IsSet && context.productIds.Count == 1)
            {
                scheduledReportInfo.addedFromPortal = context.productIds[0];
            }
            else if (context.productIds.Count > 1)
            {
                Log.Error("Scheduled report creation should not done during multiple product portal impersonation");
                throw new NotSupportedException("Scheduled report creation should not done during multiple product portal impersonation");
            }
        }

        public static void ListScheduledReportsRequest(ref List<ScheduledReportInfo> schedules)
        {
            var context = MicroserviceContext.GetCurrentContext();
            if (context.IsSet && context.productIds.Count == 1)
            {
                // Replaces the caller's list with only the schedules added from this portal. With
                // several ids the caller gets an empty list instead of an exception.
                schedules = schedules.Where(x => x.addedFromPortal == context.productIds[0]).ToList();
            }
            else if (context.productIds.Count > 1)
            {
                Log.Error("Scheduled report listing operation should not done during multiple product portal impersonation");
                schedules = new List<ScheduledReportInfo>();
            }
        }

        #endregion

        internal static void CreateAlertPolicyRequest(AlertPolicy alertPolicy)
        {
            var context = MicroserviceContext.GetCurrentContext();
            // Follows the same rule as scheduled reports: one id tags the policy, several ids
            // throw, no ids leave the policy unchanged.
            if (context.IsSet && context.productIds.Count == 1)
            {
                alertPolicy.addedFromPortal = context.productIds[0];
            }
            else if (context.productIds.Count > 1)
            {
                Log.Error("AlertPolicy create operation should not done during multiple product portal impersonation");
                throw new NotSupportedException("AlertPolicy create operation should not done during multiple product portal impersonation");
            }
        }

        internal static void AlertPoliciesFetchRequest(Conjunction criteria)
        {
            var context = MicroserviceContext.GetCurrentContext();
            // Adds a portal filter only for a single product id. Otherwise the criteria are left
            // as they are, so every policy matches.
            if (context.IsSet && context.productIds.Count == 1)
            {
                criteria.Add(Restrictions.Eq(nameof(AlertPolicy.addedFromPortal), context.productIds[0]));
            }
        }

        internal static void ListAlertRequest(NHibernate.ICriteria criteria)
        {
            var context = MicroserviceContext.GetCurrentContext();
            // Filters alerts by policyPortalId using the same single-product rule.
            if (context.IsSet && context.productIds.Count == 1)
            {
                criteria.Add(Restrictions.Eq(nameof(Essentials.Alerting.Alerts.policyPortalId), context.productIds[0]));
            }
        }

        internal static ConfigurationProfileServiceIdMap GetProductIdForCPI(int profileType, int profileId)
        {
            // Runs the query inside the DelegationContext.App scope, which is disposed on exit.
            // Only the first row matching type and id is returned, even if several service ids are
            // linked to that profile.
            using (DelegationContext.App)
            {
                var conjunction = new Conjunction();
                conjunction.Add(Restrictions.Eq("ManagementProfileType", profileType));
                conjunction.Add(Restrictions.Eq("ManagementProfileId", profileId));
                return DBService.FetchDatabaseFirstItem<ConfigurationProfileServiceIdMap>(conjunction);
            }
        }
    }
}

namespace Zalmevan.ProductCore.MicroserviceManagement.Data
{
    /// <summary>
    /// The composite id is ServiceId, ManagementProfileType and ManagementProfileId. Only the two
    /// flags are mapped as extra columns, so RoleName is not stored.
    /// </summary>
    public class ConfigurationProfileServiceIdMapMap : ClassMapping<ConfigurationProfileServiceIdMap>
    {
        /// <summary>
        /// Built from the shared table prefix plus the class name converted by
        /// CamelCaseToUnderscroreCase.
        /// </summary>
        public static string tableName = MicroserviceConstants.tablePrefix + "ConfigurationProfileServiceIdMap".CamelCaseToUnderscroreCase();

        public ConfigurationProfileServiceIdMapMap()
        {
            Table(tableName);

            ComposedId(map =>
            {
                map.Property(x => x.ServiceId);
                map.Property(x => x.ManagementProfileType);
                map.Property(x => x.ManagementProfileId);
            });

            Property(x => x.isDefaultRole);
            Property(x => x.isConfigFromXls);
        }
    }
}
