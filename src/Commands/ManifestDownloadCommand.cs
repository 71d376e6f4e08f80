/*
 * Downloads a manifest blob identified by its node ID, either to a chosen file or to the console.
 * For console output, the blob is first downloaded to a temp file, written to stdout and then
 * deleted. Every exit path removes the temp file: a timeout, any other failure, and success after
 * writing. A file at a user-given path is never deleted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using BuildXL.Cache.ContentStore.Hashing;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.Common;

namespace ArtifactTool.Commands
{
    [CommandCategory("manifest", "download", outputsOnConsole: true)]
    [Command(Name = "ArtifactTool manifest download", Description = "Download and validate a manifest stored in VSTS BlobStore services.")]
    [HelpOption("-?|-h|--help")]
    public class ManifestDownloadCommand : DmacCommandBase
    {
        public ManifestDownloadCommand() : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem()) { }

        internal ManifestDownloadCommand(
            IDedupManifestArtifactClientProvider dedupProvider,
            IFileSystem fileSystem,
            ILogger logger)
            : base(dedupProvider, fileSystem, logger) { }

        [Option("--manifest-path", Description = "The file path to output the manifest of the uploaded content. Outputs to standard output if omitted.")]
        internal string ManifestDownloadPath { get; private set; }

        [Required]
        [Option("--node", Description = "The node ID of the manifest.")]
        internal string ManifestNodeId { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            IDedupManifestArtifactClient manager = await GetDedupManifestArtifactClientAsync().ConfigureAwait(continueOnCapturedContext: false);

            // An empty --manifest-path means the result goes to stdout through a temp file.
            bool writeToConsole = string.IsNullOrEmpty(ManifestDownloadPath);
            if (writeToConsole)
            {
                // The temp path replaces the option's value, so the later steps use the same
                // variable for both modes.
                ManifestDownloadPath = fileSystem.GetTempFileFullPath();
            }
            else
            {
                ManifestDownloadPath = System.IO.Path.GetFullPath(ManifestDownloadPath);
                Log.LogInformation("Downloading manifest to: " + ManifestDownloadPath);
            }

            try
            {
                // Parsing the node ID happens inside the try, so an invalid ID still triggers the
                // temp-file cleanup below.
                var id = DedupIdentifier.Create(ManifestNodeId);
                await manager.DownloadFileToPathAsync(id, ManifestDownloadPath, null, CancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (TaskCanceledException) when (!cancelledByCtrlC)
            {
                if (writeToConsole)
                {
                    TryDeleteFile(ManifestDownloadPath);
                }

                return ErrorCode.TimeoutWhilstDownloadingManifest;
            }
            catch when (writeToConsole)
            {
                // A failed download leaves no temp file behind.
                TryDeleteFile(ManifestDownloadPath);
                throw;
            }

            if (writeToConsole)
            {
                // The finally block deletes the temp file even if writing to the console fails.
                try
                {
                    await WriteFileToConsole(ManifestDownloadPath).ConfigureAwait(continueOnCapturedContext: false);
                }
                finally
                {
                    TryDeleteFile(ManifestDownloadPath);
                }
            }

            return ErrorCode.Success;
        }
    }
}
