/*
 * Recommendations are bits 1 to 16 with no zero member, so a default value has no name.
 */
using System;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.Data
{
    [Flags]
    public enum StrongAuthenticationMethodsRecommendations
    {
        ActivateMobileAppAuthentication=1,
        AllAuthenticationActivated,
        NoAuthenticationActivated = 4,
        DefaultMethod = 8,
        ActivatePasswordlessAuthentication = 16

    }
}
