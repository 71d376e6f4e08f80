// Stand-in for the service's client libraries for drops: a drop is the folder _drop/<name>/ of the
// service folder, holding its files as plain files, made by the user. Telemetry is a plain
// stand-in that records nothing. See "stubs/" in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BuildXL.Cache.ContentStore.Hashing;
using Microsoft.VisualStudio.Services.ArtifactServices.App.Shared.Cache;
using Microsoft.VisualStudio.Services.BlobStore.Common;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Content.Common;
using Microsoft.VisualStudio.Services.Content.Common.Tracing;
using Microsoft.VisualStudio.Services.Drop.App.Core.Telemetry;
using Microsoft.VisualStudio.Services.Drop.WebApi;
using Microsoft.VisualStudio.Services.ItemStore.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.VisualStudio.Services.BlobStore.Common
{
    public enum FileBlobType
    {
        File,
    }
}

namespace Microsoft.VisualStudio.Services.BlobStore.WebApi
{
    public class BlobToFileMapping
    {
        public string ItemPath { get; set; }

        public string FilePath { get; set; }

        public DedupIdentifier BlobId { get; set; }

        public long? FileLength { get; set; }

        public FileBlobType BlobType { get; set; }

        public Uri DownloadUri { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.ItemStore.Common
{
    public class Locator
    {
        internal Locator(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class StoredItem
    {
        public string ItemType { get; internal set; }
    }

    public class BlobItem : StoredItem
    {
        public DedupIdentifier BlobIdentifier { get; internal set; }
    }

    public class FileItem : BlobItem
    {
        public bool HasLength => Length >= 0;

        public long Length { get; internal set; } = -1;
    }
}

namespace Microsoft.VisualStudio.Services.Drop.WebApi
{
    public enum RestVersion
    {
        RestVersion_1,
    }

    public class DropHttpClient : VssHttpClientBase
    {
    }
}

namespace Microsoft.VisualStudio.Services.Drop.App.Core.Telemetry
{
    public class DropDownloadClientTelemetry : IDisposable
    {
        public DropDownloadClientTelemetry(Uri serviceUri, IAppTraceSource tracer)
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.Drop.App.Core
{
    public enum DropDownloadSelectionMode
    {
        All,
        Manifest,
    }

    public class DropServiceClientDownloadContext
    {
        /// <summary>
        /// The item is the folder that the drop's files are written under.
        /// </summary>
        public DropServiceClientDownloadContext(string item)
        {
            Destination = item;
        }

        internal string Destination { get; }

        public IEnumerable<BlobToFileMapping> FileList { get; set; }

        public DropDownloadSelectionMode DownloadMode { get; set; } = DropDownloadSelectionMode.All;
    }

    /// <summary>
    /// Reads a drop manifest, a JSON array of files, a page at a time.
    /// </summary>
    public class FileItemAsyncEnumerator
    {
        private const int PageSize = 100;
        private readonly JsonTextReader reader;

        private FileItemAsyncEnumerator(JsonTextReader reader)
        {
            this.reader = reader;
        }

        public IEnumerable<KeyValuePair<Locator, FileItem>> Current { get; private set; }

        public static FileItemAsyncEnumerator Create(Stream stream, RestVersion restVersion, CancellationToken cancellationToken)
        {
            return new FileItemAsyncEnumerator(new JsonTextReader(new StreamReader(stream)));
        }

        public async Task<bool> MoveNextAsync(CancellationToken cancellationToken)
        {
            if (reader.TokenType == JsonToken.None && (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false) || reader.TokenType != JsonToken.StartArray))
            {
                throw new JsonReaderException("A drop manifest must be a JSON array.");
            }

            var page = new List<KeyValuePair<Locator, FileItem>>();
            while (page.Count < PageSize && reader.TokenType != JsonToken.EndArray && await reader.ReadAsync(cancellationToken).ConfigureAwait(false) && reader.TokenType != JsonToken.EndArray)
            {
                JObject entry = await JObject.LoadAsync(reader, cancellationToken).ConfigureAwait(false);
                var item = new FileItem
                {
                    ItemType = (string)entry["itemType"],
                    BlobIdentifier = DedupIdentifier.Create((string)entry["blobId"]),
                    Length = (long?)entry["length"] ?? -1,
                };
                page.Add(new KeyValuePair<Locator, FileItem>(new Locator((string)entry["path"]), item));
            }

            Current = page;
            return page.Count > 0;
        }
    }

    public interface IDropDownloader : IDisposable
    {
        Task DownloadManifestToFilePathAsync(string dropName, string manifestFilePath, CancellationToken cancellationToken);

        Task DownloadAsync(string name, DropServiceClientDownloadContext context, CancellationToken cancellationToken, bool silentMode);
    }

    public class DropDownloader : IDropDownloader
    {
        private readonly Uri serviceUri;
        private readonly DropDownloadClientTelemetry telemetry;
        private readonly IAppTraceSource tracer;

        /// <summary>
        /// httpClientFactory and cacheContext are ignored here, and files are read straight from
        /// the drop folder. The real downloader fetches them from the service through clients from
        /// the factory.
        /// </summary>
        public DropDownloader(Uri serviceUri, ArtifactHttpClientFactory httpClientFactory, CacheContext cacheContext, DropDownloadClientTelemetry telemetry, IAppTraceSource tracer)
        {
            this.serviceUri = serviceUri;
            this.telemetry = telemetry;
            this.tracer = tracer;
        }

        public bool DisposeTelemetry { get; set; } = true;

        /// <summary>
        /// Lists each of the drop's files with its /-rooted path, blob id, length and item type.
        /// </summary>
        public async Task DownloadManifestToFilePathAsync(string dropName, string manifestFilePath, CancellationToken cancellationToken)
        {
            string dropFolder = DropFolder(dropName);
            // The list is built by reading and hashing every file in the folder. The real client
            // fetches the drop's manifest from the service.
            var items = new List<object>();
            foreach (string path in DedupManifestArtifactClient.RelativeFiles(dropFolder))
            {
                byte[] content = await File.ReadAllBytesAsync(Path.Combine(dropFolder, path), cancellationToken).ConfigureAwait(false);
                items.Add(new { path = "/" + path, blobId = DedupIdentifier.OfContent(content).ValueString, length = content.LongLength, itemType = nameof(FileBlobType.File) });
            }

            await File.WriteAllTextAsync(manifestFilePath, JsonConvert.SerializeObject(items, Formatting.Indented), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes all of the drop's files, or in Manifest mode those of the file list, each checked
        /// against its blob id and length when the list gives them.
        /// </summary>
        public async Task DownloadAsync(string name, DropServiceClientDownloadContext context, CancellationToken cancellationToken, bool silentMode)
        {
            string dropFolder = DropFolder(name);
            List<BlobToFileMapping> files = context.DownloadMode == DropDownloadSelectionMode.Manifest
                ? context.FileList.ToList()
                : DedupManifestArtifactClient.RelativeFiles(dropFolder).Select(path => new BlobToFileMapping { ItemPath = "/" + path }).ToList();
            string destination = Path.GetFullPath(context.Destination);
            long downloadedBytes = 0;
            foreach (BlobToFileMapping file in files)
            {
                string relativePath = file.ItemPath.TrimStart('/');
                string sourcePath = Path.Combine(dropFolder, relativePath);
                if (!File.Exists(sourcePath))
                {
                    throw new VssServiceException($"The drop {name} has no file {file.ItemPath}.");
                }

                byte[] content = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
                if ((file.FileLength.HasValue && file.FileLength != content.LongLength)
                    || (file.BlobId != null && file.BlobId.ValueString != DedupIdentifier.OfContent(content).ValueString))
                {
                    throw new InvalidDataException($"The file {file.ItemPath} of drop {name} does not match its blob id or length.");
                }

                string destinationPath = Path.Combine(destination, relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                await File.WriteAllBytesAsync(destinationPath, content, cancellationToken).ConfigureAwait(false);
                downloadedBytes += content.LongLength;
            }

            tracer.Info($"{files.Count} out of {files.Count} files processed");
            tracer.Info($"Downloaded {downloadedBytes} out of {downloadedBytes} bytes");
        }

        private string DropFolder(string name)
        {
            string dropFolder = Path.Combine(ServiceFolder.Resolve(serviceUri), "_drop", name);
            if (!Directory.Exists(dropFolder))
            {
                throw new VssServiceException($"The drop {name} does not exist.");
            }

            return dropFolder;
        }

        public void Dispose()
        {
            if (DisposeTelemetry)
            {
                telemetry.Dispose();
            }
        }
    }
}
