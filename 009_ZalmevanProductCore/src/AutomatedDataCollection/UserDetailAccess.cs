namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    /// <summary>
    /// Reports whose access (ReportAccessVerifier.Verify) decides whether user detail columns may be
    /// joined into aggregate reports.
    /// </summary>
    public enum UserDetailAccess
    {
        Entra
    }
}
