/*
 * Gives cache-aware providers one shared way to build a CacheContext for a local cache directory.
 */
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.NetCore;
using System;

namespace ArtifactTool.Providers
{
    public abstract class CacheProviderBase
    {
        protected CacheContext CreateCacheContext(
            string cacheDirectory)
        {
            // Whitespace-only paths also throw ArgumentNullException, so callers check the
            // directory before calling.
            if (string.IsNullOrWhiteSpace(cacheDirectory))
            {
                throw new ArgumentNullException(nameof(cacheDirectory));
            }

            // Root path and settings are left null, and the cache is opened with read-only file
            // access.
            return new CacheContext(
                cacheRootPath: null,
                cacheSettings: null,
                cacheDirectory: cacheDirectory,
                showExtendedHelp: false,
                fileAccessMode: BuildXL.Cache.ContentStore.Interfaces.Sessions.FileAccessMode.ReadOnly);
        }
    }
}
