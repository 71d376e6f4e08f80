/*
 * Builds dedup store clients for a service URL. It connects through the connection provider and
 * fetches the DedupStoreHttpClient with retries. It then builds and verifies a new HTTP client
 * with a configurable timeout, optionally puts a local cache in front of it, and wraps the result
 * in a DedupManifestArtifactClient. Every client handed out is kept in a list, and the provider's
 * Dispose disposes them all, so a client's lifetime ends with the provider. Timeout and
 * parallelism come from environment variables that are read again on each call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Content.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System.Threading;
using Microsoft.VisualStudio.Services.BlobStore.WebApi.Cache;
using ArtifactTool.Providers;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.NetCore;

namespace ArtifactTool
{
    public class DedupManifestArtifactClientProvider : CacheProviderBase, IDedupManifestArtifactClientProvider, IDisposable
    {
        /// <summary>
        /// Holds a whole number of minutes: for example "30" gives a 30-minute client timeout, and
        /// an unset or empty value falls back to 15 minutes.
        /// </summary>
        private static readonly string minimumTimeoutEnvVarInMinutes = "VSO_ARTIFACT_TOOL_HTTP_CLIENT_TIMEOUT_IN_MINUTES";
        private static readonly string httpClientMaxParallelism = "VSO_ARTIFACT_TOOL_HTTP_CLIENT_MAX_PARALLELISM";
        private static readonly TimeSpan defaultMinimumTimeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Used when the parallelism environment variable is unset or empty.
        /// </summary>
        private const int DefaultHttpClientMaxParallelism = 192;

        private readonly IVssConnectionProvider connectionProvider;
        /// <summary>
        /// Every client returned by GetDedupManifestArtifactClientAsync is kept here until Dispose,
        /// so the list grows by one on each call.
        /// </summary>
        private readonly List<IDedupManifestArtifactClient> clientsToDispose;
        private bool disposedValue;
        public DedupManifestArtifactClientProvider(IVssConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
            this.clientsToDispose = new List<IDedupManifestArtifactClient>();
        }

        public async Task<IDedupManifestArtifactClient> GetDedupManifestArtifactClientAsync(string serviceUrl, string patVar, ILogger commandBaseLogger, IAppTraceSource tracer, string cacheDirectory, bool cacheWriteAllowed, CancellationToken cancellationToken)
        {
            // aad is fixed to false, so VssCredentialsProvider needs a non-blank patVar here and
            // throws AuthenticationError without one.
            VssConnection conn = connectionProvider.Connect(serviceUrl, false, patVar, tracer);
            VssCredentials credentials = conn.Credentials;

            string minimumTimeoutString = System.Environment.GetEnvironmentVariable(minimumTimeoutEnvVarInMinutes);
            // int.Parse throws FormatException on non-numeric text, so a malformed variable fails
            // the call instead of falling back to the default.
            TimeSpan timeout = (!string.IsNullOrEmpty(minimumTimeoutString)) ? TimeSpan.FromMinutes(int.Parse(minimumTimeoutString)) : defaultMinimumTimeout;
            // Allows up to five attempts. The inner fetch passes CancellationToken.None, so only
            // the retry loop observes the caller's token.
            DedupStoreHttpClient dedupStoreHttpClient = await AsyncHttpRetryHelper<DedupStoreHttpClient>.InvokeAsync(() =>
            {
                return conn.GetClientAsync<DedupStoreHttpClient>(CancellationToken.None);
            }, maxAttempts: 5, tracer: tracer, cancellationToken: cancellationToken);

            // The fetched client is used only for its BaseAddress. The factory builds a fresh
            // client with the connection's credentials and the chosen timeout, and
            // VerifyConnectionAsync checks that client before the cache and manifest client are
            // built on top of it.
            var httpClientFactory = new ArtifactHttpClientFactory(credentials, timeout, tracer, cancellationToken);
            var httpClient = httpClientFactory.CreateVssHttpClient<IDedupStoreHttpClient, DedupStoreHttpClient>(dedupStoreHttpClient.BaseAddress);
            await httpClientFactory.VerifyConnectionAsync(httpClient);

            string maxClientParallelism = System.Environment.GetEnvironmentVariable(httpClientMaxParallelism);
            var httpClientConfig = new DedupStoreClientContext(
                maxParallelism: (!string.IsNullOrEmpty(maxClientParallelism)) ? int.Parse(maxClientParallelism) : DefaultHttpClientMaxParallelism);
            DedupManifestArtifactClient client = new DedupManifestArtifactClient(new DedupStoreClientWithDataport(WrapInCachedClient(httpClient, tracer, cacheDirectory, cacheWriteAllowed), httpClientConfig, allowNugetReadCompat: true), tracer);

            // We defer the Dispose call on 'client' until the local 'Program' object disposal so that the Disposable for the HttpClient doesn't get called too eagerly.
            // If we didn't cache the 'client' object being returned to the caller below, we would risk two handles/fds being opened below and leaking the returned 'client'
            // to the caller, even if they explicitly dispose the 'client', since they would not know they would have to also dispose the underlying shared HttpClient.
            clientsToDispose.Add(client);

            return client;
        }

        private IDedupStoreHttpClient WrapInCachedClient(
            IDedupStoreHttpClient httpClient,
            IAppTraceSource tracer,
            string cacheDirectory,
            bool cacheWriteAllowed)
        {

            // A blank or whitespace directory means no cache. This check also keeps
            // CreateCacheContext from throwing ArgumentNullException.
            if (string.IsNullOrWhiteSpace(cacheDirectory))
            {
                return httpClient;
            }

            CacheContext cacheContext = this.CreateCacheContext(cacheDirectory);
            cacheContext.SetAppTraceSource(tracer, "CacheLog: ");
            LocalCacheServiceBase cache = cacheContext.CreateCache();
            GetCacheResult cacheResult = cache.GetCache(cache.Context.RootPath);
            // A cache that fails to start is not fatal: the exception is logged as a warning and
            // the uncached client is returned instead.
            if (cacheResult.CacheStartException != null)
            {
                tracer.Warn("Cache disabled because it failed to start:");
                tracer.Warn(cacheResult.CacheStartException);
                return httpClient;
            }
            
            tracer.Verbose($"Cache enabled: {nameof(cacheResult.Cache.ContentSession)}.{nameof(cacheResult.Cache.ContentSession.Name)}={cacheResult.Cache.ContentSession.Name}, {nameof(cacheResult.Cache.CacheRootPath)}={cacheResult.Cache.CacheRootPath}");

            // Wraps the uncached client together with the started cache's content session and the
            // cache context's logger.
            var storeClient = new DedupStoreHttpClientWithCache(httpClient,
                    cacheResult.Cache.ContentSession,
                    cache.Context.Logger,
                    reportProxyStatsOnStatsGet: true,
                    disposeLoggingConnectionOnDispose: true);
            return storeClient;
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing, so each stored client is
            // disposed at most once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    foreach(var client in this.clientsToDispose)
                    {
                        client.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
