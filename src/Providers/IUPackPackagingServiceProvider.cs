/*
 * Returns an IPackagingService for a service URL, given a PAT variable name and a trace source.
 */
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades;

namespace ArtifactTool.Providers
{
    public interface IUPackPackagingServiceProvider
    {
        IPackagingService GetPackagingService(string serviceUrl, string patVar, IAppTraceSource tracer);
    }
}
