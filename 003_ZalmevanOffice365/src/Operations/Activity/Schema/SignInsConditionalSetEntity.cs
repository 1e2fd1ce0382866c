/*
 * Condition kinds are single bits in a long, from Users 1 to ipAddressSeenByAzureAD 8192.
 */
namespace Zalmevan.Office365.Operations.Activity.Schema
{
    using System;

    [Flags]
    public enum SignInsConditionalSetEntity : long
    {
        Users = 1,
        Groups = 2,
        Roles = 4,
        Application = 8,
        Location = 16,
        DevicePlatform = 32,
        UserActions = 64,
        UserRisk = 128,
        SignInRisk = 256,
        DeviceState = 512,
        ClientType = 1024,
        GuestsOrExternalUsers = 2048,
        Devices = 4096,
        ipAddressSeenByAzureAD = 8192,
        /// <summary>
        /// Unknown is 2^62, a lone high bit that overlaps no other member.
        /// </summary>
        Unknown = 4611686018427387904
    }
}
