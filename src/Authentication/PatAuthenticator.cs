/*
 * Supplies personal-access-token credentials. GetPat reads the token from a named environment
 * variable into a SecureString, and Authenticate wraps the stored SecureString in basic
 * credentials.
 */
using System;
using System.Security;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using System.Net;

namespace ArtifactTool.Authentication
{
    internal class PatAuthenticator : IAuthenticator
    {
        private SecureString pat;

        internal PatAuthenticator(SecureString pat)
        {
            this.pat = pat;
        }

        public VssCredentials Authenticate(IAppTraceSource tracer)
        {
            // The user name is the fixed text PAT, and the tracer is not used.
            return new VssBasicCredential(new NetworkCredential("PAT", pat));
        }

        public static SecureString GetPat(string patVar)
        {
            // A blank variable name is rejected here before lookup; an unset or blank value fails
            // below as AuthenticationError.
            ArgumentUtility.CheckStringForNullOrWhiteSpace(patVar, nameof(patVar));

            string environmentVar = Environment.GetEnvironmentVariable(patVar);

            if (string.IsNullOrWhiteSpace(environmentVar))
            {
                throw new ArtifactToolException(
                    errorCode: ErrorCode.AuthenticationError,
                    message: $"--patVar '{patVar}' was specified, but that environment variable didn't contain any value");
            }

            SecureString secureString = new SecureString();
            // The value is copied into the SecureString one character at a time.
            foreach (char c in environmentVar)
            {
                secureString.AppendChar(c);
            }

            return secureString;
        }
    }
}
