using Microsoft.Extensions.Logging;


namespace ArtifactTool.Logging
{
    /// <summary>
    /// Configures the logging system for this tool.
    /// </summary>
    public class LoggerConfig
    {
        /// <summary>
        /// Values are stored as given; no validation happens here, and Logger.Initialize rejects
        /// unknown console destinations.
        /// </summary>
        public LoggerConfig(LogLevel minimumLogLevel, LoggerConsoleStreamDestination consoleStreamDestination, string logFilePath, bool useLocalTime, bool unstructured)
        {
            MinimumLogLevel = minimumLogLevel;
            ConsoleStreamDestination = consoleStreamDestination;
            LogFilePath = logFilePath;
            UseLocalTime = useLocalTime;
            Unstructured = unstructured;
        }

        /// <summary>
        /// The logs at this log level and above will be written.
        /// </summary>
        public LogLevel MinimumLogLevel { get; }

        /// <summary>
        /// Selects the console stream the logs are written to, if any.
        /// </summary>
        public LoggerConsoleStreamDestination ConsoleStreamDestination { get; }

        /// <summary>
        /// Path to the log file if logging to a file.
        /// </summary>
        public string LogFilePath { get; }

        /// <summary>
        /// Enables logging using the local timezone.
        /// </summary>
        public bool UseLocalTime { get; }

        /// <summary>
        /// Enables the output log format to be human readable (with minimal information)
        /// If not set, logs with full context will be written in a structured way in JSON, with path (if using)
        /// and stderr logging.
        /// </summary>
        public bool Unstructured { get; }
    }
}
