/*
 * Builds a cache of hotfix patch objects, one per plugin, by looking in the loaded assemblies for
 * a class named after the plugin and the installed build version. The staged PrePatch, Patch and
 * PostPatch calls run the cached patch's stage only when a hotfix is deployed. ForceExecuteAll
 * runs all three stages whatever that flag says, then empties the cache. Initialize must run
 * first, or the staged calls find nothing to run.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using System.Reflection;

namespace Zalmevan.ProductCore.Helpers.Patch.Hotfix
{
  public static class HotfixPatchHandler
  {
    /// <summary>
    /// If any hotfix deployed, traverse through all hotfix patches
    /// create hotfix pateches based on product and build version
    /// </summary>
    public static void Initialize()
    {
      // A cache that is already filled is kept, so repeated calls don't create new patch objects.
      // After Clear, the next call scans the assemblies again.
      if (pluginHotfixPatches.Count > 0)
        return;

      var productList = Plugin.GetPlugin.Keys;
      // Dots are removed so the version fits into a class name: "1.2.3" becomes "123", giving for
      // example "Essentials_HotfixPatch_123".
      var buildVersion = InstallationConfig.productVersion.Replace(".", "");

      // Traverse through all products
      foreach (var productName in productList)
      {
        var hotfixPatchClassName = $"{productName}_HotfixPatch_{buildVersion}";
        foreach (var assembly in PluginManager.LoadedAssemblies)
        {
          // Load class from assembly
          var hotfixPatchType = DotNetUtil.LoadType(assembly, hotfixPatchClassName, null);

          // if IHoftixPatch interface is inherited, then create dictionary entry for plugin 
          if (hotfixPatchType != null && typeof(IHotfixPatch).IsAssignableFrom(hotfixPatchType))
          {
            var hotfixPatch = (IHotfixPatch)Activator.CreateInstance(hotfixPatchType);
            pluginHotfixPatches[productName] = hotfixPatch;
            // The first assembly with a matching IHotfixPatch type wins, and later assemblies are
            // not searched for this plugin.
            break;
          }
        }
      }
    }

    private static Dictionary<string, IHotfixPatch> pluginHotfixPatches = new Dictionary<string, IHotfixPatch>();

    public static void Clear()
    {
      pluginHotfixPatches.Clear();
    }

    public static void PrePatch(string pluginName)
    {
      if (!ProductBase.IsHotfixDeployed)
        return;
      // A plugin with no matching patch class is skipped without any message.
      if (pluginHotfixPatches.TryGetValue(pluginName, out var hotfixPatch))
      {
        hotfixPatch.PrePatch();
      }
    }


    public static void Patch(string pluginName)
    {
      if (!ProductBase.IsHotfixDeployed)
        return;
      if (pluginHotfixPatches.TryGetValue(pluginName, out var hotfixPatch))
      {
        hotfixPatch.Patch();
      }
    }

    public static void PostPatch(string pluginName)
    {
      if (!ProductBase.IsHotfixDeployed)
        return;
      if (pluginHotfixPatches.TryGetValue(pluginName, out var hotfixPatch))
      {
        hotfixPatch.PostPatch();
      }
    }

    public static void ForceExecuteAll()
    {
      Initialize();

      foreach (var hotfixEntry in pluginHotfixPatches)
      {
        var pluginName = hotfixEntry.Key;
        var hotfixPatch = hotfixEntry.Value;

        // A failure in one plugin is logged, and the loop goes on to the next plugin.
        try
        {
          Log.Info($"Executing hotfix for plugin: {pluginName}");

          hotfixPatch.PrePatch();
          hotfixPatch.Patch();
          hotfixPatch.PostPatch();

          Log.Info($"Hotfix completed for plugin: {pluginName}");
        }
        catch (Exception ex)
        {
          Log.Exception(ex, $"Error executing hotfix for plugin: {pluginName}");
        }
      }

      Clear();
    }
  }
}
