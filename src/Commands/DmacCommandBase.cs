/*
 * Shared base for commands that use the deduplicated manifest artifact client. It owns the
 * provider, builds the client from the account URL, the PAT variable name, the logger, the tracer
 * and the cache directory, and disposes the provider together with the command. The client builder
 * reads Tracer and CancellationToken, so it is usable only from ExecuteAsync, after
 * CommandBase.Initialize has run.
 */
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Content.Common;

namespace ArtifactTool.Commands
{
    public abstract class DmacCommandBase : CommandBase
    {
        protected readonly IDedupManifestArtifactClientProvider dedupProvider;

        /// <summary>
        /// Setting Log here makes Initialize skip its logging setup and the mixed-output warning.
        /// </summary>
        internal DmacCommandBase(
            IDedupManifestArtifactClientProvider dedupProvider,
            IFileSystem fileSystem,
            ILogger logger)
            : this(dedupProvider, fileSystem)
        {
            Log = logger;
        }

        protected DmacCommandBase(IDedupManifestArtifactClientProvider dedupProvider, IFileSystem fileSystem) : base(fileSystem)
        {
            this.dedupProvider = dedupProvider;
        }

        protected Task<IDedupManifestArtifactClient> GetDedupManifestArtifactClientAsync()
        {
            // Only the directory is kept from GetCacheDirectory; on an unsupported OS it is null,
            // which passes no cache directory to the provider.
            return dedupProvider.GetDedupManifestArtifactClientAsync(Url, PatVar, Log, Tracer.Value, GetCacheDirectory(out bool _, out bool _, out bool _), false, CancellationToken);
        }

        /// <summary>
        /// Removes the Ctrl+C handler first, then disposes the injected provider, which this
        /// command treats as its own.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            base.DisposeManagedResources();
            dedupProvider.Dispose();
        }
    }
}
