/*
 * Chooses an authenticator from the command-line flags and returns the credentials it produces.
 */
using ArtifactTool.Authentication;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

namespace ArtifactTool
{
    public class VssCredentialsProvider : IVssCredentialsProvider
    {
        /// <summary>
        /// See <see cref="IVssCredentialsProvider.GetCredentials(bool, string, IAppTraceSource)"/>
        /// </summary>
        public VssCredentials GetCredentials(bool aad, string patVar, IAppTraceSource tracer)
        {
            bool useAad = aad;
            bool usePat = !string.IsNullOrWhiteSpace(patVar);
            // Exactly one method must be chosen: both or neither throw AuthenticationError with a
            // message naming the flags. A whitespace-only patVar counts as not given.
            if (useAad && usePat)
            {
                throw new ArtifactToolException(ErrorCode.AuthenticationError, "Both --aad and --patVar were specified. Please specify one.");
            }
            if (!useAad && !usePat)
            {
                throw new ArtifactToolException(ErrorCode.AuthenticationError, "No authentication method was specified. Please choose either --aad or --patVar.");
            }

            IAuthenticator authenticator = null;
            // After the checks above, exactly one of these two branches runs.
            if (useAad)
            {
                authenticator = new AadAuthenticator();
            }
            if (usePat)
            {
                authenticator = new PatAuthenticator(PatAuthenticator.GetPat(patVar));
            }

            if (authenticator == null)
            {
                throw new ArtifactToolException(ErrorCode.InternalError);
            }

            // The returned VssCredentials are what VssConnectionProvider attaches to the new
            // connection.
            return authenticator.Authenticate(tracer);
        }
    }
}
