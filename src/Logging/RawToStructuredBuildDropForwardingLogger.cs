/*
 * Wraps an ILogger and rewrites three kinds of progress messages into structured entries with
 * named numeric properties and a matching EventIds value, so sinks such as the JSON formatter
 * record the numbers as fields. Log only tries this when the state is FormattedLogValues: it
 * renders the state to text and tests the patterns in order, files processed, then bytes uploaded,
 * then bytes downloaded. The first pattern that matches with parseable numbers wins. Any other
 * message or state type is forwarded unchanged with its original event id, and scopes and
 * IsEnabled pass straight through.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Internal;

using System;
using System.Text.RegularExpressions;

namespace ArtifactTool.Logging
{
    /// <summary>
    /// Proxies a logger into another logger. It takes log statements from the build drop which are unstructured, e.g.,
    /// "34 out of 45 files processed" into structured log messages, e.g., "{ProcessedFiles} out of {TotalFiles} files processed".
    /// </summary>
    /// <remarks>
    /// Assumes no localization, thus checking .Groups.Count == 3 is ok.
    /// </remarks>
    internal class RawToStructuredBuildDropForwardingLogger : ILogger
    {
        /// <summary>
        /// Patterns are anchored only at the start, so trailing text is allowed, and the greedy
        /// (.*) takes everything before " out of "; "Progress: 34 out of 45 files processed"
        /// captures "Progress: 34", which fails to parse.
        /// </summary>
        private static Regex processingStatusRegex = new Regex(@"^(.*) out of (.*) files processed");
        private static Regex uploadingStatusRegex = new Regex(@"^Uploaded (.*) out of (.*) bytes");
        private static Regex downloadingStatusRegex = new Regex(@"^Downloaded (.*) out of (.*) bytes");

        private readonly ILogger nextLogger;
        public RawToStructuredBuildDropForwardingLogger(ILogger nextLogger)
        {
            this.nextLogger = nextLogger;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            return nextLogger.BeginScope(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return nextLogger.IsEnabled(logLevel);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Both checks are needed because the replacement state is also FormattedLogValues, so
            // the formatter must accept that type before it can be reused for it.
            if (state is FormattedLogValues values &&
                formatter is Func<FormattedLogValues, Exception, string> typedFormatter)
            {
                var stringState = values.ToString();
                if (TryStructuredParse(stringState, out FormattedLogValues structuredState, out EventId structuredEventId))
                {
                    // The caller's event id is replaced by the structured one; the level and
                    // exception are kept.
                    nextLogger.Log(logLevel, structuredEventId, structuredState, exception, typedFormatter);

                    return;
                }
            }

            nextLogger.Log(logLevel, eventId, state, exception, formatter);

            return;
        }

        private bool TryStructuredParse(string rawMessage, out FormattedLogValues structuredMessage, out EventId eventId)
        {
            // "34 out of 45 files processed" gives processedFiles 34 and totalFiles 45. Counts are
            // parsed as int, so a count above int.MaxValue fails here and the message moves on to
            // the byte patterns.
            var processingMatch = processingStatusRegex.Match(rawMessage);
            // AllowThousands accepts separators, e.g. "1,048,576" parses to 1048576; a match whose
            // numbers do not parse is forwarded unchanged.
            if (processingMatch.Success && processingMatch.Groups.Count == 3 &&
                int.TryParse(processingMatch.Groups[1].Value, System.Globalization.NumberStyles.AllowThousands, null, out int processedFiles) &&
                int.TryParse(processingMatch.Groups[2].Value, System.Globalization.NumberStyles.AllowThousands, null, out int totalFiles))
            {
                structuredMessage = new FormattedLogValues("{ProcessedFiles} out of {TotalFiles} files processed", processedFiles, totalFiles);
                eventId = EventIds.ProcessingFilesEventId;
                return true;
            }

            var uploadingMatch = uploadingStatusRegex.Match(rawMessage);
            // Byte counts are parsed as long so totals beyond the int range still parse; "Uploaded
            // 1024 out of 4096 bytes" becomes UploadedBytes 1024 and TotalBytes 4096.
            if (uploadingMatch.Success && uploadingMatch.Groups.Count == 3 &&
                long.TryParse(uploadingMatch.Groups[1].Value, System.Globalization.NumberStyles.AllowThousands, null, out long uploadedBytes) &&
                long.TryParse(uploadingMatch.Groups[2].Value, System.Globalization.NumberStyles.AllowThousands, null, out long totalBytes))
            {
                structuredMessage = new FormattedLogValues("{UploadedBytes} out of {TotalBytes} bytes uploaded", uploadedBytes, totalBytes);
                eventId = EventIds.UploadingEventId;
                return true;
            }

            var downloadingMatch = downloadingStatusRegex.Match(rawMessage);
            if (downloadingMatch.Success && downloadingMatch.Groups.Count == 3 &&
                long.TryParse(downloadingMatch.Groups[1].Value, System.Globalization.NumberStyles.AllowThousands, null, out long downloadedBytes) &&
                long.TryParse(downloadingMatch.Groups[2].Value, System.Globalization.NumberStyles.AllowThousands, null, out long totalDownloadBytes))
            {
                structuredMessage = new FormattedLogValues("{DownloadedBytes} out of {TotalBytes} bytes downloaded", downloadedBytes, totalDownloadBytes);
                eventId = EventIds.DownloadingEventId;
                return true;
            }

            // No pattern matched with numbers that parse; the caller then forwards the original
            // message unchanged.
            structuredMessage = null;
            eventId = default(EventId);
            return false;
        }
    }
}
