/*
 * Checks feed, package name and version arguments with one shared test, and throws
 * ArtifactToolException with CmdLineParsingFailed and a value-specific resource message on
 * failure. It also splits a semicolon-separated filter into patterns.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ArtifactTool.Commands.UPack
{
    public static class UPackArgumentHelper
    {
        /// <summary>
        /// A value passes unless it is blank, or unless it equals . or .. or contains a slash after
        /// percent-decoding and trimming. For example, "%2E%2E" decodes to ".." and "a%2Fb" decodes
        /// to "a/b", so both are rejected, and " . " is rejected once trimmed.
        /// </summary>
        public static bool IsPossiblyOkayUriPathSegment(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) { return false; }
            string trimmed = Uri.UnescapeDataString(s).Trim();
            if (trimmed == "." || trimmed == ".." || trimmed.Contains("/")) { return false; }
            return true;
        }

        public static void EnsurePossiblyOkayPackageName(string name)
        {
            if (!IsPossiblyOkayUriPathSegment(name))
            {
                throw new ArtifactToolException(
                    ErrorCode.CmdLineParsingFailed,
                    string.Format(Resource.InvalidPackageName, name));
            }
        }

        public static void EnsurePossiblyOkayPackageVersion(string version)
        {
            if (!IsPossiblyOkayUriPathSegment(version))
            {
                throw new ArtifactToolException(
                    ErrorCode.CmdLineParsingFailed,
                    string.Format(Resource.InvalidPackageVersion, version));
            }
        }

        public static void EnsurePossiblyOkayFeedNameOrId(string feed)
        {
            if (!IsPossiblyOkayUriPathSegment(feed))
            {
                throw new ArtifactToolException(
                    ErrorCode.CmdLineParsingFailed,
                    string.Format(Resource.InvalidFeedNameOrId, feed));
            }
        }

        public static string[] SplitFilterPatterns(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return null;
            }

            var split = filter.Split(';', StringSplitOptions.RemoveEmptyEntries);

            if (split.Length == 0)
            {
                return null;
            }

            return split;
        }
    }
}
