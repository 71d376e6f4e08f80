/*
 * Registers the pipelinecaching restore command and wires it to the dedup client provider and the
 * real file system; its ExecuteAsync does no work and reports Success.
 */
using McMaster.Extensions.CommandLineUtils;
using System.Threading.Tasks;

namespace ArtifactTool.Commands.PipelineCaching
{
    [CommandCategory("pipelinecaching", "restore", null, false)]
    [Command(Name = "ArtifactTool pipeline caching",
        Description = "TODO")]
    [HelpOption("-?|-h|--help")]
    public class PipelineCachingRestoreCommand : PipelineCachingCommand
    {
        public PipelineCachingRestoreCommand()
            : base(
                  new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())),
                  new FileSystem())
        { }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            // Awaiting a completed task satisfies the async signature without any other work.
            return await Task.FromResult(ErrorCode.Success);
        }
    }
}
