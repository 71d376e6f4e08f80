/*
 * Downloads every package listed in a JSON file, with at most MaxConcurrency downloads running at
 * once. ExecuteAsync reads and validates the list, starts one task per request behind a semaphore,
 * and waits for all of them. Each task uses the base class's shared client and prints its own
 * metadata.
 */
using ArtifactTool.Commands.UPack;
using McMaster.Extensions.CommandLineUtils;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ArtifactTool.Commands
{
    [CommandCategory("universal", "batch-download", null, false)]
    [Command(Name = "ArtifactTool universal batch-download",
        Description = "Downloads multiple Universal Packages from a feed. Can yield substantially faster performance than serial calls to the non-batched command.")]
    [HelpOption("-?|-h|--help")]
    public class UPackBatchDownloadCommand : UPackDownloadCommandBase
    {
        public UPackBatchDownloadCommand()
            : base(new DedupManifestArtifactClientProvider(new VssConnectionProvider(new VssCredentialsProvider())), new FileSystem())
        {
        }

        [Required]
        [Option("--package-list-json", Description = "Path to a json file specifying the packages to download. File format:\r\n{\r\n    \"Requests\": [\r\n        {\r\n            \"Feed\": \"<feed>\",\r\n            \"PackageName\": \"<package name>\",\r\n            \"PackageVersion\": \"<version>\",\r\n            \"Path\": \"<output directory>\"\r\n        }\r\n    ]\r\n}")]
        public string PackageListJsonPath { get; set; }

        [Option("--max-concurrency", Description = "The maximum number of packages to download in parallel. Defaults to 8.")]
        public int MaxConcurrency { get; set; } = 8;

        public override async Task<ErrorCode> ExecuteAsync()
        {
            var requestListFromFile = UPackBatchPackageDownloadRequest.ReadFromFile(PackageListJsonPath);

            var allRequests = new List<Task>();
            // With MaxConcurrency set to 0, the first WaitAsync never completes; a negative value
            // makes the SemaphoreSlim constructor throw.
            var throttler = new SemaphoreSlim(MaxConcurrency);
            foreach (var request in requestListFromFile.Requests)
            {
                // Waiting before starting each task caps how many are running. For example, with 8
                // slots and 20 requests, the ninth task starts only after one of the first eight
                // releases its slot.
                await throttler.WaitAsync();
                allRequests.Add(Task.Run(async () =>
                {
                    try
                    {
                        await DownloadPackageAsync(request);
                    }
                    finally
                    {
                        // Release sits in finally so a failed download still frees its slot and
                        // the loop cannot stall.
                        throttler.Release();
                    }
                }));
            }

            // Any failed download makes this await throw, so Success is returned only when every
            // package downloaded.
            await Task.WhenAll(allRequests);
            return ErrorCode.Success;
        }
    }
}
