/*
 * Tests of pipelineartifact publish and download through run.RunWithService. An artifact of
 * pipeline run N is stored under org/proj/_build/N as a JSON record named after the artifact.
 * Publish succeeds only when that run folder already exists. Separate exit codes mark a missing
 * run (22) and a missing artifact (21), and an artifact of another type is refused with exit code
 * 1.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ArtifactTool.Tests
{
    public class PipelineArtifactTests
    {
        /// <summary>
        /// Builds the argument list for a given subcommand, pipeline run id, artifact name and path
        /// in project "proj".
        /// </summary>
        private static string[] Artifact(ArtifactToolRun run, string command, int runId, string name, string path) =>
            new[] { "pipelineartifact", command, "--project", "proj", "--pipeline-id", runId.ToString(), "--artifact-name", name, "--path", path };

        [Fact]
        public void PublishThenDownloadGivesBackTheFiles()
        {
            using var run = new ArtifactToolRun();
            // The run folder must exist; the missing-run test below uses run 8, which has no
            // folder.
            Directory.CreateDirectory(run.Path("org", "proj", "_build", "7"));
            string source = run.MakeFolder("src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));

            Assert.Equal(0, run.RunWithService(Artifact(run, "publish", 7, "bin", source)).ExitCode);
            JObject artifact = JObject.Parse(File.ReadAllText(run.Path("org", "proj", "_build", "7", "bin.json")));
            Assert.Equal("PipelineArtifact", (string)artifact["Resource"]["Type"]);
            string manifestId = (string)artifact["Resource"]["Data"];
            // ProofNodes is itself a JSON string holding an array, so it is parsed a second time.
            // Its first entry must equal the manifest id stored in Data.
            Assert.Equal(manifestId, (string)JArray.Parse((string)artifact["Resource"]["Properties"]["ProofNodes"])[0]);
            // RootId names a blob file under org/_blobs.
            Assert.True(File.Exists(run.Path("org", "_blobs", (string)artifact["Resource"]["Properties"]["RootId"])));

            var download = run.RunWithService(Artifact(run, "download", 7, "bin", run.Path("out")));
            Assert.Equal(0, download.ExitCode);
            // The download reports the manifest id it resolved on stderr.
            Assert.Contains(manifestId, download.Err);
            ArtifactToolRun.AssertSameFiles(source, run.Path("out"));
        }

        [Fact]
        public void AMissingRunOrArtifactHasItsOwnExitCode()
        {
            using var run = new ArtifactToolRun();
            Directory.CreateDirectory(run.Path("org", "proj", "_build", "7"));
            string source = run.MakeFolder("src", ("a.txt", "alpha"));

            Assert.Equal(22, run.RunWithService(Artifact(run, "publish", 8, "bin", source)).ExitCode);
            Assert.Equal(22, run.RunWithService(Artifact(run, "download", 8, "bin", run.Path("out"))).ExitCode);
            // Run 7 exists but holds no "bin" record, which gives exit code 21 rather than 22.
            var missing = run.RunWithService(Artifact(run, "download", 7, "bin", run.Path("out")));
            Assert.Equal(21, missing.ExitCode);
            Assert.Contains("Could not find a build artifact with the given name.", missing.Err);
        }

        [Fact]
        public void AnArtifactOfAnotherTypeIsRefused()
        {
            using var run = new ArtifactToolRun();
            Directory.CreateDirectory(run.Path("org", "proj", "_build", "7"));
            // A hand-written record of type Container; the download must refuse it because it is
            // not a PipelineArtifact.
            File.WriteAllText(run.Path("org", "proj", "_build", "7", "files.json"), "{\"Name\":\"files\",\"Resource\":{\"Type\":\"Container\",\"Data\":\"#/1/files\"}}");
            var download = run.RunWithService(Artifact(run, "download", 7, "files", run.Path("out")));
            Assert.Equal(1, download.ExitCode);
            Assert.Contains("Artifact with name 'files' was found, but is of type 'Container'.", download.Err);
        }
    }
}
