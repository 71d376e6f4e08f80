/*
 * Immutable description of one package download that validates feed, package name and version on
 * construction, whether it comes from the command line or a batch JSON file. The JSON-facing
 * constructor takes the filter as one semicolon-separated string and forwards the split patterns
 * to the array constructor, which stores the values and validates them.
 */
using ArtifactTool.Commands.UPack;
using Newtonsoft.Json;
using System.IO;

namespace ArtifactTool.Commands
{
    public class UPackSinglePackageDownloadRequest
    {
        public string Feed {
            get;
        }

        public string Project {
            get;
        }

        public string Path {
            get;
        }

        public string PackageName {
            get;
        }

        public string PackageVersion {
            get;
        }

        /// <summary>
        /// Null when no filter was given or the filter string contained no patterns.
        /// </summary>
        public string[] FilterArray {
            get;
        }

        [JsonConstructor]
        public UPackSinglePackageDownloadRequest(string feed, string path, string packageName, string packageVersion, string project, string filter = null) 
            : this (feed, path, packageName, packageVersion, project, UPackArgumentHelper.SplitFilterPatterns(filter))
        {
        }

        public UPackSinglePackageDownloadRequest(string feed, string path, string packageName, string packageVersion, string project, string[] filterArray = null)
        {
            Feed = feed;
            Path = path;
            PackageName = packageName;
            PackageVersion = packageVersion;
            Project = project;
            FilterArray = filterArray;

            // Project and Path are stored without any checks.
            Validate();
        }

        private void Validate()
        {
            UPackArgumentHelper.EnsurePossiblyOkayFeedNameOrId(Feed);
            UPackArgumentHelper.EnsurePossiblyOkayPackageName(PackageName);
            UPackArgumentHelper.EnsurePossiblyOkayPackageVersion(PackageVersion);
        }
    }
}
