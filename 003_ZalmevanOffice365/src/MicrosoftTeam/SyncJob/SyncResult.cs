namespace Zalmevan.Office365.MicrosoftTeam.SyncJob
{
    /// <summary>
    /// Result code that the Teams message sync jobs report in their TaskResult.
    /// </summary>
    public enum SyncResult
    {
        SUCCESS
    }
}
