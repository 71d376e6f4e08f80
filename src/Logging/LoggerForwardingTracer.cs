/*
 * Adapts the IAppTraceSource tracing interface to an ILogger, so code that writes traces lands in
 * the same log as the rest of the tool. Each Critical, Error, Warn, Info and Verbose overload
 * forwards straight to the matching ILogger extension method, with Verbose going to the Trace
 * level. The TraceEvent overloads choose one of these by event type. The LogLevel passed in only
 * sets SwitchLevel for callers to read; forwarding never checks it, leaving any filtering to the
 * wrapped logger. Listener and error-detection members do nothing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

using System;
using System.Diagnostics;

namespace ArtifactTool.Logging
{
    /// <summary>
    /// Implements <see cref="IAppTraceSource"/> by forwarding to an <see cref="ILogger"/>.
    /// </summary>
    public class LoggerForwardingTracer : IAppTraceSource
    {
        private ILogger log;
        /// <summary>
        /// Bitwise OR of the five levels the switch in TraceEvent handles; with the standard
        /// TraceEventType values 1, 2, 4, 8 and 16 the mask is 31.
        /// </summary>
        private const int TraceEventFilter = (int)TraceEventType.Critical |
                                             (int)TraceEventType.Error |
                                             (int)TraceEventType.Information |
                                             (int)TraceEventType.Verbose |
                                             (int)TraceEventType.Warning;

        /// <summary>
        /// The logger is stored as given and used by every forwarding method.
        /// </summary>
        public LoggerForwardingTracer(ILogger log, LogLevel logLevel)
        {
            SwitchLevel = ConvertLevel(logLevel);
            this.log = log;
        }

        /// <summary>
        /// Debug and Trace both become Verbose; Information, and any value not listed, becomes
        /// Information.
        /// </summary>
        private static SourceLevels ConvertLevel(LogLevel logLevel) => logLevel switch
        {
            LogLevel.None => SourceLevels.Off,
            LogLevel.Critical => SourceLevels.Critical,
            LogLevel.Error => SourceLevels.Error,
            LogLevel.Warning => SourceLevels.Warning,
            LogLevel.Debug => SourceLevels.Verbose,
            LogLevel.Trace => SourceLevels.Verbose,
            _ => SourceLevels.Information
        };

        /// <summary>
        /// Always null, just as HasError is always false: this tracer keeps no listeners and
        /// records no errors.
        /// </summary>
        public TraceListenerCollection Listeners => null;

        public SourceLevels SwitchLevel { get; private set; }

        public bool HasError => false;

        public void TraceEvent(TraceEventType eventType, int id)
        {
            // Both shorter overloads funnel into the format overload with an empty argument array.
            TraceEvent(eventType, id, string.Empty, Array.Empty<object>());
        }

        public void TraceEvent(TraceEventType eventType, int id, string message)
        {
            TraceEvent(eventType, id, message, Array.Empty<object>());
        }

        public void TraceEvent(TraceEventType eventType, int id, string format, params object[] args)
        {
            // Masking drops activity bits, so Start (256) & 31 = 0 matches no case and the event
            // is ignored. A combined value such as Error | Warning (6) also matches no case and is
            // dropped.
            switch (eventType & (TraceEventType)TraceEventFilter)
            {
                case TraceEventType.Critical:
                    Critical(id, format, args);
                    break;
                case TraceEventType.Error:
                    Error(id, format, args);
                    break;
                case TraceEventType.Warning:
                    Warn(id, format, args);
                    break;
                case TraceEventType.Information:
                    Info(id, format, args);
                    break;
                case TraceEventType.Verbose:
                    Verbose(id, format, args);
                    break;
            }
        }

        public void Critical(string format, params object[] args)
        {
            log.LogCritical(format, args);
        }

        public void Critical(int id, string format, params object[] args)
        {
            // The int id converts implicitly to EventId, so the id overloads carry the trace id
            // into the log entry.
            log.LogCritical(id, format, args);
        }

        public void Critical(Exception ex)
        {
            // The message is the fixed prefix plus ex.Message, with the exception attached; ex
            // must not be null because ex.Message is read first. The other exception-only
            // overloads follow the same pattern at their own level.
            log.LogCritical(ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Critical(int id, Exception ex)
        {
            log.LogCritical(id, ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Critical(Exception ex, string format, params object[] args)
        {
            log.LogCritical(ex, format, args);
        }

        public void Critical(int id, Exception ex, string format, params object[] args)
        {
            log.LogCritical(id, ex, format, args);
        }

        public void Error(string format, params object[] args)
        {
            log.LogError(format, args);
        }

        public void Error(int id, string format, params object[] args)
        {
            log.LogError(id, format, args);
        }

        public void Error(Exception ex)
        {
            log.LogError(ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Error(int id, Exception ex)
        {
            log.LogError(id, ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Error(Exception ex, string format, params object[] args)
        {
            log.LogError(ex, format, args);
        }

        public void Error(int id, Exception ex, string format, params object[] args)
        {
            log.LogError(id, ex, format, args);
        }

        public void Warn(string format, params object[] args)
        {
            log.LogWarning(format, args);
        }

        public void Warn(int id, string format, params object[] args)
        {
            log.LogWarning(id, format, args);
        }

        public void Warn(Exception ex)
        {
            log.LogWarning(ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Warn(int id, Exception ex)
        {
            log.LogWarning(id, ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Warn(Exception ex, string format, params object[] args)
        {
            log.LogWarning(ex, format, args);
        }

        public void Warn(int id, Exception ex, string format, params object[] args)
        {
            log.LogWarning(id, ex, format, args);
        }

        public void Info(string format, params object[] args)
        {
            // Info has no exception overloads, unlike the other levels.
            log.LogInformation(format, args);
        }

        public void Info(int id, string format, params object[] args)
        {
            log.LogInformation(id, format, args);
        }

        public void Verbose(string format, params object[] args)
        {
            // Verbose traces go to Trace, the lowest Microsoft level, not to Debug.
            log.LogTrace(format, args);
        }

        public void Verbose(int id, string format, params object[] args)
        {
            log.LogTrace(id, format, args);
        }

        public void Verbose(Exception ex)
        {
            log.LogTrace(ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Verbose(int id, Exception ex)
        {
            log.LogTrace(id, ex, "An exception was thrown: " + ex.Message, Array.Empty<object>());
        }

        public void Verbose(Exception ex, string format, params object[] args)
        {
            log.LogTrace(ex, format, args);
        }

        public void Verbose(int id, Exception ex, string format, params object[] args)
        {
            log.LogTrace(id, ex, format, args);
        }

        /// <summary>
        /// No-op: output flows only through the wrapped logger, so no console or file listener is
        /// ever added.
        /// </summary>
        public void AddConsoleTraceListener()
        {
        }

        public void AddFileTraceListener(string fullFileName)
        {
        }

        /// <summary>
        /// No-op, consistent with HasError always being false.
        /// </summary>
        public void ResetErrorDetection()
        {
        }
    }
}
