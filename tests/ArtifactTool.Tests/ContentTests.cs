/*
 * Runs content upload, content download and manifest download against the test's service folder.
 * It checks the files that come back, the printed or written results, and the exit codes for a bad
 * source, a bad manifest, a malformed identifier, a timeout and a missing service folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ArtifactTool.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Holds five files: copy.txt repeats the content of a.txt, c.txt is 3000 characters long,
        /// and .git/config is expected to be skipped unless --ignoreNothing is given.
        /// </summary>
        private static string MakeSource(ArtifactToolRun run) => run.MakeFolder("src",
            ("a.txt", "alpha"), ("sub/b.txt", "beta"), ("sub/deeper/c.txt", new string('c', 3000)), ("copy.txt", "alpha"), (".git/config", "ignored"));

        [Fact]
        public void UploadThenDownloadGivesBackTheFiles()
        {
            using var run = new ArtifactToolRun();
            string source = MakeSource(run);
            var upload = run.RunWithService("content", "upload", "--source", source, "--manifest-path", run.Path("manifest.json"));
            Assert.Equal(0, upload.ExitCode);
            JObject result = JObject.Parse(upload.Out);
            // The count is four because .git/config is left out. The first proof node is expected
            // to be the manifest itself, and the root's blob to sit under org/_blobs, named by
            // RootId.
            Assert.Equal(4, (int)result["FileCount"]);
            Assert.Equal((string)result["ManifestId"], (string)result["ProofNodes"][0]);
            Assert.True(File.Exists(run.Path("org", "_blobs", (string)result["RootId"])));
            // Progress events are expected on standard error as JSON objects carrying a Name
            // field.
            Assert.Contains("\"Name\":\"ProcessingFiles\"", upload.Err);
            Assert.Contains("\"Name\":\"Uploading\"", upload.Err);

            var download = run.RunWithService("content", "download", "--manifest-path", run.Path("manifest.json"), "--destination", run.Path("out"));
            Assert.Equal(0, download.ExitCode);
            Assert.Contains("\"Name\":\"Downloading\"", download.Err);
            // The download has no .git folder, so that folder is removed from the source before
            // the two trees are compared.
            Directory.Delete(Path.Combine(source, ".git"), recursive: true);
            ArtifactToolRun.AssertSameFiles(source, run.Path("out"));
        }

        [Fact]
        public void UploadWritesThePublishResultToTheGivenPath()
        {
            using var run = new ArtifactToolRun();
            var upload = run.RunWithService("content", "upload", "--source", MakeSource(run), "--publish-result-path", run.Path("result.json"), "--ignoreNothing");
            Assert.Equal(0, upload.ExitCode);
            // With --ignoreNothing, .git/config counts too, giving 5. Because the result goes to a
            // file, nothing is expected on standard output.
            Assert.Equal(5, (int)JObject.Parse(File.ReadAllText(run.Path("result.json")))["FileCount"]);
            Assert.Equal(string.Empty, upload.Out.Trim());
        }

        [Fact]
        public void UploadOfASourceThatIsNotAFolderFails()
        {
            using var run = new ArtifactToolRun();
            var upload = run.RunWithService("content", "upload", "--source", run.Path("missing"));
            Assert.Equal(16, upload.ExitCode);
            Assert.Contains("Provided directory is invalid.", upload.Err);
        }

        [Theory]
        [InlineData("{ not json", 4)]
        [InlineData("{\"files\": []}", 5)]
        public void DownloadRefusesABadManifest(string manifest, int expectedExitCode)
        {
            using var run = new ArtifactToolRun();
            File.WriteAllText(run.Path("manifest.json"), manifest);
            var download = run.RunWithService("content", "download", "--manifest-path", run.Path("manifest.json"), "--destination", run.Path("out"));
            Assert.Equal(expectedExitCode, download.ExitCode);
            Assert.False(Directory.Exists(run.Path("out")));
        }

        [Fact]
        public void ManifestDownloadPrintsOrWritesTheManifestWithTheGivenId()
        {
            using var run = new ArtifactToolRun();
            var upload = run.RunWithService("content", "upload", "--source", MakeSource(run), "--manifest-path", run.Path("manifest.json"));
            string manifestId = (string)JObject.Parse(upload.Out)["ManifestId"];
            string manifest = File.ReadAllText(run.Path("manifest.json"));

            // The identifier is passed in lower case to show that its case does not matter. The
            // printed text must equal the manifest file that the upload wrote.
            var printed = run.RunWithService("manifest", "download", "--node", manifestId.ToLowerInvariant());
            Assert.Equal(0, printed.ExitCode);
            Assert.Equal(manifest, printed.Out.Trim());

            var written = run.RunWithService("manifest", "download", "--node", manifestId, "--manifest-path", run.Path("copy.json"));
            Assert.Equal(0, written.ExitCode);
            Assert.Equal(manifest, File.ReadAllText(run.Path("copy.json")));

            // Any blob can be printed, and its line breaks are kept.
            string lines = "first\nsecond\n";
            run.RunWithService("content", "upload", "--source", run.MakeFolder("lines", ("lines.txt", lines)));
            // The blob's identifier is the upper-case hex SHA-256 of its UTF-8 bytes, so the test
            // can work it out without reading the upload's output. Out is compared untrimmed so
            // that the final line break is checked as well.
            string linesId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines)));
            Assert.Equal(lines, run.RunWithService("manifest", "download", "--node", linesId).Out);
        }

        [Fact]
        public void ManifestDownloadRefusesAMalformedIdBeforeDownloading()
        {
            using var run = new ArtifactToolRun();
            // 1234 is not accepted as a dedup identifier, so the command is expected to fail with
            // code 1 before any file is written.
            var download = run.RunWithService("manifest", "download", "--node", "1234", "--manifest-path", run.Path("copy.json"));
            Assert.Equal(1, download.ExitCode);
            Assert.Contains("is not a dedup identifier", download.Err);
            Assert.False(File.Exists(run.Path("copy.json")));
        }

        [Fact]
        public void AnUploadPastTheClientsTimeoutEndsWithTheTimeoutCode()
        {
            using var run = new ArtifactToolRun();
            // A timeout of 0 minutes is exceeded by any upload, which is expected to end with code
            // 13 and the timeout message.
            var upload = run.Run(new Dictionary<string, string> { ["VSO_ARTIFACT_TOOL_HTTP_CLIENT_TIMEOUT_IN_MINUTES"] = "0" },
                "content", "upload", "--source", MakeSource(run), "--service", run.Common[1], "--patvar", "TEST_PAT");
            Assert.Equal(13, upload.ExitCode);
            Assert.Contains("A timeout was encountered when attempting to upload content.", upload.Err);
        }

        [Fact]
        public void AServiceFolderThatIsMissingCannotBeReached()
        {
            using var run = new ArtifactToolRun();
            // A file: URL that names a folder that does not exist is expected to fail with code 1
            // and the could-not-be-reached message.
            var upload = run.Run("content", "upload", "--source", MakeSource(run), "--service", run.Common[1] + "-missing", "--patvar", "TEST_PAT");
            Assert.Equal(1, upload.ExitCode);
            Assert.Contains("could not be reached", upload.Err);
        }
    }
}
