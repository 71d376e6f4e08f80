/*
 * Result codes returned by command execution, with Success as zero. Values are set explicitly and
 * skip 6, 7 and 10 to 12, so a new member needs a number that is not already taken.
 */
namespace ArtifactTool
{
    public enum ErrorCode
    {
        Success = 0,
        InternalError = 1,
        CmdLineParsingFailed = 2,
        ManifestNodeIdNotFound = 3,
        ManifestNotWellFormedJson = 4,
        ManifestWellFormedJsonIncorrectFormat = 5,
        TimeoutWhilstDownloadingManifest = 8,
        TimeoutWhilstDownloadingContent = 9,
        TimeoutWhilstUploadingContent = 13,
        CmdCancelledByUser = 14,
        AuthenticationError = 15,
        IllegalDirectory = 16,
        PackageAlreadyExists = 17,
        PackageNotFound = 18,
        FeedNotFound = 19,
        InvalidPackage = 20,
        PipelineArtifactNotFound = 21,
        PipelineNotFound = 22,
    }
}
