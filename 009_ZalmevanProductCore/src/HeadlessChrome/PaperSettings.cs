namespace Zalmevan.ProductCore.HeadlessChrome
{
    /// <summary>
    /// Paper size of a PDF export; ExportSettings keeps it as an int whose default (1) is A3.
    /// </summary>
    public enum PaperSize
    {
        A3 = 1
    }

    /// <summary>
    /// Page orientation of a PDF export; ExportSettings keeps it as an int whose default (1) is
    /// landscape.
    /// </summary>
    public enum PaperOrientation
    {
        Landscape = 1
    }
}
