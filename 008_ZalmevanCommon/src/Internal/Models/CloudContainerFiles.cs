/*
 * Carries a file's name, URL and relative path as settable properties.
 */
namespace Zalmevan.Common.Internal.Models;

public class CloudContainerFiles
{
    public string FileName { get; set; }

    public string Url { get; set; }
    public string RelativePath { get; set; }
}
