/*
 * Runs the built program with help, unknown commands and bad options, and checks its exit codes
 * and messages. The expected codes are 0 for help, 2 for command-line errors and 15 for a token
 * variable that is not set.
 */
using System.Collections.Generic;
using Xunit;

namespace ArtifactTool.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void HelpListsTheCommandsAndTheDropCommandsOnlyWhenTurnedOn()
        {
            using var run = new ArtifactToolRun();
            // Both -? and --help print the general usage. The drop commands appear only when
            // ARTIFACTTOOL_DROP_COMMANDS is TRUE in the child's environment.
            var (exitCode, output, _) = run.Run("-?");
            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: ArtifactTool <category> <command>", output);
            foreach (string command in new[] { "content upload", "content download", "manifest download", "pipelineartifact publish", "pipelineartifact download", "universal publish", "universal download", "universal batch-download" })
            {
                Assert.Contains("  " + command + " [argument]", output);
            }

            Assert.DoesNotContain("drop download", output);
            var withDrops = run.Run(new Dictionary<string, string> { ["ARTIFACTTOOL_DROP_COMMANDS"] = "TRUE" }, "--help");
            Assert.Contains("  drop download [argument]", withDrops.Out);
            Assert.Contains("  drop manifest-download [argument]", withDrops.Out);
        }

        [Fact]
        public void AnUnknownCommandIsRefusedWithTheListOfCommands()
        {
            using var run = new ArtifactToolRun();
            var (exitCode, _, err) = run.Run("content", "nothing");
            // The error output is expected to repeat the command list, which is checked here
            // through content upload.
            Assert.Equal(2, exitCode);
            Assert.Contains("The command is not recognized", err);
            Assert.Contains("content upload [argument]", err);
        }

        [Fact]
        public void ACommandsHelpShowsItsOptions()
        {
            using var run = new ArtifactToolRun();
            var (exitCode, output, _) = run.Run("content", "upload", "-?");
            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: ArtifactTool content upload [options]", output);
            Assert.Contains("--publish-result-path", output);
            Assert.Contains("--patvar", output);
        }

        [Fact]
        public void AMissingRequiredOptionIsACommandLineError()
        {
            using var run = new ArtifactToolRun();
            // RunWithService adds --service and --patvar, so --source is the only required option
            // left out.
            var (exitCode, _, err) = run.RunWithService("content", "upload");
            Assert.Equal(2, exitCode);
            Assert.Contains("The --source field is required", err);
        }

        [Fact]
        public void AnUnsetTokenVariableIsAnAuthenticationError()
        {
            using var run = new ArtifactToolRun();
            // The options are written out here rather than taken from Common, so that --patvar
            // names a variable the child does not have.
            var (exitCode, _, err) = run.Run("content", "upload", "--source", run.MakeFolder("src", ("a.txt", "a")), "--service", run.Common[1], "--patvar", "NO_SUCH_VARIABLE");
            Assert.Equal(15, exitCode);
            Assert.Contains("NO_SUCH_VARIABLE", err);
        }

        [Fact]
        public void AServiceThatIsNotAUrlIsACommandLineError()
        {
            using var run = new ArtifactToolRun();
            // A string that does not parse as a URL is expected to fail as a command-line error,
            // with code 2, rather than as a service that cannot be reached.
            var (exitCode, _, err) = run.Run("content", "upload", "--source", run.MakeFolder("src", ("a.txt", "a")), "--service", "::not a url", "--patvar", "TEST_PAT");
            Assert.Equal(2, exitCode);
            Assert.Contains("Service URL is not valid", err);
        }
    }
}
