/*
 * Flattens a conditional access policy's grant controls, session controls and conditions into
 * codes, bit masks, counts and summary text, and stores one child record for each included or
 * excluded entity. Transform works out the grant and session values first, because each later
 * condition step copies grantControlsBuiltInControlsCode and sessionControlFlags into the child
 * records it writes. Condition steps pass their lists to SetConditionalAccessPoliciesByCategory,
 * which persists the children and appends a sentence to conditionsAsJson, and then to
 * UpdateConditionalCount, which labels conditionalCount. The steps OR bits into the shared
 * conditionalFlag and hasConditionOn masks, and each Update step catches its own exceptions so a
 * failing section leaves the others running.
 */
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Azure.Msol.Data;
using Zalmevan.ProductCore.Essentials.Reporting.Util;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.MicrosoftTeam.PersistentObjects;
using Newtonsoft.Json;
using ConditionalAccessPolicyState = Zalmevan.Office365.Azure.Msol.Data.ConditionalAccessPolicyState;
using AuthenticationFlow = Zalmevan.Office365.Azure.Msol.Data.AuthenticationFlow;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects
{
    /// <summary>
    /// Report row for one policy; Equals and GetHashCode below treat the tenant, the partition and
    /// the policy id together as its identity.
    /// </summary>
    public class ConditionalAccessPolicies : ReportsAPI, IPartitionRecord
    {
        [SubPartitionId]
        public override int TenantId { get; set; }
        public override long partitionId { get; set; }
        public virtual Guid id { get; set; }
        public virtual string displayName { get; set; }
        public virtual DateTime? createdDateTime { get; set; }
        public virtual DateTime? modifiedDateTime { get; set; }
        public virtual string state { get; set; }
        /// <summary>
        /// Set by Transform from the state text, with ConditionalAccessPolicyState.Unknown passed
        /// to the parser as its default.
        /// </summary>
        public virtual int stateCode { get; set; }
        public virtual Conditions conditions { get; set; }
        public virtual int userRiskLevelCode { get; set; }
        public virtual int signInRiskLevelCode { get; set; }
        public virtual int userInsiderRiskLevelCode { get; set; }
        /// <summary>
        /// Bitwise union of one parsed ClientAppTypes value per listed client app type.
        /// </summary>
        public virtual long clientAppTypesCode { get; set; }
        public virtual string clientApplications { get; set; }
        public virtual string deviceStates { get; set; }
        /// <summary>
        /// JSON text of deviceStates, rewritten on every Transform.
        /// </summary>
        public virtual string T_deviceStates { get; set; }
        public virtual List<string> includeDeviceStatesList { get; set; }
        /// <summary>
        /// OR of the ConditionalAccessPoliciesDeviceStates value parsed from each included device
        /// state; the exclude field and both device flags below are built the same way.
        /// </summary>
        public virtual int includeDeviceStatesFlag { get; set; }
        public virtual int includeDevicesFlag { get; set; }
        public virtual List<string> excludeDeviceStatesList { get; set; }
        public virtual int excludeDeviceStatesFlag { get; set; }
        public virtual int excludeDevicesFlag { get; set; }
        /// <summary>
        /// Written from the raw include and exclude list lengths, not from the counts returned by
        /// the child-record writer.
        /// </summary>
        public virtual int deviceStatesCount { get; set; }
        public virtual int includeDevicesStatesCount { get; set; }
        public virtual int excludeDevicesStatesCount { get; set; }
        public virtual int devicesCount { get; set; }
        /// <summary>
        /// Holds the list length, or int.MaxValue when the list is the single entry "All"; it stays
        /// 0 when the list starts with "None".
        /// </summary>
        public virtual int includeDevicesCount { get; set; }
        public virtual int excludeDevicesCount { get; set; }
        public virtual string includeDeviceRule { get; set; }
        public virtual string excludeDeviceRule { get; set; }
        public virtual string includePlatformsList { get; set; }
        /// <summary>
        /// OR of the ConditionalAccessPoliciesPlatforms value parsed from each included platform.
        /// </summary>
        public virtual int includePlatformFlags { get; set; }
        public virtual int includePlatformsCount { get; set; }
        public virtual string excludePlatformsList { get; set; }
        public virtual int excludePlatformsCount { get; set; }
        public virtual int excludePlatformFlags { get; set; }
        public virtual int platformsCount { get; set; }
        public virtual string includeLocationsList { get; set; }
        /// <summary>
        /// A single parsed value, not a union: AllTrusted or All as named, otherwise Custom for a
        /// list of named locations.
        /// </summary>
        public virtual int includeLocationFlag { get; set; }
        public virtual int includeLocationsCount { get; set; }
        public virtual string excludeLocationsList { get; set; }
        public virtual int excludeLocationsCount { get; set; }
        public virtual int excludeLocationFlag { get; set; }
        public virtual int locationsCount { get; set; }
        public virtual string includeApplicationsList { get; set; }
        /// <summary>
        /// JSON array of child display names, or of the single word "All"; it is an empty string
        /// when the list starts with "None".
        /// </summary>
        public virtual string T_includeApplicationsData { get; set; }
        public virtual int includeApplicationsCount { get; set; }
        public virtual string excludeApplicationsList { get; set; }
        public virtual int excludeApplicationsCount { get; set; }
        public virtual string T_excludeApplicationsData { get; set; }
        public virtual string includedApplicationsbyFilter { get; set; }
        public virtual string excludedApplicationbyFilter { get; set; }
        public virtual string authenticationContext { get; set; }
        public virtual int applicationsCount { get; set; }
        public virtual string includeUserActionsList { get; set; }
        public virtual string includeUsersList { get; set; }
        public virtual string T_includeUsersData { get; set; }
        public virtual int includeUsersCount { get; set; }
        public virtual string excludeUsersList { get; set; }
        public virtual int excludeUsersCount { get; set; }
        public virtual string T_excludeUsersData { get; set; }
        public virtual int usersCount { get; set; }
        public virtual string T_includeServicePrincipalData { get; set; }
        public virtual int includeServicePrincipalCount { get; set; }
        public virtual int excludeServicePrincipalCount { get; set; }
        public virtual string T_excludeServicePrincipalData { get; set; }
        public virtual int servicePrincipalsCount { get; set; }
        /// <summary>
        /// OR of the AuthenticationFlow value parsed from each comma-separated transfer method.
        /// </summary>
        public virtual int authenticationFlow { get; set; }
        public virtual string includeGroupsList { get; set; }
        public virtual string T_includeGroupsData { get; set; }
        public virtual int includeGroupsCount { get; set; }
        public virtual string excludeGroupsList { get; set; }
        public virtual string T_excludeGroupsData { get; set; }
        public virtual int excludeGroupsCount { get; set; }
        public virtual int groupsCount { get; set; }
        public virtual string includeRolesList { get; set; }
        public virtual string T_includeRolesData { get; set; }
        public virtual int includeRolesCount { get; set; }
        public virtual string excludeRolesList { get; set; }
        public virtual string T_excludeRolesData { get; set; }
        public virtual int excludeRolesCount { get; set; }
        public virtual int rolesCount { get; set; }
        public virtual string T_includeGuestsOrExternalUsersData { get; set; }
        public virtual string T_excludeGuestsOrExternalUsersData { get; set; }
        public virtual int IncludeGuestCount { get; set; }
        public virtual int ExcludeGuestCount { get; set; }
        public virtual int GuestCount { get; set; }
        /// <summary>
        /// JSON of the external tenant members when they are given, otherwise the raw
        /// membershipKind text.
        /// </summary>
        public virtual string IncludedTenantId { get; set; }
        public virtual string ExcludedTenantId { get; set; }
        /// <summary>
        /// Holds plain sentences such as "2 Groups Included ", one for each call to the
        /// child-record writer; it is reset at the start of every Transform.
        /// </summary>
        public virtual List<string> conditionsAsJson { get; set; }
        public virtual string T_ConditionAsJson { get; set; }
        /// <summary>
        /// One bit per condition kind: users 0, groups 1, roles 2, applications 3, locations 4,
        /// platforms 5, user actions 6, user risk 7, sign-in risk 8, device states 9, client app
        /// types 10, guests 11, devices 12, service principals 13, insider risk 14, device filter
        /// 15, application filter 16, authentication flows 17, authentication context 18.
        /// </summary>
        public virtual long hasConditionOn { get; set; }
        /// <summary>
        /// Include and exclude bits by kind: users 0/1, groups 2/3, roles 4/5, user actions 6,
        /// applications 7/8, platforms 9/10, locations 11/12, device states 13/14, devices 15/16,
        /// service principals 17/18, guests 19/20, device filter 21/22, application filter 23/24.
        /// </summary>
        public virtual int conditionalFlag { get; set; }
        /// <summary>
        /// Keyed by the entity label with a count or a word as the value; entries are added with
        /// Add, so each label can appear only once per Transform.
        /// </summary>
        public virtual Dictionary<string, string> conditionalCount { get; set; }
        public virtual string T_conditionalCount { get; set; }
        public virtual GrantControls grantControls { get; set; }
        public virtual int accessStateCode { get; set; }
        /// <summary>
        /// Stays 0 unless the operator text is exactly "OR" or "AND".
        /// </summary>
        public virtual int grantControlsOperator { get; set; }
        public virtual List<object> grantControlsBuiltInControls { get; set; }
        public virtual string T_grantControlsBuiltInControls { get; set; }
        /// <summary>
        /// Union of every built-in control bit, plus the AuthenticationStrength and TermsOfUse bits
        /// when those parts are present.
        /// </summary>
        public virtual long grantControlsBuiltInControlsCode { get; set; }
        public virtual string grantControlsCustomAuthenticationFactors { get; set; }
        /// <summary>
        /// Union of every allowed authentication-strength combination, stored as a long.
        /// </summary>
        public virtual long AllowedCombinations { get; set; }
        public virtual string PolicyType { get; set; }
        public virtual string RequirementsSatisfied { get; set; }
        public virtual string DisplayNameOfAuthStrength { get; set; }
        public virtual string grantControlsTermsOfUse { get; set; }
        /// <summary>
        /// OR of the ConditionalAccessGuestOrExternalUserTypes value parsed from each
        /// comma-separated guest type; the exclude field below is built the same way.
        /// </summary>
        public virtual long IncludeGuestUserTypeFlag { get; set; }
        public virtual long ExcludeGuestUserTypeFlag { get; set; }
        public virtual SessionControls sessionControls { get; set; }
        /// <summary>
        /// Bits: 1 application-enforced restrictions, 2 persistent browser, 4 cloud app security, 8
        /// sign-in frequency, 16 resilience defaults disabled.
        /// </summary>
        public virtual int sessionControlFlags { get; set; }
        public virtual bool? sessionControlsApplicationEnforcedRestrictions { get; set; }
        public virtual string sessionControlsSignInFrequency { get; set; }
        public virtual int? sessionControlsPersistentBrowser { get; set; }
        public virtual int? sessionControlsCloudAppSecurity { get; set; }
        /// <summary>
        /// Recomputes the derived fields from state, deviceStates, grantControls, sessionControls
        /// and conditions. conditions must already be populated, because its members are read
        /// without first checking it for null.
        /// </summary>
        public override void Transform(object group, object channels)
        {
            // Both collections are recreated so a second Transform starts empty; since
            // conditionalCount is filled with Add, reusing the old dictionary would throw on the
            // first repeated label and send that step into its catch.
            conditionsAsJson = new List<string>();
            conditionalCount = new Dictionary<string, string>();

            Log.Info("id : " + id);
            // Text that cannot be parsed resolves to the Unknown member passed to the parser as
            // its default.
            stateCode = EnumUtil.intEnumParser<ConditionalAccessPolicyState>(state, ConditionalAccessPolicyState.Unknown);
            T_deviceStates = deviceStates.ToJsonString();

            string data = null;

            #region Grant and Session Controls
            // Grant controls have to be parsed before the access state below and before any
            // condition step, because both read grantControlsBuiltInControlsCode.
            if (grantControls != null)
                UpdateGrantControls();

            // Access is Blocked only when the combined built-in code equals Block exactly. Block
            // combined with any other control bit, such as terms of use or authentication
            // strength, is recorded as Granted.
            if (grantControlsBuiltInControlsCode == (long)BuiltInControls.Block)
                accessStateCode = (int)AccessState.Blocked;
            else
                accessStateCode = (int)AccessState.Granted;

            // Session flags must also be final before the condition steps, which copy
            // sessionControlFlags into every child record they write.
            if (sessionControls != null)
                UpdateSessionControls();
            #endregion

            #region Conditional Set Condition
            // Users, groups, roles and guests all sit under conditions.users, so a null users
            // block skips all four steps; each step then checks its own lists.
            if (conditions.users != null)
            {
                UpdateUsersConditions();

                UpdateGroupConditions();

                UpdateRolesConditions();

                UpdateGuestsOrExternalUsers(data);
            }

            if (conditions.applications != null)
            {
                UpdateApplicationConditions();

                // User actions are recorded only when the list has entries, so an empty list adds
                // no summary sentence or label.
                if (conditions.applications.includeUserActions != null && conditions.applications.includeUserActions.Count > 0)
                    UpdateUserActionConditions(data);
            }


            // Both risk lists must be non-empty; an empty list leaves its code at 0 and adds no
            // label.
            if (conditions.userRiskLevels != null && conditions.userRiskLevels.Count > 0)
                UpdateUserRiskLevels();

            if (conditions.signInRiskLevels != null && conditions.signInRiskLevels.Count > 0)
                UpdateSignInRiskLevels();

            // The insider risk value is handled as a bit mask, so any value above zero means at
            // least one level is set.
            if (conditions.insiderRiskLevels > 0)
            {
                UpdateInsiderRiskLevels();
            }

            // Both platform lists are read through Count here, so each list must be non-null
            // whenever the platforms block is present.
            if (conditions.platforms != null && (conditions.platforms.includePlatforms.Count > 0 || conditions.platforms.excludePlatforms.Count > 0))
                UpdatePlatformConditions(data);

            if (conditions.locations != null && (conditions.locations.includeLocations.Count > 0 || conditions.locations.excludeLocations.Count > 0))
                UpdateLocationConditions(data);

            if (conditions.clientAppTypes != null && conditions.clientAppTypes.Count > 0)
                UpdateClientAppTypes();


            // Device states are processed before devices, and the filter is recorded only when a
            // deviceFilter is present.
            if (conditions.devices != null)
            {
                UpdateDeviceStatesConditions(data);
                UpdateDevicesConditions(data);

                if (conditions.devices.deviceFilter != null)
                {
                    UpdateDeviceFilters();
                }

            }

            // Runs only when at least one of the service-principal lists has entries.
            if (conditions.clientApplications != null && (conditions.clientApplications.includeServicePrincipals.Count > 0 || conditions.clientApplications.excludeServicePrincipals.Count > 0))
                UpdateClientApplication();

            if (conditions.authenticationFlows != null)
                UpdateAuthenticationFlows();

            #endregion

            // The sentences already end in a space, so two of them join as "1 User Included , 2
            // Groups Included ".
            T_ConditionAsJson = string.Join(", ", conditionsAsJson);
            // Each entry is written value first, so ("Users", "5") becomes "5 Users" and ("For
            // Devices", "Filter") becomes "Filter For Devices"; entries follow the dictionary's
            // enumeration order.
            T_conditionalCount = string.Join(", ", conditionalCount.Select(x => x.Value + " " + x.Key));


        }

        /// <summary>
        /// Maps the grant operator, builds the built-in control code and records authentication
        /// strength and terms of use. An exception logs a warning and keeps whatever was set before
        /// it.
        /// </summary>
        private void UpdateGrantControls()
        {
            try
            {
                // Matching is case-sensitive; any other text leaves grantControlsOperator at its
                // current value, which is 0 on a new object.
                if (grantControls.Operator == "OR")
                    grantControlsOperator = (int)GrantControlsOperator.Or;
                else if (grantControls.Operator == "AND")
                    grantControlsOperator = (int)GrantControlsOperator.And;

                // Each control name is parsed to a long and ORed in, so the code is the union of
                // all listed controls; a name that cannot be parsed contributes the Unknown
                // member.
                if (grantControls.builtInControls.Count > 0)
                {
                    foreach (var datum in grantControls.builtInControls)
                    {
                        grantControlsBuiltInControlsCode |= EnumUtil.longEnumParser<BuiltInControls>(datum, BuiltInControls.Unknown);
                    }


                }

                if (grantControls.authenticationStrength != null)
                {
                    // Display name and policy type are copied as they are, with no mapping.
                    DisplayNameOfAuthStrength = grantControls.authenticationStrength.displayName;
                    PolicyType = grantControls.authenticationStrength.policyType;
                    // Despite its name, this holds the bitwise union of every allowed combination,
                    // seeded with 0, so an empty list leaves it 0.
                    AuthStrengthCombinations count = 0;
                    count = grantControls.authenticationStrength.allowedCombinations.Aggregate(count, (current, next) => current | next);
                    // Authentication strength is not listed among the built-in controls, so its
                    // bit is added here to mark it in the code.
                    grantControlsBuiltInControlsCode |= (long)BuiltInControls.AuthenticationStrength;
                    AllowedCombinations = (long)count;

                    // Trace: Mfa gives "MFA"; None with any bit other than mfa in the union gives
                    // the mixed label; None with only the mfa bit or an empty union, and any other
                    // requirement value, gives single factor.
                    if (grantControls.authenticationStrength.requirementsSatisfied == AuthenticationStrengthRequirements.Mfa)
                    {
                        RequirementsSatisfied = "MFA";
                    }
                    else if (grantControls.authenticationStrength.requirementsSatisfied == AuthenticationStrengthRequirements.None && (count & ~AuthStrengthCombinations.mfa) != 0)
                    {
                        RequirementsSatisfied = "MFA/Single Factor Authentication";
                    }
                    else
                    {
                        RequirementsSatisfied = "Single Factor Authentication";
                    }

                }

                // Terms of use have their own list, so their bit comes from parsing the fixed name
                // "TermsOfUse" with the same parser used for built-in controls.
                if (grantControls.termsOfUse.Count > 0)
                {
                    grantControlsBuiltInControlsCode |= EnumUtil.longEnumParser<BuiltInControls>("TermsOfUse", BuiltInControls.Unknown);

                    // Keeps the terms-of-use list as JSON text for reporting.
                    grantControlsTermsOfUse = grantControls.termsOfUse?.ToJsonString();
                }

                // JSON of the custom factors, or null when they are absent.
                grantControlsCustomAuthenticationFactors = grantControls.customAuthenticationFactors?.ToJsonString();
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Grant Controls in Conditional Access Policy : " + id);
            }
        }

        /// <summary>
        /// Sets one flag bit for each control that is present; for example, persistent browser
        /// together with sign-in frequency gives 2 + 8 = 10. An exception stops at that point, and
        /// bits already set stay.
        /// </summary>
        private void UpdateSessionControls()
        {
            try
            {
                if (sessionControls.cloudAppSecurity != null)
                {
                    sessionControlFlags |= 0b100;
                    // Stores the parsed cloud app security type, with unknownFutureValue as the
                    // parser default.
                    sessionControlsCloudAppSecurity = EnumUtil.intEnumParser<CloudAppSecurityType>(sessionControls.cloudAppSecurity.cloudAppSecurityType, CloudAppSecurityType.unknownFutureValue);
                }

                // Only an enabled restriction counts; a block with isEnabled false or null sets
                // neither the bit nor the field, which stays null.
                if (sessionControls.applicationEnforcedRestrictions != null && sessionControls.applicationEnforcedRestrictions.isEnabled == true)
                {
                    sessionControlFlags |= 0b1;
                    sessionControlsApplicationEnforcedRestrictions = true;
                }

                if (sessionControls.persistentBrowser != null)
                {
                    sessionControlFlags |= 0b10;
                    // Stores the parsed persistent browser mode, with Unknown as the parser
                    // default.
                    sessionControlsPersistentBrowser = EnumUtil.intEnumParser<AccessPoliciesPersistentBrowser>(sessionControls.persistentBrowser.mode, AccessPoliciesPersistentBrowser.Unknown);
                }

                if (sessionControls.signInFrequency != null)
                {
                    sessionControlFlags |= 0b1000;
                    // Value and type joined by a space; a value of 4 with type "hours" would read
                    // "4 hours".
                    sessionControlsSignInFrequency = (string)(sessionControls.signInFrequency.value.ToString() + " " + sessionControls.signInFrequency.type);

                }

                // The comparison with true handles a nullable value, so null and false both add
                // nothing.
                if (sessionControls.disableResilienceDefaults == true)
                {
                    sessionControlFlags |= 0b10000;
                }

            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the session controls parsing in Conditional Access Policy : " + id);

            }

        }

        /// <summary>
        /// Records the include and exclude device lists: parsed flags over every entry,
        /// conditionalFlag bits 15 and 16, child records unless the first entry is "None", and a
        /// Devices label.
        /// </summary>
        private void UpdateDevicesConditions(string data)
        {
            try
            {
                if (conditions.devices.includeDevices.Count > 0 || conditions.devices.excludeDevices.Count > 0)
                {
                    if (conditions.devices.includeDevices.Count > 0)
                    {
                        // Every entry is parsed into the flag, including a leading "None".
                        foreach (var devices in conditions.devices.includeDevices)
                            includeDevicesFlag |= EnumUtil.intEnumParser<ConditionalAccessPoliciesDeviceStates>(devices, ConditionalAccessPoliciesDeviceStates.Unknown);

                        // Bit 15 is set for any non-empty include list, even one that starts with
                        // "None".
                        conditionalFlag |= 32768;

                        // A list starting with "None" gets its flags but no child records, so
                        // includeDevicesCount stays 0 and this list does not set hasConditionOn
                        // bit 12.
                        if (conditions.devices.includeDevices[0] != "None")
                        {
                            // int.MaxValue - 3 is the include marker stored on each child record,
                            // and int.MaxValue - 2 is the exclude marker; the writer also uses it
                            // to choose between "Included " and "Excluded ".
                            includeDevicesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedDevices, conditions.devices.includeDevices, int.MaxValue - 3, ConditionalSetEntity.Devices, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 32768;

                            hasConditionOn |= 0b1000000000000;
                        }

                    }

                    if (conditions.devices.excludeDevices.Count > 0)
                    {
                        foreach (var devices in conditions.devices.excludeDevices)
                            excludeDevicesFlag |= EnumUtil.intEnumParser<ConditionalAccessPoliciesDeviceStates>(devices, ConditionalAccessPoliciesDeviceStates.Unknown);

                        // Bit 16 marks any non-empty exclude list, including one led by "None".
                        conditionalFlag |= 65536;

                        if (conditions.devices.excludeDevices[0] != "None")
                        {
                            excludeDevicesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedDevices, conditions.devices.excludeDevices, int.MaxValue - 2, ConditionalSetEntity.Devices, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 65536;

                            hasConditionOn |= 0b1000000000000;
                        }

                    }
                    // If include is the single entry "All", the writer returns int.MaxValue, so
                    // devicesCount holds that value and the label becomes the matching enum name.
                    devicesCount = UpdateConditionalCount("Devices", includeDevicesCount, excludeDevicesCount);

                }

            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the device conditions in Conditional Access Policy : " + id);
            }
        }

        /// <summary>
        /// Same pattern as devices, applied to device states: parsed flags, conditionalFlag bits 13
        /// and 14, child records unless the list starts with "None", and hasConditionOn bit 9.
        /// </summary>
        private void UpdateDeviceStatesConditions(string data)
        {
            try
            {
                if (conditions.devices.includeDeviceStates.Count > 0 || conditions.devices.excludeDeviceStates.Count > 0)
                {
                    if (conditions.devices.includeDeviceStates.Count > 0)
                    {
                        foreach (var deviceState in conditions.devices.includeDeviceStates)
                        {
                            includeDeviceStatesFlag |= EnumUtil.intEnumParser<ConditionalAccessPoliciesDeviceStates>(deviceState, ConditionalAccessPoliciesDeviceStates.Unknown);
                        }
                        // Bit 13 is set for any non-empty include list, before the "None" check.
                        conditionalFlag |= 8192;

                        if (conditions.devices.includeDeviceStates[0] != "None")
                        {
                            includeDevicesStatesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedDeviceStates, conditions.devices.includeDeviceStates, int.MaxValue - 3, ConditionalSetEntity.DeviceStates, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 32768;

                            hasConditionOn |= 0b1000000000;
                        }

                    }

                    if (conditions.devices.excludeDeviceStates.Count > 0)
                    {
                        foreach (var deviceState in conditions.devices.excludeDeviceStates)
                            excludeDeviceStatesFlag |= EnumUtil.intEnumParser<ConditionalAccessPoliciesDeviceStates>(deviceState, ConditionalAccessPoliciesDeviceStates.Unknown);

                        // Bit 14 is set for any non-empty exclude list, before the "None" check.
                        conditionalFlag |= 16384;

                        if (conditions.devices.excludeDeviceStates[0] != "None")
                        {
                            excludeDevicesStatesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedDeviceStates, conditions.devices.excludeDeviceStates, int.MaxValue - 2, ConditionalSetEntity.DeviceStates, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 32768;

                            hasConditionOn |= 0b1000000000;
                        }

                    }

                    // Passes the raw list lengths rather than the counts returned above, so a lone
                    // "All" is labelled "1 Device States" and a "None" list still counts its
                    // entries.
                    deviceStatesCount = UpdateConditionalCount("Device States", conditions.devices.includeDeviceStates.Count, conditions.devices.excludeDeviceStates.Count);
                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Device State Condition in Conditional Access Policy : " + id);
            }
        }
        /// <summary>
        /// Puts the filter rule into the include or exclude field according to mode; any mode other
        /// than Include is treated as exclude.
        /// </summary>
        private void UpdateDeviceFilters()
        {
            try
            {
                if (conditions.devices.deviceFilter.mode == FilterMode.Include)
                {
                    includeDeviceRule = conditions.devices.deviceFilter.rule;
                    // Bit 21 marks an include filter and bit 22 an exclude filter.
                    conditionalFlag |= 1 << 21;

                }
                else
                {
                    excludeDeviceRule = conditions.devices.deviceFilter.rule;
                    conditionalFlag |= 1 << 22;
                }

                // Bit 15 of hasConditionOn is set for either mode, and the label reads "Filter For
                // Devices" in the summary.
                hasConditionOn |= 1 << 15;
                conditionalCount.Add("For Devices", "Filter");
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Device Filter Condition in Conditional Access Policy : " + id);
            }

        }

        /// <summary>
        /// ORs one parsed value per client app type, sets hasConditionOn bit 10 and labels the
        /// count; no child records are written for client app types.
        /// </summary>
        private void UpdateClientAppTypes()
        {
            try
            {
                foreach (var item in conditions.clientAppTypes)
                {
                    clientAppTypesCode |= EnumUtil.longEnumParser<ClientAppTypes>(item, ClientAppTypes.Unknown);
                }

                hasConditionOn |= 0b10000000000;

                // Only the first entry is checked for all or All; otherwise the label is the
                // number of types, so three types give "3 Client Apps".
                if (conditions.clientAppTypes[0].EqualsAnyOf("all", "All"))
                    conditionalCount.Add("Client Apps", "All");
                else
                    conditionalCount.Add("Client Apps", conditions.clientAppTypes.Count.ToString());
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the ClientApp Type conditions in Conditional Access Policy : " + id);
            }
        }
        /// <summary>
        /// Records the include and exclude location lists: a location flag, the list JSON for named
        /// locations, child records unless the first entry is "None", and a Locations label.
        /// </summary>
        private void UpdateLocationConditions(string data)
        {
            try
            {
                if (conditions.locations.includeLocations.Count > 0)
                {
                    // AllTrusted and All are parsed as themselves, while any other first entry
                    // means a list of named locations, recorded as Custom.
                    if (conditions.locations.includeLocations[0].EqualsAnyOf("AllTrusted", "All"))
                    {
                        includeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>(conditions.locations.includeLocations[0], ConditionalAccessPoliciesLocations.Custom);
                    }
                    else if (conditions.locations.includeLocations[0] == null)
                    {
                        includeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>(conditions.locations.includeLocations[0], ConditionalAccessPoliciesLocations.Custom);
                    }
                    else
                    {
                        includeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>("Custom", ConditionalAccessPoliciesLocations.Custom);

                        // The list JSON is written only in this Custom branch, so
                        // includeLocationsList stays unset for AllTrusted or All.
                        includeLocationsList = conditions.locations.includeLocations.ToJsonString();
                    }

                    // A null first entry is not equal to "None", so such a list is still
                    // persisted.
                    if (conditions.locations.includeLocations[0] != "None")
                    {
                        // Returns int.MaxValue for a lone "All", int.MaxValue - 1 for a lone
                        // "AllTrusted", and otherwise the list length.
                        includeLocationsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedLocations, conditions.locations.includeLocations, int.MaxValue - 3, ConditionalSetEntity.Locations, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                        conditionalFlag |= 2048;

                        hasConditionOn |= 0b10000;
                    }

                }
                if (conditions.locations.excludeLocations.Count > 0)
                {
                    if (conditions.locations.excludeLocations[0].EqualsAnyOf("AllTrusted", "All"))
                    {
                        excludeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>(conditions.locations.excludeLocations[0], ConditionalAccessPoliciesLocations.Custom);
                    }
                    else if (conditions.locations.excludeLocations[0] == null)
                    {
                        excludeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>(conditions.locations.excludeLocations[0], ConditionalAccessPoliciesLocations.Custom);
                    }
                    else
                    {
                        excludeLocationFlag = EnumUtil.intEnumParser<ConditionalAccessPoliciesLocations>("Custom", ConditionalAccessPoliciesLocations.Custom);
                        excludeLocationsList = conditions.locations.excludeLocations.ToJsonString();
                    }

                    if (conditions.locations.excludeLocations[0] != "None")
                    {
                        excludeLocationsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedLocations, conditions.locations.excludeLocations, int.MaxValue - 2, ConditionalSetEntity.Locations, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                        conditionalFlag |= 4096;

                        hasConditionOn |= 0b10000;
                    }
                }

                // Example: include ["AllTrusted"] with two excluded named locations gives an
                // include count of 2147483646, which UpdateConditionalCount keeps ahead of the
                // exclude count of 2.
                locationsCount = UpdateConditionalCount("Locations", includeLocationsCount, excludeLocationsCount);
            }
            catch (Exception)
            {
                Log.Warn("Exception in parsing the Location Conditions in Conditional Access Policy : " + id);
            }

        }

        /// <summary>
        /// Stores both platform lists as JSON, ORs their parsed flags and persists every entry;
        /// platforms have no "None" check. hasConditionOn bit 5 is set whenever this step runs
        /// without an exception.
        /// </summary>
        private void UpdatePlatformConditions(string data)
        {
            try
            {

                if (conditions.platforms.includePlatforms.Count > 0)
                {
                    // The list JSON is written before parsing, so it survives a later exception in
                    // this step.
                    includePlatformsList = conditions.platforms.includePlatforms.ToJsonString();

                    foreach (var platform in conditions.platforms.includePlatforms)
                    {
                        includePlatformFlags |= EnumUtil.intEnumParser<ConditionalAccessPoliciesPlatforms>(platform, ConditionalAccessPoliciesPlatforms.Unknown);
                    }

                    // A lone "All" returns int.MaxValue; otherwise the result is the number of
                    // listed platforms.
                    includePlatformsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedPlaforms, conditions.platforms.includePlatforms, int.MaxValue - 3, ConditionalSetEntity.DevicePlatforms, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                    conditionalFlag |= 512;
                }
                if (conditions.platforms.excludePlatforms.Count > 0)
                {
                    excludePlatformsList = conditions.platforms.excludePlatforms.ToJsonString();
                    foreach (var platform in conditions.platforms.excludePlatforms)
                    {
                        excludePlatformFlags |= EnumUtil.intEnumParser<ConditionalAccessPoliciesPlatforms>(platform, ConditionalAccessPoliciesPlatforms.Unknown);
                    }
                    excludePlatformsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedPlatforms, conditions.platforms.excludePlatforms, int.MaxValue - 2, ConditionalSetEntity.DevicePlatforms, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                    conditionalFlag |= 1024;
                }

                hasConditionOn |= 0b100000;
                // Adds the Platforms label only when the combined count is positive or is a
                // recognised sentinel.
                platformsCount = UpdateConditionalCount("Platforms", includePlatformsCount, excludePlatformsCount);

            }
            catch (Exception)
            {
                Log.Warn("Excpetion occurred in parsing the Platform conditions in Conditional Access Policy : " + id);
            }

        }

        /// <summary>
        /// ORs one parsed RiskLevels value per listed level and labels the number of levels, so two
        /// levels give "2 Sign in risk".
        /// </summary>
        private void UpdateSignInRiskLevels()
        {
            try
            {
                foreach (var item in conditions.signInRiskLevels)
                    signInRiskLevelCode |= EnumUtil.intEnumParser<RiskLevels>(item, RiskLevels.Unknown);

                hasConditionOn |= 0b100000000;

                conditionalCount.Add("Sign in risk", conditions.signInRiskLevels.Count.ToString());
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Sign-in Risk levels in Conditional Access Policy : " + id);
            }
        }

        /// <summary>
        /// Same as sign-in risk, for user risk: OR of the parsed levels, hasConditionOn bit 7, and
        /// a label holding the level count.
        /// </summary>
        private void UpdateUserRiskLevels()
        {
            try
            {
                foreach (var item in conditions.userRiskLevels)
                    userRiskLevelCode |= EnumUtil.intEnumParser<RiskLevels>(item, RiskLevels.Unknown);

                hasConditionOn |= 0b10000000;
                conditionalCount.Add("User risks", conditions.userRiskLevels.Count.ToString());

            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the User Risk Level Conditions : " + id);
            }

        }

        /// <summary>
        /// Copies the insider risk value as an int and labels the number of set bits, so a value of
        /// 6 gives "2 Insider risk Level".
        /// </summary>
        private void UpdateInsiderRiskLevels()
        {
            try
            {
                userInsiderRiskLevelCode = (int)conditions.insiderRiskLevels;
                hasConditionOn |= 0b100000000000000;
                conditionalCount.Add("Insider risk Level", CountActiveFlags(userInsiderRiskLevelCode).ToString());

            }
            catch (Exception)
            {
                Log.Warn("Exception occured in parsing the User Insider Risk Level Conditions : " + id);
            }

        }

        /// <summary>
        /// Counts set bits by adding the lowest bit and shifting right until the value is zero; for
        /// 6 (0b110) it adds 0, 1 and 1 and returns 2.
        /// </summary>
        public static int CountActiveFlags(int value)
        {
            int count = 0;
            while (value != 0)
            {
                count += value & 1;
                value >>= 1;
            }
            return count;
        }


        /// <summary>
        /// Records the user actions with the include sentinel, so their summary text reads
        /// "Included". The count returned is not stored.
        /// </summary>
        private void UpdateUserActionConditions(string data)
        {
            try
            {
                // Keeps the raw action list as JSON before the child records are written.
                includeUserActionsList = conditions.applications.includeUserActions.ToJsonString();

                SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedUserActions, conditions.applications.includeUserActions, int.MaxValue - 3, ConditionalSetEntity.UserActions, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                hasConditionOn |= 0b1000000;
                // Labels the number of actions, and sets bit 6 in both hasConditionOn and
                // conditionalFlag.
                conditionalCount.Add("UserActions", conditions.applications.includeUserActions.Count.ToString());
                conditionalFlag |= 1 << 6;

            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the User Action Condition in Conditional Access Policy : " + id);
            }

        }


        /// <summary>
        /// Records included and excluded applications, an optional application filter, and
        /// authentication-context references; each part is checked on its own.
        /// </summary>
        private void UpdateApplicationConditions()
        {
            try
            {
                if (conditions.applications.includeApplications.Count > 0 || conditions.applications.excludeApplications.Count > 0)
                {
                    if (conditions.applications.includeApplications.Count > 0)
                    {
                        includeApplicationsList = conditions.applications.includeApplications.ToJsonString();
                        // A fresh local string receives the JSON of child display names; it stays
                        // empty when the list starts with "None".
                        var data = "";

                        // A "None" list keeps its raw JSON but writes no child records and leaves
                        // the count at 0.
                        if (conditions.applications.includeApplications[0] != "None")
                        {
                            includeApplicationsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedApplications, conditions.applications.includeApplications, int.MaxValue - 3, ConditionalSetEntity.Applications, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 1 << 7;

                            hasConditionOn |= 1 << 3;
                        }
                        T_includeApplicationsData = data;
                    }

                    if (conditions.applications.excludeApplications.Count > 0)
                    {
                        excludeApplicationsList = conditions.applications.excludeApplications.ToJsonString();

                        var data = "";

                        if (conditions.applications.excludeApplications[0] != "None")
                        {
                            excludeApplicationsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedApplications, conditions.applications.excludeApplications, int.MaxValue - 2, ConditionalSetEntity.Applications, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 1 << 8;

                            hasConditionOn |= 1 << 3;

                        }
                        T_excludeApplicationsData = data;
                    }

                    // Example: three included and one excluded application give 4, labelled "4
                    // Applications".
                    applicationsCount = UpdateConditionalCount("Applications", includeApplicationsCount, excludeApplicationsCount);

                }
                // Include mode sets conditionalFlag bit 23 and fills includedApplicationsbyFilter;
                // every other mode sets bit 24 and fills the exclude field.
                if (conditions.applications.applicationFilter != null)
                {
                    if (conditions.applications.applicationFilter.mode == FilterMode.Include)
                    {
                        includedApplicationsbyFilter = conditions.applications.applicationFilter.rule;
                        conditionalFlag |= 1 << 23;

                    }
                    else
                    {
                        excludedApplicationbyFilter = conditions.applications.applicationFilter.rule;
                        conditionalFlag |= 1 << 24;
                    }

                    hasConditionOn |= 1 << 16;
                    conditionalCount.Add("For Applications", "Filter");
                }


                // The references are serialized as JSON with Json.NET and set hasConditionOn bit
                // 18; no conditionalCount label is added for them.
                if (conditions.applications.includeAuthenticationContextClassReferences.Count() > 0)
                {
                    authenticationContext = JsonConvert.SerializeObject(conditions.applications.includeAuthenticationContextClassReferences);
                    hasConditionOn |= 1 << 18;
                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Application conditions in Conditional Access policy : " + id);
            }
        }

        /// <summary>
        /// Records the guest and external user types and the external tenants for include and
        /// exclude, writes a child record per guest type, and labels the combined count.
        /// </summary>
        private void UpdateGuestsOrExternalUsers(string data)
        {
            try
            {
                if (conditions.users.includeGuestsOrExternalUsers != null || conditions.users.excludeGuestsOrExternalUsers != null)
                {
                    if (conditions.users.includeGuestsOrExternalUsers != null)
                    {
                        // guestOrExternalUserTypes is a single comma-separated string; it is kept
                        // raw here and split below.
                        T_includeGuestsOrExternalUsersData = conditions.users.includeGuestsOrExternalUsers.guestOrExternalUserTypes;
                        // Tenant members are stored as JSON when present; otherwise the membership
                        // kind text is stored in their place.
                        if (conditions.users.includeGuestsOrExternalUsers.externalTenants.members != null)
                        {
                            IncludedTenantId = JsonConvert.SerializeObject(conditions.users.includeGuestsOrExternalUsers.externalTenants.members);
                        }
                        else
                        {
                            IncludedTenantId = conditions.users.includeGuestsOrExternalUsers.externalTenants.membershipKind;
                        }

                        // Split keeps any surrounding spaces, so "a, b" yields "a" and " b"; each
                        // piece becomes one child record and one parsed flag.
                        var IncludeGuestsData = T_includeGuestsOrExternalUsersData.Split(',').ToList();
                        conditionalFlag |= 1 << 19;

                        // Named arguments; the include marker int.MaxValue - 3 is the same one
                        // used by the other include lists.
                        IncludeGuestCount = SetConditionalAccessPoliciesByCategory(guidData: ref data, conditionalAttribute: ConditionalAttributes.IncludedGuestsOrExternalUsers, dataStrings: IncludeGuestsData, includeExcludeFlag: int.MaxValue - 3, conditionalSetEntity: ConditionalSetEntity.GuestsOrExternalUsers, grantControlsBuiltInControlsCode: grantControlsBuiltInControlsCode, sessionControlsFlag: sessionControlFlags);
                        foreach (var IncludeGuest in IncludeGuestsData)
                        {
                            // Each guest type adds its parsed bit, with UnknownFutureValue as the
                            // parser default.
                            IncludeGuestUserTypeFlag |= EnumUtil.intEnumParser<ConditionalAccessGuestOrExternalUserTypes>(IncludeGuest, ConditionalAccessGuestOrExternalUserTypes.UnknownFutureValue);
                        }
                    }
                    if (conditions.users.excludeGuestsOrExternalUsers != null)
                    {
                        T_excludeGuestsOrExternalUsersData = conditions.users.excludeGuestsOrExternalUsers.guestOrExternalUserTypes;
                        if (conditions.users.excludeGuestsOrExternalUsers.externalTenants.members != null)
                        {
                            ExcludedTenantId = JsonConvert.SerializeObject(conditions.users.excludeGuestsOrExternalUsers.externalTenants.members);
                        }
                        else
                        {
                            ExcludedTenantId = conditions.users.excludeGuestsOrExternalUsers.externalTenants.membershipKind;
                        }

                        var ExcludeGuestsData = T_excludeGuestsOrExternalUsersData.Split(',').ToList();
                        conditionalFlag |= 1 << 20;

                        ExcludeGuestCount = SetConditionalAccessPoliciesByCategory(guidData: ref data, conditionalAttribute: ConditionalAttributes.ExcludedGuestsOrExternalUsers, dataStrings: ExcludeGuestsData, includeExcludeFlag: int.MaxValue - 2, conditionalSetEntity: ConditionalSetEntity.GuestsOrExternalUsers, grantControlsBuiltInControlsCode: grantControlsBuiltInControlsCode, sessionControlsFlag: sessionControlFlags);
                        foreach (var ExcludeGuest in ExcludeGuestsData)
                        {
                            ExcludeGuestUserTypeFlag |= EnumUtil.intEnumParser<ConditionalAccessGuestOrExternalUserTypes>(ExcludeGuest, ConditionalAccessGuestOrExternalUserTypes.UnknownFutureValue);
                        }
                    }
                    // Bit 11 is set once either side is present, and GuestCount follows the same
                    // sentinel-or-sum rule as the other counts.
                    hasConditionOn |= 1 << 11;

                    GuestCount = UpdateConditionalCount("GuestOrExternalUsers", IncludeGuestCount, ExcludeGuestCount);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Exception occurred in parsing the GuestsOrExternalUsers Conditions in Conditional Access Policy : " + id + " , exception : " + ex);
            }
        }

        /// <summary>
        /// Roles have no "None" check, so every non-empty list is persisted; a lone "All" still
        /// returns int.MaxValue.
        /// </summary>
        private void UpdateRolesConditions()
        {
            try
            {
                if (conditions.users.includeRoles.Count > 0 || conditions.users.excludeRoles.Count > 0)
                {
                    if (conditions.users.includeRoles.Count > 0)
                    {
                        includeRolesList = conditions.users.includeRoles.ToJsonString();
                        var data = "";

                        includeRolesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedRoles, conditions.users.includeRoles, int.MaxValue - 3, ConditionalSetEntity.Roles, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                        // The JSON of child display names goes into the T_ field, while the raw
                        // role ids stay in the list field.
                        T_includeRolesData = data;

                        // Bit 4 marks included roles and bit 5 excluded roles; hasConditionOn bit
                        // 2 is set when either list has entries.
                        conditionalFlag |= 1 << 4;
                    }

                    if (conditions.users.excludeRoles.Count > 0)
                    {
                        excludeRolesList = conditions.users.excludeRoles.ToJsonString();


                        var data = "";

                        excludeRolesCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedRoles, conditions.users.excludeRoles, int.MaxValue - 2, ConditionalSetEntity.Roles, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                        T_excludeRolesData = data;

                        conditionalFlag |= 1 << 5;
                    }

                    hasConditionOn |= 1 << 2;
                    rolesCount = UpdateConditionalCount("Roles", includeRolesCount, excludeRolesCount);

                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Roles Conditions in Conditional Access Policy : " + id);
            }

        }

        /// <summary>
        /// Same pattern as roles: no "None" check, conditionalFlag bits 2 and 3, and hasConditionOn
        /// bit 1.
        /// </summary>
        private void UpdateGroupConditions()
        {
            try
            {
                if (conditions.users.includeGroups.Count > 0 || conditions.users.excludeGroups.Count > 0)
                {
                    if (conditions.users.includeGroups.Count > 0)
                    {
                        includeGroupsList = conditions.users.includeGroups.ToJsonString();
                        var data = "";

                        includeGroupsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedGroups, conditions.users.includeGroups, int.MaxValue - 3, ConditionalSetEntity.Groups, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                        // Child display names as JSON, kept apart from the raw group ids above.
                        T_includeGroupsData = data;

                        conditionalFlag |= 1 << 2;
                    }

                    if (conditions.users.excludeGroups.Count > 0)
                    {
                        excludeGroupsList = conditions.users.excludeGroups.ToJsonString();

                        var data = "";

                        excludeGroupsCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedGroups, conditions.users.excludeGroups, int.MaxValue - 2, ConditionalSetEntity.Groups, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                        T_excludeGroupsData = data;

                        conditionalFlag |= 1 << 3;
                    }

                    hasConditionOn |= 1 << 1;
                    groupsCount = UpdateConditionalCount("Groups", includeGroupsCount, excludeGroupsCount);
                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the Group conditions of Conditional Access Policy : " + id);
            }
        }

        /// <summary>
        /// Records included and excluded users, skipping child records for a list that starts with
        /// "None", and sets conditionalFlag bits 0 and 1 and hasConditionOn bit 0.
        /// </summary>
        private void UpdateUsersConditions()
        {
            try
            {
                if (conditions.users.includeUsers.Count > 0 || conditions.users.excludeUsers.Count > 0)
                {
                    if (conditions.users.includeUsers.Count > 0)
                    {
                        includeUsersList = conditions.users.includeUsers.ToJsonString();
                        var data = "";

                        // With include ["All"] the writer returns int.MaxValue, and that value
                        // then wins over any exclude count in usersCount.
                        if (conditions.users.includeUsers[0] != "None")
                        {
                            includeUsersCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedUsers, conditions.users.includeUsers, int.MaxValue - 3, ConditionalSetEntity.Users, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 1;

                            hasConditionOn |= 1;
                        }

                        T_includeUsersData = data;
                    }

                    if (conditions.users.excludeUsers.Count > 0)
                    {
                        excludeUsersList = conditions.users.excludeUsers.ToJsonString();

                        var data = "";

                        if (conditions.users.excludeUsers[0] != "None")
                        {
                            excludeUsersCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedUsers, conditions.users.excludeUsers, int.MaxValue - 2, ConditionalSetEntity.Users, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);
                            conditionalFlag |= 1 << 1;

                            hasConditionOn |= 1;
                        }

                        T_excludeUsersData = data;
                    }
                    // Example: five included users and none excluded give 5, labelled "5 Users";
                    // two empty or "None" lists give 0 and add no label.
                    usersCount = UpdateConditionalCount("Users", includeUsersCount, excludeUsersCount);

                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the user conditions in CA Policy : " + id);
            }

        }

        /// <summary>
        /// Records included and excluded service principals with conditionalFlag bits 17 and 18 and
        /// hasConditionOn bit 13; a list starting with "None" writes no child records.
        /// </summary>
        private void UpdateClientApplication()
        {
            try
            {
                if (conditions.clientApplications.includeServicePrincipals.Count > 0 || conditions.clientApplications.excludeServicePrincipals.Count > 0)
                {
                    if (conditions.clientApplications.includeServicePrincipals.Count > 0)
                    {
                        var data = "";

                        if (conditions.clientApplications.includeServicePrincipals[0] != "None")
                        {
                            includeServicePrincipalCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.IncludedServicePrincipals, conditions.clientApplications.includeServicePrincipals, int.MaxValue - 3, ConditionalSetEntity.ServicePrincipals, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                            conditionalFlag |= 1 << 17;

                            hasConditionOn |= 1 << 13;
                        }

                        // Empty string when the list starts with "None"; otherwise the JSON of
                        // child display names.
                        T_includeServicePrincipalData = data;
                    }

                    if (conditions.clientApplications.excludeServicePrincipals.Count > 0)
                    {
                        var data = "";

                        if (conditions.clientApplications.excludeServicePrincipals[0] != "None")
                        {
                            excludeServicePrincipalCount = SetConditionalAccessPoliciesByCategory(ConditionalAttributes.ExcludedServicePrincipals, conditions.clientApplications.excludeServicePrincipals, int.MaxValue - 2, ConditionalSetEntity.ServicePrincipals, ref data, grantControlsBuiltInControlsCode, sessionControlFlags);

                            conditionalFlag |= 1 << 18;

                            hasConditionOn |= 1 << 13;
                        }

                        T_excludeServicePrincipalData = data;

                    }
                    // Adds a "Service Principals" label when the combined count is positive or is
                    // a sentinel.
                    servicePrincipalsCount = UpdateConditionalCount("Service Principals", includeServicePrincipalCount, excludeServicePrincipalCount);

                }
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the client applications conditions in CA Policy : " + id);
            }


        }

        /// <summary>
        /// Splits the comma-separated transfer methods, ORs each parsed flow, sets hasConditionOn
        /// bit 17 and labels the number of methods, so two methods give "2 Authentication Flow".
        /// </summary>
        private void UpdateAuthenticationFlows()
        {
            try
            {
                var authFlow = conditions.authenticationFlows.transferMethods.Split(',').ToList();

                foreach (var flow in authFlow)
                {
                    authenticationFlow |= EnumUtil.intEnumParser<AuthenticationFlow>(flow, AuthenticationFlow.Unknown);
                }

                hasConditionOn |= 1 << 17;

                conditionalCount.Add("Authentication Flow", authFlow.Count.ToString());
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in parsing the authentication flow conditions in CA Policy : " + id);
            }
        }

        /// <summary>
        /// Chooses the count reported for one entity kind and adds its label. An include sentinel
        /// (-1, 2147483646 or int.MaxValue) wins, then an exclude sentinel, and otherwise the two
        /// counts are summed.
        /// </summary>
        private int UpdateConditionalCount(string entity, int includeCount, int excludeCount)
        {
            int entityCount = 0;
            // Trace: include 3 and exclude 2 give 5; include int.MaxValue and exclude 2 give
            // int.MaxValue; include 0 and exclude 0 give 0.
            if (includeCount.EqualsAnyOf(-1, 2147483646, int.MaxValue))
                entityCount = includeCount;
            else if (excludeCount.EqualsAnyOf(-1, 2147483646, int.MaxValue))
                entityCount = excludeCount;
            else
                entityCount = includeCount + excludeCount;

            // A sentinel is labelled with the AccessPoliciesIncludeExcludeConditions member name
            // of that value, and Enum.GetName returns null when no member matches; a zero count
            // adds nothing.
            if (entityCount.EqualsAnyOf(-1, 2147483646, int.MaxValue))
                conditionalCount.Add(entity, Enum.GetName(typeof(AccessPoliciesIncludeExcludeConditions), entityCount));
            else if (entityCount > 0)
                conditionalCount.Add(entity, entityCount.ToString());
            // The caller stores this value in its count field, so a sentinel is kept rather than a
            // real size.
            return entityCount;
        }


        /// <summary>
        /// Writes one ConditionalAccessPoliciesByCategory child per entry, tagged with this policy,
        /// the attribute, the include or exclude marker and the entity kind. It returns the entry
        /// count, or a sentinel for a lone All or AllTrusted, and passes the display names back as
        /// JSON through guidData.
        /// </summary>
        public virtual int SetConditionalAccessPoliciesByCategory(Enum conditionalAttribute, List<string> dataStrings, int includeExcludeFlag, Enum conditionalSetEntity, ref string guidData, long grantControlsBuiltInControlsCode, int sessionControlsFlag)
        {
            List<string> entityNames = new List<string>();

            List<ConditionalAccessPoliciesByCategory> CAPolicyByCategory = new List<ConditionalAccessPoliciesByCategory>();
            int entityCount = 0;

            if (dataStrings != null)
            {
                // The sentinel shortcut applies only to a one-entry list; an "All" inside a longer
                // list is persisted like any other entry.
                if (dataStrings.Count == 1)
                {
                    if (dataStrings[0].EqualsAnyOf("All", "AllTrusted"))
                    {
                        // All maps to int.MaxValue (2147483647) and AllTrusted to int.MaxValue - 1
                        // (2147483646), matching the sentinels UpdateConditionalCount looks for.
                        if (dataStrings[0].Equals("All"))
                            entityCount = int.MaxValue;
                        else if (dataStrings[0].Equals("AllTrusted"))
                            entityCount = int.MaxValue - 1;

                        ConditionalAccessPoliciesByCategory subConditionalAccessPolicy = new ConditionalAccessPoliciesByCategory();

                        entityNames.Add(dataStrings[0]);

                        // A lone sentinel entry is written with a single insert rather than the
                        // bulk path used for lists.
                        DBService.InsertPartitionRecord(subConditionalAccessPolicy.setAttributes(this, conditionalAttribute, dataStrings[0], includeExcludeFlag, conditionalSetEntity));
                        guidData = entityNames.ToJsonString();

                        // Produces text such as "All Users Included ", with no count.
                        conditionsAsJson.Add($"{dataStrings[0]} {Enum.GetName(typeof(ConditionalSetEntity), conditionalSetEntity)} {(includeExcludeFlag == int.MaxValue - 3 ? "Included " : "Excluded ")}");

                        // Returning here skips the count sentence and the bulk write below.
                        return entityCount;
                    }
                }
                foreach (var dataItem in dataStrings)
                {
                    ConditionalAccessPoliciesByCategory subConditionalAccessPolicy = new ConditionalAccessPoliciesByCategory();
                    // The display name is read from the object setAttributes returns, and that
                    // same object is what gets saved.
                    ConditionalAccessPoliciesByCategory subConditionalAccessPolicyCA = subConditionalAccessPolicy.setAttributes(this, conditionalAttribute, dataItem, includeExcludeFlag, conditionalSetEntity);
                    CAPolicyByCategory.Add(subConditionalAccessPolicyCA);
                    entityNames.Add(subConditionalAccessPolicyCA.dataDisplayName);

                }
            }

            // An empty list makes no database call.
            if (CAPolicyByCategory.Count > 0)
                DBService.BulkInsertOrUpdatePartitionRecord(CAPolicyByCategory);

            // With one entry every trailing s is trimmed from the entity name, so two groups give
            // "2 Groups Included " and one role gives "1 Role Included ".
            conditionsAsJson.Add($"{dataStrings.Count} {(dataStrings.Count == 1 ? Enum.GetName(typeof(ConditionalSetEntity), conditionalSetEntity).TrimEnd('s') : Enum.GetName(typeof(ConditionalSetEntity), conditionalSetEntity))} {(includeExcludeFlag == int.MaxValue - 3 ? "Included " : "Excluded ")}");
            guidData = entityNames.ToJsonString();

            // Returns the list length even though "None" or other placeholder entries would be
            // counted; the callers that check for "None" skip this call for such lists.
            return dataStrings.Count;
        }

        /// <summary>
        /// Requires the exact runtime type, so an instance of any subclass is never equal to this
        /// one.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || obj?.GetType() != typeof(ConditionalAccessPolicies))
                return false;

            else
            {
                ConditionalAccessPolicies record = (ConditionalAccessPolicies)obj;

                // Equal when the tenant, the partition and the policy id all match; no other field
                // is compared.
                if (record.TenantId == TenantId && record.partitionId == partitionId && record.id == id)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Hashes the same three fields Equals compares, so equal records share a hash; because the
        /// strings are joined without a separator, (1, 23) and (12, 3) can also collide, and Equals
        /// still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {

            return (TenantId.ToString() + partitionId.ToString() + id.ToString()).GetHashCode();
        }

        /// <summary>
        /// The table name comes from ConditionalAccessPoliciesMap, so the mapping class and this
        /// record agree on where rows are stored.
        /// </summary>
        public virtual string GetTableName()
        {
            return ConditionalAccessPoliciesMap.tableName;
        }
    }
}
