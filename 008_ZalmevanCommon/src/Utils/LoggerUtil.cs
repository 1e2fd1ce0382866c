using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using HierarchyLogger = log4net.Repository.Hierarchy.Logger;

namespace Zalmevan.Common.Utils
{
    /// <summary>
    /// Rolling log files of the named CustomLogger instances.
    /// </summary>
    public class LoggerUtil
    {
        private const string DefaultConversionPattern = "%date [%thread] %-5level %logger - %message%newline";

        /// <summary>
        /// Gives the logger named after the CustomLogger a rolling file appender on its
        /// CopyToFilePath, sized by MaxFileSize and MaxSizeRollBackups. The logger still passes its
        /// messages on to the root appenders, so the file holds a copy.
        /// </summary>
        public static ILog ConfigureRollingFileLogger(CustomLogger customLogger)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            var logger = (HierarchyLogger)hierarchy.GetLogger(customLogger.Name);

            var layout = new PatternLayout { ConversionPattern = customLogger.ConversionPattern ?? DefaultConversionPattern };
            layout.ActivateOptions();

            var appender = new RollingFileAppender
            {
                Name = AppenderName(customLogger),
                File = customLogger.CopyToFilePath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = customLogger.MaxSizeRollBackups,
                MaximumFileSize = customLogger.MaxFileSize,
                StaticLogFileName = true,
                Layout = layout,
                Threshold = customLogger.Threshold ?? Level.All
            };
            appender.ActivateOptions();

            // A second CustomLogger of the same name replaces the first one's appender.
            var existing = logger.GetAppender(appender.Name);
            if (existing != null)
            {
                logger.RemoveAppender(existing);
                existing.Close();
            }
            logger.AddAppender(appender);
            logger.Level = Level.All;
            hierarchy.Configured = true;

            return LogManager.GetLogger(customLogger.Name);
        }

        /// <summary>
        /// Applies the CustomLogger's current MaxFileSize and MaxSizeRollBackups to its appender.
        /// </summary>
        public static void ReconfigureRollingFileLogger(CustomLogger customLogger)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            var logger = (HierarchyLogger)hierarchy.GetLogger(customLogger.Name);
            var appender = logger.Appenders.OfType<RollingFileAppender>().FirstOrDefault(a => a.Name == AppenderName(customLogger));
            if (appender == null)
            {
                ConfigureRollingFileLogger(customLogger);
                return;
            }
            appender.MaximumFileSize = customLogger.MaxFileSize;
            appender.MaxSizeRollBackups = customLogger.MaxSizeRollBackups;
            appender.ActivateOptions();
        }

        private static string AppenderName(CustomLogger customLogger)
        {
            return customLogger.Name + "RollingFile";
        }
    }
}
