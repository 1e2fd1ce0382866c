/*
 * Recommendation flags on bits 0-4 with no zero member, so an empty set has no name.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum StrongAuthenticationMethodsRecommendations
    {
        ActivateMobileAppAuthentication= 1,
        AllAuthenticationActivated=2,
        NoAuthenticationActivated = 4,
        DefaultMethod =8,
        ActivatePasswordlessAuthentication =16
    }
}
