using log4net;
using log4net.Core;
using Npgsql.Logging;
using System;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Logging
{
    /// <summary>
    /// Custom Log4NetNpgsqlLoggingProvider class for Npgsql log redirection.
    /// </summary>
    public class Log4NetNpgsqlLoggingProvider : INpgsqlLoggingProvider
    {
        public string DefaultLoggerName { get; }
        public string CommandLoggerName { get; set; }

        /// <summary>
        /// A null name is rejected up front, because every logger falls back to this name.
        /// </summary>
        public Log4NetNpgsqlLoggingProvider(string defaultLoggerName)
        {
            if (defaultLoggerName == null)
            {
                throw new ArgumentNullException(nameof(defaultLoggerName));
            }

            DefaultLoggerName = defaultLoggerName;
        }

        public NpgsqlLogger CreateLogger(string name)
        {
            // Npgsql command logs can go to a separate logger. If none is set, they use the
            // default one.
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
    public class Log4NetNpgsqlLogger : NpgsqlLogger
    {
        private readonly ILog _log;

        public Log4NetNpgsqlLogger(string name)
        {
            _log = LogManager.GetLogger(name);
        }

        public override bool IsEnabled(NpgsqlLogLevel level)
        {
            // Npgsql uses this check to skip building messages for levels log4net would discard.
            return _log.Logger.IsEnabledFor(GetLog4NetLevelFromNpgsqlLogLevel(level));
        }

        public override void Log(NpgsqlLogLevel level, int connectorId, string msg, Exception exception = null)
        {
            // Passing NpgsqlLogger as the boundary type makes log4net report the caller location
            // outside this wrapper. The connector id prefixes the message, for example "7: Opening
            // connection".
            _log.Logger.Log(typeof(NpgsqlLogger), GetLog4NetLevelFromNpgsqlLogLevel(level), $"{connectorId}: {msg}", exception);
        }

        protected Level GetLog4NetLevelFromNpgsqlLogLevel(NpgsqlLogLevel level)
        {
            switch (level)
            {
                // log4net has no Trace level here, so Trace and Debug both map to Debug.
                case NpgsqlLogLevel.Trace:
                case NpgsqlLogLevel.Debug:
                    return Level.Debug;
                case NpgsqlLogLevel.Info:
                    return Level.Info;
                case NpgsqlLogLevel.Warn:
                    return Level.Warn;
                case NpgsqlLogLevel.Error:
                    return Level.Error;
                case NpgsqlLogLevel.Fatal:
                    return Level.Fatal;
                default:
                    // Any level added later by Npgsql throws instead of being logged silently at a
                    // wrong level.
                    throw new Exception("Unknown Npgsql Log Level: " + level);
            }
        }
    }
}
