/*
 * Maps each ErrorCode to its user-facing message from the Resource strings. ArtifactToolException
 * uses this map to supply a message when it is given only a code.
 */
using System.Collections.Generic;

namespace ArtifactTool
{
    public static class ErrorCodeMapping
    {
        /// <summary>
        /// A code needs an entry here before it can be thrown without an explicit message. The
        /// ArtifactToolException(ErrorCode) constructor indexes this map, so a missing code raises
        /// KeyNotFoundException instead.
        /// </summary>
        private static readonly Dictionary<ErrorCode, string> errorCodeMessageMapping = new Dictionary<ErrorCode, string>()
        {
            { ErrorCode.Success, Resource.Success },
            { ErrorCode.InternalError, Resource.InternalError },
            { ErrorCode.CmdLineParsingFailed, Resource.CmdLineParsingError },
            { ErrorCode.ManifestNodeIdNotFound, Resource.ManifestNodeIdNotFound },
            { ErrorCode.ManifestNotWellFormedJson, Resource.ManifestNotWellFormedJson },
            { ErrorCode.ManifestWellFormedJsonIncorrectFormat, Resource.ManifestWellFormedJsonIncorrectFormat },
            { ErrorCode.TimeoutWhilstDownloadingManifest, Resource.TimeoutWhilstDownloadingManifest },
            { ErrorCode.TimeoutWhilstDownloadingContent, Resource.TimeoutWhilstDownloadingContent },
            { ErrorCode.TimeoutWhilstUploadingContent, Resource.TimeoutWhilstUploadingContent },
            { ErrorCode.CmdCancelledByUser, Resource.CmdCancelledByUser },
            { ErrorCode.AuthenticationError, Resource.AuthenticationError },
            { ErrorCode.IllegalDirectory, Resource.IllegalDirectory },
            { ErrorCode.PackageAlreadyExists, Resource.PackageAlreadyExists },
            { ErrorCode.PackageNotFound, Resource.PackageNotFound },
            { ErrorCode.FeedNotFound, Resource.FeedNotFound },
            { ErrorCode.InvalidPackage, Resource.InvalidPackage },
            { ErrorCode.PipelineArtifactNotFound, Resource.PipelineArtifactNotFound },
            { ErrorCode.PipelineNotFound, Resource.PipelineNotFound },
        };
        /// <summary>
        /// Read-only wrapper over the private dictionary: callers can look messages up but cannot
        /// add or change entries.
        /// </summary>
        public static readonly IReadOnlyDictionary<ErrorCode, string> ErrorCodeMessageMapping = new System.Collections.ObjectModel.ReadOnlyDictionary<ErrorCode, string>(errorCodeMessageMapping);
    }
}
