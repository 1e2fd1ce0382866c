/*
 * Adds the calling method's name to log4net messages and sets up the root logger's appenders in
 * code. Each writer calls GetMethodInfo(1), which walks the stack to name the method that called
 * the writer, then prefixes that name to the text before passing it to the given ILog.
 * GetParamInfo uses the same stack walk to pair the caller's parameter names with the values
 * passed in. The two Setup methods change the default repository's root logger, so they affect
 * every logger that inherits from it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Zalmevan.Common.Extensions;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using ILog = log4net.ILog;
using Level = log4net.Core.Level;

namespace Zalmevan.Common.Utils
{
    public class LogUtil
    {
        public static void ExceptionWriter(ILog logger, Exception exception, string errorMessage = null, bool writeStackFrame = true)
        {
            try
            {
                var stackTrace = new StackTrace(true);
                var stackFrame = stackTrace.GetFrame(1);
                var methodInfo = GetMethodInfo(1);
                if (writeStackFrame)
                {
                    if (errorMessage != null)
                    {
                        logger.Error(string.Format("{0} {1}", methodInfo, errorMessage));
                    }
                    // Passing the exception itself formats it with its full text, so its type and
                    // stack trace follow the method name and message.
                    var message = string.Format("{0} {1}\n{2}", methodInfo, exception.Message, exception);
                    logger.Error(message);
                }
                else
                {
                    // Only exception.Message is written here, so the stack trace is left out; a
                    // null errorMessage leaves an empty gap.
                    logger.Error(string.Format("{0} {1}\n{2}", methodInfo, errorMessage, exception.Message));
                }
            }
            catch (Exception ex)
            {
                // Only the exception raised while logging is written here, not the original one.
                logger.Error(ex);
            }
        }

        public static void ErrorWriter(ILog logger, string errorMessage)
        {
            logger.Error(string.Format("{0} {1}", GetMethodInfo(1), errorMessage));
        }
        
        public static void InfoWriter(ILog logger, string information)
        {
            logger.Info(string.Format("{0} {1}", GetMethodInfo(1), information));
        }
        
        public static void DebugWriter(ILog logger, string information)
        {
            logger.Debug(string.Format("{0} {1}", GetMethodInfo(1), information));
        }

        public static void WarningWriter(ILog logger, string information)
        {
            logger.Warn(string.Format("{0} {1}", GetMethodInfo(1), information));
        }

        /// <summary>
        /// Frame 0 is this method, so framePosition 0 names its direct caller. When ExceptionWriter
        /// passes 1, frame 2 is read: past GetMethodInfo and ExceptionWriter to the method that
        /// called the writer.
        /// </summary>
        public static string GetMethodInfo(int framePosition = 0)
        {
            try
            {
                var stackTrace = new StackTrace(true);
                var stackFrame = stackTrace.GetFrame(framePosition + 1);
                var methodInfo = stackFrame.GetMethod();
                return string.Format("{0}.{1}", methodInfo.ReflectedType.Name, methodInfo.Name);
            }
            catch (Exception ex)
            {
                Logger.Util.Error("LogUtil.GetMethodInfo " + ex);
                // Any failure, such as a missing frame, gives this placeholder instead of
                // throwing, so a writer can still log its message.
                return "{Exception while getting method info}";
            }
        }
        
        public static string GetParamInfo(params object[] values)
        {
            try
            {
                var stackTrace = new StackTrace(true);
                var stackFrame = stackTrace.GetFrame(1);
                var methodInfo = stackFrame.GetMethod();

                ParameterInfo[] parameterInfo = methodInfo.GetParameters();

                string paramters = "";
                // Parameters are matched to values by position. Extra values are ignored, and too
                // few values throw when indexing, so the catch logs it and returns null.
                for (int i = 0; i < parameterInfo.Length; i++)
                {
                    paramters += " {0}:{1}".FormatWith(
                        parameterInfo[i].Name, values[i]);
                }

                return paramters;
            }
            catch (Exception ex)
            {
                ExceptionWriter(Logger.Util, ex);
                return null;
            }
        }

        public static void SetupConsoleLogger(string copyToFile = null, Level level = null)
        {
            try
            {
                // The cast throws if the default repository is not a log4net Hierarchy; the catch
                // below logs that failure.
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                // A null level falls back to Level.All, so every message reaches the appenders.
                hierarchy.Root.Level = level ?? Level.All;
                hierarchy.Configured = true;

                PatternLayout patternLayout = new PatternLayout();
                patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
                // log4net components take effect only after ActivateOptions, so each is called
                // once its properties are set.
                patternLayout.ActivateOptions();

                ConsoleAppender consoleAppender = new ConsoleAppender();
                consoleAppender.Layout = patternLayout;
                consoleAppender.ActivateOptions();
                // Appenders are added, never replaced, so calling this setup again, or both
                // setups, writes each line once per appender.
                hierarchy.Root.AddAppender(consoleAppender);

                if (!copyToFile.IsNullOrEmpty())
                {
                    FileAppender fileAppender = new FileAppender();
                    fileAppender.Layout = patternLayout;
                    fileAppender.File = copyToFile;
                    fileAppender.ActivateOptions();
                    hierarchy.Root.AddAppender(fileAppender);
                }
            }
            catch (Exception ex)
            {
                ExceptionWriter(Logger.Util, ex);
            }
        }
        
        public static void SetupFileLogger(string copyToFile = null, Level level = null)
        {
            try
            {
                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.Level = level ?? Level.All;
                hierarchy.Configured = true;

                PatternLayout patternLayout = new PatternLayout();
                patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
                patternLayout.ActivateOptions();
                
                // A null or empty path adds no appender at all, but the root level and Configured
                // flag are still set.
                if (!copyToFile.IsNullOrEmpty())
                {
                    FileAppender fileAppender = new FileAppender();
                    fileAppender.Layout = patternLayout;
                    fileAppender.File = copyToFile;
                    fileAppender.ActivateOptions();
                    hierarchy.Root.AddAppender(fileAppender);
                }
            }
            catch (Exception ex)
            {
                ExceptionWriter(Logger.Util, ex);
            }
        }
    }
}
