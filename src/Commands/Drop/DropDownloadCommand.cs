/*
 * Downloads a named drop into a destination, optionally limited to the files listed in a manifest.
 * ExecuteAsync gets a disposable downloader from the base class and builds a download context for
 * Destination. When --manifest-path is given, it streams the manifest's file items into
 * blob-to-file mappings and switches the context to manifest mode. Malformed JSON ends the command
 * with ManifestNotWellFormedJson before any download starts; otherwise the download runs in silent
 * mode and the command returns Success.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Threading.Tasks;
using ArtifactTool.Commands;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.VisualStudio.Services.BlobStore.WebApi;
using Microsoft.VisualStudio.Services.Drop.App.Core;
using Microsoft.VisualStudio.Services.Drop.WebApi;
using Newtonsoft.Json;
using FileItem = Microsoft.VisualStudio.Services.ItemStore.Common.FileItem;
using BlobItem = Microsoft.VisualStudio.Services.ItemStore.Common.BlobItem;
using StoredItem = Microsoft.VisualStudio.Services.ItemStore.Common.StoredItem;
using System;

namespace ArtifactTool.Commands.Drop
{
    [CommandCategory(
        commandName: "drop",
        subCommandName: "download",
        requiredEnvironmentVariable: DropCommandConstants.DropCommandsEnvVar)]
    [Command(Name = "ArtifactTool drop", Description = "Download a drop")]
    [HelpOption("-?|-h|--help")]
    public class DropDownloadCommand : DropCommandBase    
    {
        /// <summary>
        /// The default constructor wires in the concrete downloader, connection, credential and
        /// file system providers.
        /// </summary>
        public DropDownloadCommand()
            : base(new DropDownloaderProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem())
        {
        }

        [Required]
        [Option("--destination")]
        protected string Destination { get; private set; }

        [Required]
        [Option("--name")]
        protected string Name { get; private set; }

        [Option("--manifest-path")]
        protected string ManifestFilePath { get; private set; }

        public override async Task<ErrorCode> ExecuteAsync()
        {
            using (IDropDownloader downloader = await GetDropDownloaderAsync())
            {
                DropServiceClientDownloadContext downloadContext =
                    new DropServiceClientDownloadContext(item: Destination);
                // Without a manifest, the context keeps its default file list and selection mode.
                if (!string.IsNullOrEmpty(ManifestFilePath))
                {
                    // FileMode.Open requires the manifest file to exist, and a missing file throws
                    // instead of returning an error code.
                    using (var stream = new FileStream(ManifestFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        List<BlobToFileMapping> mappings = new List<BlobToFileMapping>();
                        try
                        {
                            var fileItems = FileItemAsyncEnumerator.Create(stream, RestVersion.RestVersion_1, CancellationToken);
                            // Items arrive in batches, and each item in every batch becomes one
                            // mapping.
                            while (await fileItems.MoveNextAsync(CancellationToken))
                            {
                                foreach (var item in fileItems.Current)
                                {
                                    // Each value is cast to BlobItem and StoredItem, so other item
                                    // kinds throw. ItemType is parsed case-insensitively into
                                    // FileBlobType, and a missing length becomes null.
                                    mappings.Add(new BlobToFileMapping()
                                    {
                                        ItemPath = item.Key.Value,
                                        FilePath = null,
                                        BlobId = ((BlobItem)item.Value).BlobIdentifier,
                                        FileLength = item.Value.HasLength ? item.Value.Length : (long?)null,
                                        BlobType = (Microsoft.VisualStudio.Services.BlobStore.Common.FileBlobType)Enum.Parse(typeof(Microsoft.VisualStudio.Services.BlobStore.Common.FileBlobType), ((StoredItem)item.Value).ItemType, true),
                                        DownloadUri = null,
                                    });
                                }
                            }
                            // FileList and DownloadMode are set only after the whole manifest has
                            // been read, so a parse failure leaves the context unchanged.
                            downloadContext.FileList = mappings;
                            downloadContext.DownloadMode = DropDownloadSelectionMode.Manifest;
                        }
                        catch (JsonReaderException jre)
                        {
                            Tracer.Value.Error(string.Concat("Failed to read the following JSON file: ", ManifestFilePath));
                            Tracer.Value.Error(jre.Message);
                            // Returning here still disposes the stream and the downloader through
                            // their using blocks.
                            return ErrorCode.ManifestNotWellFormedJson;
                        }
                    }
                }
                await downloader.DownloadAsync(name: Name, context: downloadContext, cancellationToken: CancellationToken, silentMode: true);
            }
            return ErrorCode.Success;
        }
    }
}
