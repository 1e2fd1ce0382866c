/*
 * Flag set of built-in access controls on a long, with the named controls on bits 0 through 11.
 * Unknown is 2^62, far above them, so it never overlaps a control bit.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum BuiltInControls : long
    {
        Block = 1,
        Granted = 2,
        Mfa = 4,
        CompliantDevice = 8,
        DomainJoinedDevice = 16,
        ApprovedApplication = 32,
        CompliantApplication = 64,
        RequireCompliantDevice = 128,
        TermsOfUse = 256,
        PasswordChange = 512,
        AuthenticationStrength = 1024,
        RiskRemediation = 2048,
        Unknown = 4611686018427387904
    }
}
