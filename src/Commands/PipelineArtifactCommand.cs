/*
 * Declares the required --project, --pipeline-id and --path options shared by pipeline-artifact
 * commands, on top of the client handling inherited from DmacCommandBase.
 */
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using System.ComponentModel.DataAnnotations;

namespace ArtifactTool.Commands
{
    public abstract class PipelineArtifactCommand : DmacCommandBase
    {
        protected PipelineArtifactCommand(IDedupManifestArtifactClientProvider provider, IFileSystem fileSystem)
            : base(provider, fileSystem) { }

        [Required]
        [Option("--project")]
        protected string Project { get; private set;  }

        [Required]
        [Option("--pipeline-id")]
        protected int PipelineId { get; private set; }

        /// <summary>
        /// Inside subclasses this property hides System.IO.Path, so that class has to be written in
        /// full there.
        /// </summary>
        [Required]
        [Option("--path")]
        protected string Path { get; private set; }
    }
}
