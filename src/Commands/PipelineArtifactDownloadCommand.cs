/*
 * Downloads a named artifact of a pipeline run. It first asks the Build service for the artifact,
 * confirms the artifact's resource type is PipelineArtifact, and reads the manifest ID from the
 * resource data. It then downloads all files of that manifest into --path through the dedup client
 * and logs how long the download took. Missing-artifact and missing-pipeline errors become
 * specific error codes, and other exceptions propagate.
 */
using Microsoft.VisualStudio.Services.WebApi;
using McMaster.Extensions.CommandLineUtils;
using System;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.Build.WebApi;
using System.ComponentModel.DataAnnotations;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.Extensions.Logging;
using BuildXL.Cache.ContentStore.Hashing;

namespace ArtifactTool.Commands
{
    [CommandCategory("pipelineartifact", "download")]
    [Command(Name = "ArtifactTool pipeline artifact", Description = "Download a Pipeline Artifact from a pipeline")]
    [HelpOption("-?|-h|--help")]
    public class PipelineArtifactDownloadCommand : PipelineArtifactCommand
    {
        /// <summary>
        /// No constructor takes a logger, so Log is always created by CommandBase.Initialize.
        /// </summary>
        public PipelineArtifactDownloadCommand()
            : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem()) { }

        [Required]
        [Option("--artifact-name")]
        protected string ArtifactName { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            try
            {
                // A separate connection is made for the Build API, independent of the connection
                // inside the dedup client provider.
                VssConnectionProvider connectionProvider = new VssConnectionProvider(new VssCredentialsProvider());

                // Get build artifact
                VssConnection connection = connectionProvider.Connect(Url, false, PatVar, Tracer.Value);
                Log.LogInformation($"Getting artifact '{ArtifactName}' from pipeline '{PipelineId}' from project '{Project}' in organization '{Url}'.");
                BuildArtifact buildArtifact = await connection.GetClient<BuildHttpClient>().GetArtifactAsync(Project, PipelineId, ArtifactName);
                // An artifact with this name but another resource type throws instead of returning
                // an error code.
                if (buildArtifact.Resource.Type != "PipelineArtifact")
                {
                    throw new PipelineArtifacts.PipelineArtifactDownloadException($"Artifact with name '{ArtifactName}' was found, but is of type '{buildArtifact.Resource.Type}'.");
                }

                // Get manifest ID
                var manifestId = DedupIdentifier.Create(buildArtifact.Resource.Data);
                Log.LogInformation($"The manifest ID for artifact '{ArtifactName}' is '{manifestId}'.");

                // Get artifact client
                IDedupManifestArtifactClient manager = await GetDedupManifestArtifactClientAsync();

                // Download all files
                Log.LogInformation($"Downloading artifact '{ArtifactName}' with manifest ID '{manifestId}' to path '{Path}'.");
                var startTime = DateTimeOffset.UtcNow;
                // Path is passed as given and not resolved to an absolute path.
                await manager.DownloadAsync(manifestId, Path, CancellationToken);
                var duration = DateTimeOffset.UtcNow - startTime;

                Log.LogInformation($"Successfully downloaded artifact '{ArtifactName}' with manifest ID '{manifestId}' to path '{Path}' in '{duration.TotalSeconds}' seconds.");
                return ErrorCode.Success;
            }
            catch (ArtifactNotFoundException)
            {
                return ErrorCode.PipelineArtifactNotFound;
            }
            catch (BuildNotFoundException)
            {
                return ErrorCode.PipelineNotFound;
            }
        }
    }
}
