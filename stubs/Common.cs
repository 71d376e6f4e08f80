// Stand-in for the service's client library Microsoft.VisualStudio.Services.Common: credentials,
// request settings, argument checks and the service's exceptions. See "stubs/" in the README.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>
    /// Sign-in is not rebuilt: credentials are only carried, never checked.
    /// </summary>
    public class VssCredentials
    {
    }

    public class VssBasicCredential : VssCredentials
    {
        public VssBasicCredential(NetworkCredential credential)
        {
        }
    }

    public class VssClientHttpRequestSettings
    {
        public static VssClientHttpRequestSettings Default { get; } = new VssClientHttpRequestSettings();

        public List<ProductInfoHeaderValue> UserAgent { get; } = new List<ProductInfoHeaderValue>();
    }

    public static class ArgumentUtility
    {
        public static void CheckStringForNullOrWhiteSpace(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"{name} must not be null or white space.", name);
            }
        }
    }

    /// <summary>
    /// What the service answers with an error, or what a client throws when the service can't be reached.
    /// </summary>
    public class VssServiceException : Exception
    {
        public VssServiceException(string message) : base(message)
        {
        }
    }

    public class VssUnauthorizedException : VssServiceException
    {
        public VssUnauthorizedException(string message) : base(message)
        {
        }
    }

    public class VssAuthenticationException : VssServiceException
    {
        public VssAuthenticationException(string message) : base(message)
        {
        }
    }
}
