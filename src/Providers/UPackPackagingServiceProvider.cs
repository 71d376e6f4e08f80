/*
 * Supplies packaging service clients for a given service URL. Each GetPackagingService call opens
 * a connection through the injected IVssConnectionProvider, passing patVar and the tracer along.
 * It gets a UPackPackagingHttpClient from that connection and wraps it in a new PackagingFacade;
 * this class keeps no client between calls.
 */
using ArtifactTool;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared;
using Microsoft.VisualStudio.Services.UPack.WebApi;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Adapters;
using Microsoft.VisualStudio.Services.UPack.WebApi.Generated.Packaging;



namespace ArtifactTool.Providers
{
    public class UPackPackagingServiceProvider : IUPackPackagingServiceProvider
    {
        private readonly IVssConnectionProvider connectionProvider;

        public UPackPackagingServiceProvider(IVssConnectionProvider connectionProvider)
        {
            this.connectionProvider = connectionProvider;
        }

        public IPackagingService GetPackagingService(
            string serviceUrl,
            string patVar,
            IAppTraceSource tracer)
        {
            UPackPackagingHttpClient client = connectionProvider.Connect(serviceUrl, false, patVar, tracer).GetClient<UPackPackagingHttpClient>();
            return new PackagingFacade(client);
        }
    }
}
