/*
 * Forwards tracking events to one injected callback. Inject stores it, replacing any earlier one,
 * and Update calls it with category, action, value and label, doing nothing before injection.
 */
using System;

namespace Zalmevan.Common.Internal.Injectors;

public class Tracker
{
    static Action<string, string, int?, string> trackerRef;
    private static bool isInjected;

    public static bool Inject(Action<string, string, int?, string> update)
    {
        trackerRef = update;
        isInjected = true;
        return true;
    }

    public static void Update(string category, string action, int? value = null, string label = null)
    {
        if (isInjected) trackerRef.Invoke(category, action, value, label);
    }
}
