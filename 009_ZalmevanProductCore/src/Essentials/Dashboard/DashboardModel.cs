/*
 * Defines dashboard shapes as the client sends them: board details, widgets with placement, and an
 * update payload listing changed, added and deleted widgets. It also defines a cache entry that
 * records the dashboard schema version. DashboardCacheHelper.Initialize writes latestVersion under
 * cacheKey only when no entry exists, so an older stored version is kept. GetVersion reads the
 * entry back and returns 0 when it is absent.
 */
using Zalmevan.ProductCore.Essentials.Caching;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Quartz.Impl.Triggers;

namespace Zalmevan.ProductCore.Essentials.Dashboard;

/// <summary>
/// A class to store necessary details of all boards
/// </summary>
public class AllBoardDetails {
    public string name;
    public string description;
    public bool isInternal;
    public DateTime creationTime;
    /// <summary>
    /// Profileid of the board
    /// </summary>
    public int profileId;
    public string parentBoardId;
    public bool isReadOnly;
    /// <summary>
    /// Client version of the board
    /// </summary>
    public int version;
    /// <summary>
    /// Id of widget stored at client-side
    /// </summary>
    public string clientMappingId;
}

public class ClientDashboardModel : AllBoardDetails {
    public int schemaVersion;
    public bool acceptWidgets;
    public bool allowFloat;
    public string filters;
    public string easyFilterConfigIds;
    public string addedDataSources;
    public string settings;
    public List<WidgetModel> children;
    public string dataSources;
}

public class WidgetModel {
    public double x;
    public double y;
    public double w;
    public double h;
    public int id;
    public string generalProperties;
    public string visualObject;
    public string version;
}

public class DashboardUpdateModel
{
    public ClientDashboardModel dashboardModel;
    public List<WidgetModel> updatedWidgets;
    public List<WidgetModel> addedWidgets;
    public List<int> deletedWidgetIds;
}

public class DashboardCache
{
    public int schemaVersion;
    public DashboardCache(int version) {
        schemaVersion = version;
    }
}

// general helper for board
public static class DashboardCacheHelper {
    public static readonly string cacheKey = "dashboard_meta";
    public static readonly int latestVersion = 9;
    /// <summary>
    /// This is a static flag, so only the first call in a process touches the cache, while the
    /// cache entry itself is persistent.
    /// </summary>
    public static bool isInitialized = false;

    public static void Initialize() {
        if (!isInitialized) {
            var key = cacheKey;
            if (!CacheManager.HasKey(key)) {
                // An existing entry is never replaced here, even when it holds a version below
                // latestVersion.
                Persist(latestVersion);
            }
            isInitialized = true;
        }
    }

    public static int GetVersion() {
        var cache = CacheManager.Get<DashboardCache>(cacheKey);
        // A missing entry reads as version 0, which is below any version Persist has stored from
        // latestVersion.
        return cache == null ? 0 : cache.schemaVersion;
    }

    public static void Persist(int version) {
        CacheManager.Put(cacheKey, new DashboardCache(version), isPersistent:true);
    }
}
