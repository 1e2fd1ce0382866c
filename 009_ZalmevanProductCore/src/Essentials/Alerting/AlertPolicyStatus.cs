namespace Zalmevan.ProductCore.Essentials.Alerting
{
    /// <summary>
    /// Values of AlertPolicy.status. 0 runs and 1 is paused (the scheduled job runs a policy only at
    /// 0). A policy put on hold keeps which of the two it was: 2 from running and 3 from paused, so
    /// that taking it off hold restores it (AlertPolicyLicensing). OnHold_Removed and OnHold_Failed are
    /// the same two on-hold values under the names IsInOnHoldStatus tests.
    /// </summary>
    public enum AlertPolicyStatus
    {
        Enabled = 0,
        Disabled = 1,
        EnabledOnHold = 2,
        DisabledOnHold = 3,
        OnHold_Removed = EnabledOnHold,
        OnHold_Failed = DisabledOnHold
    }
}
