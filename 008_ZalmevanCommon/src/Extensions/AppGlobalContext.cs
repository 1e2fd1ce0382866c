/*
 * Exposes application configuration through static accessors, so code without injection can read
 * it. The constructor copies the ConfigurationManager returned by settings.Configuration() into a
 * static field, so every accessor sees whichever instance was built last. Until one is built,
 * every accessor returns default(T). Section reads bind the whole section with Get<T>, and
 * single-value reads use GetValue<T> with a colon-joined key.
 */
using Zalmevan.Common.Abstract;
using Microsoft.Extensions.Configuration;

namespace Zalmevan.Common.Extensions;

public class AppGlobalContext
{
    /// <summary>
    /// Shared by all instances and static methods; constructing another AppGlobalContext replaces
    /// it for every caller.
    /// </summary>
    static ConfigurationManager _configurationManager;

    public AppGlobalContext(IAppSettings settings)
    {
        var configurationManager = settings.Configuration();
        _configurationManager = configurationManager;
    }

    public static ConfigurationManager GetConfigurationSettings()
        => _configurationManager;

    public static T AssignAppSettings<T>() where T : class
    {
        if (_configurationManager is null)
           return default(T);

        T settings = null;
        settings = default(T);
        IConfigurationSection section = _configurationManager.GetSection("AppSettings");
        settings = section.Get<T>();
        return settings;
    }
    
    public static T AssignAppSettings<T>(string sectionName) where T : class
    {
        if (_configurationManager is null)
            return default(T);
        
        IConfigurationSection section = _configurationManager.GetSection(sectionName);
        return section.Get<T>();
    }

    public static T GetAppSetting<T>(string name)
    {
        if (_configurationManager is null)
            return default(T);
        
        // For example, name "Timeout" reads the key "AppSettings:Timeout".
        var key = $"AppSettings:{name}";
        return _configurationManager.GetValue<T>(key);
    }
    
    public static T GetAppSetting<T>(string name, string sectionName)
    {
        if (_configurationManager is null)
            return default(T);
        
        // For example, name "Port" and sectionName "Db" read the key "Db:Port".
        var key = $"{sectionName}:{name}";
        return _configurationManager.GetValue<T>(key);
    }
}
