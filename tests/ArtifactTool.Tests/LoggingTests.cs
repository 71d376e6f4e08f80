/*
 * Tests of the logging options, run through a one-file content upload. They cover plain lines with
 * a UTC or local timestamp, and a Warning verbosity that silences info output. They also cover
 * moving the structured log to standard output, and turning off stderr so that only a log file is
 * written.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ArtifactTool.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Builds upload arguments with a single-file source and a result path, then adds the
        /// test's options and finally run.Common.
        /// </summary>
        private static string[] Upload(ArtifactToolRun run, params string[] options) =>
            new[] { "content", "upload", "--source", run.MakeFolder("src", ("a.txt", "alpha")), "--publish-result-path", run.Path("result.json") }
                .Concat(options).Concat(run.Common).ToArray();

        [Fact]
        public void UnstructuredLoggingWritesPlainLinesInUtc()
        {
            using var run = new ArtifactToolRun();
            var (exitCode, _, err) = run.Run(Upload(run, "--unstructured-logging"));
            Assert.Equal(0, exitCode);
            // Matches a line that starts with a bracketed UTC timestamp (millisecond precision,
            // trailing Z) and level INFO, followed by the progress text for the single file.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}Z INFO\] 1 out of 1 files processed", err);
        }

        [Fact]
        public void LocalTimeAndVerbosityChangeThePlainLines()
        {
            using var run = new ArtifactToolRun();
            var local = run.Run(Upload(run, "--unstructured-logging", "--use-local-time"));
            // With --use-local-time there is a space after the bracket and no trailing Z.
            Assert.Matches(@"^\[ \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO\]", local.Err);
            var quiet = run.Run(Upload(run, "--verbosity", "Warning"));
            Assert.Equal(0, quiet.ExitCode);
            // At Warning verbosity, a successful upload writes nothing to stderr, since its
            // messages are all at info level.
            Assert.Equal(string.Empty, quiet.Err);
        }

        [Fact]
        public void StdoutLoggingMovesTheLogToStandardOutput()
        {
            using var run = new ArtifactToolRun();
            var (exitCode, output, err) = run.Run(Upload(run, "--stdout-logging"));
            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, err);
            // The log written to stdout is structured, with the message under "@m", and it
            // includes a warning that output and logs are mixed.
            Assert.Contains("\"@m\":\"Success.\"", output);
            Assert.Contains("command-line consumers will receive both logs and output", output);
        }

        [Fact]
        public void NoStderrLoggingLeavesOnlyTheLogFile()
        {
            using var run = new ArtifactToolRun();
            var (exitCode, output, err) = run.Run(Upload(run, "--no-stderr-logging", "--logfile", run.Path("log.txt")));
            Assert.Equal(0, exitCode);
            Assert.Equal(string.Empty, err);
            // Trim allows for whitespace on stdout; anything else there would fail the check.
            Assert.Equal(string.Empty, output.Trim());
            // The log file holds structured events, such as EventId 1 named ProcessingFiles.
            Assert.Contains("\"EventId\":{\"Id\":1,\"Name\":\"ProcessingFiles\"}", File.ReadAllText(run.Path("log.txt")));
        }
    }
}
