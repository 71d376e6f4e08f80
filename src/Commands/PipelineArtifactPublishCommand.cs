/*
 * Publishes a directory as a pipeline artifact in two steps. The content is uploaded through a
 * dedup manifest client, and the resulting manifest, root and proof-node ids are then registered
 * as a build artifact on the pipeline through the build HTTP client. ExecuteAsync drives the
 * sequence, while PrepareBuildArtifact and PrepareArtifactProperties shape the publish result into
 * the artifact record. A missing build maps to the PipelineNotFound error code.
 */
using ArtifactTool.Commands.PipelineArtifacts;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ArtifactTool.Commands
{
    [CommandCategory("pipelineartifact", "publish", null, false)]
    [Command(Name = "ArtifactTool pipeline artifact",
           Description = "Publish a Pipeline Artifact")]
    [HelpOption("-?|-h|--help")]
    public class PipelineArtifactPublishCommand : PipelineArtifactCommand
    {
        public PipelineArtifactPublishCommand()
            : base(
                  new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())),
                  new FileSystem())
        {
        }

        [Required]
        [Option("--artifact-name")]
        protected string ArtifactName { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            try
            {
                var connectionProvider = new VssConnectionProvider(new VssCredentialsProvider());
                // A separate VSS connection is opened for the build client; the dedup client comes
                // from the base class's provider.
                var connection = connectionProvider.Connect(Url, false, PatVar, Tracer.Value);
                var publishOptions = new ArtifactPublishOptions(true);

                IDedupManifestArtifactClient client = await GetDedupManifestArtifactClientAsync();
                // The upload finishes before registration, because the ids that go into the
                // artifact record only exist once PublishAsync returns.
                PublishResult result = await client.PublishAsync(Path, publishOptions, null, CancellationToken);

                BuildArtifact buildArtifact = PrepareBuildArtifact(result);

                // Registration uses the inherited Project and PipelineId. If the build is not
                // found, the catch below returns PipelineNotFound, but the content has already
                // been uploaded by then.
                await connection.GetClient<BuildHttpClient>().CreateArtifactAsync(buildArtifact, Project, PipelineId, null, CancellationToken);
                return ErrorCode.Success;
            }
            catch (BuildNotFoundException)
            {
                return ErrorCode.PipelineNotFound;
            }
        }

        private BuildArtifact PrepareBuildArtifact(PublishResult publishResult)
        {
            Dictionary<string, string> artifactProperties = PrepareArtifactProperties(publishResult);
            // The artifact's Data holds the manifest id as a string, and its Type is the fixed
            // PipelineArtifact label.
            return new BuildArtifact
            {
                Name = ArtifactName,
                Resource = new ArtifactResource
                {
                    Data = publishResult.ManifestId.ValueString,
                    Type = "PipelineArtifact",
                    Properties = artifactProperties,
                },
            };
        }


        /// <summary>
        /// Writes the proof nodes as a JSON array of strings using the shared serializer; ToArray
        /// enumerates a lazy sequence once before writing.
        /// </summary>
        private string SerializeProofNodes(IEnumerable<string> proofNodes)
        {
            using (var sw = new StringWriter())
            {
                JsonSerializer.Value.Serialize(sw, proofNodes.ToArray());
                return sw.ToString();
            }
        }

        /// <summary>
        /// Both values are strings because artifact properties form a string-to-string map, so the
        /// proof-node list is stored as its JSON text.
        /// </summary>
        private Dictionary<string, string> PrepareArtifactProperties(PublishResult publishResult)
        {
            string proofNodes = SerializeProofNodes(publishResult.ProofNodes);
            return new Dictionary<string, string>
            {
                { "RootId", publishResult.RootId.ValueString },
                { "ProofNodes",  proofNodes },
            };
        }
    }
}
