/*
 * Holds the single-package requests of a batch and loads them from a JSON file. Json.NET binds the
 * Requests array through the constructor's matching parameter, and each element is validated by
 * its own constructor as it is read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArtifactTool.Commands.UPack
{
    public class UPackBatchPackageDownloadRequest
    {
        public IReadOnlyCollection<UPackSinglePackageDownloadRequest> Requests { get; }

        public UPackBatchPackageDownloadRequest(IReadOnlyCollection<UPackSinglePackageDownloadRequest> requests)
        {
            Requests = requests;
        }

        public static UPackBatchPackageDownloadRequest ReadFromFile(string path)
        {
            var fileContent = System.IO.File.ReadAllText(path);
            return JsonConvert.DeserializeObject<UPackBatchPackageDownloadRequest>(fileContent);
        }
    }
}
