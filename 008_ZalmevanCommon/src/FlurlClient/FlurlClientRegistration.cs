/*
 * Keeps one process-wide FlurlDefaults instance: RegisterFlurlClient stores it, replacing any
 * earlier one, and GetFlurlClientDefaults returns it, which is null until something is registered.
 */
using Zalmevan.Common.FlurlClient.Abstractions;

namespace Zalmevan.Common.FlurlClient;

public class FlurlClientRegistration
{
    static FlurlDefaults _flurlClientDefaults { get; set; } 
    public static void RegisterFlurlClient(FlurlDefaults flurlDefaults) => _flurlClientDefaults = flurlDefaults ;
    public static FlurlDefaults GetFlurlClientDefaults() => _flurlClientDefaults;
}
