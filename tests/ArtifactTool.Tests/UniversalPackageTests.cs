/*
 * Tests of universal publish, download and batch-download against the service. Feeds are folders
 * under org/_packaging, or under org/proj/_packaging for a project feed. A published version is
 * recorded as tool/<version>.json. Publish prints package metadata as JSON on stdout, and download
 * prints the metadata of the version it resolved. Version patterns resolve to the highest match.
 * Distinct exit codes mark each refusal: 16 missing folder, 17 existing version, 18 missing
 * version, 19 unknown feed, 20 bad version, 2 invalid argument.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ArtifactTool.Tests
{
    public class UniversalPackageTests
    {
        /// <summary>
        /// Publishes package "tool" to the given feed and version, adding any extra options.
        /// </summary>
        private static (int ExitCode, string Out, string Err) Publish(ArtifactToolRun run, string feed, string version, string path, params string[] options) =>
            run.RunWithService(new[] { "universal", "publish", "--feed", feed, "--package-name", "tool", "--package-version", version, "--path", path }.Concat(options).ToArray());

        /// <summary>
        /// Downloads package "tool" from feed "feed"; version may be an exact version or a pattern.
        /// </summary>
        private static (int ExitCode, string Out, string Err) Download(ArtifactToolRun run, string version, string path, params string[] options) =>
            run.RunWithService(new[] { "universal", "download", "--feed", "feed", "--package-name", "tool", "--package-version", version, "--path", path }.Concat(options).ToArray());

        /// <summary>
        /// Returns a run that already has an organisation-level feed named "feed". The caller owns
        /// the run and disposes it.
        /// </summary>
        private static ArtifactToolRun WithFeed()
        {
            var run = new ArtifactToolRun();
            Directory.CreateDirectory(run.Path("org", "_packaging", "feed"));
            return run;
        }

        [Fact]
        public void PublishThenDownloadGivesBackTheFilesAndTheMetadata()
        {
            using var run = WithFeed();
            string source = run.MakeFolder("src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
            var publish = Publish(run, "feed", "1.0.0", source, "--description", "the tool");
            Assert.Equal(0, publish.ExitCode);
            JObject metadata = JObject.Parse(publish.Out);
            Assert.Equal("1.0.0", (string)metadata["Version"]);
            Assert.Equal("the tool", (string)metadata["Description"]);
            // PackageSize is the total file bytes: "alpha" (5) plus "beta" (4) gives 9.
            Assert.Equal(9, (long)metadata["PackageSize"]);

            var download = Download(run, "1.0.0", run.Path("out"));
            Assert.Equal(0, download.ExitCode);
            Assert.Equal((string)metadata["ManifestId"], (string)JObject.Parse(download.Out)["ManifestId"]);
            ArtifactToolRun.AssertSameFiles(source, run.Path("out"));
        }

        [Fact]
        public void PublishRefusesAnExistingVersionAnUnknownFeedABadVersionAndAMissingFolder()
        {
            using var run = WithFeed();
            string source = run.MakeFolder("src", ("a.txt", "alpha"));
            Assert.Equal(0, Publish(run, "feed", "1.0.0", source).ExitCode);
            // Publishing the same version a second time gives 17.
            Assert.Equal(17, Publish(run, "feed", "1.0.0", source).ExitCode);
            Assert.Equal(19, Publish(run, "other", "1.0.0", source).ExitCode);
            // "1.0" is refused with 20, while "1.0.0" is accepted.
            Assert.Equal(20, Publish(run, "feed", "1.0", source).ExitCode);
            // Uses a new version 2.0.0 so that the duplicate check cannot fire before the
            // missing-folder check (16).
            Assert.Equal(16, Publish(run, "feed", "2.0.0", run.Path("missing")).ExitCode);
        }

        /// <summary>
        /// A feed name with a slash, or a version of "..", must be rejected with exit code 2 before
        /// any service call. The --service value is altered and no feed folder is created, so only
        /// this early rejection can give the expected result.
        /// </summary>
        [Theory]
        [InlineData("a/b", "1.0.0", "No feed was found using the given feed name or ID.")]
        [InlineData("feed", "..", "The provided package version does not match the package metadata.")]
        public void PublishRefusesAnUnsafeFeedOrVersionBeforeConnecting(string feed, string version, string message)
        {
            using var run = new ArtifactToolRun();
            var publish = run.Run("universal", "publish", "--feed", feed, "--package-name", "tool", "--package-version", version, "--path", run.Root,
                "--service", run.Common[1] + "-unreachable", "--patvar", "TEST_PAT");
            Assert.Equal(2, publish.ExitCode);
            Assert.Contains(message, publish.Err);
        }

        [Fact]
        public void DownloadOfAPatternTakesTheHighestMatchingVersionAndOnlyTheFilteredFiles()
        {
            using var run = WithFeed();
            // The publish results are ignored; the versions are chosen to test ordering: 1.10.0
            // against 1.2.0, and against its own prerelease 1.10.0-beta.
            foreach (string version in new[] { "1.2.0", "1.10.0", "1.10.0-beta", "2.0.0" })
            {
                Publish(run, "feed", version, run.MakeFolder("v" + version, ("version.txt", version), ("docs/readme.md", "read me"), ("bin/tool.dll", "tool")));
            }

            // "1.*" matches 1.2.0, 1.10.0 and 1.10.0-beta. The chosen 1.10.0 shows numeric rather
            // than string comparison (10 beats 2), with the prerelease ranked below the release.
            // The filter lists two patterns separated by a semicolon.
            var download = Download(run, "1.*", run.Path("out"), "--filter", "bin/**;*.txt");
            Assert.Equal(0, download.ExitCode);
            Assert.Equal("1.10.0", (string)JObject.Parse(download.Out)["Version"]);
            Assert.Equal("1.10.0", File.ReadAllText(run.Path("out", "version.txt")));
            Assert.True(File.Exists(run.Path("out", "bin", "tool.dll")));
            // docs/readme.md matches neither pattern, so the docs folder is never created.
            Assert.False(Directory.Exists(run.Path("out", "docs")));
        }

        [Fact]
        public void DownloadRefusesAMissingVersionAndAnInvalidPattern()
        {
            using var run = WithFeed();
            Publish(run, "feed", "1.0.0", run.MakeFolder("src", ("a.txt", "alpha")));
            // Both an exact version that is absent and a pattern with no match give exit code 18.
            Assert.Equal(18, Download(run, "1.0.1", run.Path("out")).ExitCode);
            Assert.Equal(18, Download(run, "3.*", run.Path("out")).ExitCode);
            // A wildcard in the middle of a pattern is an argument error (2), not a missing
            // version.
            var invalid = Download(run, "1.*.0", run.Path("out"));
            Assert.Equal(2, invalid.ExitCode);
            Assert.Contains("'1.*.0' is not a valid version pattern", invalid.Err);
        }

        [Fact]
        public void AProjectsFeedIsTheProjectsOwn()
        {
            using var run = new ArtifactToolRun();
            Directory.CreateDirectory(run.Path("org", "proj", "_packaging", "feed"));
            string source = run.MakeFolder("src", ("a.txt", "alpha"));
            // Without --project, the feed that exists only under proj is not found (19). With the
            // project given, the publish is stored under that project.
            Assert.Equal(19, Publish(run, "feed", "1.0.0", source).ExitCode);
            Assert.Equal(0, Publish(run, "feed", "1.0.0", source, "--project", "proj").ExitCode);
            Assert.True(File.Exists(run.Path("org", "proj", "_packaging", "feed", "tool", "1.0.0.json")));
        }

        [Fact]
        public void AnUnmappedServiceErrorKeepsTheServicesMessage()
        {
            using var run = WithFeed();
            string manifestId = (string)JObject.Parse(Publish(run, "feed", "1.0.0", run.MakeFolder("src", ("a.txt", "alpha"))).Out)["ManifestId"];
            // Deleting the manifest blob makes the download fail with an error that has no mapped
            // exit code. It gives 1, and the service's own message is kept in "@m".
            File.Delete(run.Path("org", "_blobs", manifestId));
            var download = Download(run, "1.0.0", run.Path("out"));
            Assert.Equal(1, download.ExitCode);
            Assert.Contains($"\"@m\":\"The blob {manifestId} was not found.\"", download.Err);
        }

        [Fact]
        public void BatchDownloadFetchesEveryPackageAndAFailingEntrySetsTheExitCode()
        {
            using var run = WithFeed();
            string one = run.MakeFolder("one", ("a.txt", "one"));
            string two = run.MakeFolder("two", ("a.txt", "two"), ("b.txt", "b"));
            Publish(run, "feed", "1.0.0", one);
            Publish(run, "feed", "2.0.0", two);
            // Builds one JSON request. The Filter field is added only when a filter is given.
            string Request(string version, string path, string filter = null) =>
                $"{{\"Feed\":\"feed\",\"PackageName\":\"tool\",\"PackageVersion\":\"{version}\",\"Path\":\"{path}\"{(filter == null ? "" : $",\"Filter\":\"{filter}\"")}}}";
            // Three requests: an existing version, a missing 9.0.0, and a pattern that resolves to
            // 2.0.0 and keeps only b.txt.
            File.WriteAllText(run.Path("list.json"), $"{{\"Requests\":[{Request("1.0.0", "out1")},{Request("9.0.0", "out9")},{Request("2.*", "out2", "b.txt")}]}}");

            var batch = run.RunWithService("universal", "batch-download", "--package-list-json", run.Path("list.json"), "--max-concurrency", "1");
            // The failing middle request sets the overall exit code to 18. The requests around it
            // are still carried out, and no folder is created for the failed one.
            Assert.Equal(18, batch.ExitCode);
            ArtifactToolRun.AssertSameFiles(one, run.Path("out1"));
            Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(run.Path("out2")).Select(Path.GetFileName));
            Assert.False(Directory.Exists(run.Path("out9")));
        }
    }
}
