using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    /// <summary>
    /// Suggestions stored in authenticationMethodsRecommendations; each member is its own bit, so
    /// a user can carry several at once.
    /// </summary>
    [Flags]
    public enum SuggestedAuthenticationChecks
    {
        MFASettingsUnintentionallySet = 1,
        StrongMFAChange = 2,
        DisablePush = 4,
        ModerateMFAChange = 8,
        EnableMfaForUsers = 16
    }
}
