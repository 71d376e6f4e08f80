/*
 * Builds one process-wide Microsoft.Extensions.Logging factory backed by Serilog and hands out
 * loggers from it. Initialize turns a LoggerConfig into Serilog sinks: console, file or both, as
 * plain text or compact JSON. It wraps the Serilog logger in a provider and stores the factory.
 * Create calls Initialize with defaults if no factory exists yet. The factory and provider list
 * are static state shared by every caller, so the first successful Initialize wins and later calls
 * return at once. Teardown disposes the providers and, through them, the Serilog logger.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Formatting.Compact;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ArtifactTool.Logging
{
    /// <summary>
    /// Event Id's that map to specific log entries
    /// </summary>
    public static class EventIds
    {
        /// <summary>
        /// Each id pairs a numeric code from the private enum with a name;
        /// RawToStructuredBuildDropForwardingLogger attaches these to the progress messages it
        /// restructures.
        /// </summary>
        public static EventId ProcessingFilesEventId = new EventId((int)EventIdCode.ProcessingFilesEvent, "ProcessingFiles");
        public static EventId UploadingEventId = new EventId((int)EventIdCode.UploadingEvent, "Uploading");
        public static EventId DownloadingEventId = new EventId((int)EventIdCode.DownloadingEvent, "Downloading");

        /// <summary>
        /// Numeric codes behind the public ids; Unknown (0) has no matching EventId field.
        /// </summary>
        private enum EventIdCode
        {
            Unknown = 0,
            ProcessingFilesEvent = 1,
            UploadingEvent = 2,
            DownloadingEvent = 3,
        }
    }
    public static class Logger
    {
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Text template used when UseLocalTime is set; it renders Serilog's own Timestamp with the
        /// format above and the level as four upper-case letters, such as INFO.
        /// </summary>
        private const string LocalTimeLogTemplate = "[{Timestamp: " + TimestampFormat + "} {Level:u4}] {Message:lj}{NewLine}{Exception}";

        private const string UtcTimestampFormat = "yyyy-MM-dd HH:mm:ss.fffZ";
        /// <summary>
        /// UtcTimestamp is not a built-in Serilog property but the string added by
        /// UtcTimestampEnricher, so Initialize only uses this template when it also adds that
        /// enricher.
        /// </summary>
        private const string UtcLogTemplate = "[{UtcTimestamp:o} {Level:u4}] {Message:lj}{NewLine}{Exception}";

        private static ILoggerFactory LoggerFactory { get; set; }

        /// <summary>
        /// Kept aside so Teardown can dispose the providers; null until Initialize completes.
        /// </summary>
        private static IList<ILoggerProvider> providers { get; set; }
        /// <summary>
        /// Holds the minimum level from the configuration that built the factory; it is set as a
        /// side effect inside Initialize.
        /// </summary>
        private static LogLevel LogLevel { get; set; }

        public static void Initialize(LoggerConfig loggerConfig)
        {
            // Double-checked locking: the outer check skips the lock once a factory exists, and
            // the inner check stops a thread that waited on the lock from building a second
            // factory.
            if (LoggerFactory is null)
            {
                lock (typeof(Logger))
                {
                    if (LoggerFactory is null)
                    {
                        var config = new LoggerConfiguration();
                        // The assignment inside the call stores the requested level in LogLevel
                        // and passes the same value on; for example, LogLevel.Trace becomes
                        // Serilog Verbose.
                        config = config.MinimumLevel.Is(ToSeriLogLevel(LogLevel = loggerConfig.MinimumLogLevel));

                        if (!loggerConfig.UseLocalTime)
                        {
                            // Adds the UtcTimestamp property that UtcLogTemplate renders;
                            // local-time output uses Serilog's Timestamp instead.
                            config.Enrich.With(new UtcTimestampEnricher());
                        }

                        if (loggerConfig.ConsoleStreamDestination != LoggerConsoleStreamDestination.IgnoreAll)
                        {
                            // Serilog's console sink writes events at or above this level to
                            // stderr and the rest to stdout; Verbose sends every event to stderr,
                            // null sends none.
                            LogEventLevel? stderrThreshold;

                            switch (loggerConfig.ConsoleStreamDestination)
                            {
                                case LoggerConsoleStreamDestination.WriteAllToStdErr:
                                    stderrThreshold = LogEventLevel.Verbose;
                                    break;
                                case LoggerConsoleStreamDestination.WriteAllToStdOut:
                                    stderrThreshold = null;
                                    break;
                                default:
                                    // Thrown inside the lock before LoggerFactory is assigned, so
                                    // the factory stays null and a later Initialize or Create
                                    // tries again.
                                    throw new InvalidOperationException($"Unknown value: {nameof(LoggerConsoleStreamDestination)}.{loggerConfig.ConsoleStreamDestination}");
                            }

                            if (loggerConfig.Unstructured)
                            {
                                config.WriteTo.Console(
                                    outputTemplate: loggerConfig.UseLocalTime ? LocalTimeLogTemplate : UtcLogTemplate,
                                    standardErrorFromLevel: stderrThreshold);
                            }
                            else
                            {
                                config.WriteTo.Console(
                                    formatter: new RenderedCompactJsonFormatter(),
                                    standardErrorFromLevel: stderrThreshold);
                            }
                        }

                        // A null or empty path means no file sink.
                        if (!string.IsNullOrEmpty(loggerConfig.LogFilePath))
                        {
                            if (loggerConfig.Unstructured)
                            {
                                config.WriteTo.File(
                                    loggerConfig.LogFilePath,
                                    outputTemplate: loggerConfig.UseLocalTime ? LocalTimeLogTemplate : UtcLogTemplate);
                            }
                            else
                            {
                                config.WriteTo.File(
                                    formatter: new RenderedCompactJsonFormatter(),
                                    path: loggerConfig.LogFilePath);
                            }
                        }

                        // dispose: true makes the provider dispose the Serilog logger when the
                        // provider is disposed, which Teardown relies on.
                        var serilogProvider = new SerilogLoggerProvider(config.CreateLogger(), dispose: true);
                        var loggerFactory = new LoggerFactory();

                        providers = new List<ILoggerProvider>();
                        loggerFactory.AddProvider(serilogProvider);
                        providers.Add(serilogProvider);

                        // Assigned last so the unlocked null checks in Initialize and Create only
                        // see a factory whose provider is already attached.
                        LoggerFactory = loggerFactory;
                    }
                }
            }
        }

        /// <summary>
        /// One-to-one except that Critical becomes Fatal and Trace becomes Verbose; None and any
        /// unlisted value fall back to Information.
        /// </summary>
        private static LogEventLevel ToSeriLogLevel(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Critical => LogEventLevel.Fatal,
            LogLevel.Error => LogEventLevel.Error,
            LogLevel.Warning => LogEventLevel.Warning,
            LogLevel.Information => LogEventLevel.Information,
            LogLevel.Debug => LogEventLevel.Debug,
            LogLevel.Trace => LogEventLevel.Verbose,
            _ => LogEventLevel.Information
        };

        public static void Teardown()
        {
            // Does nothing if Initialize never completed. LoggerFactory is not cleared, so later
            // Create calls reuse the same factory and Initialize will not rebuild it.
            if (providers != null)
            {
                lock (typeof(Logger))
                {
                    foreach (ILoggerProvider provider in providers)
                    {
                        // Exceptions from one provider are swallowed so the remaining providers
                        // are still disposed.
                        try
                        {
                            provider.Dispose();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }
        }

        public static ILogger Create(Type typeScope)
        {
            // Unlocked check; Initialize repeats it under the lock, so concurrent first calls
            // still build a single factory.
            if (LoggerFactory is null)
            {
                // Defaults: Information and above, all console output on stderr, no file, UTC
                // timestamps, compact JSON.
                Initialize(new LoggerConfig(LogLevel.Information, LoggerConsoleStreamDestination.WriteAllToStdErr, logFilePath: null, useLocalTime: false, unstructured: false));
            }

            return LoggerFactory.CreateLogger(typeScope);
        }

        /// <summary>
        /// Formats the event's timestamp in UTC with milliseconds and a trailing Z using
        /// UtcTimestampFormat; AddPropertyIfAbsent keeps any UtcTimestamp property the event
        /// already carries.
        /// </summary>
        private class UtcTimestampEnricher : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory lepf)
            {
                logEvent.AddPropertyIfAbsent(lepf.CreateProperty("UtcTimestamp", logEvent.Timestamp.UtcDateTime.ToString(UtcTimestampFormat)));
            }
        }
    }
}
