/*
 * Creates DropDownloader instances for a service URI, connecting with either AAD or a PAT. It
 * fetches the DropHttpClient with retries and builds an HTTP client factory with a configurable
 * timeout. A cache context is added only when a cache directory is given. A single telemetry
 * object is created lazily and shared by every downloader this provider returns, and the provider
 * rather than the downloaders disposes it.
 */
using ArtifactTool.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.NetCore;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Drop.App.Core;
using Microsoft.VisualStudio.Services.Drop.App.Core.Telemetry;
using Microsoft.VisualStudio.Services.Drop.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ArtifactTool
{
    public class DropDownloaderProvider : CacheProviderBase, IDropDownloaderProvider, IDisposable
    {
        private static readonly string minimumTimeoutEnvVarInMinutes = "VSO_ARTIFACT_TOOL_HTTP_CLIENT_TIMEOUT_IN_MINUTES";
        private static readonly TimeSpan defaultMinimumTimeout = TimeSpan.FromMinutes(15);

        private readonly IVssConnectionProvider connectionProvider;
        /// <summary>
        /// Created on the first call from that call's base address and tracer, then reused by later
        /// calls even when they target another service URI.
        /// </summary>
        private DropDownloadClientTelemetry telemetry;
        private bool disposedValue;

        public DropDownloaderProvider(IVssConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
        }

        public async Task<IDropDownloader> GetDropDownloaderAsync(Uri serviceUri, bool aad, string patVar, ILogger commandBaseLogger, IAppTraceSource tracer, string cacheDirectory, bool cacheWriteAllowed, CancellationToken cancellationToken)
        {
            VssConnection conn = connectionProvider.Connect(serviceUri.ToString(), aad, patVar, tracer);
            tracer.Verbose($"{conn.GetType().Name} using {serviceUri.ToString()}");
            VssCredentials credentials = conn.Credentials;
            string minimumTimeoutString = System.Environment.GetEnvironmentVariable(minimumTimeoutEnvVarInMinutes);
            // The value is in whole minutes: "20" gives 20 minutes, unset or empty gives 15, and
            // non-numeric text makes int.Parse throw.
            TimeSpan timeout = (!string.IsNullOrEmpty(minimumTimeoutString)) ? TimeSpan.FromMinutes(int.Parse(minimumTimeoutString)) : defaultMinimumTimeout;
            DropHttpClient dropHttpClient = await AsyncHttpRetryHelper<DropHttpClient>.InvokeAsync(() =>
            {
                return conn.GetClientAsync<DropHttpClient>(CancellationToken.None);
            }, maxAttempts: 5, tracer: tracer, cancellationToken: cancellationToken);
            tracer.Verbose($"{dropHttpClient.GetType().Name} using {dropHttpClient.BaseAddress}");

            var httpClientFactory = new ArtifactHttpClientFactory(credentials, timeout, tracer, cancellationToken);
            // Stays null when no cache directory is given, and it is passed to DropDownloader as
            // null.
            CacheContext cacheContext = null;
            if (!string.IsNullOrWhiteSpace(cacheDirectory))
            {
                cacheContext = CreateCacheContext(cacheDirectory);
            }

            // Double-checked locking lets concurrent calls create only one telemetry object, and
            // the outer check skips the lock once the object exists.
            if (telemetry == null)
            {
                lock (this)
                {
                    if (telemetry == null)
                    {
                        telemetry = new DropDownloadClientTelemetry(dropHttpClient.BaseAddress, tracer);
                    }
                }
            }

            var result = new DropDownloader(dropHttpClient.BaseAddress, httpClientFactory, cacheContext, telemetry, tracer);
            // The downloader is told not to dispose the shared telemetry, which stays alive until
            // this provider is disposed.
            result.DisposeTelemetry = false;
            return result;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Telemetry is null if GetDropDownloaderAsync was never called, so there is
                // nothing to dispose.
                if (disposing && telemetry != null)
                {
                    telemetry.Dispose();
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
