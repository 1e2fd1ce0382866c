/*
 * Keeps one registered factory that builds a SharePoint storage instance for a cloud storage id.
 * Static callers reach it through CreateSpoStorageInstance.
 */
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.Essentials.SharePointCloudStorage.Operation;

public abstract class SpoCloudPlatformInstanceCreator
{
    private static SpoCloudPlatformInstanceCreator _spoCloudPlatformInstanceCreator;

    /// <summary>
    /// Replaces any earlier registration; the last caller wins.
    /// </summary>
    public static void RegisterSpoCloudPlatformInstanceCreator(SpoCloudPlatformInstanceCreator spoCloudPlatformInstanceCreator)
    {
         _spoCloudPlatformInstanceCreator = spoCloudPlatformInstanceCreator;
    }

    /// <summary>
    /// Without a registration, this only logs an error and returns, so no instance is created and
    /// the caller is not told.
    /// </summary>
    public static void CreateSpoStorageInstance(int cloudStorageId)
    {
        if (_spoCloudPlatformInstanceCreator == null)
        {
            Log.Error(
                "ERROR: _spoCloudPlatformInstanceCreator is not registered. Call SpoCloudPlatformInstanceCreator.RegisterSpoCloudPlatformInstanceCreator(_handler) method.");
            return;
        }

        _spoCloudPlatformInstanceCreator.CreateSharePointCloudPlatformInstance(cloudStorageId);
    }


    public abstract void CreateSharePointCloudPlatformInstance(int cloudStorageId);
}
