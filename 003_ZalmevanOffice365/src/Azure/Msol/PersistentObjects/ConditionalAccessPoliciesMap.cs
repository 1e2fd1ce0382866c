/*
 * Maps the ConditionalAccessPolicies entity to a database table using NHibernate's by-code
 * mapping, and provides a one-time helper that adds an index on the lowercased display name. The
 * table name is built once in a static field and shared by the mapping and the index helper, so
 * both always refer to the same table. Each row is keyed by tenant, partition and policy id
 * together. Scalar flags, codes and counts use default column types. Lists, serialized data and
 * rule text are all given length 4001.
 */
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    public class ConditionalAccessPoliciesMap: ClassMapping<ConditionalAccessPolicies>
    {
        /// <summary>
        /// Combines ReportsAPI.tablePrefix with the entity type name passed through
        /// CamelCaseToUnderscroreCase. createIndex also reads this field, so reassigning it after
        /// the mapping is built would point the index at a different table from the one the entity
        /// is stored in.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + typeof(ConditionalAccessPolicies).Name.CamelCaseToUnderscroreCase();

        public ConditionalAccessPoliciesMap() 
        {
            Table(tableName);
            // No single column is unique. The same policy id can be stored under several tenant
            // and partition pairs, and only the three values together identify a row.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.id);
            });
            
            Property(x => x.displayName);
            Property(x => x.createdDateTime);
            Property(x => x.modifiedDateTime);
            Property(x => x.stateCode);
            // Length 4001 is one more than 4000 and is used for every free-length value in this
            // map, such as lists, serialized data and rule text. Plain counts and flags keep the
            // default column length.
            Property(x => x.clientApplications, mapping => mapping.Length(4001));
            Property(x => x.userRiskLevelCode);
            Property(x => x.signInRiskLevelCode);
            Property(x => x.userInsiderRiskLevelCode);
            Property(x => x.clientAppTypesCode);

            // Each platform, location and device area stores its include and exclude sides as
            // separate flag and count columns, next to a combined count such as platformsCount.
            // These values are only copied into columns here and are not computed in this map.
            Property(x => x.includePlatformsCount);
            Property(x => x.includePlatformFlags);
            Property(x => x.excludePlatformsCount);
            Property(x => x.excludePlatformFlags);
            Property(x => x.platformsCount);
            Property(x => x.includeLocationFlag);
            Property(x => x.includeLocationsList, mapping => mapping.Length(4001));
            Property(x => x.includeLocationsCount);
            Property(x => x.excludeLocationFlag);
            Property(x => x.excludeLocationsList, mapping => mapping.Length(4001));
            Property(x => x.excludeLocationsCount);
            Property(x => x.locationsCount);

            // Device state data and the device rule columns below use the long length because
            // their content has no fixed upper size.
            Property(x => x.T_deviceStates, mapping => mapping.Length(4001));
            Property(x => x.includeDeviceStatesFlag);
            Property(x => x.excludeDeviceStatesFlag);
            Property(x => x.includeDevicesStatesCount);
            Property(x => x.excludeDevicesStatesCount);
            Property(x => x.includeDevicesFlag);
            Property(x => x.excludeDevicesFlag);
            Property(x => x.deviceStatesCount);
            Property(x => x.devicesCount);
            Property(x => x.includeDevicesCount);
            Property(x => x.excludeDevicesCount);
            Property(x => x.includeDeviceRule, mapping => mapping.Length(4001));
            Property(x => x.excludeDeviceRule, mapping => mapping.Length(4001));

            //Application Inclusion
            Property(x => x.includeApplicationsList, mapping => mapping.Length(4001));
            Property(x => x.includeApplicationsCount);
            Property(x => x.T_includeApplicationsData, mapping => mapping.Length(4001));

            Property(x => x.excludeApplicationsList, mapping => mapping.Length(4001));
            Property(x => x.excludeApplicationsCount);
            Property(x => x.T_excludeApplicationsData, mapping => mapping.Length(4001));

            // Applications selected by filter are stored as their own long text columns, apart
            // from the explicit include and exclude lists above.
            Property(x => x.includedApplicationsbyFilter, mapping => mapping.Length(4001));
            Property(x => x.excludedApplicationbyFilter, mapping => mapping.Length(4001));
            Property(x => x.applicationsCount);

            //UserActions Inclusion
            Property(x => x.includeUserActionsList, mapping => mapping.Length(4001));

            //Guest Inclusion
            Property(x => x.IncludeGuestUserTypeFlag);
            Property(x => x.ExcludeGuestUserTypeFlag);
            Property(x => x.IncludeGuestCount);
            Property(x => x.ExcludeGuestCount);
            Property(x => x.GuestCount);
            // Included and excluded tenant ids for guests are held as one long text value each,
            // not as separate rows.
            Property(x => x.IncludedTenantId, mapping => mapping.Length(4001));
            Property(x => x.ExcludedTenantId, mapping => mapping.Length(4001));

            Property(x => x.includeGroupsList, mapping => mapping.Length(4001));
            Property(x => x.includeGroupsCount);
            Property(x => x.T_includeGroupsData, mapping => mapping.Length(4001));
            Property(x => x.groupsCount);

            Property(x => x.includeRolesList, mapping => mapping.Length(4001));
            Property(x => x.includeRolesCount);
            Property(x => x.T_includeRolesData, mapping => mapping.Length(4001));
            Property(x => x.rolesCount);

            Property(x => x.includeUsersList, mapping => mapping.Length(4001));
            Property(x => x.includeUsersCount);
            Property(x => x.T_includeUsersData, mapping => mapping.Length(4001));
            Property(x => x.usersCount);

            Property(x => x.excludeGroupsList, mapping => mapping.Length(4001));
            Property(x => x.excludeGroupsCount);
            Property(x => x.T_excludeGroupsData, mapping => mapping.Length(4001));
            
            Property(x => x.excludeRolesList, mapping => mapping.Length(4001));
            Property(x => x.excludeRolesCount);
            Property(x => x.T_excludeRolesData, mapping => mapping.Length(4001));
            
            Property(x => x.excludeUsersList, mapping => mapping.Length(4001));
            Property(x => x.excludeUsersCount);
            Property(x => x.T_excludeUsersData, mapping => mapping.Length(4001));

            // Service principal data follows the same pattern as users, groups and roles: a long
            // data column paired with a count.
            Property(x => x.T_includeServicePrincipalData, mapping => mapping.Length(4001));
            Property(x => x.includeServicePrincipalCount);
            Property(x => x.T_excludeServicePrincipalData, mapping => mapping.Length(4001));
            Property(x => x.excludeServicePrincipalCount);

            Property(x => x.accessStateCode);
            Property(x => x.grantControlsOperator);
            Property(x => x.grantControlsBuiltInControlsCode);
            Property(x => x.grantControlsCustomAuthenticationFactors, mapping => mapping.Length(4001));
            Property(x => x.AllowedCombinations, mapping => mapping.Length(4001));
            Property(x => x.PolicyType);
            Property(x => x.DisplayNameOfAuthStrength);
            Property(x => x.RequirementsSatisfied);
            Property(x => x.grantControlsTermsOfUse, mapping => mapping.Length(4001));

            // Stores the condition block as JSON text together with a flag and a count column.
            // Because of the long length, a large condition set still fits in one row.
            Property(x => x.T_ConditionAsJson, mapping => mapping.Length(4001));
            Property(x => x.hasConditionOn);
            Property(x => x.T_conditionalCount, mapping => mapping.Length(4001));
            Property(x => x.conditionalFlag);

            Property(x => x.sessionControlFlags);
            Property(x => x.sessionControlsApplicationEnforcedRestrictions);
            Property(x => x.sessionControlsSignInFrequency, mapping => mapping.Length(4001));
            Property(x => x.sessionControlsPersistentBrowser);
            Property(x => x.sessionControlsCloudAppSecurity);

            Property(x => x.authenticationFlow);
            Property(x => x.authenticationContext);
        }

        /// <summary>
        /// Returns true at once when the tracker named "DBIndex_ConditionalAccessPolicies" reports
        /// no pending task, so calls after the work has been recorded do nothing. Otherwise it runs
        /// the index creation through the tracker and returns the result.
        /// </summary>
        public static bool createIndex()
        {
            // Starts as true and is combined with &= so that any failed Execute leaves the method
            // returning false.
            bool indexCreationSucceeded = true;
            var indexTracker = new BatchExecutionTracker("DBIndex_ConditionalAccessPolicies");
            if (!indexTracker.HasAnyPendingTask()) return true;
            // Builds the expression "lower(" + underscore form of displayName + ")" and uses
            // tableName + "_lower_display_name" as the index name. An index on the lowercased
            // value serves lookups that compare display names case-insensitively.
            indexCreationSucceeded &= indexTracker.Execute(tableName + "_lower_display_name", () => DBService.CreateIndex(tableName, new List<string> { ("lower(" + StringUtil.CamelCaseToUnderscroreCase("displayName") + ")") }, tableName + "_lower_display_name", false));
            // Done is reached even when Execute reported failure. The failure is passed back to
            // the caller only through the returned value.
            indexTracker.Done();
            return indexCreationSucceeded;
        }
    }
}
