// Stand-in for the service's client libraries for universal packages: a feed is the folder
// _packaging/<feed>/ of the service folder (<project>/_packaging/<feed>/ for a project's feed), made
// by the user, and each published version is <package>/<version>.json inside, holding the version's
// metadata; the files go through the content store. See "stubs/" in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BuildXL.Cache.ContentStore.Hashing;
using DotNet.Globbing;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Feed.WebApi;
using Microsoft.VisualStudio.Services.Packaging.Shared.WebApi.Exceptions;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Adapters;
using Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades;
using Microsoft.VisualStudio.Services.UPack.WebApi;
using Microsoft.VisualStudio.Services.UPack.WebApi.Generated.Packaging;
using Microsoft.VisualStudio.Services.UPack.WebApi.Types.API;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using Semver;
using ILogger = Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Logging.ILogger;

namespace Microsoft.VisualStudio.Services.Feed.WebApi
{
    public class FeedIdNotFoundException : VssServiceException
    {
        public FeedIdNotFoundException(string message) : base(message)
        {
        }
    }

    public class FeedViewNotFoundException : VssServiceException
    {
        public FeedViewNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.Packaging.Shared.WebApi.Exceptions
{
    public class PackageAlreadyExistsException : VssServiceException
    {
        public PackageAlreadyExistsException(string message) : base(message)
        {
        }
    }

    public class PackageNotFoundException : VssServiceException
    {
        public PackageNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.UPack.WebApi
{
    public class UPackInvalidPackageException : VssServiceException
    {
        public UPackInvalidPackageException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.UPack.WebApi.Types.API
{
    public class UPackPackageMetadata
    {
        public string Version { get; set; }

        public string Description { get; set; }

        public string ManifestId { get; set; }

        public string RootId { get; set; }

        public long PackageSize { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.UPack.WebApi.Generated.Packaging
{
    public class UPackPackagingHttpClient : VssHttpClientBase
    {
        public async Task<IReadOnlyList<UPackPackageMetadata>> GetPackageVersionsAsync(string project, string feed, string packageName, CancellationToken cancellationToken)
        {
            string packageFolder = Path.Combine(FeedFolder(project, feed), packageName);
            var versions = new List<UPackPackageMetadata>();
            if (Directory.Exists(packageFolder))
            {
                foreach (string path in Directory.EnumerateFiles(packageFolder, "*.json"))
                {
                    versions.Add(JsonConvert.DeserializeObject<UPackPackageMetadata>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false)));
                }
            }

            return versions;
        }

        public async Task AddPackageVersionAsync(string project, string feed, string packageName, UPackPackageMetadata metadata, CancellationToken cancellationToken)
        {
            string packageFolder = Directory.CreateDirectory(Path.Combine(FeedFolder(project, feed), packageName)).FullName;
            await File.WriteAllTextAsync(Path.Combine(packageFolder, metadata.Version + ".json"), JsonConvert.SerializeObject(metadata), cancellationToken).ConfigureAwait(false);
        }

        private string FeedFolder(string project, string feed)
        {
            string feedFolder = Path.Combine(ServiceRoot, project ?? string.Empty, "_packaging", feed);
            if (!Directory.Exists(feedFolder))
            {
                throw new FeedIdNotFoundException($"The feed with ID '{feed}' doesn't exist.");
            }

            return feedFolder;
        }
    }
}

namespace Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Logging
{
    public interface ILogger
    {
        void WriteMessage(string message);

        void WriteVerbose(string message);
    }
}

namespace Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Facades
{
    public interface IPackagingService
    {
        Task<IReadOnlyList<UPackPackageMetadata>> GetPackageVersionsAsync(string project, string feed, string packageName, CancellationToken cancellationToken);

        Task AddPackageVersionAsync(string project, string feed, string packageName, UPackPackageMetadata metadata, CancellationToken cancellationToken);
    }

    public class PackagingFacade : IPackagingService
    {
        private readonly UPackPackagingHttpClient client;

        public PackagingFacade(UPackPackagingHttpClient client)
        {
            this.client = client;
        }

        public Task<IReadOnlyList<UPackPackageMetadata>> GetPackageVersionsAsync(string project, string feed, string packageName, CancellationToken cancellationToken)
        {
            return client.GetPackageVersionsAsync(project, feed, packageName, cancellationToken);
        }

        public Task AddPackageVersionAsync(string project, string feed, string packageName, UPackPackageMetadata metadata, CancellationToken cancellationToken)
        {
            return client.AddPackageVersionAsync(project, feed, packageName, metadata, cancellationToken);
        }
    }
}

namespace Microsoft.VisualStudio.Services.Packaging.UPackClientShared.Adapters
{
    /// <summary>
    /// Turns the download's filter patterns (*, ? and ** globs on the relative path) into a test.
    /// </summary>
    public static class PackageFileFilter
    {
        public static Func<string, bool> Create(string[] patterns)
        {
            if (patterns == null)
            {
                return path => true;
            }

            List<Glob> globs = patterns.Select(pattern => Glob.Parse(pattern.Trim().TrimStart('/'))).ToList();
            return path => globs.Any(glob => glob.IsMatch(path));
        }
    }
}

namespace Microsoft.VisualStudio.Services.Packaging.UPackClientShared
{
    public class InvalidPathException : Exception
    {
        public InvalidPathException(string message) : base(message)
        {
        }
    }

    public class InvalidWildcardPatternException : Exception
    {
        public InvalidWildcardPatternException(string message) : base(message)
        {
        }
    }

    public class SemverWildcardPatternParser
    {
        internal static bool IsVersion(string version)
        {
            return SemVersion.TryParse(version, SemVersionStyles.Strict, out _);
        }

        /// <summary>
        /// An exact version, or a pattern whose only * ends it, which takes the highest matching
        /// version by SemVer precedence; null when nothing matches.
        /// </summary>
        internal string Resolve(string pattern, IEnumerable<string> versions)
        {
            int wildcard = pattern.IndexOf('*');
            if (wildcard < 0)
            {
                return versions.FirstOrDefault(version => version == pattern);
            }

            if (wildcard != pattern.Length - 1)
            {
                throw new InvalidWildcardPatternException($"'{pattern}' is not a valid version pattern: a * may only end it, as in 1.*.");
            }

            string prefix = pattern.Substring(0, wildcard);
            return versions
                .Where(version => version.StartsWith(prefix, StringComparison.Ordinal) && IsVersion(version))
                .OrderByDescending(version => SemVersion.Parse(version, SemVersionStyles.Strict), SemVersion.PrecedenceComparer)
                .FirstOrDefault();
        }
    }

    public class UPackSharedClient
    {
        private readonly IDedupManifestArtifactClient contentClient;
        private readonly IPackagingService packagingService;
        private readonly ILogger logger;
        private readonly SemverWildcardPatternParser versionParser;

        public UPackSharedClient(IDedupManifestArtifactClient contentClient, IPackagingService packagingService, ILogger logger, SemverWildcardPatternParser versionParser)
        {
            this.contentClient = contentClient;
            this.packagingService = packagingService;
            this.logger = logger;
            this.versionParser = versionParser;
        }

        public async Task<UPackPackageMetadata> PushAsync(string project, string feed, string packageName, string packageVersion, string description, string path, bool ignoreSpecialFiles, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(path))
            {
                throw new InvalidPathException($"The path '{path}' is not an existing directory.");
            }

            IReadOnlyList<UPackPackageMetadata> versions = await packagingService.GetPackageVersionsAsync(project, feed, packageName, cancellationToken).ConfigureAwait(false);
            if (!SemverWildcardPatternParser.IsVersion(packageVersion))
            {
                throw new UPackInvalidPackageException($"'{packageVersion}' is not a valid SemVer 2.0 version.");
            }

            if (versions.Any(version => version.Version == packageVersion))
            {
                throw new PackageAlreadyExistsException($"The feed {feed} already contains version {packageVersion} of package {packageName}.");
            }

            logger.WriteMessage($"Publishing version {packageVersion} of package {packageName} to feed {feed}.");
            PublishResult result = await contentClient.PublishAsync(path, new ArtifactPublishOptions(ignoreSpecialFiles), null, cancellationToken).ConfigureAwait(false);
            var metadata = new UPackPackageMetadata
            {
                Version = packageVersion,
                Description = description,
                ManifestId = result.ManifestId.ValueString,
                RootId = result.RootId.ValueString,
                PackageSize = result.TotalSize,
            };
            await packagingService.AddPackageVersionAsync(project, feed, packageName, metadata, cancellationToken).ConfigureAwait(false);
            logger.WriteMessage($"Published version {packageVersion} of package {packageName}.");
            return metadata;
        }

        public async Task<UPackPackageMetadata> DownloadAsync(string project, string feed, string packageName, string packageVersion, string path, string[] filters, CancellationToken cancellationToken)
        {
            IReadOnlyList<UPackPackageMetadata> versions = await packagingService.GetPackageVersionsAsync(project, feed, packageName, cancellationToken).ConfigureAwait(false);
            string version = versionParser.Resolve(packageVersion, versions.Select(metadata => metadata.Version));
            if (version == null)
            {
                throw new PackageNotFoundException($"No version of package {packageName} in feed {feed} matches '{packageVersion}'.");
            }

            UPackPackageMetadata package = versions.First(metadata => metadata.Version == version);
            logger.WriteMessage($"Downloading version {version} of package {packageName} to {path}.");
            string manifestPath = Path.GetTempFileName();
            try
            {
                await contentClient.DownloadFileToPathAsync(DedupIdentifier.Create(package.ManifestId), manifestPath, null, cancellationToken).ConfigureAwait(false);
                Manifest manifest = JsonConvert.DeserializeObject<Manifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken).ConfigureAwait(false));
                Func<string, bool> included = PackageFileFilter.Create(filters);
                string root = Path.GetFullPath(path);
                List<ManifestItem> items = manifest.Items.Where(item => included(item.Path.TrimStart('/'))).ToList();
                await Task.WhenAll(items.Select(item => contentClient.DownloadFileToPathAsync(item.Blob.Id, Path.Combine(root, item.Path.TrimStart('/')), null, cancellationToken))).ConfigureAwait(false);
                logger.WriteVerbose($"Downloaded {items.Count} of the package's {manifest.Items.Count} files.");
            }
            finally
            {
                File.Delete(manifestPath);
            }

            return package;
        }
    }
}
