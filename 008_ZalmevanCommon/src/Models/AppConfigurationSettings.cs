/*
 * Holds the application's service addresses and identity settings in a MessagePack-serializable
 * shape.
 */
using MessagePack;

namespace Zalmevan.Common.Models;

/// <summary>
/// Each Key number fixes a member's position in the serialized data, so renumbering a key breaks
/// reading data written earlier.
/// </summary>
[MessagePackObject]
public class AppConfigurationSettings
{
    [Key(0)] public string DirectoryUrl { get; set; }

    [Key(1)] public string AuthResponseUrl { get; set; }

    [Key(2)] public string AppBaseUrl { get; set; }
    [Key(3)] public string AppId { get; set; }
    [Key(4)] public string AppVersion { get; set; }

    [Key(5)] public string CpmUrl { get; set; }

    [Key(6)] public string AppName { get; set; }

    [Key(7)] public string AppDisplayName { get; set; }

    [Key(8)] public string GlobalAppId { get; set; }

    [Key(9)] public string ConfigurationTenant { get; set; }
}
