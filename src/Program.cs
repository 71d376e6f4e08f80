using McMaster.Extensions.CommandLineUtils;
using ArtifactTool.Logging;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ArtifactTool
{
    /// <summary>
    /// Programming model for ArtifactTool.
    ///
    /// See example usages at https://github.com/natemcmaster/CommandLineUtils/tree/master/docs/samples
    /// and the API reference at https://natemcmaster.github.io/CommandLineUtils/html/e458e4be-ee25-b7a3-75ec-94a1903ae783.htm
    /// </summary>
    [Command(ThrowOnUnexpectedArgument = false)]
    internal class Program
    {
        public const string AppName = "ArtifactTool";
        /// <summary>
        /// Arg that should be intepreted as requesting help text.
        /// If it is not a valid command name then update program logic
        /// </summary>
        private const string HelpOption = "-?";
        /// <summary>
        /// Holds all known commands.
        /// Key = the category + command in <category> <command> format. 
        /// Value = the command implementation type.
        /// </summary>
        private IDictionary<Tuple<string, string>, Type> commands;
        /// <summary>
        /// A logger instance fo the Program class
        /// </summary>
        static Microsoft.Extensions.Logging.ILogger ProgramLogger => Logger.Create(typeof(Program));

        /// <summary>
        /// This program is usually invoked in the form: "ArtifactTool <category> <command> [command_flags]"
        /// This property holds the command category.
        /// </summary>
        [Argument(0, Name = "category", Description = "The category to which the following command belongs.")]
        private string Category { get; set; }

        /// <summary>
        /// This program is usually invoked in the form: ArtifactTool <category> <command> [command_flags]
        /// This property holds the command.
        /// </summary>
        [Argument(1, Name = "command", Description = "The command under the given category to be invoked.")]
        private string Command { get; set; }

        /// <summary>
        /// This program is usually invoked in the form: ArtifactTool <category> <command> [command_flags]
        /// This property holds the command_flags.
        /// </summary>
        private string[] RemainingArgs { get; set; }

        /// <summary>
        /// Entry point. Setting the WaitForDebugger environment variable to any non-blank value
        /// makes the process poll every 100 ms, with no timeout, until a debugger attaches.
        /// </summary>
        public static int Main(string[] args)
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WaitForDebugger")))
            {
                Console.Error.WriteLine("Waiting for debugger...");
                while (!Debugger.IsAttached)
                {
                    Thread.Sleep(100);
                }
            }            
            // Parses the category and command positional arguments into a Program instance, then
            // calls OnExecute or OnValidationError and returns that method's exit code. The
            // library's default help option is left out, so "-?" reaches ShouldShowHelp or the
            // command's own help option.
            using (var app = new CommandLineApplication<Program>())
            {
                app.Conventions.UseAttributes().SetRemainingArgsPropertyOnModel().UseOnExecuteMethodFromModel()
                    .UseOnValidationErrorMethodFromModel().UseConstructorInjection();
                return app.Execute(args);
            }
        }

        /// <summary>
        /// Replaces stdout and stderr with UTF-8 writers that have no byte-order mark, so piped
        /// output does not start with a BOM. AutoFlush keeps the output from being lost if the
        /// process exits early.
        /// </summary>
        public Program()
        {
            var encoding = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), encoding) { AutoFlush = true });
            commands = new Dictionary<Tuple<string, string>, Type>();
            Type commandBaseType = typeof(Commands.CommandBase);
            // Builds the command table by reflection. Every CommandBase subclass in this assembly
            // gets one entry per CommandCategoryAttribute that passes ShouldShowCommand.
            foreach (Type type in this.GetType().Assembly.GetTypes())
            {
                if (type.IsSubclassOf(commandBaseType))
                {
                    foreach (Attribute attribute in Attribute.GetCustomAttributes(type))
                    {
                        if (attribute is Commands.CommandCategoryAttribute)
                        {
                            Commands.CommandCategoryAttribute command = (Commands.CommandCategoryAttribute)attribute;
                            if (ShouldShowCommand(command))
                            {
                                var key = GetKey(command.CategoryName, command.CommandName);
                                // Uses the indexer, not Add, so a duplicate category/command pair
                                // replaces the earlier type and does not throw.
                                commands[key] = type;
                            }
                        }
                    }
                }
            }

            // Set max connections to 32 * number of cores.
            ServicePointManager.DefaultConnectionLimit = 32 * Environment.ProcessorCount;
        }


        /// <summary>
        /// Converts a category and command into a normalized string format.
        /// </summary>
        private Tuple<string, string> GetKey(string category, string command)
        {
            // Lower-cases both parts so lookups ignore case; "Drop Upload" and "drop upload" map
            // to the same key. ToLower uses the current culture.
            return Tuple.Create(category.ToLower(), command.ToLower());
        }

        /// <summary>
        /// Invokes the command given on the command line.
        /// </summary>
        private int OnExecute()
        {
            // Shows top-level help, dispatches to the matching command type, or logs the known
            // commands and returns CmdLineParsingFailed.
            try
            {
                if (ShouldShowHelp())
                {
                    DisplayHelp();
                    return 0;
                }

                if (!string.IsNullOrEmpty(Category) && !string.IsNullOrEmpty(Command))
                {
                    Tuple<string, string> key = GetKey(Category, Command);
                    if (commands.TryGetValue(key, out Type type))
                    {
                        // Calls the generic CommandLineApplication.ExecuteAsync<T>(string[]) for a
                        // type known only at runtime, then blocks on Result. Exceptions from the
                        // command therefore arrive wrapped, typically in TargetInvocationException
                        // or AggregateException.
                        return ((Task<int>)typeof(CommandLineApplication).GetMethod("ExecuteAsync", new Type[] { typeof(string[]) })
                        .MakeGenericMethod(type)
                        .Invoke(null, new object[] { RemainingArgs })).Result;
                    }
                }

                var helpMsg = new StringBuilder("The command is not recognized. ");
                AddCommands(helpMsg);
                ProgramLogger.LogError(helpMsg.ToString());
                return (int)ErrorCode.CmdLineParsingFailed;
            }
            catch (Exception ex) when (ex is TargetInvocationException || ex is AggregateException)
            { 
                // Unwraps the AggregateException or nested TargetInvocationExceptions. The loop stops
                // at the first inner exception of any other type, so that one's
                // ArtifactToolException error code can become the exit code.
                Exception innerException;
                while ((innerException = ex.InnerException) != null)
                {
                    ex = innerException;
                    if (ex.GetType() != typeof(TargetInvocationException))
                        break;
                }

                if (ex is ArtifactToolException artifactToolException)
                {
                    ProgramLogger.LogError(artifactToolException.Message);
                    return (int)artifactToolException.ErrorCode;
                }

                // Any other exception gets exit code InternalError.
                ProgramLogger.LogError(ex, "Encountered an unexpected error.");
                return (int)ErrorCode.InternalError;
            }
            finally
            {
                // Teardown all outstanding and/or immediate log loggers if they are active
                Logger.Teardown();
            }
        }

        /// <summary>
        /// The library calls this when argument validation fails. The error is reported as a
        /// command-line parsing failure.
        /// </summary>
        private int OnValidationError(ValidationResult result)
        {
            ProgramLogger.LogError("Error processing command line: " + result.ErrorMessage);
            return (int)ErrorCode.CmdLineParsingFailed;
        }

        /// <summary>
        /// Top-level help is shown only when the category or command is missing and the first
        /// leftover argument is exactly "-?", "-h" or "--help". That check is case-sensitive.
        /// RemainingArgs is assumed to be non-null here.
        /// </summary>
        private bool ShouldShowHelp()
        {
            if (string.IsNullOrWhiteSpace(Category) || string.IsNullOrWhiteSpace(Command))
            {
                if (RemainingArgs.Length > 0)
                {
                    var arg0 = RemainingArgs[0];
                    foreach (var commandSpelling in new[] { HelpOption, "-h", "--help" })
                    {
                        if (commandSpelling.Equals(arg0))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void DisplayHelp()
        {
            StringBuilder helpMsg = new StringBuilder("A cross-platform client application to perform upload and download operations against VSTS BlobStore Service.");
            helpMsg.AppendLine();
            helpMsg.AppendLine();
            helpMsg.AppendLine("Usage: ArtifactTool <category> <command> [argument] ...");
            helpMsg.AppendLine();
            AddCommands(helpMsg);
            Console.WriteLine(helpMsg.ToString());
        }

        /// <summary>
        /// Builds a short help string detailing how to see each command's list of arguments.
        /// </summary>
        private void AddCommands(StringBuilder builder)
        {
            builder.AppendLine("The available categories and commands are:");
            foreach (var command in commands.Keys)
            {
                builder.Append("  ");
                builder.Append(command.Item1);
                builder.Append(" ");
                builder.Append(command.Item2);
                builder.AppendLine(" [argument] ...");
            }
            builder.AppendLine("For more detailed usage on each command, run \"ArtifactTool <category> <command> -?\"");
        }

        /// <summary>
        /// A command with no ShowOnlyOnEnvVar is always listed. Otherwise it is listed only when
        /// that environment variable case-insensitively equals one of ShowOnlyOnEnvVarOnSetting.
        /// </summary>
        private bool ShouldShowCommand(Commands.CommandCategoryAttribute command)
        {
            if (string.IsNullOrEmpty(command.ShowOnlyOnEnvVar))
            {
                return true;
            }

            return Commands.CommandCategoryAttribute.ShowOnlyOnEnvVarOnSetting.Any(s => String.Equals(s, Environment.GetEnvironmentVariable(command.ShowOnlyOnEnvVar), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true when the first argument starts with the given text, optionally after a "-"
        /// or "/", ignoring case. The text is used as a regex pattern without escaping, and only
        /// the start is anchored, so "-helpme" matches "help".
        /// </summary>
        private static bool FirstArgEquals(string[] args, string firstArgNoCase)
        {
            if (args.Length == 0)
            {
                return false;
            }
            return Regex.IsMatch(args[0], @"^[\-\/]?" + firstArgNoCase, RegexOptions.IgnoreCase);
        }
    }
}
