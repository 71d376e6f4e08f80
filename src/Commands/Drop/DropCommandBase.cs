/*
 * Base for drop commands that turns the --aad and --disable-cache switches, plus the inherited
 * URL, PAT variable, log and cache directory, into a drop downloader from the injected provider.
 * GetDropDownloaderAsync checks the platform and cache options before asking the provider.
 * Disposing the command also disposes that provider, so the command owns it.
 */
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.Drop.App.Core;
using McMaster.Extensions.CommandLineUtils;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace ArtifactTool.Commands.Drop
{
    public abstract class DropCommandBase : CommandBase
    {
        private const string CacheDisabledArgument = "--disable-cache";

        protected readonly IDropDownloaderProvider dropDownloaderProvider;

        [Option("--aad", "Authenticate via AAD using the current UPN (Windows only)", CommandOptionType.NoValue)]
        internal bool AAD { get; private set; }

        [Option(CacheDisabledArgument, "Disable the cache for downloaded files", CommandOptionType.NoValue)]
        internal bool DisableCache { get; private set; }

        protected DropCommandBase(IDropDownloaderProvider dropDownloaderProvider, IFileSystem fileSystem) : base(fileSystem)
        {
            this.dropDownloaderProvider = dropDownloaderProvider;
        }

        /// <summary>
        /// Throws ArtifactToolException when --aad is used off Windows, and ArgumentException when
        /// the cache settings are missing or contradict each other; otherwise it passes the
        /// resolved cache directory to the provider.
        /// </summary>
        protected Task<IDropDownloader> GetDropDownloaderAsync()
        {
            if (AAD && !Helpers.IsWindowsPlatform(Environment.OSVersion))
            {
                var os = RuntimeInformation.OSDescription;
                throw new ArtifactToolException(ErrorCode.AuthenticationError, $"--aad is not yet supported on {os}.");
            }

            var cacheDirectory = GetCacheDirectory(out var commandLineCacheDirectorySpecified, out var environmentCacheDirectorySpecified, out var cacheDirectoryNotSpecified);
            var someCacheDirectorySpecified = commandLineCacheDirectorySpecified || environmentCacheDirectorySpecified;
            // A cache choice is mandatory. With no --disable-cache, no directory from the command
            // line or environment, and GetCacheDirectory reporting none specified, the call fails
            // rather than picking a default.
            if (!DisableCache && !someCacheDirectorySpecified && cacheDirectoryNotSpecified)
            {
                throw new ArgumentException("Cache argument wasn't specified on the command-line. Both --cache-directory and --disable-cache were missing.");
            }

            // --disable-cache wins over an environment-supplied directory, which is dropped with a
            // warning. A command-line directory given alongside it is a contradiction and fails.
            // The environment branch is tested first, so when both sources set a directory, the
            // warning path is taken.
            if (DisableCache && someCacheDirectorySpecified)
            {
                if (environmentCacheDirectorySpecified)
                {
                    Tracer.Value.Warn("Ignoring ARTIFACTTOOL_CACHEDIRECTORY because --disable-cache was specified explicity by the caller.");
                    cacheDirectory = null;
                }
                else if (commandLineCacheDirectorySpecified)
                {
                    throw new ArgumentException("Cache arguments specified on the command-line were inconsistent. Both --cache-directory and --disable-cache were specified.");
                }
            }

            // new Uri throws on a malformed or relative Url before the provider is called.
            return dropDownloaderProvider.GetDropDownloaderAsync(new Uri(Url), AAD, PatVar, Log, Tracer.Value, cacheDirectory, false, CancellationToken);
        }

        protected override void DisposeManagedResources()
        {
            base.DisposeManagedResources();
            // Base cleanup runs first, then the injected provider is disposed, so a provider
            // shared with other objects would be disposed under them.
            dropDownloaderProvider.Dispose();
        }
    }
}
