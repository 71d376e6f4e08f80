/*
 * Base for Universal Package download commands. DownloadPackageAsync runs one request through a
 * shared UPack client, prints the returned metadata and lets UPackExceptionMapper translate known
 * failures. The client is built once per command through a Lazy task, so parallel batch downloads
 * share it.
 */
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades;
using Microsoft.VisualStudio.Services.UPack.WebApi;
using Microsoft.VisualStudio.Services.UPack.WebApi.Generated.Packaging;
using Microsoft.VisualStudio.Services.UPack.WebApi.Types.API;
using System;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace ArtifactTool.Commands.UPack
{
    public abstract class UPackDownloadCommandBase : DmacCommandBase
    {
        /// <summary>
        /// Caching the task lets every caller await the same creation. A faulted creation stays
        /// cached, so later downloads rethrow the same error.
        /// </summary>
        private readonly Lazy<Task<UPackSharedClient>> _clientTaskLazy;

        protected UPackDownloadCommandBase(IDedupManifestArtifactClientProvider dedupProvider, IFileSystem fileSystem)
            : base(dedupProvider, fileSystem)
        {
            _clientTaskLazy = new Lazy<Task<UPackSharedClient>>(CreateClient);
        }

        protected async Task DownloadPackageAsync(UPackSinglePackageDownloadRequest request)
        {
            await UPackExceptionMapper.WithExceptionHandlingAsync(async () =>
            {
                // Awaiting inside the mapper means failures during client creation are mapped to
                // error codes too.
                var uPackSharedClient = await _clientTaskLazy.Value;

                var metadata = await
                    uPackSharedClient.DownloadAsync(request.Project, request.Feed, request.PackageName, request.PackageVersion,
                        request.Path, request.FilterArray, CancellationToken);
                WriteMetadataToConsole(metadata);
            });
        }

        private async Task<UPackSharedClient> CreateClient()
        {
            // The dedup client and the packaging facade are created concurrently, with the
            // facade's synchronous connect running on a thread-pool task.
            var dedupClient = GetDedupManifestArtifactClientAsync();
            var packagingService =
                Task.Run(() =>
                {
                    var connectionProvider = new VssConnectionProvider(new VssCredentialsProvider());
                    var vssConnection =
                        connectionProvider.Connect(Url, false, PatVar, Tracer.Value);
                    return new PackagingFacade(vssConnection.GetClient<UPackPackagingHttpClient>());
                });
            // WhenAll throws if either task fails, so the Result reads below only touch completed
            // tasks.
            await Task.WhenAll(dedupClient, packagingService);

            return new UPackSharedClient(dedupClient.Result, packagingService.Result, new ArtifactToolUPackClientLogger(Log),
                new SemverWildcardPatternParser());
        }

        private static void WriteMetadataToConsole(UPackPackageMetadata metadata)
        {
            Console.WriteLine(SerializationUtils.SerializeExactly(metadata));
        }
    }
}
