/*
 * Holds the state of a free trial: its edition, whether it is activated, its end time and its
 * length in days.
 */
using Zalmevan.Common.Utils;
using System;
using Zalmevan.Configurations;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.Configurations.Entities;

namespace Zalmevan.ProductCore.Essentials.License;

public class FreeTrialActivationInfo
{
    public LicenseEdition trialEdition { get; set; }
    public bool isActivated { get; set; }
    public DateTime? validTill { get; set; }
    public int trialDays { get; set; }

    /// <summary>
    /// Defaults to an inactive DIRECTORY_STANDARD trial with no end time and zero days.
    /// </summary>
    public FreeTrialActivationInfo() // Avoid usage but need for (deserialization)
    {
        trialEdition = LicenseEdition.DIRECTORY_STANDARD;
        isActivated = false;
    }

    public static string freeTrialActivationInfoCacheKey = "free-trial-activation-info";
    private static FreeTrialActivationInfo _this = null;
}
