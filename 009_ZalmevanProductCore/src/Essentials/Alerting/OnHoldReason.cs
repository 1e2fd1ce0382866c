namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Why an alert policy (or schedule) is on hold, stored as an int in onHoldReason. 1 and 2 are
    /// written as plain numbers by AlertPolicyLicensing when the trial or the licence expires, so
    /// the named reasons start after them.
    /// </summary>
    public enum OnHoldReason
    {
        None = 0,
        LicenseRestriction = 3,
        LicenseUpdated = 4,
        Deprecated = 5,
    }
}
