/*
 * Publishes a directory as a Universal Package. Feed, name and version are checked first, then a
 * VSS connection and a dedup client are combined into a UPack shared client that pushes the
 * content and prints the returned metadata. Known push failures, such as a package that already
 * exists, are turned into error codes by UPackExceptionMapper. Only the push itself runs inside
 * that mapping.
 */
using ArtifactTool.Commands.UPack;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades;
using Microsoft.VisualStudio.Services.UPack.WebApi;
using Microsoft.VisualStudio.Services.UPack.WebApi.Generated.Packaging;
using Microsoft.VisualStudio.Services.UPack.WebApi.Types.API;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace ArtifactTool.Commands
{
    /// <summary>
    /// A command that publishes a single UPackage.
    /// </summary>
    [CommandCategory("universal", "publish", null, true)]
    [Command(Name = "ArtifactTool universal publish",
        Description = "Publish a Universal Package to a feed.")]
    [HelpOption("-?|-h|--help")]
    public class UPackPublishCommand : DmacCommandBase
    {
        public UPackPublishCommand()
            : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem())
        {
        }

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

        [Option("--description")]
        protected string Description { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            // Validation runs before any connection is made, so a bad feed, name or version fails
            // immediately with CmdLineParsingFailed.
            UPackArgumentHelper.EnsurePossiblyOkayFeedNameOrId(Feed);
            UPackArgumentHelper.EnsurePossiblyOkayPackageName(PackageName);
            UPackArgumentHelper.EnsurePossiblyOkayPackageVersion(PackageVersion);

            var connectionProvider = new VssConnectionProvider(new VssCredentialsProvider());
            // The connect and the dedup client request sit outside the exception mapper, so their
            // failures reach the caller without being mapped.
            var connection = connectionProvider.Connect(Url, false, PatVar, Tracer.Value);

            IDedupManifestArtifactClient dedupClient = await GetDedupManifestArtifactClientAsync();
            var packagingService = new PackagingFacade(connection.GetClient<UPackPackagingHttpClient>());
            var artifactToolLog = new ArtifactToolUPackClientLogger(Log);

            var uPackSharedClient =
                new UPackSharedClient(dedupClient, packagingService, artifactToolLog, new SemverWildcardPatternParser());
            await UPackExceptionMapper.WithExceptionHandlingAsync(async () =>
            {
                var metadata = await
                uPackSharedClient.PushAsync(Project, Feed, PackageName, PackageVersion, Description, Path, !IgnoreNothing, CancellationToken);
                // Metadata is written only after the push succeeds.
                WriteMetadataToConsole(metadata);
            });

            return ErrorCode.Success;
        }

        /// <summary>
        /// Prints the serialized metadata to standard output in the same way as the download
        /// commands.
        /// </summary>
        private static void WriteMetadataToConsole(UPackPackageMetadata metadata)
        {
            Console.WriteLine(SerializationUtils.SerializeExactly(metadata));
        }
    }
}
