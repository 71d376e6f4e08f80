/*
 * Exception for pipeline artifact download failures. It offers four constructors: none, a message,
 * a message with an inner exception, and the serialization constructor that goes with the
 * Serializable attribute.
 */
using System;
using System.Runtime.Serialization;

namespace ArtifactTool.Commands.PipelineArtifacts
{
    [Serializable]
    public class PipelineArtifactDownloadException : Exception
    {
        public PipelineArtifactDownloadException()
        {
        }

        public PipelineArtifactDownloadException(string message) : base(message)
        {
        }

        public PipelineArtifactDownloadException(string message, Exception inner) : base(message, inner)
        {
        }

        protected PipelineArtifactDownloadException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
