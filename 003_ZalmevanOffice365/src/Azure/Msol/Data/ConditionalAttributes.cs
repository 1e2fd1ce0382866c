/*
 * Flag set recording which include or exclude attributes of a conditional access policy are
 * present. Most are Included/Excluded pairs on adjacent bits, and together they span bits 0
 * through 24, from 1 to 16777216.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ConditionalAttributes
    {
        IncludedUsers =1,
        ExcludedUsers = 2,
        IncludedGroups = 4,
        ExcludedGroups = 8,
        IncludedRoles =16,
        ExcludedRoles =32,
        /// <summary>
        /// IncludedUserActions has no excluded counterpart, so every later Included member starts
        /// on an odd bit, e.g. IncludedApplications is bit 7.
        /// </summary>
        IncludedUserActions =64,
        IncludedApplications =128,
        ExcludedApplications = 256,
        IncludedPlaforms =512,
        ExcludedPlatforms =1024,
        IncludedLocations=2048,
        ExcludedLocations = 4096,
        IncludedDeviceStates = 8192,
        ExcludedDeviceStates =16384,
        IncludedDevices = 32768,
        ExcludedDevices = 65536,
        IncludedServicePrincipals=131072,
        ExcludedServicePrincipals = 262144,
        IncludedGuestsOrExternalUsers  = 524288,
        ExcludedGuestsOrExternalUsers = 1048576,
        IncludedDeviceFilters = 2097152,
        ExcludedDeviceFilters  = 4194304,
        IncludedApplicationFilters  = 8388608,
        ExcludedApplicationFilters  = 16777216,
        /// <summary>
        /// Unknown is int.MaxValue, so it contains every attribute bit above, and HasFlag on it is
        /// true for any single attribute.
        /// </summary>
        Unknown = int.MaxValue
    }
}
