namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Configurations
{
    /// <summary>
    /// None is 0, so a newly created configuration starts as not yet performed.
    /// </summary>
    public enum SetupStatus
    {
        /// <summary>
        /// Not yet Perform
        /// </summary>
        None,
        /// <summary>
        /// Product site creation waiting, applicable only if new site is being used
        /// </summary>
        SiteCreationWaiting,
        /// <summary>
        /// Initializing update process
        /// </summary>
        Running,
        /// <summary>
        /// Products site has been successfully installed and ready to update cloud storage
        /// </summary>
        Completed,
        /// <summary>
        /// Faied to activate
        /// </summary>
        Failed,
        /// <summary>
        /// Low level properties failed to verified from existing site, So it required to re-setup new product site again.
        /// </summary>
        ReSetupRequired
    }
}
