/*
 * Loads the storage connection string settings into the static Settings, which stays null until
 * Initialize runs.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Models;

public class StorageKeyConfig
{
    public string StorageConnectionString { get; set; }
    public static StorageKeyConfig Settings { get; set; }

    public static void Initialize()
    {
        Settings = AppGlobalContext.AssignAppSettings<StorageKeyConfig>(nameof(StorageKeyConfig));
    }
}
