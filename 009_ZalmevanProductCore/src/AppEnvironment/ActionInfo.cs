/*
 * Keeps the action reported to clients in two static slots: a runtime one set explicitly and a
 * configured one found by reflection. GetRegisteredAction prefers the runtime slot, so a runtime
 * action hides the configured one until ClearRuntimeAction runs, and Clear empties only the
 * configured slot.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Zalmevan.ProductCore.AppEnvironment;
public class ActionInfo
{
    private static ActionInfo _registeredAction = null;
    private static ActionInfo _registeredRuntimeAction = null;

    public string Title { get; set; }

    public string Type { get; set; }

    public ConfiguredAction action { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }
    public bool HasProgress { get; set; }

    public static void SetRuntimeAction(ActionInfo info)
    {
        _registeredRuntimeAction = info;
    }

    public static ActionInfo GetRegisteredAction()
    {
        return _registeredRuntimeAction ?? _registeredAction;
    }

    /// <summary>
    /// The reflection scan runs only while the configured slot is empty, so the first call after
    /// Clear scans again.
    /// </summary>
    public static bool IsActionRegistered()
    {
        if (_registeredAction == null)
            SetConfiguredActionInfo();
        return _registeredAction != null;
    }

    public static void Clear()
    {
        _registeredAction = null;
    }

    public static void ClearRuntimeAction()
    {
        _registeredRuntimeAction = null;        
    }

    public static void SetConfiguredActionInfo()
    {
        var registryType = typeof(IActionRegistry);

        // Every concrete IActionRegistry in this assembly is created through its parameterless
        // constructor. The first one whose IsConfigured returns true supplies the action, and if
        // none does the slot stays null.
        var actionInfoInstances = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => registryType.IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
                                .Select(t => Activator.CreateInstance(t) as IActionRegistry)
                                .Where(instance => instance != null && instance.IsConfigured())
                                .ToList();

        _registeredAction = actionInfoInstances.FirstOrDefault()?.GetActionInfo();        
    }
}
