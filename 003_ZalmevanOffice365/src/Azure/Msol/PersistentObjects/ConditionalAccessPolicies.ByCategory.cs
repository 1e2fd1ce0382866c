/*
 * Flattens a conditional access policy into report rows that NHibernate persists to one table. The
 * small property-bag classes hold a policy's conditions, grant controls and session controls as
 * lists, strings and nested objects. ConditionalAccessPoliciesByCategory is one row: setAttributes
 * copies the policy-level values from a ConditionalAccessPolicies object, then resolves one
 * targeted item into a Guid and a display name. ConditionalAccessPoliciesByCategoryMap maps the
 * row onto a seven-column composite key. Its createIndex adds an index on the lower-cased policy
 * name through a batch tracker.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.Office365.Configurations;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Zalmevan.Office365.Operations.Sync;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Essentials.Tracking;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using Microsoft.Graph.Models.ODataErrors;
using NHibernate;
using System;
using System.Collections.Generic;
using Microsoft.Graph.Models;
using Application = Microsoft.Graph.Models.Application;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    /// <summary>
    /// Lists the applications and user actions a policy targets as identifier strings;
    /// applicationFilter carries a separate mode-and-rule pair.
    /// </summary>
    public class Applications
    {
        public List<string> includeApplications { get; set; }
        public List<string> excludeApplications { get; set; }
        public List<string> includeUserActions { get; set; }
        public string[] includeAuthenticationContextClassReferences { get; set; }
        public Applicationfilter applicationFilter { get; set; }

    }

    public class Applicationfilter
    {
        public FilterMode mode { get; set; }
        public string rule { get; set; }
        public Applicationfilter()
        {

        }
    }

    /// <summary>
    /// Splits users, groups and roles into include and exclude lists, with guest or external users
    /// as their own nested objects.
    /// </summary>
    public class Users
    {
        public List<string> includeUsers { get; set; }
        public List<string> excludeUsers { get; set; }
        public List<string> includeGroups { get; set; }
        public List<string> excludeGroups { get; set; }
        public List<string> includeRoles { get; set; }
        public List<string> excludeRoles { get; set; }
        public GuestsOrExternalUsers includeGuestsOrExternalUsers { get; set; }
        public GuestsOrExternalUsers excludeGuestsOrExternalUsers { get; set; }
        public Users()
        {

        }


    }



    /// <summary>
    /// The user types are kept as a single string; externalTenants narrows which tenants those
    /// guests come from.
    /// </summary>
    public class GuestsOrExternalUsers
    {
        public string guestOrExternalUserTypes { get; set; }
        public ExternalTenants externalTenants { get; set; }

        public GuestsOrExternalUsers()
        {

        }
    }
    public class ExternalTenants
    {
        public string membershipKind { get; set; }
        public string[] members { get; set; }


        public ExternalTenants()
        {

        }
    }



    public class Platforms
    {
        public List<string> includePlatforms { get; set; }
        public List<string> excludePlatforms { get; set; }
        public Platforms()
        {

        }
    }

    public class Locations
    {
        public List<string> includeLocations { get; set; }
        public List<string> excludeLocations { get; set; }
        public Locations()
        {

        }
    }

    /// <summary>
    /// Targets devices by state lists, device lists and an optional mode-and-rule filter.
    /// </summary>
    public class Devices
    {
        public List<string> includeDeviceStates { get; set; }
        public List<string> excludeDeviceStates { get; set; }
        public List<string> includeDevices { get; set; }
        public List<string> excludeDevices { get; set; }
        public DeviceFilter deviceFilter { get; set; }
        public Devices()
        {

        }


    }

    public class DeviceFilter
    {
        public FilterMode mode { get; set; }
        public string rule { get; set; }
        public DeviceFilter()
        {

        }
    }

    /// <summary>
    /// Aggregates every condition block of a policy; deviceStates is typed as object, so it accepts
    /// whatever shape is assigned to it.
    /// </summary>
    public class Conditions
    {
        public List<string> userRiskLevels { get; set; }
        public List<string> signInRiskLevels { get; set; }
        public ConditionalAccessInsiderRiskLevels insiderRiskLevels { get; set; }
        public List<string> clientAppTypes { get; set; }
        public ClientApplications clientApplications { get; set; }
        public Object deviceStates { get; set; }
        public Applications applications { get; set; }
        public Users users { get; set; }
        public Platforms platforms { get; set; }
        public Locations locations { get; set; }
        public Devices devices { get; set; }
        public AuthenticationFlows authenticationFlows { get; set; }
        public Conditions()
        {

        }


    }

    public class AuthenticationFlows
    {
        public string transferMethods { get; set; }
        public AuthenticationFlows()
        {

        }
    }
    
    
    public class ClientApplications
    {
        public List<string> includeServicePrincipals { get; set; }
        public List<string> excludeServicePrincipals { get; set; }
        public ClientApplications()
        {

        }
    }

    /// <summary>
    /// Keeps the built-in controls both as a string list and as a numeric builtInControlsCode; the
    /// numeric form is the one the report row copies.
    /// </summary>
    public class GrantControls
    {

        public string Operator { get; set; }
        public List<string> builtInControls { get; set; }
        public List<object> customAuthenticationFactors{ get; set; }
        public List<object> termsOfUse { get; set;}

        public long builtInControlsCode { get; set; }
        public AuthenticationStrength authenticationStrength { get; set; }

        public GrantControls()
        {

        }
    }

    public class AuthenticationStrength
    {
        public string displayName { get; set; }
        public List<AuthStrengthCombinations> allowedCombinations { get; set; }
        public string policyType { get; set; }
        public AuthenticationStrengthRequirements requirementsSatisfied { get; set; }

    }

    public class PersistentBrowser
    {
        public string mode { get; set; }
        public bool isEnabled { get; set; }
    }
    

    public class CloudAppSecurity
    {
        public string cloudAppSecurityType { get; set; }
        public bool isEnabled { get; set; }
    }

    public class SignInFrequency
    {
        public int value { get; set; }
        public string type { get; set; }
        public bool isEnabled { get; set; }
    }
    /// <summary>
    /// Groups the per-session restrictions; T_cloudAppSecurity is a plain string alongside the
    /// typed cloudAppSecurity object.
    /// </summary>
    public class SessionControls
    {
        public ApplicationEnforcedRestrictions applicationEnforcedRestrictions { get; set; }
        public PersistentBrowser persistentBrowser { get; set; }
        public CloudAppSecurity cloudAppSecurity { get; set; }
        public String T_cloudAppSecurity { get; set; }
        public SignInFrequency signInFrequency { get; set; }
        public bool disableResilienceDefaults { get; set; }
    }

    public class ApplicationEnforcedRestrictions
    {
        public bool? isEnabled { get; set; }
    }
    /// <summary>
    /// One report row per policy and targeted item, such as a single included user or excluded
    /// role. Several rows therefore share one policyId and differ in includeExcludeFlag,
    /// conditionalEntity, dataGuid or dataDisplayName.
    /// </summary>
    public class ConditionalAccessPoliciesByCategory : ReportsAPI, IPartitionRecord
    {
        /// <summary>
        /// The SubPartitionId attribute marks tenantId as the sub-partition value, and tenantId is
        /// also the first column of the composite key.
        /// </summary>
        [SubPartitionId] public virtual int tenantId { get; set; }
        public virtual long partitionId { get; set; }
        public virtual Guid policyId { get; set; }
        public virtual string policyName { get; set; }
        public virtual int includeExcludeFlag { get; set; }
        /// <summary>
        /// Stored as a long, but setAttributes fills it through Convert.ToInt32, so values are
        /// limited to the Int32 range.
        /// </summary>
        public virtual long conditionalEntity { get; set; }
        public virtual Guid dataGuid { get; set; }
        public virtual string dataDisplayName { get; set; }
        public virtual bool allFlag { get; set; }
        public virtual long policyGrantControlsBuiltInControlCode { get; set; }

        public virtual int policySessionControlsFlag { get; set; }
        public virtual int policyState { get; set; }

        public virtual long allowedCombinations { get; set; }
        public virtual string ReqSatisfied { get; set; }
        public virtual string externalTenantId { get; set; }

        public virtual string AuthStrengthName { get; set; }


        /// <summary>
        /// Matches all the composite key fields, including dataDisplayName, which the mapping includes in
        /// the key; changing one side without the other makes NHibernate identity and equality
        /// disagree. A non-matching type throws InvalidCastException rather than returning false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var testObj = (ConditionalAccessPoliciesByCategory)obj;
            // When obj is null the cast succeeds, testObj?.tenantId is null, and the first
            // comparison fails, so the method returns false.
            if (tenantId == testObj?.tenantId && partitionId == testObj.partitionId &&
                policyId == testObj.policyId && includeExcludeFlag == testObj.includeExcludeFlag &&
                conditionalEntity == testObj.conditionalEntity && dataGuid == testObj.dataGuid &&
                dataDisplayName == testObj.dataDisplayName)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Concatenates the same seven fields that Equals compares, so equal rows produce the same
        /// string and the same hash; a null dataDisplayName adds nothing to the string.
        /// </summary>
        public override int GetHashCode()
        {
            return (tenantId.ToString() + partitionId + policyId + includeExcludeFlag + conditionalEntity +
                    dataGuid + dataDisplayName).GetHashCode();
        }

        /// <summary>
        /// Fills this row and returns it for chaining. conditionalAttribute picks where the display
        /// name comes from, while conditionalentity is the value stored. DataGuid may be a Guid
        /// string, one of the keywords "All", "AllTrusted", "all" or "GuestsOrExternalUsers", or
        /// any other text. Only FormatException is caught, so a failing UPN, role or application
        /// lookup propagates to the caller.
        /// </summary>
        public virtual ConditionalAccessPoliciesByCategory setAttributes(ConditionalAccessPolicies conditionalAccessPolicies, Enum conditionalAttribute, string DataGuid, int IncludeExcludeFlag, Enum conditionalentity)
        {
            tenantId = conditionalAccessPolicies.TenantId;
            policyId = conditionalAccessPolicies.id;
            policyName = conditionalAccessPolicies.displayName;
            includeExcludeFlag = IncludeExcludeFlag;
            // Enum values arrive boxed as Enum, so Convert.ToInt32 extracts the underlying number;
            // a later step may overwrite it for the guest keyword.
            conditionalEntity = Convert.ToInt32(conditionalentity);
            policyState = conditionalAccessPolicies.stateCode;
            allowedCombinations = conditionalAccessPolicies.AllowedCombinations;
            ReqSatisfied = conditionalAccessPolicies.RequirementsSatisfied;
            AuthStrengthName = conditionalAccessPolicies.DisplayNameOfAuthStrength;
            // When both tenant ids are set the included one wins; when neither is set,
            // externalTenantId keeps its previous value.
            if ((conditionalAccessPolicies.IncludedTenantId != null || conditionalAccessPolicies.ExcludedTenantId != null))
            {
                externalTenantId = (conditionalAccessPolicies.IncludedTenantId != null)
                       ? conditionalAccessPolicies.IncludedTenantId
                : conditionalAccessPolicies.ExcludedTenantId;
            }
            // This comparison is case-sensitive, and DataGuid must not be null, or Equals throws
            // NullReferenceException.
            if (DataGuid.Equals("GuestsOrExternalUsers"))
                conditionalEntity = Convert.ToInt32(ConditionalSetEntity.GuestsOrExternalUsers);

           
            // All three spellings set allFlag; "all" and "All" both get the display name "All",
            // and only "AllTrusted" gets "All Trusted".
            if (DataGuid.EqualsAnyOf("All", "AllTrusted", "all"))
            {
                allFlag = true;

                if (DataGuid.Equals("AllTrusted")) dataDisplayName = "All Trusted";
                else dataDisplayName = "All";
            }
            // Example: DataGuid "Office365" is neither a keyword nor a Guid, so new Guid throws
            // FormatException, and the catch stores an empty Guid with "Office365" as the display
            // name.
            try
            {
                if (!allFlag)
                {
                    dataGuid = new Guid(DataGuid);
                    // The Guid is parsed before any lookup runs, so a bad string skips every
                    // lookup and lands in the catch. Users and external tenants resolve to a UPN,
                    // roles to a role name, and applications to an application name. Any other
                    // attribute uses the raw string.
                    if (Convert.ToInt32(conditionalAttribute).EqualsAnyOf((int)ConditionalSetEntity.IncludeUsers,
                            (int)ConditionalSetEntity.ExcludeUsers,
                            (int)ConditionalSetEntity.ExternalTenants,
                            (int)ConditionalSetEntity.ExternalTenantsExclude))

                        dataDisplayName = UserIdCache.getUpn(tenantId, dataGuid);
                    else if (Convert.ToInt32(conditionalAttribute).EqualsAnyOf((int)ConditionalSetEntity.IncludeRoles,
                                 (int)ConditionalSetEntity.ExcludeRoles))
                        dataDisplayName = DirectoryRoleTemplatesInfo.getRoleName(dataGuid).ToString();
                    else if (Convert.ToInt32(conditionalAttribute).EqualsAnyOf((int)ConditionalSetEntity.Applications,
                                 (int)ConditionalSetEntity.ExcludeApplications))
                        dataDisplayName = ApplicationNameCollection.Get(dataGuid);
                    else dataDisplayName = DataGuid;
                }
                else
                    dataGuid = new Guid("00000000-0000-0000-0000-000000000000");
            }
            catch (FormatException)
            {

                // Both the "All" branch and this catch store the empty Guid. Rows that are not
                // real Guids therefore differ within the key only by dataDisplayName, which holds
                // the keyword or the raw text.
                dataGuid = new Guid("00000000-0000-0000-0000-000000000000");

                dataDisplayName = DataGuid;
            }

            // "GuestsOrExternalUsers" is not a Guid, so by this point the catch has set
            // dataDisplayName to that same text; the log line shows it alongside the overridden
            // entity code.
            if (DataGuid.Equals("GuestsOrExternalUsers"))
                Log.Info($"dataDisplayName : {dataDisplayName} : {conditionalEntity}");


            // Copied last, after the item-specific logic, so every row of one policy carries the
            // same grant-control code and session-control flags.
            policyGrantControlsBuiltInControlCode = conditionalAccessPolicies.grantControlsBuiltInControlsCode;
            policySessionControlsFlag = conditionalAccessPolicies.sessionControlFlags;
            return this;
        }
        public virtual string GetTableName()
        {
            return ConditionalAccessPoliciesByCategoryMap.tableName;
        }
    }
    public class ConditionalAccessPoliciesByCategoryMap : ClassMapping<ConditionalAccessPoliciesByCategory>
    {
        /// <summary>
        /// Static and built once from the shared ReportsAPI prefix and the underscore form of the
        /// class name; GetTableName and createIndex both read it.
        /// </summary>
        public static string tableName = ReportsAPI.tablePrefix + typeof(ConditionalAccessPoliciesByCategory).Name.CamelCaseToUnderscroreCase();
        public ConditionalAccessPoliciesByCategoryMap()
        {
            Table(tableName);
            // dataDisplayName belongs to the key, so two rows with the same Guid but different
            // resolved names count as different records.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.partitionId);
                map.Property(x => x.policyId);
                map.Property(x => x.includeExcludeFlag);
                map.Property(x => x.conditionalEntity);
                map.Property(x => x.dataGuid);
                map.Property(x => x.dataDisplayName);
            });
            Property(x => x.policyName);
            Property(x => x.allFlag);
            Property(x => x.policyGrantControlsBuiltInControlCode);
            Property(x => x.policySessionControlsFlag);
            Property(x => x.policyState);
            Property(x => x.allowedCombinations, mapping => mapping.Length(4001));
            Property(x => x.ReqSatisfied);
            Property(x => x.externalTenantId);
            Property(x => x.AuthStrengthName);
        }

        /// <summary>
        /// Returns true early when the tracker reports nothing pending. Otherwise it runs the named
        /// index task, marks the tracker done and returns whether the task succeeded.
        /// </summary>
        public static bool createIndex()
        {
            var result = true;
            var tracker = new BatchExecutionTracker("DBIndex_ConditionalAccessPoliciesByCategory");
            if (!tracker.HasAnyPendingTask())
                return true;
            // The index is built on the lower(policy_name) expression, not on the bare column, so
            // it serves case-insensitive name searches; the column name is derived from the
            // property name with the same underscore conversion.
            result &= tracker.Execute(tableName + "_lower_policy_name", () => DBService.CreateIndex(tableName, new List<string>() { "lower(" + nameof(ConditionalAccessPoliciesByCategory.policyName).CamelCaseToUnderscroreCase() + ")" }, tableName + "_lower_policy_name"));
            tracker.Done();
            return result;
        }
    }
}
