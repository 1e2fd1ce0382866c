/*
 * Flag set, on a long, of the entity kinds a conditional access condition set can target. None is
 * 0, and the kinds take one bit each, from Users (1) up to IncludeUsers (2^25), with Unknown at
 * 2^62.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ConditionalSetEntity : long
    {
        None =0,
        Users = 1,
        Groups = 2,
        Roles = 4,
        Applications =8,
        Locations = 16,
        DevicePlatforms = 32,
        UserActions =64,
        UserRisks = 128,
        SignInRisks = 256,
        DeviceStates =512,
        ClientTypes = 1024,
        GuestsOrExternalUsers =2048,
        Devices = 4096,
        ServicePrincipals = 8192,
        InsiderRisk=16384,
        DeviceFilters = 32768,
        ApplicationFilters = 65536,
        AuthenticationFlows = 131072,
        AuthenticationContext = 262144,
        /// <summary>
        /// Unknown sits between AuthenticationContext and ExcludeApplications only in declaration
        /// order; its value 2^62 stays clear of the later bits 19 to 25.
        /// </summary>
        Unknown = 4611686018427387904,
        ExcludeApplications = 524288,
        ExcludeRoles = 1048576,
        ExcludeUsers = 2097152,
        ExternalTenants = 4194304,
        ExternalTenantsExclude = 8388608,
        IncludeRoles = 16777216,
        IncludeUsers = 33554432,
    }
}
