// Stand-in for the service's client library for the local cache: a folder of blobs by id in the
// cache directory. The program enables it only on Windows and macOS. See "stubs/" in the README.
using System;
using System.IO;
using BuildXL.Cache.ContentStore.Interfaces.Sessions;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.NetCore;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;

namespace Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache
{
    public class CacheContext
    {
        public CacheContext(string cacheRootPath, object cacheSettings, string cacheDirectory, bool showExtendedHelp, FileAccessMode fileAccessMode)
        {
            RootPath = cacheRootPath ?? cacheDirectory;
        }

        public string RootPath { get; }

        public IAppTraceSource Logger { get; private set; }

        public void SetAppTraceSource(IAppTraceSource tracer, string prefix)
        {
            Logger = tracer;
        }

        public LocalCacheServiceBase CreateCache()
        {
            return new LocalCacheServiceBase(this);
        }
    }
}

namespace Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.NetCore
{
    using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;

    public class LocalCacheServiceBase
    {
        internal LocalCacheServiceBase(CacheContext context)
        {
            Context = context;
        }

        public CacheContext Context { get; }

        /// <summary>
        /// A cache folder that can't be made is reported in the result, not thrown.
        /// </summary>
        public GetCacheResult GetCache(string rootPath)
        {
            try
            {
                Directory.CreateDirectory(rootPath);
                return new GetCacheResult(new LocalCache(rootPath), null);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new GetCacheResult(null, e);
            }
        }
    }

    public class GetCacheResult
    {
        internal GetCacheResult(LocalCache cache, Exception cacheStartException)
        {
            Cache = cache;
            CacheStartException = cacheStartException;
        }

        public LocalCache Cache { get; }

        public Exception CacheStartException { get; }
    }

    public class LocalCache
    {
        internal LocalCache(string cacheRootPath)
        {
            CacheRootPath = cacheRootPath;
            ContentSession = new ContentSession("LocalCache", cacheRootPath);
        }

        public string CacheRootPath { get; }

        public ContentSession ContentSession { get; }
    }
}
