using System;

namespace ZalmeVan.Essentials.Core.Logging.Abstract {
    public interface ILoggingService {
        /// <summary>
        /// Because service comes before the params array, callers must pass service explicitly
        /// before any log objects, as in Info("x", true, obj). A non-bool second argument binds to
        /// service, not logObjects, and does not compile.
        /// </summary>
        void Info(string message, bool service = true, params object[] logObjects);

        void Warn(string message, bool service = true, params object[] logObjects);

        void Debug(string message, bool service = true, params object[] logObjects);

        void Trace(string message, bool service = true, params object[] logObjects);

        void Error(string message, bool service = true, params object[] logObjects);

        /// <summary>
        /// The same binding rule applies here across three optional parameters, so objects follow
        /// errorMessage, writeStackFrame and service.
        /// </summary>
        void Exception(Exception exception, string errorMessage = null, bool writeStackFrame = true, bool service = true, params object[] objects);

        void InjectLogger(ILogger logger, int framesToSkip = 3);

        /// <summary>
        /// Unlike Exception, errorMessage has no default here, so it must always be supplied.
        /// </summary>
        void TrackException(Exception exception, string errorMessage, bool writeStackFrame = true, bool service = true, params object[] objects);

        void TempDev(string information, bool service = true, params object[] objects);

        /// <summary>
        /// TempDev is overloaded on its first argument, so a string selects the information form
        /// and an Exception selects this one. Preview follows the same pattern.
        /// </summary>
        void TempDev(Exception exception, string errorMessage, bool writeStackFrame = true, bool service = true, params object[] objects);

        void Troubleshoot(string information, bool service = true, params object[] objects);

        void Dev(string information, bool service = true, params object[] objects);

        void ToDo(string information, bool service = true, params object[] objects);

        void Preview(string information, bool service = true, params object[] objects);

        void PreviewDetail(string information, bool service = true, params object[] objects);

        void Preview(Exception exception, string errorMessage, bool writeStackFrame = true, bool service = true, params object[] objects);

        void InfoWithoutMethod(string information, bool service = true, params object[] objects);

        void ErrorWithoutMethod(string information, bool service = true, params object[] objects);
    }
}
