/*
 * Session control flags on bits 0-4; Unknown is 0, meaning no control flag is set.
 */
using System;

namespace Zalmevan.Office365.Azure.Msol.Data
{
    [Flags]
    public enum ConditionalAccessPoliciesSessionControls
    {
        Unknown = 0,    
        applicationEnforcedRestrictions = 1,
        persistentBrowser =2,
        cloudAppSecurity =4,
        signInFrequency = 8,
        disableResilienceDefaults = 16
    }
}
