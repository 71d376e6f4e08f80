// Stand-in for the service's client libraries for its content store: ids, the blob store (the
// folder _blobs/ of the service folder), manifests and the local cache. See "stubs/" in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildXL.Cache.ContentStore.Hashing;
using BuildXL.Cache.ContentStore.Interfaces.Sessions;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;

namespace BuildXL.Cache.ContentStore.Hashing
{
    /// <summary>
    /// The SHA-256 of a blob's bytes, as upper-case hex.
    /// </summary>
    [JsonConverter(typeof(DedupIdentifierJsonConverter))]
    public sealed class DedupIdentifier
    {
        private DedupIdentifier(string valueString)
        {
            ValueString = valueString;
        }

        public string ValueString { get; }

        /// <summary>
        /// Ids in this stub are the SHA-256 of a blob's whole bytes, 64 hex digits. Real dedup ids
        /// come from chunk and node hashing and end in a hash-type byte, so an id made here never
        /// equals a real one.
        /// </summary>
        public static DedupIdentifier Create(string value)
        {
            if (value == null || value.Length != 64 || !value.All(Uri.IsHexDigit))
            {
                throw new ArgumentException($"'{value}' is not a dedup identifier: 64 hex digits were expected.", nameof(value));
            }

            return new DedupIdentifier(value.ToUpperInvariant());
        }

        internal static DedupIdentifier OfContent(byte[] content)
        {
            return new DedupIdentifier(Convert.ToHexString(SHA256.HashData(content)));
        }

        public override string ToString() => ValueString;
    }

    internal class DedupIdentifierJsonConverter : JsonConverter<DedupIdentifier>
    {
        public override DedupIdentifier ReadJson(JsonReader reader, Type objectType, DedupIdentifier existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return reader.Value == null ? null : DedupIdentifier.Create((string)reader.Value);
        }

        public override void WriteJson(JsonWriter writer, DedupIdentifier value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ValueString);
        }
    }
}

namespace BuildXL.Cache.ContentStore.Interfaces.Sessions
{
    public enum FileAccessMode
    {
        ReadOnly,
        Write,
    }

    public class ContentSession
    {
        internal ContentSession(string name, string rootPath)
        {
            Name = name;
            RootPath = rootPath;
        }

        public string Name { get; }

        internal string RootPath { get; }
    }
}

namespace BuildXL.Utilities
{
    public static class OperatingSystemHelper
    {
        public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }
}

namespace Microsoft.VisualStudio.Services.BlobStore.Common
{
    public static class Helpers
    {
        public static bool IsWindowsPlatform(OperatingSystem operatingSystem)
        {
            return operatingSystem.Platform == PlatformID.Win32NT;
        }
    }

    public class ArtifactPublishOptions
    {
        /// <summary>
        /// Special files are the .git folders.
        /// </summary>
        public ArtifactPublishOptions(bool ignoreSpecialFiles)
        {
            IgnoreSpecialFiles = ignoreSpecialFiles;
        }

        internal bool IgnoreSpecialFiles { get; }
    }
}

namespace Microsoft.VisualStudio.Services.BlobStore.WebApi.Exceptions
{
    public class DedupUnsupportedException : VssServiceException
    {
        public DedupUnsupportedException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.BlobStore.WebApi
{
    public interface IDedupStoreHttpClient
    {
        Uri BaseAddress { get; }

        /// <summary>
        /// Stores the blob unless the store has it already; true when it was written.
        /// </summary>
        Task<bool> PutBlobAsync(DedupIdentifier id, byte[] content, CancellationToken cancellationToken);

        Task<byte[]> GetBlobAsync(DedupIdentifier id, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The blob store: one file per blob in the folder _blobs/, named by its id.
    /// </summary>
    public class DedupStoreHttpClient : VssHttpClientBase, IDedupStoreHttpClient
    {
        public Task<bool> PutBlobAsync(DedupIdentifier id, byte[] content, CancellationToken cancellationToken)
        {
            return WithTimeoutAsync(async token =>
            {
                string path = BlobPath(id);
                if (File.Exists(path))
                {
                    return false;
                }

                // Written aside and moved in, so a blob that is there is always whole.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string partPath = path + "." + Guid.NewGuid().ToString("N");
                await File.WriteAllBytesAsync(partPath, content, token).ConfigureAwait(false);
                File.Move(partPath, path, overwrite: true);
                return true;
            }, cancellationToken);
        }

        public Task<byte[]> GetBlobAsync(DedupIdentifier id, CancellationToken cancellationToken)
        {
            return WithTimeoutAsync(token =>
            {
                string path = BlobPath(id);
                if (!File.Exists(path))
                {
                    throw new VssServiceException($"The blob {id} was not found.");
                }

                return File.ReadAllBytesAsync(path, token);
            }, cancellationToken);
        }

        private string BlobPath(DedupIdentifier id) => System.IO.Path.Combine(ServiceRoot, "_blobs", id.ValueString);

        /// <summary>
        /// An operation that runs past the timeout ends with TaskCanceledException, as an HTTP
        /// client's timeout does.
        /// </summary>
        private async Task<T> WithTimeoutAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
        {
            using (var timeoutSource = new CancellationTokenSource(Timeout))
            using (var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token))
            {
                try
                {
                    linkedSource.Token.ThrowIfCancellationRequested();
                    return await operation(linkedSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException($"The request was canceled after the timeout of {Timeout}.");
                }
            }
        }
    }

    public class DedupStoreClientContext
    {
        public DedupStoreClientContext(int maxParallelism)
        {
            MaxParallelism = maxParallelism;
        }

        internal int MaxParallelism { get; }
    }

    /// <summary>
    /// Moves blobs between files or memory and the store, at most maxParallelism at once, and
    /// checks each blob it gets against its id.
    /// </summary>
    public class DedupStoreClientWithDataport
    {
        private readonly IDedupStoreHttpClient client;
        private readonly SemaphoreSlim transfers;

        public DedupStoreClientWithDataport(IDedupStoreHttpClient client, DedupStoreClientContext context, bool allowNugetReadCompat)
        {
            this.client = client;
            transfers = new SemaphoreSlim(context.MaxParallelism);
        }

        internal Task<(DedupIdentifier Id, long Size, bool Stored)> PutFileAsync(string path, CancellationToken cancellationToken)
        {
            // The whole file is read into memory and stored as one blob. The real client splits
            // files into chunks and stores each chunk once.
            return TransferAsync(async () => await PutContentAsync(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false), cancellationToken);
        }

        internal Task<(DedupIdentifier Id, long Size, bool Stored)> PutAsync(byte[] content, CancellationToken cancellationToken)
        {
            return TransferAsync(() => PutContentAsync(content, cancellationToken), cancellationToken);
        }

        internal Task<byte[]> GetAsync(DedupIdentifier id, CancellationToken cancellationToken)
        {
            return TransferAsync(() => GetCheckedAsync(id, cancellationToken), cancellationToken);
        }

        internal Task<long> GetToFileAsync(DedupIdentifier id, string path, CancellationToken cancellationToken)
        {
            return TransferAsync(async () =>
            {
                byte[] content = await GetCheckedAsync(id, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                await File.WriteAllBytesAsync(path, content, cancellationToken).ConfigureAwait(false);
                return (long)content.Length;
            }, cancellationToken);
        }

        private async Task<(DedupIdentifier Id, long Size, bool Stored)> PutContentAsync(byte[] content, CancellationToken cancellationToken)
        {
            DedupIdentifier id = DedupIdentifier.OfContent(content);
            return (id, content.Length, await client.PutBlobAsync(id, content, cancellationToken).ConfigureAwait(false));
        }

        private async Task<byte[]> GetCheckedAsync(DedupIdentifier id, CancellationToken cancellationToken)
        {
            byte[] content = await client.GetBlobAsync(id, cancellationToken).ConfigureAwait(false);
            if (DedupIdentifier.OfContent(content).ValueString != id.ValueString)
            {
                throw new InvalidDataException($"The content of blob {id} does not match its id.");
            }

            return content;
        }

        private async Task<T> TransferAsync<T>(Func<Task<T>> transfer, CancellationToken cancellationToken)
        {
            await transfers.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await transfer().ConfigureAwait(false);
            }
            finally
            {
                transfers.Release();
            }
        }
    }

    /// <summary>
    /// The files of an upload: each file's /-rooted relative path and its blob.
    /// </summary>
    public class Manifest
    {
        [JsonProperty("items", Required = Required.Always)]
        public List<ManifestItem> Items { get; set; }
    }

    public class ManifestItem
    {
        [JsonProperty("path", Required = Required.Always)]
        public string Path { get; set; }

        [JsonProperty("blob", Required = Required.Always)]
        public ManifestBlob Blob { get; set; }
    }

    public class ManifestBlob
    {
        [JsonProperty("id", Required = Required.Always)]
        public DedupIdentifier Id { get; set; }

        [JsonProperty("size")]
        public long Size { get; set; }
    }

    public class PublishResult
    {
        internal PublishResult(DedupIdentifier manifestId, DedupIdentifier rootId, IEnumerable<string> proofNodes, int fileCount, long totalSize)
        {
            ManifestId = manifestId;
            RootId = rootId;
            ProofNodes = proofNodes;
            FileCount = fileCount;
            TotalSize = totalSize;
        }

        public DedupIdentifier ManifestId { get; }

        public DedupIdentifier RootId { get; }

        public IEnumerable<string> ProofNodes { get; }

        public int FileCount { get; }

        public long TotalSize { get; }
    }

    public interface IDedupManifestArtifactClient : IDisposable
    {
        Task<PublishResult> PublishAsync(string fullPath, ArtifactPublishOptions publishOptions, string manifestFileOutputPath, CancellationToken cancellationToken);

        Task DownloadAsyncWithManifestPath(string fullManifestPath, string targetDirectory, Uri proxyUri, CancellationToken cancellationToken);

        Task DownloadAsync(DedupIdentifier manifestId, string targetDirectory, CancellationToken cancellationToken);

        Task DownloadFileToPathAsync(DedupIdentifier dedupId, string fullPath, Uri proxyUri, CancellationToken cancellationToken);
    }

    public class DedupManifestArtifactClient : IDedupManifestArtifactClient
    {
        private readonly DedupStoreClientWithDataport store;
        private readonly IAppTraceSource tracer;

        public DedupManifestArtifactClient(DedupStoreClientWithDataport store, IAppTraceSource tracer)
        {
            this.store = store;
            this.tracer = tracer;
        }

        /// <summary>
        /// Stores every file under the folder, then the manifest, then a node that lists the
        /// manifest id and the file ids.
        /// </summary>
        public async Task<PublishResult> PublishAsync(string fullPath, ArtifactPublishOptions publishOptions, string manifestFileOutputPath, CancellationToken cancellationToken)
        {
            string root = System.IO.Path.GetFullPath(fullPath);
            List<string> files = RelativeFiles(root)
                .Where(file => !publishOptions.IgnoreSpecialFiles || !file.Split('/').SkipLast(1).Contains(".git"))
                .ToList();
            var blobs = await Task.WhenAll(files.Select(file => store.PutFileAsync(System.IO.Path.Combine(root, file), cancellationToken))).ConfigureAwait(false);

            long totalSize = blobs.Sum(blob => blob.Size);
            tracer.Info($"{files.Count} out of {files.Count} files processed");
            tracer.Info($"Uploaded {blobs.Where(blob => blob.Stored).Sum(blob => blob.Size)} out of {totalSize} bytes");

            var manifest = new Manifest
            {
                Items = files.Select((file, i) => new ManifestItem { Path = "/" + file, Blob = new ManifestBlob { Id = blobs[i].Id, Size = blobs[i].Size } }).ToList(),
            };
            byte[] manifestContent = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(manifest));
            if (!string.IsNullOrEmpty(manifestFileOutputPath))
            {
                await File.WriteAllBytesAsync(manifestFileOutputPath, manifestContent, cancellationToken).ConfigureAwait(false);
            }

            DedupIdentifier manifestId = (await store.PutAsync(manifestContent, cancellationToken).ConfigureAwait(false)).Id;
            List<string> proofNodes = blobs.Select(blob => blob.Id.ValueString).Prepend(manifestId.ValueString).Distinct().ToList();
            DedupIdentifier rootId = (await store.PutAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(proofNodes)), cancellationToken).ConfigureAwait(false)).Id;
            return new PublishResult(manifestId, rootId, proofNodes, files.Count, totalSize);
        }

        /// <summary>
        /// proxyUri is ignored in this stub. The real client downloads through the proxy when one
        /// is given.
        /// </summary>
        public async Task DownloadAsyncWithManifestPath(string fullManifestPath, string targetDirectory, Uri proxyUri, CancellationToken cancellationToken)
        {
            string manifestJson = await File.ReadAllTextAsync(fullManifestPath, cancellationToken).ConfigureAwait(false);
            await DownloadItemsAsync(JsonConvert.DeserializeObject<Manifest>(manifestJson), targetDirectory, cancellationToken).ConfigureAwait(false);
        }

        public async Task DownloadAsync(DedupIdentifier manifestId, string targetDirectory, CancellationToken cancellationToken)
        {
            byte[] manifestContent = await store.GetAsync(manifestId, cancellationToken).ConfigureAwait(false);
            await DownloadItemsAsync(JsonConvert.DeserializeObject<Manifest>(Encoding.UTF8.GetString(manifestContent)), targetDirectory, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// proxyUri is ignored here as well, unlike in the real client.
        /// </summary>
        public Task DownloadFileToPathAsync(DedupIdentifier dedupId, string fullPath, Uri proxyUri, CancellationToken cancellationToken)
        {
            return store.GetToFileAsync(dedupId, fullPath, cancellationToken);
        }

        private async Task DownloadItemsAsync(Manifest manifest, string targetDirectory, CancellationToken cancellationToken)
        {
            string root = System.IO.Path.GetFullPath(targetDirectory);
            long[] sizes = await Task.WhenAll(manifest.Items.Select(item => store.GetToFileAsync(item.Blob.Id, System.IO.Path.Combine(root, item.Path.TrimStart('/')), cancellationToken))).ConfigureAwait(false);
            tracer.Info($"{sizes.Length} out of {manifest.Items.Count} files processed");
            tracer.Info($"Downloaded {sizes.Sum()} out of {manifest.Items.Sum(item => item.Blob.Size)} bytes");
        }

        /// <summary>
        /// The paths of the files under the folder, relative and with / between names, in order.
        /// </summary>
        internal static IEnumerable<string> RelativeFiles(string folder)
        {
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => System.IO.Path.GetRelativePath(folder, file).Replace(System.IO.Path.DirectorySeparatorChar, '/'))
                .OrderBy(file => file, StringComparer.Ordinal);
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.BlobStore.WebApi.Cache
{
    /// <summary>
    /// Reads blobs from the local cache's folder before the service, and fills it from the service.
    /// </summary>
    public class DedupStoreHttpClientWithCache : IDedupStoreHttpClient
    {
        private readonly IDedupStoreHttpClient client;
        private readonly ContentSession session;

        public DedupStoreHttpClientWithCache(IDedupStoreHttpClient client, ContentSession session, IAppTraceSource logger, bool reportProxyStatsOnStatsGet, bool disposeLoggingConnectionOnDispose)
        {
            this.client = client;
            this.session = session;
        }

        public Uri BaseAddress => client.BaseAddress;

        public Task<bool> PutBlobAsync(DedupIdentifier id, byte[] content, CancellationToken cancellationToken)
        {
            return client.PutBlobAsync(id, content, cancellationToken);
        }

        public async Task<byte[]> GetBlobAsync(DedupIdentifier id, CancellationToken cancellationToken)
        {
            string cachedPath = System.IO.Path.Combine(session.RootPath, id.ValueString);
            if (File.Exists(cachedPath))
            {
                return await File.ReadAllBytesAsync(cachedPath, cancellationToken).ConfigureAwait(false);
            }

            byte[] content = await client.GetBlobAsync(id, cancellationToken).ConfigureAwait(false);
            await File.WriteAllBytesAsync(cachedPath, content, cancellationToken).ConfigureAwait(false);
            return content;
        }
    }
}
