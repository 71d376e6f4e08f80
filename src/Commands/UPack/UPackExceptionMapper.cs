/*
 * Runs an async action and translates its failures into ArtifactToolException. Types listed in the
 * table keep their message under the mapped code, other VSS service exceptions become
 * InternalError with a formatted message, and anything else is rethrown unchanged.
 */
using HttpStatusCode = System.Net.HttpStatusCode;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Feed.WebApi;
using Microsoft.VisualStudio.Services.BlobStore.WebApi.Exceptions;
using Microsoft.VisualStudio.Services.Packaging.Shared.WebApi.Exceptions;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared;
using Microsoft.VisualStudio.Services.UPack.WebApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace ArtifactTool.Commands.UPack
{
    public static class UPackExceptionMapper
    {
        public static async Task WithExceptionHandlingAsync(Func<Task> act)
        {
            try
            {
                await act();
            }
            catch (Exception e)
            {
                var exceptionType = e.GetType();

                // The lookup uses the exact runtime type, so a subclass of a listed exception does
                // not match here and falls through to the VssServiceException test or the rethrow.
                if (UPackExpectedExceptionMappings.ContainsKey(exceptionType))
                {
                    throw new ArtifactToolException(UPackExpectedExceptionMappings[exceptionType], e.Message);
                }

                // The is test accepts subclasses, so it acts as a catch-all for service errors
                // that are not in the table.
                if (e is VssServiceException)
                {
                    throw new ArtifactToolException(ErrorCode.InternalError, string.Format(Resource.ServiceException, e.Message));
                }

                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Several types share a code; for example, both unauthorized and authentication exceptions
        /// give AuthenticationError, and both feed-not-found types give FeedNotFound.
        /// </summary>
        private static IReadOnlyDictionary<Type, ErrorCode> UPackExpectedExceptionMappings = new Dictionary<Type, ErrorCode>
        {
            {typeof(VssUnauthorizedException), ErrorCode.AuthenticationError},
            {typeof(VssAuthenticationException), ErrorCode.AuthenticationError},
            {typeof(FeedIdNotFoundException), ErrorCode.FeedNotFound},
            {typeof(FeedViewNotFoundException), ErrorCode.FeedNotFound},
            {typeof(PackageAlreadyExistsException), ErrorCode.PackageAlreadyExists},
            {typeof(UPackInvalidPackageException), ErrorCode.InvalidPackage},
            {typeof(PackageNotFoundException), ErrorCode.PackageNotFound},
            {typeof(DedupUnsupportedException), ErrorCode.InvalidPackage},
            {typeof(InvalidPathException), ErrorCode.IllegalDirectory},
            {typeof(InvalidWildcardPatternException), ErrorCode.CmdLineParsingFailed},
        };
    }
}
