/*
 * Contract for building a dedup manifest artifact client from a service URL, a PAT variable name,
 * loggers, and a cache directory plus a flag allowing cache writes. Implementations must be
 * disposable.
 */
using System.Threading;
using System.Threading.Tasks;
using ArtifactTool.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

namespace ArtifactTool
{
    public interface IDedupManifestArtifactClientProvider : System.IDisposable
    {
        Task<IDedupManifestArtifactClient> GetDedupManifestArtifactClientAsync(
            string serviceUrl,
            string patVar,
            ILogger commandBaseLogger,
            IAppTraceSource tracer,
            string cacheDirectory,
            bool cacheWriteAllowed,
            CancellationToken cancellationToken);
    }
}
