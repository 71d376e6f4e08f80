// Stand-in for the service's client library Microsoft.VisualStudio.Services.Content.Common: retries,
// the HTTP client factory, the trace source and the directory sign-in (a plain stand-in: sign-in is
// not rebuilt). See "stubs/" in the README.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.VisualStudio.Services.Content.Common
{
    public static class AsyncHttpRetryHelper<T>
    {
        /// <summary>
        /// Calls the function until it succeeds, retrying service errors until maxAttempts calls
        /// have been made.
        /// </summary>
        public static async Task<T> InvokeAsync(Func<Task<T>> function, int maxAttempts, IAppTraceSource tracer, CancellationToken cancellationToken)
        {
            for (int attempt = 1; ; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    return await function().ConfigureAwait(false);
                }
                catch (VssServiceException e) when (attempt < maxAttempts)
                {
                    tracer.Verbose($"Attempt {attempt} of {maxAttempts} failed: {e.Message}");
                }
            }
        }
    }

    public class ArtifactHttpClientFactory
    {
        private readonly TimeSpan timeout;

        /// <summary>
        /// The credentials are ignored here, so the clients sign in with nothing. The real
        /// factory's clients authenticate with them.
        /// </summary>
        public ArtifactHttpClientFactory(VssCredentials credentials, TimeSpan timeout, IAppTraceSource tracer, CancellationToken cancellationToken)
        {
            this.timeout = timeout;
        }

        public TInterface CreateVssHttpClient<TInterface, TImplementation>(Uri baseUri)
            where TImplementation : VssHttpClientBase, TInterface, new()
        {
            return new TImplementation { BaseAddress = baseUri, Timeout = timeout };
        }

        /// <summary>
        /// Only maps the address to a folder. The real check makes a request to the service.
        /// </summary>
        public Task VerifyConnectionAsync(IDedupStoreHttpClient client)
        {
            ServiceFolder.Resolve(client.BaseAddress);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.VisualStudio.Services.Content.Common.Tracing
{
    public interface IAppTraceSource
    {
        void Error(string format, params object[] args);

        void Warn(string format, params object[] args);

        void Warn(Exception ex);

        void Info(string format, params object[] args);

        void Verbose(string format, params object[] args);
    }
}

namespace Microsoft.VisualStudio.Services.Content.Common.Authentication
{
    public class VsoAadAuthority
    {
        public VsoAadAuthority(Action<string> log)
        {
        }
    }

    public class VsoCredentialHelper
    {
        public VsoCredentialHelper(IAppTraceSource tracer, Guid id)
        {
        }

        public VssCredentials GetAADCredentials(VsoAadAuthority authority, UserCredential userCredential)
        {
            return new VssCredentials();
        }
    }
}
