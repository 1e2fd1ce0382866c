namespace Zalmevan.ProductCore.HeadlessChrome
{
    /// <summary>
    /// Paper size of an export; ExportSettings stores it as its number (A3 is its default of 1).
    /// </summary>
    public enum PaperSize
    {
        A3 = 1
    }
}
