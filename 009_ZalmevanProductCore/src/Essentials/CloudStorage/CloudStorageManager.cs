/*
 * Keeps a process-wide in-memory cache of CloudStorageInfo records keyed by their Key. The static
 * constructor loads the cache once from the database, and the class offers lookups, upserts and
 * removals over it. Updates change the cache first and then save every cached record in one bulk
 * call. Removal deletes only the one matching record from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.ProductCore.Essentials.CloudStorage;

public class CloudStorageManager
{
    public static readonly Dictionary<string, CloudStorageInfo> CloudStorages;

    static CloudStorageManager()
    {
        CloudStorages = new Dictionary<string, CloudStorageInfo>();
        var cloudStoragesInfo = DBService.FetchDatabaseItems<CloudStorageInfo>(null, null, 1000).ToList();
        if (cloudStoragesInfo != null && cloudStoragesInfo.Count != 0)
        {
            foreach (var info in cloudStoragesInfo)
            {
                // If two loaded records share a Key, the later one overwrites the earlier one
                // instead of throwing.
                CloudStorages[info.Key] = info;
            }
        }
    }

    public static List<CloudStorageInfo> GetAllCloudStoragesInfo()
    {
        return CloudStorages.Values.ToList();
    }

    public static List<CloudStorageInfo> GetAllCloudStoragesByPlatformType(CloudPlatform cloudPlatform)
    {
        return CloudStorages.Values.Where(storage=>storage.Platform == cloudPlatform).ToList();
    }

    public static CloudStorageInfo GetCloudStorageInfo(CloudPlatform cloudPlatform, int id = 1)
    {
        // The key is built from the platform name and id with CloudStorageInfo.KeyFormat. It must
        // match the Key that cached records carry, or the lookup misses.
        var cloudStorageKey = GetCloudStorageKey(cloudPlatform, id);
        if (CloudStorages.ContainsKey(cloudStorageKey))
        {
            var cloudStorageInfo = CloudStorages[cloudStorageKey];
            return cloudStorageInfo;
        }

        // A miss is logged and returns null rather than throwing, so callers must check for null.
        Log.Warn($"Cloud storage not found, cloudPlatform:{cloudPlatform}, id:{id}");
        return null;
    }

    public static bool UpdateCloudStorageInfo(CloudStorageInfo cloudStorageInfo)
    {
        try
        {
            // Upsert by Key: an existing entry is replaced, and a missing one is added.
            if (CloudStorages.ContainsKey(cloudStorageInfo.Key))
            {
                CloudStorages[cloudStorageInfo.Key] = cloudStorageInfo;
            }
            else
            {
                CloudStorages.Add(cloudStorageInfo.Key, cloudStorageInfo);
            }

            // The whole cache is saved, not just this record. If the save returns false, the cache
            // still holds the change, so memory and database can differ until a later save
            // succeeds.
            return PersistCloudStorages();
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }

    public static bool UpdateCloudStorageInfo(CloudPlatform cloudPlatform, int id, object additionalObject)
    {
        try
        {
            var cloudStorageInfo = new CloudStorageInfo(cloudPlatform, id, additionalObject);
            return UpdateCloudStorageInfo(cloudStorageInfo);
        }
        catch (Exception ex)
        {
            Log.Exception(ex);
            return false;
        }
    }

    public static bool RemoveCloudStorage(CloudPlatform cloudPlatform, int id)
    {
        var cloudStorageInfo = GetCloudStorageInfo(cloudPlatform, id);
        // Only a record found in the cache reaches the database delete, and it is removed from the
        // cache before the delete runs.
        if (cloudStorageInfo != null && CloudStorages.Remove(cloudStorageInfo.Key))
        {
            DBService.Delete(cloudStorageInfo);
            return true;
        }

        return false;
    }

    private static bool PersistCloudStorages()
    {
        var cloudStorages = GetAllCloudStoragesInfo();
        return DBService.BulkSaveOrUpdate(cloudStorages);
    }

    private static string GetCloudStorageKey(CloudPlatform cloudPlatform, int id)
    {
        return CloudStorageInfo.KeyFormat.FormatWith(cloudPlatform.ToString(), id);
    }
}
