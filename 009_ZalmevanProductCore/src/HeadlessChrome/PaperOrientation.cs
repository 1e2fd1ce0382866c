namespace Zalmevan.ProductCore.HeadlessChrome
{
    /// <summary>
    /// Page orientation of an export; ExportSettings stores it as its number (Landscape is its default of 1).
    /// </summary>
    public enum PaperOrientation
    {
        Landscape = 1
    }
}
