/*
 * Runs every command through one lifecycle: OnExecuteAsync first calls Initialize and then the
 * subclass's ExecuteAsync, and maps the returned ErrorCode to a logged message and an integer exit
 * code. Initialize configures logging from the parsed options, creates the cancellation token
 * source, subscribes the Ctrl+C handler, and builds the lazy tracer and JSON serializer.
 * Subclasses read Tracer, JsonSerializer and CancellationToken, so these are usable only once
 * Initialize has run. The cancelledByCtrlC flag, set by the console handler, lets subclasses tell
 * a user cancellation from a timeout. CommandCategoryAttribute tags each command class, and its
 * OutputsOnConsole flag drives a warning about mixed log and result output.
 */
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ArtifactTool.Logging;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.Content.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System.Collections.Generic;
using Microsoft.VisualStudio.Services.Common;
using System.ComponentModel.DataAnnotations;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.VisualStudio.Services;

namespace ArtifactTool.Commands
{
    public abstract class CommandBase : IDisposable
    {
        /// <summary>
        /// Null until Initialize assigns it, so reading Tracer.Value earlier throws; the Lazy
        /// wrapper builds the tracer only on first use.
        /// </summary>
        protected Lazy<IAppTraceSource> Tracer;

        protected Lazy<JsonSerializer> JsonSerializer;

        protected readonly IFileSystem fileSystem;

        /// <summary>
        /// Set only by the first Ctrl+C; subclasses filter their TaskCanceledException handlers on
        /// it, so a user cancellation is not reported as a timeout.
        /// </summary>
        protected bool cancelledByCtrlC;

        /// <summary>
        /// Created once in the constructor and subscribed to Console.CancelKeyPress in Initialize;
        /// unsubscribed in DisposeManagedResources.
        /// </summary>
        public readonly ConsoleCancelEventHandler cancelEventHandler;

        /// <summary>
        /// Replaced on each Initialize call; CtrlCHandler cancels it, which signals the
        /// CancellationToken passed to every service call.
        /// </summary>
        private CancellationTokenSource _cts;

        private bool disposedValue;

        protected const string CacheDirectoryArgument = "--cache-directory";

        protected const string CacheDirectoryEnvironmentVariable = "ARTIFACTTOOL_CACHEDIRECTORY";

        [Option("--verbosity", Description = "The verbosity of logging.")]
        internal LogLevel LoggingLevel { get; private set; } = LogLevel.Information;

        /// <summary>
        /// Each access calls Logger.Create; it is used where Log may still be null, such as
        /// validation errors and the Ctrl+C handler.
        /// </summary>
        private ILogger CommandBaseLogger => Logger.Create(typeof(CommandBase));

        [Required]
        [Option("--service", Description = "The URL of the VSTS account, e.g. https://dev.azure.com/contoso")]
        internal string Url { get; private set; }

        [Option("--patvar", Description = "The name of an environment variable which contains a Personal Access Token (PAT).")]
        internal string PatVar { get; private set; }

        [Option("--ignoreNothing", "Determines whether special file(s)/folder(s) are NOT to be ignored during a drop upload. "
            + "E.g.,'.git' folder will NOT be ignored when this is passed.", CommandOptionType.NoValue)]
        internal bool IgnoreNothing { get; private set; }

        [Option("--logfile <FILE>", Description = "The log file to output to.")]
        internal string TracingFile { get; private set; }

        [Option("--no-stderr-logging", "If specified, turn off logging to stderr.", CommandOptionType.NoValue)]
        internal bool NoStandardErrorLogging { get; private set; }

        [Option("--stdout-logging", "If specified, enable logging to stdout instead of stderr.", CommandOptionType.NoValue)]
        internal bool StandardOutLogging { get; private set; }

        [Option("--unstructured-logging", "If specified, turn off structured logging.", CommandOptionType.NoValue)]
        internal bool UnstructuredLogging { get; private set; }

        [Option("--use-local-time", "If specified, use local time for logging. Otherwise UTC time.", CommandOptionType.NoValue)]
        internal bool UseLocalTime { get; private set; }

        protected ILogger Log { get; set; }

        protected CancellationToken CancellationToken { get; private set; }

        protected CommandBase(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
            cancelEventHandler = new ConsoleCancelEventHandler(CtrlCHandler);
        }

        /// <summary>
        /// A failed command-line validation is reported as a command-line parsing failure.
        /// </summary>
        protected virtual int OnValidationError(ValidationResult result)
        {
            CommandBaseLogger.LogError($"Error processing command line: {result.ErrorMessage}");
            return (int)ErrorCode.CmdLineParsingFailed;
        }

        public abstract Task<ErrorCode> ExecuteAsync();

        /// <summary>
        /// A non-zero code is logged as an error and zero as information, with the text taken from
        /// ErrorCodeMapping for that code; the code is then returned as an int.
        /// </summary>
        public async Task<int> OnExecuteAsync()
        {
            try
            {
                Initialize();
                ErrorCode errorCode = await ExecuteAsync().ConfigureAwait(continueOnCapturedContext: false);
                if (errorCode != 0)
                {
                    Log.LogError(ErrorCodeMapping.ErrorCodeMessageMapping[errorCode]);
                }
                else
                {
                    Log.LogInformation(ErrorCodeMapping.ErrorCodeMessageMapping[errorCode]);
                }

                return (int)errorCode;
            }
            catch (OperationCanceledException) when (cancelledByCtrlC)
            {
                return (int)ErrorCode.CmdCancelledByUser;
            }
        }

        private void Initialize()
        {
            // When a constructor has already supplied Log, logging configuration and the
            // mixed-output warning are skipped entirely.
            if (Log == null)
            {
                LoggerConsoleStreamDestination loggerConsoleStreamDestination;
                // Destination table: no flags gives stderr, --stdout-logging alone gives stdout,
                // --no-stderr-logging alone gives no console output, and both flags together give
                // stdout.
                if (!NoStandardErrorLogging && !StandardOutLogging)
                {
                    loggerConsoleStreamDestination = LoggerConsoleStreamDestination.WriteAllToStdErr;
                }
                else if (!NoStandardErrorLogging && StandardOutLogging)
                {
                    loggerConsoleStreamDestination = LoggerConsoleStreamDestination.WriteAllToStdOut;
                }
                else if (NoStandardErrorLogging && !StandardOutLogging)
                {
                    loggerConsoleStreamDestination = LoggerConsoleStreamDestination.IgnoreAll;
                }
                else
                {
                    loggerConsoleStreamDestination = LoggerConsoleStreamDestination.WriteAllToStdOut;
                }

                Logger.Initialize(new LoggerConfig(LoggingLevel, loggerConsoleStreamDestination, TracingFile, UseLocalTime, UnstructuredLogging));
                Log = Logger.Create(GetType());

                // Warns only for commands whose CommandCategoryAttribute sets OutputsOnConsole,
                // because their results would then share stdout with the logs.
                if (loggerConsoleStreamDestination == LoggerConsoleStreamDestination.WriteAllToStdOut && CommandOutputsOnConsole())
                {
                    WarnLogsAndOutputMixed();
                }
            }

            _cts = new CancellationTokenSource();
            CancellationToken = _cts.Token;
            Console.CancelKeyPress += cancelEventHandler;

            // Created after Log is set because the tracer forwards into Log at the chosen
            // LoggingLevel.
            Tracer = new Lazy<IAppTraceSource>(() => new LoggerForwardingTracer(new RawToStructuredBuildDropForwardingLogger(Log), LoggingLevel));

            JsonSerializer = new Lazy<JsonSerializer>(() => Newtonsoft.Json.JsonSerializer.Create());

            EnsureUserAgentSet();
        }

        private bool CommandOutputsOnConsole()
        {
            var commandCategory = GetType()
                .GetCustomAttributes()
                .OfType<CommandCategoryAttribute>()
                .FirstOrDefault();
            return commandCategory != null && commandCategory.OutputsOnConsole;
        }

        private void WarnLogsAndOutputMixed()
        {
            Log.LogWarning("--stdout-logging was specified, but this command also outputs results to stdout. Therefore, command-line consumers will receive both logs and output on the same stream.");
        }

        /// <summary>
        /// The first press cancels the token and sets eventArgs.Cancel to true, which keeps the
        /// process alive so the running command can stop. A second press sets Cancel to false,
        /// letting the runtime terminate the process.
        /// </summary>
        private void CtrlCHandler(object sender, ConsoleCancelEventArgs eventArgs)
        {
            if (!cancelledByCtrlC)
            {
                CommandBaseLogger.LogWarning($"Attempting to terminate gracefully... press {eventArgs?.SpecialKey} again to force");

                cancelledByCtrlC = true;
                if (_cts != null)
                {
                    _cts.Cancel();
                }

                if (eventArgs != null)
                {
                    eventArgs.Cancel = true;
                }
            }
            else
            {
                // If eventargs isn't null and we still reach this handler again, that means
                // we couldn't cancel gracefully.
                // Force cancel by removing the consolecancelkey
                if (eventArgs != null)
                {
                    eventArgs.Cancel = false;
                }
            }
        }

        /// <summary>
        /// The version comes from the assembly's informational version attribute when present,
        /// otherwise from the file version of the assembly on disk.
        /// </summary>
        private static void EnsureUserAgentSet()
        {
            // Add ArtifactTool product version information into VSS HTTP client settings so that HttpClient used across this tool register
            // product version in User Agent.
            Assembly executingAssembly = typeof(CommandBase).Assembly;

            string productVersion;

            var informationalVersion = executingAssembly.GetCustomAttributes<AssemblyInformationalVersionAttribute>();
            if (informationalVersion.Any())
            {
                productVersion = informationalVersion.First().InformationalVersion;
            }
            else
            {
                productVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location).FileVersion;
            }

            ProductInfoHeaderValue productInfoHeaderValue = new ProductInfoHeaderValue("ArtifactTool", productVersion);
            // The Contains check keeps the shared default settings from gaining a duplicate
            // ArtifactTool entry when Initialize runs more than once in a process.
            if (!VssClientHttpRequestSettings.Default.UserAgent.Contains(productInfoHeaderValue))
            {
                VssClientHttpRequestSettings.Default.UserAgent.Add(productInfoHeaderValue);
            }
        }

        /// <summary>
        /// Read only through GetCacheDirectory, which can ignore it on an unsupported OS.
        /// </summary>
        [Option(CacheDirectoryArgument, "Directory of a cache to store downloaded files. If unspecified, then the cache is disabled.", CommandOptionType.SingleValue)]
        internal string CacheDirectory { get; set; }

        /// <summary>
        /// The command-line value wins and the environment variable is read only when the option is
        /// empty or whitespace. The out flags report which source supplied the value and whether
        /// the OS supports the cache. Example: on Linux with ARTIFACTTOOL_CACHEDIRECTORY set, the
        /// variable is read and traced, a warning names the variable, osSupported becomes false,
        /// and null is returned. It reads Tracer.Value, so it must be called after Initialize.
        /// </summary>
        protected string GetCacheDirectory(out bool specifiedByCommandLine, out bool specifiedByEnvironment, out bool osSupported)
        {
            string result = null;
            specifiedByCommandLine = false;
            specifiedByEnvironment = false;
            osSupported = true;
            if (!string.IsNullOrWhiteSpace(CacheDirectory))
            {
                result = CacheDirectory;
                specifiedByCommandLine = true;
            }

            if (string.IsNullOrWhiteSpace(result))
            {
                result = Environment.GetEnvironmentVariable(CacheDirectoryEnvironmentVariable);
                if (!string.IsNullOrWhiteSpace(result))
                {
                    specifiedByEnvironment = true;
                    Tracer.Value.Verbose("--cache-directory specified by environment variable ARTIFACTTOOL_CACHEDIRECTORY: " + result);
                }
            }

            // Only Windows and macOS keep the cache; on other platforms the result is discarded,
            // and a warning appears only when a directory was actually given.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !BuildXL.Utilities.OperatingSystemHelper.IsMacOS)
            {
                string osDescription = RuntimeInformation.OSDescription;
                if (specifiedByCommandLine)
                {
                    Tracer.Value.Warn($"Ignoring {CacheDirectoryArgument} because the cache is not yet supported on OS \"{osDescription}\".");
                }
                else if (specifiedByEnvironment)
                {
                    Tracer.Value.Warn($"Ignoring {CacheDirectoryEnvironmentVariable} because the cache is not yet supported on OS \"{osDescription}\".");
                }

                osSupported = false;
                return null;
            }

            return result;
        }

        /// <summary>
        /// Loads the whole file into memory and writes it in a single Console.Write, so line
        /// endings in the output become Environment.NewLine.
        /// </summary>
        protected async Task WriteFileToConsole(string path)
        {
            // Warns regardless of the command's category, since any caller of this method writes
            // results to stdout.
            if (StandardOutLogging)
            {
                WarnLogsAndOutputMixed();
            }

            using (var sr = fileSystem.OpenText(path))
            {
                var sb = new System.Text.StringBuilder();
                string line = string.Empty;

                // ReadLine drops the line breaks, so each line is written back with one.
                while ((line = await sr.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    sb.AppendLine(line);
                }

                Console.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Returns true when the file is absent or was deleted, and false only when DeleteFile
        /// throws; every exception from the delete is swallowed.
        /// </summary>
        protected bool TryDeleteFile(string path)
        {
            if (fileSystem.FileExists(path))
            {
                try
                {
                    fileSystem.DeleteFile(path);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Overrides must call this base version so the Ctrl+C handler is removed from the static
        /// Console event.
        /// </summary>
        protected virtual void DisposeManagedResources()
        {
            Console.CancelKeyPress -= CtrlCHandler;
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeManagedResources();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
    }

    /// <summary>
    /// Attached once per command class; CommandBase reads only OutputsOnConsole from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class CommandCategoryAttribute : Attribute
    {
        /// <summary>
        /// Holds the two values "on" and "true".
        /// </summary>
        public static readonly IReadOnlyList<string> ShowOnlyOnEnvVarOnSetting = new[] { "on", "true" };

        public string CategoryName { get; private set; }

        public string CommandName { get; private set; }

        public string ShowOnlyOnEnvVar { get; private set; } = null;

        public bool OutputsOnConsole { get; private set; }

        /// <summary>
        /// commandName is stored as CategoryName and subCommandName as CommandName.
        /// </summary>
        public CommandCategoryAttribute(string commandName, string subCommandName, string requiredEnvironmentVariable = null, bool outputsOnConsole = false)
        {
            CategoryName = commandName;
            CommandName = subCommandName;
            ShowOnlyOnEnvVar = requiredEnvironmentVariable;
            OutputsOnConsole = outputsOnConsole;
        }
    }
}
