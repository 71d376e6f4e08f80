/*
 * Contract for turning the chosen sign-in method into VssCredentials, with tracing.
 */
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

namespace ArtifactTool.Authentication
{
    public interface IAuthenticator
    {
        VssCredentials Authenticate(IAppTraceSource tracer);
    }
}
