/*
 * Keeps one process-wide ConfigurationManager, set by the static SetConfiguration; every
 * instance's Configuration() returns that shared value, or null before it is set.
 */
using Zalmevan.Common.Abstract;
using Microsoft.Extensions.Configuration;

namespace Zalmevan.Common.Extensions;

public class AppSettings : IAppSettings
{
    static ConfigurationManager _configurationManager { get; set; }
    
    public ConfigurationManager Configuration()
    {
        return _configurationManager;
    }

    public static void SetConfiguration(ConfigurationManager configurationManager)
        => _configurationManager = configurationManager;
}
