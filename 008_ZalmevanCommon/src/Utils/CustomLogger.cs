/*
 * Wraps a log4net ILog so that each entry is prefixed with the Type.Method name of the code that
 * called the logging method, found by walking the stack. An instance either builds its own
 * rolling-file logger through LoggerUtil from the settings given to the constructor, or wraps an
 * ILog supplied by the caller. Two static flags, shared by every instance, gate the Troubleshoot
 * and Dev output. The reconfigure methods change one stored setting and hand the whole object back
 * to LoggerUtil, so the settings fields are the state those calls read.
 */
using System;
using System.Diagnostics;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Internal.Injectors;
using log4net;
using log4net.Appender;
using log4net.Core;
using Newtonsoft.Json;

namespace Zalmevan.Common.Utils
{
    public class CustomLogger
    {
        /// <summary>
        /// Static, so turning it on enables Troubleshoot output for every instance at once.
        /// </summary>
        public static bool IsDebugEnabled;
        /// <summary>
        /// Also static; it enables Dev output and, on its own, Troubleshoot output too.
        /// </summary>
        public static bool IsDevEnabled;
        internal readonly string Name;
        internal string CopyToFilePath;
        internal int MaxSizeRollBackups;
        internal string MaxFileSize;
        internal string ConversionPattern;
        internal Level Threshold;
        public ILog CustomLog;

        public CustomLogger(string loggerName, string copyToFilePath, int maxSizeRollBackups = 2,
            string maxFileSize = "10MB", string conversionPattern = null, Level threshold = null)
        {
            this.Name = loggerName;
            this.CopyToFilePath = copyToFilePath;
            this.MaxSizeRollBackups = maxSizeRollBackups;
            this.MaxFileSize = maxFileSize;
            this.ConversionPattern = conversionPattern;
            this.Threshold = threshold;
            // All settings fields are assigned first because LoggerUtil receives this whole object
            // and reads its configuration from it.
            this.CustomLog = LoggerUtil.ConfigureRollingFileLogger(this);
        }

        /// <summary>
        /// Wraps an existing logger; the name and rolling-file settings keep their default values.
        /// </summary>
        public CustomLogger(ILog log)
        {
            this.CustomLog = log;
        }

        // Ex:maxFileSize: "10KB" or "10MB"
        public bool ReconfigureWithMaxFileSize(string maxFileSize)
        {
            try
            {
                // The field is set before reconfiguring and is not restored if that call throws,
                // so after a false result the object still holds the new value.
                this.MaxFileSize = maxFileSize;

                LoggerUtil.ReconfigureRollingFileLogger(this);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public bool ReconfigureWithMaxSizeRollBackups(int maxSizeRollBackups)
        {
            try
            {
                this.MaxSizeRollBackups = maxSizeRollBackups;

                LoggerUtil.ReconfigureRollingFileLogger(this);

                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        public void Error(string errorMessage)
        {
            // GetMethodInfo(1) skips this method's own frame, so the prefix names the method that
            // called Error.
            CustomLog.Error(GetMethodInfo(1) + " " + errorMessage);
        }

        public void Info(string information)
        {
            CustomLog.Info(GetMethodInfo(1) + " " + information);
        }

        /// <summary>
        /// Message that logged when troublehshoot mode is enabled. Disabled on Prod mode.
        /// Recomended to send logs while Troubleshooting
        /// </summary>
        /// <param name="information"></param>
        public void Troubleshoot(string information)
        {
            // Either static flag is enough; the entry goes out at log4net Debug level, so the
            // logger's own threshold must also let Debug through.
            if (IsDebugEnabled || IsDevEnabled)
                CustomLog.Debug(GetMethodInfo(1) + " " + information);
        }

        public void Warn(string information)
        {
            CustomLog.Warn(GetMethodInfo(1) + " " + information);
        }

        public void Dev(string information)
        {
            // Only the Dev flag counts here, and the Debug entry gets a leading "Dev " marker.
            if (IsDevEnabled)
                CustomLog.Debug("Dev " + GetMethodInfo(1) + " " + information);
        }

        /// <summary>
        /// To log the exception and it stacktrace
        /// </summary>
        /// <param name="exception"></param>
        /// <param name="errorMessage">Message of log</param>
        /// <param name="writeStackFrame">To writes the stackframe information such as file:line:type:method names along with it's message</param>
        /// <param name="displayErrorInConsole">Also writes the message and the exception's message to the console</param>
        public void Exception(Exception exception, string errorMessage = null, bool writeStackFrame = true, bool displayErrorInConsole = false)
        {
            try
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(1);
                var methodInfo = GetMethodInfo(1);
                if (displayErrorInConsole)
                    Console.Error.WriteLine($"{methodInfo} {errorMessage} {exception?.Message}");
                // With stack frames, the optional message and the exception go out as two separate
                // Error entries, the second holding exception.ToString() with its stack trace;
                // without them, one entry carries the message and only the exception's Message.
                if (writeStackFrame)
                {
                    if (errorMessage != null)
                        CustomLog.Error(methodInfo + " " + errorMessage);

                    var str = $"{methodInfo} {exception.Message}\n{exception}";
                    CustomLog.Error(str);
                }
                else
                {
                    CustomLog.Error($"{methodInfo} {errorMessage}\n{exception.Message}");
                }
            }
            catch (Exception e)
            {
                // A failure inside the logging steps, such as a null exception reaching
                // exception.Message, is logged as its own exception here instead of reaching the
                // caller.
                CustomLog.Error(e);
            }
        }

        /// <summary>
        /// Static and independent of any instance's CustomLog: it records the caller's Type.Method
        /// name and the error text with Tracker.Update, then writes the same text through
        /// Logger.Util.
        /// </summary>
        public static void TrackException(Exception exception, string errorMessage = null,
            bool writeStackFrame = true)
        {
            try
            {
                var methodInfo = GetMethodInfo(1);
                var trackInfo = "";
                if (writeStackFrame)
                {
                    trackInfo = "\n\n" + exception.ToJsonString();
                }

                // Example: message "timeout" with writeStackFrame false gives "errInfo:timeout
                // stackTrace:".
                var errInfo = "errInfo:" + errorMessage + " stackTrace:" + trackInfo;
                Tracker.Update(methodInfo, errInfo);
                Logger.Util.Error(methodInfo + " " + errInfo);
            }
            catch (Exception e)
            {
                Log.Exception(exception);
            }
        }

        /// <summary>
        /// Frame 0 of the new StackTrace is this method, so framePosition counts from its caller: 0
        /// names the direct caller, 1 the caller's caller.
        /// </summary>
        public static string GetMethodInfo(int framePosition = 0)
        {
            try
            {
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(framePosition + 1);
                var method = sf.GetMethod();
                // If the frame has no method, both parts are null and the result is just ".".
                return method?.ReflectedType?.Name + "." + method?.Name;
            }
            catch (Exception e)
            {
                // A frame index past the top of the stack leaves sf null; the resulting exception
                // lands here and yields a fixed placeholder string.
                Logger.Util.Error($"Log.GetMethodInfo " + e);
                return "{Exception while getting method info}";
            }
        }
    }
}
