/*
 * Tests for the drop subcommand, run against a drop folder built under org/_drop/build.1. One
 * command, manifest-download, writes a JSON array that describes each file. The other, download,
 * writes either every file or only those listed in a manifest given back to it, and it checks each
 * file against the manifest entry. The tests also fix the exit codes for a malformed manifest, a
 * changed file and an unknown drop. They check that --aad and the cache options are handled before
 * anything is written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ArtifactTool.Tests
{
    public class DropTests
    {
        /// <summary>
        /// Every drop call is prefixed with the "drop" verb and has run.Common appended after the
        /// caller's arguments. It also passes Run a dictionary that sets ARTIFACTTOOL_DROP_COMMANDS
        /// to "on".
        /// </summary>
        private static (int ExitCode, string Out, string Err) Drop(ArtifactToolRun run, params string[] args) =>
            run.Run(new Dictionary<string, string> { ["ARTIFACTTOOL_DROP_COMMANDS"] = "on" }, new[] { "drop" }.Concat(args).Concat(run.Common).ToArray());

        /// <summary>
        /// Lays out three files, two of them in a subfolder, so that manifest paths and nested
        /// output both get exercised.
        /// </summary>
        private static string MakeDrop(ArtifactToolRun run) =>
            run.MakeFolder(Path.Combine("org", "_drop", "build.1"), ("a.txt", "alpha"), ("sub/b.txt", "beta"), ("sub/c.bin", "gamma"));

        [Fact]
        public void ManifestDownloadListsEachFileWithItsBlobIdAndLength()
        {
            using var run = new ArtifactToolRun();
            MakeDrop(run);
            Assert.Equal(0, Drop(run, "manifest-download", "--name", "build.1", "--destination", run.Path("manifest.json")).ExitCode);
            JArray manifest = JArray.Parse(File.ReadAllText(run.Path("manifest.json")));
            // Entries come back in this order, each with a leading slash and forward slashes
            // whatever the platform.
            Assert.Equal(new[] { "/a.txt", "/sub/b.txt", "/sub/c.bin" }, manifest.Select(item => (string)item["path"]));
            JToken first = manifest[0];
            // The blob id is the hex SHA-256 of the file's UTF-8 bytes, and the length is the byte
            // count: "alpha" gives 5.
            Assert.Equal(System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alpha"))), (string)first["blobId"]);
            Assert.Equal(5, (long)first["length"]);
            Assert.Equal("File", (string)first["itemType"]);
        }

        [Fact]
        public void DownloadWritesAllFilesOrThoseOfAnEditedManifest()
        {
            using var run = new ArtifactToolRun();
            string drop = MakeDrop(run);
            var all = Drop(run, "download", "--name", "build.1", "--destination", run.Path("all"), "--disable-cache");
            Assert.Equal(0, all.ExitCode);
            Assert.Contains("\"Name\":\"Downloading\"", all.Err);
            ArtifactToolRun.AssertSameFiles(drop, run.Path("all"));

            Drop(run, "manifest-download", "--name", "build.1", "--destination", run.Path("manifest.json"));
            JArray manifest = JArray.Parse(File.ReadAllText(run.Path("manifest.json")));
            // Index 2 is removed before index 0. Removing 0 first would shrink the array to two
            // items, and RemoveAt(2) would then be out of range. What remains is only /sub/b.txt.
            manifest.RemoveAt(2);
            manifest.RemoveAt(0);
            File.WriteAllText(run.Path("manifest.json"), manifest.ToString());
            Assert.Equal(0, Drop(run, "download", "--name", "build.1", "--destination", run.Path("some"), "--disable-cache", "--manifest-path", run.Path("manifest.json")).ExitCode);
            // GetRelativePath returns platform separators, so the expected path is built with
            // Path.Combine rather than "sub/b.txt".
            Assert.Equal(new[] { Path.Combine("sub", "b.txt") }, Directory.GetFiles(run.Path("some"), "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(run.Path("some"), file)));
            Assert.Equal("beta", File.ReadAllText(run.Path("some", "sub", "b.txt")));
        }

        [Fact]
        public void DownloadRefusesABadManifestAMismatchedFileAndAMissingDrop()
        {
            using var run = new ArtifactToolRun();
            MakeDrop(run);
            // Truncated JSON, which must be refused with exit code 4.
            File.WriteAllText(run.Path("bad.json"), "[{\"path\":");
            Assert.Equal(4, Drop(run, "download", "--name", "build.1", "--destination", run.Path("out"), "--disable-cache", "--manifest-path", run.Path("bad.json")).ExitCode);

            Drop(run, "manifest-download", "--name", "build.1", "--destination", run.Path("manifest.json"));
            // The file is changed after its manifest was taken. "ALPHA" keeps the length 5 but has
            // a different hash, so only the blob-id check can catch it.
            File.WriteAllText(run.Path("org", "_drop", "build.1", "a.txt"), "ALPHA");
            var mismatched = Drop(run, "download", "--name", "build.1", "--destination", run.Path("out"), "--disable-cache", "--manifest-path", run.Path("manifest.json"));
            Assert.Equal(1, mismatched.ExitCode);
            Assert.Contains("does not match its blob id or length", mismatched.Err);

            // build.2 was never created, so this is the missing-drop case with exit code 1.
            var missing = Drop(run, "download", "--name", "build.2", "--destination", run.Path("out"), "--disable-cache");
            Assert.Equal(1, missing.ExitCode);
            Assert.Contains("The drop build.2 does not exist.", missing.Err);
        }

        [Fact]
        public void TheAadAndCacheOptionsAreCheckedBeforeDownloading()
        {
            using var run = new ArtifactToolRun();
            MakeDrop(run);
            // Asking for --aad ends with exit code 15 and a not-yet-supported message.
            var aad = Drop(run, "download", "--name", "build.1", "--destination", run.Path("out"), "--aad");
            Assert.Equal(15, aad.ExitCode);
            Assert.Contains("--aad is not yet supported on", aad.Err);

            var both = Drop(run, "download", "--name", "build.1", "--destination", run.Path("out"), "--disable-cache", "--cache-directory", run.Path("cache"));
            Assert.Equal(1, both.ExitCode);
            Assert.Contains("Both --cache-directory and --disable-cache were specified.", both.Err);
            // The conflicting cache options are rejected before the destination folder is created.
            Assert.False(Directory.Exists(run.Path("out")));

            // --cache-directory on its own only produces a warning. The download still succeeds,
            // and the cache folder is never created.
            var cacheOnly = Drop(run, "download", "--name", "build.1", "--destination", run.Path("out"), "--cache-directory", run.Path("cache"));
            Assert.Equal(0, cacheOnly.ExitCode);
            Assert.Contains("Ignoring --cache-directory because the cache is not yet supported on OS", cacheOnly.Err);
            Assert.False(Directory.Exists(run.Path("cache")));
        }
    }
}
