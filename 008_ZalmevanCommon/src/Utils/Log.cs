using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using log4net;
using log4net.Core;
using Zalmevan.Common.Internal.Injectors;
using ZalmeVan.Essentials.Core.Logging.Abstract;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// The product log. The static methods hand every entry to the logging service registered at start
    /// (Program registers an instance of this class); the instance writes it through log4net, prefixed
    /// with the calling type and method. Dev, Troubleshoot and Trace entries are written only while
    /// IsDevEnabled (or IsDebugEnabled for Troubleshoot) is set.
    /// </summary>
    public class Log : ILoggingService
    {
        private static ILoggingService loggingService;

        private static readonly AsyncLocal<ILog> contextLog = new AsyncLocal<ILog>();

        /// <summary>
        /// Process-wide switches: Troubleshoot writes when either is set, Dev and Trace only when
        /// IsDevEnabled is set.
        /// </summary>
        public static bool IsDebugEnabled;
        public static bool IsDevEnabled;

        private ILog log;

        /// <summary>
        /// Frames between the caller of a static Log method and the writer that names it.
        /// </summary>
        private int framesToSkip = 3;

        private ILog Writer => contextLog.Value ?? log ?? (log = Logger.Main);

        public static void RegisterLoggingService(ILoggingService service)
        {
            loggingService = service;
        }

        private static ILoggingService Service => loggingService ?? (loggingService = new Log());

        public static void Info(string message, params object[] logObjects) => Service.Info(message, true, logObjects);

        public static void Warn(string message, params object[] logObjects) => Service.Warn(message, true, logObjects);

        public static void Debug(string message, params object[] logObjects) => Service.Debug(message, true, logObjects);

        public static void Error(string message, params object[] logObjects) => Service.Error(message, true, logObjects);

        /// <summary>
        /// Always written, whatever the mode: used for the milestones of the start.
        /// </summary>
        public static void Enabled(string message) => Service.InfoWithoutMethod(GetMethodInfo(1) + " " + message);

        public static void Dev(string information) => Service.Dev(information);

        public static void ToDo(string information) => Service.ToDo(information);

        public static void Troubleshoot(string information) => Service.Troubleshoot(information);

        public static void Preview(string information) => Service.Preview(information);

        public static void Preview(Exception exception, string errorMessage = null) => Service.Preview(exception, errorMessage);

        public static void PreviewDetail(string information) => Service.PreviewDetail(information);

        public static void InfoWithoutMethod(string information) => Service.InfoWithoutMethod(information);

        public static void ErrorWithoutMethod(string information) => Service.ErrorWithoutMethod(information);

        public static void DebugConsole(string information)
        {
            Console.WriteLine(information);
            Service.Debug(information);
        }

        /// <summary>
        /// fatal writes the entry at the Fatal level; isEnvReq adds the machine and runtime the entry
        /// was written on; memberLog adds the calling member's file and line; isNotifyErrorToAppsTech
        /// also hands the error to the tracker, as TrackException does; printBeforeText false writes the
        /// message after the exception, in the same entry, instead of on a line of its own before it.
        /// </summary>
        public static void Exception(Exception exception, string errorMessage = null, bool writeStackFrame = true, bool fatal = false,
            bool isEnvReq = false, bool memberLog = false, bool isNotifyErrorToAppsTech = false, bool printBeforeText = true)
        {
            if (isEnvReq)
                errorMessage = $"{errorMessage} [machine:{Environment.MachineName} os:{Environment.OSVersion} runtime:{Environment.Version} process:{Environment.ProcessId}]";
            if (memberLog)
            {
                var frame = new StackTrace(1, true).GetFrame(0);
                errorMessage = $"{errorMessage} [at {frame?.GetFileName()}:{frame?.GetFileLineNumber()}]";
            }
            if (fatal)
                Logger.Main.Fatal($"{GetMethodInfo(1)} {errorMessage}", exception);
            else if (!printBeforeText)
                Service.Error($"{exception?.Message} {errorMessage}\n{(writeStackFrame ? exception?.ToString() : null)}");
            else
                Service.Exception(exception, errorMessage, writeStackFrame);
            if (isNotifyErrorToAppsTech)
                Tracker.Update(GetMethodInfo(1), "errInfo:" + errorMessage + " " + exception?.Message);
        }

        /// <summary>
        /// As Exception, with the values in args filled into the {0}, {1}… places of errorMessage.
        /// </summary>
        public static void Exception(Exception exception, string errorMessage, bool writeStackFrame, params object[] args)
        {
            if (errorMessage != null && args != null && args.Length > 0)
                errorMessage = string.Format(errorMessage, args);
            Exception(exception, errorMessage, writeStackFrame);
        }

        public static void TrackException(Exception exception, string errorMessage = null, bool writeStackFrame = true)
        {
            Service.TrackException(exception, errorMessage, writeStackFrame);
        }

        public static void PuruleInfo(string information) => Logger.PuRule.Info(GetMethodInfo(1) + " " + information);

        public static void PuruleError(string information) => Logger.PuRule.Error(GetMethodInfo(1) + " " + information);

        public static void PuruleDebug(string information)
        {
            if (IsDebugEnabled || IsDevEnabled)
                Logger.PuRule.Debug(GetMethodInfo(1) + " " + information);
        }

        public static void PuruleDev(string information)
        {
            if (IsDevEnabled)
                Logger.PuRule.Debug("Dev " + GetMethodInfo(1) + " " + information);
        }

        public static void SchemaUpdateInfo(string information) => Logger.SchemaUpdate.Info(information);

        public static void SchemaUpdateError(string errorMessage, Exception exception) => Logger.SchemaUpdate.Error(errorMessage, exception);

        /// <summary>
        /// Names the method skipFrame frames above the caller, as "Type.Method".
        /// </summary>
        public static string GetMethodInfo(int skipFrame = 0) => CustomLogger.GetMethodInfo(skipFrame + 1);

        /// <summary>
        /// Pairs the calling method's parameter names with the given values, in declared order.
        /// </summary>
        public static string GetParamInfo(params object[] values)
        {
            try
            {
                var parameters = new StackTrace().GetFrame(1)?.GetMethod()?.GetParameters() ?? new System.Reflection.ParameterInfo[0];
                var info = "";
                for (int i = 0; i < parameters.Length && i < values.Length; i++)
                    info += $" {parameters[i].Name}:{values[i]}";
                return info;
            }
            catch (Exception e)
            {
                Logger.Util.Error("Log.GetParamInfo " + e);
                return null;
            }
        }

        /// <summary>
        /// Sends the entries of the current thread (and the tasks it starts) to the given log from now on.
        /// </summary>
        public static void RegisterLogContextForCurrentThread(ILog log)
        {
            contextLog.Value = log;
        }

        public static class LogContext
        {
            /// <summary>
            /// Sends the entries of the current flow to the given log until the result is disposed.
            /// </summary>
            public static IDisposable PrintLogsUsing(ILog log)
            {
                var previous = contextLog.Value;
                contextLog.Value = log;
                return new Restore(() => contextLog.Value = previous);
            }

            private class Restore : IDisposable
            {
                private Action action;

                public Restore(Action action)
                {
                    this.action = action;
                }

                public void Dispose()
                {
                    Interlocked.Exchange(ref action, null)?.Invoke();
                }
            }
        }

        private string Entry(string message, object[] objects)
        {
            var entry = GetMethodInfo(framesToSkip) + " " + message;
            if (objects != null && objects.Length > 0)
                entry += " " + string.Join(" ", Array.ConvertAll(objects, o => o is Exception || o is string ? o.ToString() : Newtonsoft.Json.JsonConvert.SerializeObject(o)));
            return entry;
        }

        void ILoggingService.Info(string message, bool service, params object[] logObjects) => Writer.Info(Entry(message, logObjects));

        void ILoggingService.Warn(string message, bool service, params object[] logObjects) => Writer.Warn(Entry(message, logObjects));

        void ILoggingService.Debug(string message, bool service, params object[] logObjects) => Writer.Debug(Entry(message, logObjects));

        void ILoggingService.Trace(string message, bool service, params object[] logObjects)
        {
            if (IsDevEnabled)
                Writer.Debug("Trace " + Entry(message, logObjects));
        }

        void ILoggingService.Error(string message, bool service, params object[] logObjects) => Writer.Error(Entry(message, logObjects));

        void ILoggingService.Exception(Exception exception, string errorMessage, bool writeStackFrame, bool service, params object[] objects)
        {
            var methodInfo = GetMethodInfo(framesToSkip - 1);
            if (writeStackFrame)
            {
                if (errorMessage != null)
                    Writer.Error(methodInfo + " " + errorMessage);
                Writer.Error($"{methodInfo} {exception?.Message}\n{exception}");
            }
            else
            {
                Writer.Error($"{methodInfo} {errorMessage}\n{exception?.Message}");
            }
        }

        void ILoggingService.InjectLogger(ZalmeVan.Essentials.Core.Logging.Abstract.ILogger logger, int framesToSkip)
        {
            log = logger.GetLoggingInstance<ILog>();
            this.framesToSkip = framesToSkip;
        }

        void ILoggingService.TrackException(Exception exception, string errorMessage, bool writeStackFrame, bool service, params object[] objects)
        {
            var methodInfo = GetMethodInfo(framesToSkip - 1);
            var errInfo = "errInfo:" + errorMessage + " stackTrace:" + (writeStackFrame ? "\n\n" + exception : exception?.Message);
            Tracker.Update(methodInfo, errInfo);
            Writer.Error(methodInfo + " " + errInfo);
        }

        void ILoggingService.TempDev(string information, bool service, params object[] objects) => ((ILoggingService)this).Dev(information, service, objects);

        void ILoggingService.TempDev(Exception exception, string errorMessage, bool writeStackFrame, bool service, params object[] objects)
        {
            if (IsDevEnabled)
                Writer.Debug($"Dev {GetMethodInfo(framesToSkip)} {errorMessage}\n{(writeStackFrame ? exception?.ToString() : exception?.Message)}");
        }

        void ILoggingService.Troubleshoot(string information, bool service, params object[] objects)
        {
            if (IsDebugEnabled || IsDevEnabled)
                Writer.Debug(Entry(information, objects));
        }

        void ILoggingService.Dev(string information, bool service, params object[] objects)
        {
            if (IsDevEnabled)
                Writer.Debug("Dev " + Entry(information, objects));
        }

        void ILoggingService.ToDo(string information, bool service, params object[] objects)
        {
            if (IsDevEnabled)
                Writer.Debug("ToDo " + Entry(information, objects));
        }

        void ILoggingService.Preview(string information, bool service, params object[] objects) => Writer.Info("Preview " + Entry(information, objects));

        void ILoggingService.PreviewDetail(string information, bool service, params object[] objects) => Writer.Debug("Preview " + Entry(information, objects));

        void ILoggingService.Preview(Exception exception, string errorMessage, bool writeStackFrame, bool service, params object[] objects) =>
            Writer.Info($"Preview {GetMethodInfo(framesToSkip - 1)} {errorMessage}\n{(writeStackFrame ? exception?.ToString() : exception?.Message)}");

        void ILoggingService.InfoWithoutMethod(string information, bool service, params object[] objects) => Writer.Info(information);

        void ILoggingService.ErrorWithoutMethod(string information, bool service, params object[] objects) => Writer.Error(information);
    }

    /// <summary>
    /// The log4net loggers of the product. Until a configuration is loaded they write to rolling files
    /// in LogFolder ("log" beside the binaries unless the start points it elsewhere).
    /// </summary>
    public static class Logger
    {
        public static ILog Main => Get("Zalmevan", "webapp/ZalmevanLog.txt");

        public static ILog Util => Get("Util", "webapp/Util.txt");

        public static ILog PuRule => Get("PuRule", "webapp/PuRule.txt");

        public static ILog SchemaUpdate => Get("SchemaUpdate", "webapp/SchemaUpdate.txt");

        public static string LogFolder = Path.Combine(AppContext.BaseDirectory, "log");

        // Lazy: GetOrAdd may run its factory on two threads at once, and a second appender on the same file
        // replaces the first while the first still holds the file, so the log stays empty.
        private static readonly ConcurrentDictionary<string, Lazy<ILog>> logs = new ConcurrentDictionary<string, Lazy<ILog>>();

        private static ILog Get(string name, string file) =>
            logs.GetOrAdd(name, _ => new Lazy<ILog>(() => new CustomLogger(name, Path.Combine(LogFolder, file), 5, conversionPattern: "%date [%thread] %-5level - %message%newline").CustomLog)).Value;

        public static void Exception(Exception exception, string errorMessage = null) => Log.Exception(exception, errorMessage);

        /// <summary>
        /// Stops every entry from being written until Enable is called.
        /// </summary>
        public static void Disable() => LogManager.GetRepository(typeof(Logger).Assembly).Threshold = Level.Off;

        public static void Enable() => LogManager.GetRepository(typeof(Logger).Assembly).Threshold = Level.All;
    }
}
