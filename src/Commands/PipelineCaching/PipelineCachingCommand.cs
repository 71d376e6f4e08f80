/*
 * Common base for pipeline caching commands; it adds no members of its own and passes the dedup
 * client provider and file system to DmacCommandBase.
 */
using McMaster.Extensions.CommandLineUtils;

namespace ArtifactTool.Commands.PipelineCaching
{
    public abstract class PipelineCachingCommand : DmacCommandBase
    {
        protected PipelineCachingCommand(
            IDedupManifestArtifactClientProvider provider,
            IFileSystem fileSystem)
            : base(provider, fileSystem)
        { }
    }
}
