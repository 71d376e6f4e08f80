/*
 * Opens a VssConnection to a service URL from the aad flag and a PAT variable name. Its logger
 * parameter is a trace source.
 */
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.WebApi;

namespace ArtifactTool
{
    public interface IVssConnectionProvider
    {
        VssConnection Connect(
            string serviceUrl,
            bool aad,
            string patVar,
            IAppTraceSource commandBaseLogger);
    }
}
