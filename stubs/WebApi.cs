// Stand-in for the service's client library Microsoft.VisualStudio.Services.WebApi: the connection
// and the clients it hands out. The service is a folder named by a file: URL. See "stubs/" in the README.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;

namespace Microsoft.VisualStudio.Services
{
    internal static class ServiceFolder
    {
        /// <summary>
        /// The folder that stands for the service; a URL that is not file:, or names no folder,
        /// cannot be reached.
        /// </summary>
        public static string Resolve(Uri serviceUrl)
        {
            if (serviceUrl == null || !serviceUrl.IsFile || !Directory.Exists(serviceUrl.LocalPath))
            {
                throw new VssServiceException($"The service at '{serviceUrl}' could not be reached.");
            }

            return serviceUrl.LocalPath;
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public abstract class VssHttpClientBase
    {
        public Uri BaseAddress { get; internal set; }

        internal TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(100);

        internal string ServiceRoot => ServiceFolder.Resolve(BaseAddress);
    }

    public class VssConnection
    {
        private readonly Uri baseUrl;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            this.baseUrl = baseUrl;
            Credentials = credentials;
        }

        public VssCredentials Credentials { get; }

        public T GetClient<T>() where T : VssHttpClientBase, new()
        {
            ServiceFolder.Resolve(baseUrl);
            return new T { BaseAddress = baseUrl };
        }

        public Task<T> GetClientAsync<T>(CancellationToken cancellationToken) where T : VssHttpClientBase, new()
        {
            return Task.FromResult(GetClient<T>());
        }
    }
}
