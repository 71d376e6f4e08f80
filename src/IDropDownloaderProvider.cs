/*
 * Contract for obtaining a drop downloader from a Uri service address, an aad flag, a PAT variable
 * name, loggers, cache settings and a cancellation token. Implementations must be disposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ArtifactTool.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Drop.App.Core;

namespace ArtifactTool
{
    public interface IDropDownloaderProvider : System.IDisposable
    {
        Task<IDropDownloader> GetDropDownloaderAsync(
            Uri serviceUrl,
            bool aad,
            string patVar,
            ILogger commandBaseLogger,
            IAppTraceSource tracer,
            string cacheDirectory,
            bool cacheWriteAllowed,
            CancellationToken cancellationToken);
    }
}
