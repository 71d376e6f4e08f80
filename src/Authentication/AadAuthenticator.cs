/*
 * Builds Azure Active Directory credentials for the signed-in Windows user. Authenticate checks
 * the platform, gets the user name from the secur32 GetUserNameEx call through GetUserName, and
 * passes that name to a VsoCredentialHelper. The helper is given an authority whose messages go to
 * the tracer. On any other platform it throws instead of returning credentials.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Authentication;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace ArtifactTool.Authentication
{
    public class AadAuthenticator : IAuthenticator
    {
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetUserNameEx(
            int nameFormat,
            StringBuilder userName,
            ref uint userNameSize);

        internal AadAuthenticator()
        {
        }
        public VssCredentials Authenticate(IAppTraceSource tracer)
        {
            // Non-Windows hosts get an ArtifactToolException with ErrorCode.AuthenticationError
            // that includes the OS description.
            if (Helpers.IsWindowsPlatform(Environment.OSVersion))
            {
                string userName = GetUserName();
                tracer.Verbose("AadAuthenticator: GetUserNameEx returned " + userName);

                var helper = new VsoCredentialHelper(tracer, Guid.Empty);
                var userCredential = new UserCredential(userName);

                var authority = new VsoAadAuthority(message => { tracer.Verbose(message); });

                return helper.GetAADCredentials(authority, userCredential);
            }
            else
            {
                var platformString = RuntimeInformation.OSDescription;
                throw new ArtifactToolException(
                    errorCode: ErrorCode.AuthenticationError,
                    message: $"--aad is only supported on Windows, but the host is {platformString}");
            }
        }

        private static string GetUserName()
        {
            uint size = 0;
            // The first call passes no buffer so that size is filled with the length needed; if
            // size stays 0, the method returns null.
            GetUserNameEx(8, null, ref size);
            if (size > 0)
            {
                // The buffer is sized from that length before the second call fills it.
                StringBuilder stringBuilder = new StringBuilder((int)size);
                GetUserNameEx(8, stringBuilder, ref size);
                return stringBuilder.ToString();
            }
            return null;
        }
    }
}
