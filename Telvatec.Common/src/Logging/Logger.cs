using System;

namespace Telvatec.Common.Logging
{
    /// <summary>
    /// The logger of one class; hands every call on to NLog.
    /// </summary>
    public class Logger
    {
        private readonly NLog.Logger _logger;

        /// <summary>
        /// Only code of this assembly can create one, so callers get their Logger from elsewhere
        /// rather than building one around an NLog logger.
        /// </summary>
        internal Logger(NLog.Logger logger)
        {
            _logger = logger;
        }

        public bool IsTraceEnabled { get { return _logger.IsTraceEnabled; } }

        public bool IsDebugEnabled { get { return _logger.IsDebugEnabled; } }

        /// <summary>
        /// The message is a format string for args; NLog fills it in, and only when Trace is
        /// enabled.
        /// </summary>
        public void Trace(string message, params object[] args) { _logger.Trace(message, args); }

        public void Debug(string message, params object[] args) { _logger.Debug(message, args); }

        public void Info(string message, params object[] args) { _logger.Info(message, args); }

        public void Warn(string message, params object[] args) { _logger.Warn(message, args); }

        public void Error(string message, params object[] args) { _logger.Error(message, args); }

        /// <summary>
        /// The exception's own Message becomes the log text; a null exception throws here, before
        /// NLog is reached.
        /// </summary>
        public void ErrorException(Exception exception) { _logger.Error(exception, exception.Message); }

        public void ErrorException(Exception exception, string message, params object[] args) { _logger.Error(exception, message, args); }

        /// <summary>
        /// With the message first, no format arguments can be given; the text is passed on as it
        /// stands.
        /// </summary>
        public void ErrorException(string message, Exception exception) { _logger.Error(exception, message); }

        public void WarningException(Exception exception) { _logger.Warn(exception, exception.Message); }

        public void WarningException(Exception exception, string message, params object[] args) { _logger.Warn(exception, message, args); }

        public void WarningException(string message, Exception exception) { _logger.Warn(exception, message); }

        public void InfoException(Exception exception, string message, params object[] args) { _logger.Info(exception, message, args); }

        public void InfoException(string message, Exception exception) { _logger.Info(exception, message); }

        public void FatalException(Exception exception, string message, params object[] args) { _logger.Fatal(exception, message, args); }

        public void FatalException(string message, Exception exception) { _logger.Fatal(exception, message); }
    }
}
