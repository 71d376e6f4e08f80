namespace ArtifactTool.Logging
{
    /// <summary>
    /// This sets where log output is written on the console.
    /// </summary>
    public enum LoggerConsoleStreamDestination
    {
        /// <summary>
        /// Ignore
        /// </summary>
        IgnoreAll,

        /// <summary>
        /// Write log outputs as stderr
        /// </summary>
        WriteAllToStdErr,

        /// <summary>
        /// Write log outputs as stdout
        /// </summary>
        WriteAllToStdOut,
    }
}
