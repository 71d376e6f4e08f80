/*
 * Uploads every file under a source directory and writes the resulting publish information as
 * JSON, either to stdout or to a chosen file. Publishing also writes a manifest. When no manifest
 * path is given, the manifest goes to a fixed file name under the temp path and is deleted
 * afterwards in a finally block, whatever the outcome. A missing source directory throws before
 * any client is created, and a cancellation that Ctrl+C did not cause becomes an upload-timeout
 * code.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using ArtifactTool.Logging;

namespace ArtifactTool.Commands
{
    /// <summary>
    /// outputsOnConsole makes CommandBase warn when --stdout-logging would mix logs with the JSON
    /// result.
    /// </summary>
    [CommandCategory("content", "upload", outputsOnConsole: true)]
    [Command(Name = "ArtifactTool content upload", Description = "Upload content to VSTS BlobStore Services and generate a manifest.")]
    [HelpOption("-?|-h|--help")]
    public class ContentUploadCommand : DmacCommandBase
    {
        /// <summary>
        /// Fixed name, so every run without --manifest-path uses the same path under the temp
        /// directory.
        /// </summary>
        public const string TempManifestFileName = "manifest.json";

        public ContentUploadCommand() : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem()) { }

        internal ContentUploadCommand(
            IDedupManifestArtifactClientProvider dedupProvider,
            IFileSystem fileSystem,
            ILogger logger)
            : base(dedupProvider, fileSystem, logger) { }

        [Option("--manifest-path", Description = "The file path to output the manifest of the uploaded content. Outputs to standard output if omitted.")]
        internal string ManifestPath { get; private set; }

        [Required]
        [Option("--source", Description = "The directory from which files are uploaded.")]
        internal string Source { get; private set; }

        [Option("--publish-result-path", Description = "The file path to output the publish result (IDs and proof nodes) of the uploaded content. Outputted to standard output if ommited.")]
        internal string PublishResultPath { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            // This check runs before the client is built; the exception is thrown rather than
            // returned, so it leaves OnExecuteAsync uncaught.
            string sourcesPath = Path.GetFullPath(Source);
            if (!fileSystem.DirectoryExists(sourcesPath))
            {
                throw new ArtifactToolException(ErrorCode.IllegalDirectory);
            }

            IDedupManifestArtifactClient manager = await GetDedupManifestArtifactClientAsync().ConfigureAwait(continueOnCapturedContext: false);

            // create a temp manifest file if a user doesn't specify a path for manifest
            bool writeManifestToDestination = !string.IsNullOrEmpty(ManifestPath);
            string manifestPath;
            if (writeManifestToDestination)
            {
                manifestPath = Path.GetFullPath(ManifestPath);
                Log.LogInformation("Outputting manifest to: " + manifestPath);
            }
            else
            {
                // Only this temporary manifest is deleted later; a manifest written to a user path
                // is kept.
                manifestPath = Path.Combine(fileSystem.GetTempFullPath(), TempManifestFileName);
            }

            try
            {
                // Passes true unless --ignoreNothing was given, so the special files named in that
                // option's description are skipped by default.
                PublishResult publishResult = await manager.PublishAsync(sourcesPath, new ArtifactPublishOptions(!IgnoreNothing), manifestPath, CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                if (string.IsNullOrEmpty(PublishResultPath))
                {
                    TextWriter stdout = Console.Out;
                    JsonSerializer.Value.Serialize(stdout, publishResult);
                    // Console.Out is flushed but not disposed, because the console still uses it.
                    await stdout.FlushAsync();
                }
                else
                {
                    using (var textWriter = fileSystem.OpenTextWriter(PublishResultPath))
                    {
                        JsonSerializer.Value.Serialize(textWriter, publishResult);
                        await textWriter.FlushAsync();
                    }
                }
                // Runs on both branches, so a newline reaches the console even when the result
                // went to a file.
                Console.Write(Environment.NewLine);
            }
            catch (TaskCanceledException) when (!cancelledByCtrlC)
            {
                return ErrorCode.TimeoutWhilstUploadingContent;
            }
            finally
            {
                // Runs on success, timeout, Ctrl+C and any other exception; a failed delete is
                // ignored.
                if (!writeManifestToDestination && manifestPath != null)
                {
                    TryDeleteFile(manifestPath);
                }
            }

            return ErrorCode.Success;
        }
    }
}
