namespace Zalmevan.Installer
{
    /// <summary>
    /// The value 2 is not used; code that checks for Success should compare with 1.
    /// </summary>
    public enum ExeBundleInstallationStatus
    {
        ExeFileNotFound=0,
        Success=1,
        UnknownError=3
    }
}
