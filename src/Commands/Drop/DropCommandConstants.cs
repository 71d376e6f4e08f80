/*
 * Holds the environment variable name that the drop commands declare as required.
 */
namespace ArtifactTool.Commands.Drop
{
    public static class DropCommandConstants
    {
        public const string DropCommandsEnvVar = "ARTIFACTTOOL_DROP_COMMANDS";
    }
}
