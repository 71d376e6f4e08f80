// Stand-in for the service's client library Microsoft.TeamFoundation.Build.WebApi: a pipeline run is
// the folder <project>/_build/<run id>/ of the service folder, made by the user, and each artifact
// published to it is <artifact name>.json inside. See "stubs/" in the README.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;

namespace Microsoft.TeamFoundation.Build.WebApi
{
    public class BuildArtifact
    {
        public string Name { get; set; }

        public ArtifactResource Resource { get; set; }
    }

    public class ArtifactResource
    {
        public string Type { get; set; }

        public string Data { get; set; }

        public Dictionary<string, string> Properties { get; set; }
    }

    public class BuildNotFoundException : VssServiceException
    {
        public BuildNotFoundException(string message) : base(message)
        {
        }
    }

    public class ArtifactNotFoundException : VssServiceException
    {
        public ArtifactNotFoundException(string message) : base(message)
        {
        }
    }

    public class BuildHttpClient : VssHttpClientBase
    {
        public async Task<BuildArtifact> GetArtifactAsync(string project, int buildId, string artifactName, object userState = null, CancellationToken cancellationToken = default)
        {
            string path = ArtifactPath(project, buildId, artifactName);
            if (!File.Exists(path))
            {
                throw new ArtifactNotFoundException($"Artifact {artifactName} was not found for build {buildId}.");
            }

            return JsonConvert.DeserializeObject<BuildArtifact>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
        }

        public async Task<BuildArtifact> CreateArtifactAsync(BuildArtifact artifact, string project, int buildId, object userState = null, CancellationToken cancellationToken = default)
        {
            // Returns the same object it was passed, unchanged. The real client returns a new
            // object read from the service's reply.
            await File.WriteAllTextAsync(ArtifactPath(project, buildId, artifact.Name), JsonConvert.SerializeObject(artifact), cancellationToken).ConfigureAwait(false);
            return artifact;
        }

        private string ArtifactPath(string project, int buildId, string artifactName)
        {
            string runFolder = Path.Combine(ServiceRoot, project, "_build", buildId.ToString(CultureInfo.InvariantCulture));
            if (!Directory.Exists(runFolder))
            {
                throw new BuildNotFoundException($"The requested build {buildId} could not be found in project {project}.");
            }

            return Path.Combine(runFolder, artifactName + ".json");
        }
    }
}
