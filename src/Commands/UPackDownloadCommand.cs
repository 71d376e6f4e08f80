/*
 * Downloads one Universal Package. The command-line options are packed into a single request,
 * whose constructor splits the filter on semicolons and validates feed, name and version. The base
 * class then performs the download and prints the package metadata.
 */
using ArtifactTool.Commands.UPack;
using McMaster.Extensions.CommandLineUtils;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace ArtifactTool.Commands
{
    [CommandCategory("universal", "download", null, true)]
    [Command(Name = "ArtifactTool universal download",
        Description = "Download a Universal Package from a feed.")]
    [HelpOption("-?|-h|--help")]
    public class UPackDownloadCommand : UPackDownloadCommandBase
    {
        public UPackDownloadCommand()
            : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem())
        {
        }

        /// <summary>
        /// Left null when omitted and passed through unchanged as the request's project.
        /// </summary>
        [Option("--project", Description = "If the feed was created in a project, the name or ID of the project must be supplied; otherwise, it must be ommitted.")]
        protected string Project { get; private set; }

        [Required]
        [Option("--feed")]
        protected string Feed { get; private set; }

        [Required]
        [Option("--path")]
        protected string Path { get; private set; }

        [Required]
        [Option("--package-name")]
        protected string PackageName { get; private set; }

        [Required]
        [Option("--package-version")]
        protected string PackageVersion { get; private set; }

        [Option("--filter")]
        protected string Filter { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            // The argument order here is feed, path, name, version, project, filter. An invalid
            // feed, name or version throws during construction, before any client or connection is
            // created.
            var request = new UPackSinglePackageDownloadRequest(Feed, Path, PackageName, PackageVersion, Project, Filter);
            await DownloadPackageAsync(request);

            return ErrorCode.Success;
        }
    }
}
