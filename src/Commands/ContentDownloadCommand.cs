/*
 * Downloads the content described by a local manifest file into a destination directory. The
 * destination defaults to the working directory, and a relative path is made absolute. Before any
 * download starts, the manifest text is checked twice: once to confirm it is JSON and once to
 * confirm it binds to a Manifest. Each failed check returns its own error code without contacting
 * the download API. A cancellation that Ctrl+C did not cause is reported as a download timeout.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.Extensions.Logging;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using ArtifactTool.Logging;
using Newtonsoft.Json;

namespace ArtifactTool.Commands
{
    /// <summary>
    /// No outputsOnConsole flag, so --stdout-logging does not trigger the mixed-output warning for
    /// this command.
    /// </summary>
    [CommandCategory("content", "download")]
    [Command(Name = "ArtifactTool content download", Description = "Fetch the artifacts and place them on the local drive.")]
    [HelpOption("-?|-h|--help")]
    public class ContentDownloadCommand : DmacCommandBase
    {
        public ContentDownloadCommand() : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem()) { }

        /// <summary>
        /// Supplying a logger sets Log early, so CommandBase.Initialize skips its own logger setup.
        /// </summary>
        internal ContentDownloadCommand(
            IDedupManifestArtifactClientProvider dedupProvider,
            IFileSystem fileSystem,
            ILogger logger)
            : base(dedupProvider, fileSystem, logger) { }

        [Required]
        [Option("--manifest-path", Description = "The file path to get the manifest of the uploaded content.")]
        internal string ManifestPath { get; private set; }

        [Option("--destination", Description = "The download output destination path.")]
        internal string DestinationPath { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            IDedupManifestArtifactClient manager = await GetDedupManifestArtifactClientAsync().ConfigureAwait(continueOnCapturedContext: false);

            // An empty destination becomes the current working directory, and anything else is
            // resolved to an absolute path.
            if (string.IsNullOrEmpty(DestinationPath))
            {
                DestinationPath = fileSystem.GetWorkingDirectory();
            }
            else
            {
                DestinationPath = Path.GetFullPath(DestinationPath);
            }

            JsonValidation manifestValueCheck = await ValidateManifestAsync(ManifestPath, CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (manifestValueCheck == JsonValidation.NotWellFormedJson)
            {
                return ErrorCode.ManifestNotWellFormedJson;
            }
            else if (manifestValueCheck == JsonValidation.WellFormedJsonIncorrectFormat)
            {
                return ErrorCode.ManifestWellFormedJsonIncorrectFormat;
            }

            try
            {
                // Receives the manifest path as given rather than the absolute path that
                // validation logged.
                await manager.DownloadAsyncWithManifestPath(ManifestPath, DestinationPath, null, CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (TaskCanceledException) when (!cancelledByCtrlC)
            {
                return ErrorCode.TimeoutWhilstDownloadingContent;
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// The first, untyped deserialization checks only the JSON syntax; for example, "{" fails
        /// there and yields NotWellFormedJson. The second binds the text to Manifest, so
        /// well-formed JSON that cannot map to it yields WellFormedJsonIncorrectFormat. Exceptions
        /// of other types, such as a missing file from ReadAllTextAsync, propagate to the caller.
        /// </summary>
        private async Task<JsonValidation> ValidateManifestAsync(string manifestPath, CancellationToken cancellationToken)
        {
            string manifestAbsolutePath = Path.GetFullPath(manifestPath);
            Log.LogInformation("Getting manifest from: " + manifestAbsolutePath);

            string manifestJson = await fileSystem.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                JsonConvert.DeserializeObject(manifestJson);
            }
            catch (Exception e) when (e is JsonReaderException || e is JsonSerializationException)
            {
                return JsonValidation.NotWellFormedJson;
            }

            try
            {
                JsonConvert.DeserializeObject<Manifest>(manifestJson);
            }
            catch (Exception e) when (e is JsonReaderException || e is JsonSerializationException)
            {
                return JsonValidation.WellFormedJsonIncorrectFormat;
            }

            return JsonValidation.Valid;
        }

        /// <summary>
        /// Valid is zero; ExecuteAsync maps each of the other values to its own ErrorCode.
        /// </summary>
        private enum JsonValidation
        {
            Valid = 0,
            NotWellFormedJson,
            WellFormedJsonIncorrectFormat
        }
    }
}
