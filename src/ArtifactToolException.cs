/*
 * Carries an ErrorCode alongside the exception message. The one-argument constructor takes its
 * text from ErrorCodeMapping, and Program turns the code into the process exit code.
 */
using System;

namespace ArtifactTool
{
    class ArtifactToolException : ApplicationException
    {
        internal ErrorCode ErrorCode { get; private set; }

        internal ArtifactToolException(ErrorCode errorCode, string message)
               : base(message)
        {
            this.ErrorCode = errorCode;
        }

        internal ArtifactToolException(ErrorCode errorCode)
               : base(ErrorCodeMapping.ErrorCodeMessageMapping[errorCode])
        {
            this.ErrorCode = errorCode;
        }
    }
}
