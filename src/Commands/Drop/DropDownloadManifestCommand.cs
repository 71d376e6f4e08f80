/*
 * Saves the manifest of the drop named by --name to the file path given by --destination. It uses
 * a downloader from the base class, which is disposed once the write finishes.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using ArtifactTool.Commands;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.Drop.App.Core;

namespace ArtifactTool.Commands.Drop
{
    [CommandCategory(
        commandName: "drop",
        subCommandName: "manifest-download",
        requiredEnvironmentVariable: DropCommandConstants.DropCommandsEnvVar)]
    [Command(Name = "ArtifactTool drop", Description = "Download a drop manifest.")]
    [HelpOption("-?|-h|--help")]
    public class DropDownloadManifestCommand : DropCommandBase
    {
        /// <summary>
        /// Uses the same provider wiring as the drop download command.
        /// </summary>
        public DropDownloadManifestCommand()
            : base(new DropDownloaderProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem())
        {
        }

        [Required]
        [Option("--destination")]
        protected string Destination { get; private set; }

        [Required]
        [Option("--name")]
        protected string Name { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            using (IDropDownloader downloader = await GetDropDownloaderAsync())
            {
                // The command returns Success whenever this call completes, and exceptions from it
                // are not caught here.
                await downloader.DownloadManifestToFilePathAsync(Name, Destination, CancellationToken);
            }
            return ErrorCode.Success;
        }
    }
}
