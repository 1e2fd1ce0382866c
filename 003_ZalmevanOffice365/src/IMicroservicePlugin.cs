namespace Zalmevan.Office365;

/// <summary>
/// Marks a plugin state controller whose plugin runs as a microservice of the product
/// (Office365PluginStateController). It adds no members to PluginStateController.
/// </summary>
public interface IMicroservicePlugin
{
}
