/*
 * Adds an overwrite option to zip extraction: the path overload opens the archive read-only and
 * passes it on, and the ZipArchive overload either uses the library's own extraction or writes
 * each entry itself, replacing existing files.
 */
using System.IO.Compression;

namespace Zalmevan.Common.Extensions;

/// <summary>
/// Since CoreCLR doesn't exist any extension to extract zip archieve by overwriting it
/// </summary>
public static class ZipArchiveExtensions
{
    /// <summary>
    /// creates or overwrites zip archive
    /// </summary>
    public static void ExtractToDirectory(this string archiveName, string destinationDirectoryName, bool overwrite)
    {
        using ZipArchive archive = ZipFile.OpenRead(archiveName);
        ExtractToDirectory(archive, destinationDirectoryName, overwrite);
    }

    /// <summary>
    /// creates or overwrites zip archive
    /// </summary>
    public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite)
    {
        if (!overwrite)
        {
            archive.ExtractToDirectory(destinationDirectoryName);
            return;
        }

        // Entries must start with this full path plus one trailing separator, compared
        // case-insensitively, so any entry resolving outside it, such as through "..", is skipped,
        // and a sibling like "out2" can't match "out".
        string destinationRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDirectoryName)) + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry file in archive.Entries)
        {
            string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryName, file.FullName));
            if (!completeFileName.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                continue;

            string? directory = Path.GetDirectoryName(completeFileName);

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory!);

            // An empty Name marks a folder entry, which only gets its directory created.
            if (file.Name != "")
                file.ExtractToFile(completeFileName, true);
        }
    }
}
