/*
 * Turns a service URL and an authentication choice into a VssConnection, taking credentials from
 * the injected credentials provider.
 */
namespace ArtifactTool
{
    using Microsoft.VisualStudio.Services.Content.Common.Tracing;
    using Microsoft.VisualStudio.Services.WebApi;
    using System;

    public class VssConnectionProvider : IVssConnectionProvider
    {
        private readonly IVssCredentialsProvider credentialsProvider;

        public VssConnectionProvider(IVssCredentialsProvider credentialsProvider)
        {
            this.credentialsProvider = credentialsProvider;
        }

        /// <summary>
        /// See <see cref="IVssConnectionProvider.Connect(string, bool, string, IAppTraceSource)"/>
        /// </summary>
        public VssConnection Connect(string serviceUrl, bool aad, string patVar, IAppTraceSource tracer)
        {
            Uri vsoUri = null;
            try
            {
                // A malformed URL is logged and rethrown as ArtifactToolException with
                // CmdLineParsingFailed, so the tool exits with the command-line parsing code.
                vsoUri = new Uri(serviceUrl);
            }
            catch (UriFormatException)
            {
                tracer.Error("Service URL is not valid: " + serviceUrl);
                throw new ArtifactToolException(ErrorCode.CmdLineParsingFailed);
            }

            // Credentials are resolved before the connection is created, so authentication errors
            // surface from this call.
            return new VssConnection(vsoUri, credentialsProvider.GetCredentials(aad, patVar, tracer));
        }
    }
}
