/*
 * Produces VssCredentials from the aad flag and a PAT variable name, with tracing.
 */
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

namespace ArtifactTool
{
    public interface IVssCredentialsProvider
    {
        VssCredentials GetCredentials(bool aad, string patVar, IAppTraceSource logger);
    }
}
