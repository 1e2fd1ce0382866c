/*
 * Routes Npgsql's Microsoft.Extensions.Logging output into log4net. The provider gives out one
 * logger per category, bound to a log4net logger name: the command category gets CommandLoggerName
 * if it is set, and every other category gets the default name. Each logger maps the incoming
 * level to a log4net level and forwards the formatted message and any exception.
 */
using log4net;
using log4net.Core;
using Microsoft.Extensions.Logging;
using System;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Logging
{
    /// <summary>
    /// Custom Log4NetNpgsqlLoggingProvider class for Npgsql log redirection (NpgsqlLoggingConfiguration.InitializeLogging).
    /// </summary>
    public class Log4NetNpgsqlLoggingProvider : ILoggerProvider
    {
        public string DefaultLoggerName { get; }
        /// <summary>
        /// CreateLogger reads this only when it builds a logger, so a change affects only loggers
        /// created afterwards. Null means the command category falls back to DefaultLoggerName.
        /// </summary>
        public string CommandLoggerName { get; set; }

        public Log4NetNpgsqlLoggingProvider(string defaultLoggerName)
        {
            // The default name is the fallback for every category, so it must not be null.
            if (defaultLoggerName == null)
            {
                throw new ArgumentNullException(nameof(defaultLoggerName));
            }

            DefaultLoggerName = defaultLoggerName;
        }

        public void Dispose() { }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string name)
        {
            // The match is exact and case-sensitive. Any other category, such as
            // "Npgsql.NpgsqlConnection", gets the default logger name.
            if (name == "Npgsql.NpgsqlCommand")
            {
                return new Log4NetNpgsqlLogger(CommandLoggerName ?? DefaultLoggerName);
            }

            return new Log4NetNpgsqlLogger(DefaultLoggerName);
        }
    }

    /// <summary>
    /// Custom Log4NetNpgsqlLogger class for Npgsql log redirection.
    /// </summary>
    public class Log4NetNpgsqlLogger : Microsoft.Extensions.Logging.ILogger
    {
        private readonly ILog _log;

        public Log4NetNpgsqlLogger(string name)
        {
            _log = LogManager.GetLogger(name);
        }

        /// <summary>
        /// Scopes are not supported. Returning null works with a using statement, which skips
        /// disposing a null value.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel level)
        {
            // This uses the same mapping as Log, so LogLevel.None throws here instead of returning
            // false.
            return _log.Logger.IsEnabledFor(GetLog4NetLevelFromNpgsqlLogLevel(level));
        }

        /// <summary>
        /// The caller's formatter builds the message text before log4net checks whether the level
        /// is enabled.
        /// </summary>
        public void Log<TState>(LogLevel level, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Passing this logger as the boundary type makes log4net report the caller location
            // outside this wrapper.
            _log.Logger.Log(typeof(Log4NetNpgsqlLogger), GetLog4NetLevelFromNpgsqlLogLevel(level), formatter(state, exception), exception);
        }

        protected Level GetLog4NetLevelFromNpgsqlLogLevel(LogLevel level)
        {
            switch (level)
            {
                // Trace is folded into Debug, so both appear at log4net's Debug level.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    return Level.Debug;
                case LogLevel.Information:
                    return Level.Info;
                case LogLevel.Warning:
                    return Level.Warn;
                case LogLevel.Error:
                    return Level.Error;
                case LogLevel.Critical:
                    return Level.Fatal;
                // LogLevel.None and any value outside the enum end up here.
                default:
                    throw new Exception("Unknown Npgsql Log Level: " + level);
            }
        }
    }
}
