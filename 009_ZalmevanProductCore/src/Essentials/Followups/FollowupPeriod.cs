namespace Zalmevan.ProductCore.Essentials.Followups
{
    /// <summary>
    /// Day is zero, so an unset period reads as daily.
    /// </summary>
    public enum FollowupPeriod
    {
        Day = 0,
        Week=1,
        Month=2
    }
}
