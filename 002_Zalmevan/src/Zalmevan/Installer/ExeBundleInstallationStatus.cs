namespace Zalmevan.Installer
{
    /// <summary>
    /// Code that checks for Success should compare with 1.
    /// </summary>
    public enum ExeBundleInstallationStatus
    {
        ExeFileNotFound=0,
        Success=1,
        FipsBasedHashGenerationException=2,
        UnknownError=3
    }
}
