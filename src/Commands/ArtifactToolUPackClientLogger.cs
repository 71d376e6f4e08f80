/*
 * Adapts a Microsoft.Extensions.Logging logger to the UPack client's own logging interface, so the
 * shared UPack client reports through the tool's log: exceptions become errors, messages become
 * information and verbose text becomes debug entries.
 */
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Logging;
using Microsoft.Extensions.Logging;
using System;
using ILogger = Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Logging.ILogger;

namespace ArtifactTool.Commands
{
    public class ArtifactToolUPackClientLogger : ILogger
    {
        private readonly Microsoft.Extensions.Logging.ILogger artifactToolLogger;

        public ArtifactToolUPackClientLogger(Microsoft.Extensions.Logging.ILogger artifactToolLogger)
        {
            this.artifactToolLogger = artifactToolLogger;
        }

        public void WriteException(Exception exception)
        {
            // The exception's own message doubles as the log text, with the exception attached.
            artifactToolLogger.LogError(exception, exception.Message);
        }

        public void WriteMessage(string message)
        {
            artifactToolLogger.LogInformation(message);
        }

        public void WriteVerbose(string message)
        {
            artifactToolLogger.LogDebug(message);
        }
    }
}
