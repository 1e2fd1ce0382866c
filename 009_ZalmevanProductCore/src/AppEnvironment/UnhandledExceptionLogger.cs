using System;
using System.Threading.Tasks;
using Zalmevan.Common.Utils;

namespace Zalmevan.ProductCore.AppEnvironment
{
    /// <summary>
    /// Writes exceptions that no code catches (on any thread, or in a task nobody awaits) to the
    /// log. Initialize subscribes once.
    /// </summary>
    public class UnhandledExceptionLogger
    {
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
                Log.Exception(args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()), $"Unhandled exception, terminating:{args.IsTerminating}");
            TaskScheduler.UnobservedTaskException += (sender, args) =>
                Log.Exception(args.Exception, "Unobserved task exception");
        }
    }
}
