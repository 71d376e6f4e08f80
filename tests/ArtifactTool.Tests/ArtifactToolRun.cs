/*
 * Gives each test its own temporary folder with an empty service folder inside, and runs the built
 * program there as a separate dotnet process, returning its exit code and both output streams. A
 * test creates one in a using block, builds input folders with MakeFolder, runs commands with Run
 * or RunWithService, and compares trees with AssertSameFiles. Dispose then removes everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ArtifactTool.Tests
{
    /// <summary>
    /// A temporary folder holding a stand-in service folder (org/), in which the built program is
    /// run as a child process.
    /// </summary>
    public sealed class ArtifactToolRun : IDisposable
    {
        /// <summary>
        /// Read once from the test assembly's metadata entry keyed ArtifactToolPath. Single throws
        /// if that entry is missing or repeated, which fails the type's initialization and so every
        /// test that uses it.
        /// </summary>
        private static readonly string ProgramPath = typeof(ArtifactToolRun).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ArtifactToolPath").Value;

        public ArtifactToolRun()
        {
            // A fresh, uniquely named temporary folder for each instance keeps tests from seeing
            // each other's feeds, blobs or outputs.
            Root = Directory.CreateTempSubdirectory("artifacttool-").FullName;
            Directory.CreateDirectory(Service);
        }

        public string Root { get; }

        public string Service => System.IO.Path.Combine(Root, "org");

        /// <summary>The options that every command needs: the service and a token.</summary>
        public string[] Common => new[] { "--service", new Uri(Service).AbsoluteUri, "--patvar", "TEST_PAT" };

        /// <summary>
        /// Joins Root with the given parts, so Path("out") gives Root/out. This name hides
        /// System.IO.Path inside the class, which is why the class writes that type's members out
        /// in full.
        /// </summary>
        public string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

        /// <summary>Writes the files, given as relative path and content pairs, under the folder.</summary>
        public string MakeFolder(string folder, params (string Path, string Content)[] files)
        {
            foreach (var (path, content) in files)
            {
                string full = Path(folder, path);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
                File.WriteAllText(full, content);
            }

            return Path(folder);
        }

        public (int ExitCode, string Out, string Err) Run(IDictionary<string, string> environment, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(ProgramPath);
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            // TEST_PAT holds a token so that --patvar TEST_PAT in Common succeeds. The drop switch
            // inherited from the test process is removed so help hides the drop commands unless a
            // test turns them on. The given variables are applied last, so they can override both.
            start.Environment["TEST_PAT"] = "any-token";
            start.Environment.Remove("ARTIFACTTOOL_DROP_COMMANDS");
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                start.Environment[pair.Key] = pair.Value;
            }

            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to its
                // end, so a child that fills one pipe is not stalled while the other is drained.
                var err = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, err.Result);
            }
        }

        public (int ExitCode, string Out, string Err) Run(params string[] args) => Run(null, args);

        /// <summary>Runs a command with the common options after the given ones.</summary>
        public (int ExitCode, string Out, string Err) RunWithService(params string[] args) => Run(null, args.Concat(Common).ToArray());

        public static void AssertSameFiles(string expected, string actual)
        {
            // Relative paths are sorted ordinally so both lists line up. Only files are listed, so
            // empty folders are not compared, and files with matching names are then compared byte
            // for byte.
            string[] Files(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(file => System.IO.Path.GetRelativePath(root, file)).OrderBy(file => file, StringComparer.Ordinal).ToArray();
            Xunit.Assert.Equal(Files(expected), Files(actual));
            foreach (string file in Files(expected))
            {
                Xunit.Assert.Equal(File.ReadAllBytes(System.IO.Path.Combine(expected, file)), File.ReadAllBytes(System.IO.Path.Combine(actual, file)));
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
