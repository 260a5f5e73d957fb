using System;
using System.IO;
using System.Linq;

namespace S3SyncCommon
{
    /// <summary>
    /// Centralized path normalization utilities for consistent path handling across the application.
    /// This class provides methods for normalizing paths for comparison, S3 storage, and local file systems.
    /// </summary>
    public static class PathNormalizer
    {
        /// <summary>
        /// Normalizes a path for comparison operations (case-insensitive, consistent separators, no trailing separator).
        /// Use this for path deduplication, equality checks, and dictionary lookups.
        /// </summary>
        /// <param name="path">The path to normalize</param>
        /// <returns>Normalized path suitable for comparison</returns>
        public static string NormalizeForComparison(string path)
        {
            // Null and empty both map to empty, so PathsEqual(null, "") is true.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Windows-safe: normalise separators, strip trailing '\', force lower-case
            return path.Replace('/', '\\')
                       .TrimEnd('\\')
                       .ToLowerInvariant();
        }

        /// <summary>
        /// Normalizes a path for S3 storage (forward slashes, removes duplicate slashes, no trailing slash for files).
        /// </summary>
        /// <param name="path">The path to normalize</param>
        /// <param name="isFolder">Whether this is a folder path (will keep trailing slash)</param>
        /// <returns>Normalized S3 key</returns>
        public static string NormalizeS3Key(string path, bool isFolder)
        {
            // For a path made only of slashes, the result is "/" as a folder and "" as a file. A
            // leading slash is kept: "/x" stays "/x".
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Convert all backslashes to forward slashes
            string normalizedPath = path.Replace('\\', '/');

            // Remove duplicate slashes
            while (normalizedPath.Contains("//"))
                normalizedPath = normalizedPath.Replace("//", "/");

            // Handle folder and file differently
            if (isFolder)
                normalizedPath = normalizedPath.TrimEnd('/') + "/";
            else
                normalizedPath = normalizedPath.TrimEnd('/');

            // Example: "a\\b//c" with isFolder true gives "a/b/c/". The loop above is needed
            // because one Replace pass turns "///" into "//".
            return normalizedPath;
        }

        /// <summary>
        /// Normalizes a path for local file system operations (consistent backslashes, no trailing backslash).
        /// </summary>
        /// <param name="path">The path to normalize</param>
        /// <param name="isFolder">Whether this is a folder path (will keep trailing backslash)</param>
        /// <returns>Normalized local path</returns>
        public static string NormalizeLocalPath(string path, bool isFolder)
        {
            // Empty stays empty even when isFolder is true, so no bare "\" is produced.
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Ensure consistent directory separators
            string normalizedPath = path.Replace('/', '\\');

            // Handle trailing backslashes
            normalizedPath = normalizedPath.TrimEnd('\\');

            // Remove duplicate backslashes, keeping the leading double backslash of a network share path
            var isSharePath = normalizedPath.StartsWith("\\\\");
            // Example: "//srv//share/" trims to "\\srv\\share", collapses to "\srv\share", and the
            // prefix below restores "\\srv\share".
            while (normalizedPath.Contains("\\\\"))
                normalizedPath = normalizedPath.Replace("\\\\", "\\");
            if (isSharePath)
                normalizedPath = "\\" + normalizedPath;

            // Add trailing backslash for folders only
            if (isFolder)
                normalizedPath += "\\";

            return normalizedPath;
        }

        /// <summary>
        /// Normalizes a path for S3 storage without changing folder/file semantics.
        /// </summary>
        /// <param name="path">The path to normalize</param>
        /// <returns>Path with forward slashes and no trailing slash</returns>
        public static string NormalizeForS3(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Unlike NormalizeS3Key, duplicate slashes are kept: "a//b/" gives "a//b".
            return path.Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Normalizes a path for local file system without changing folder/file semantics.
        /// </summary>
        /// <param name="path">The path to normalize</param>
        /// <returns>Path with backslashes and no trailing slash</returns>
        public static string NormalizeForLocal(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            return path.Replace('/', '\\').TrimEnd('\\');
        }

        /// <summary>
        /// Compares two paths for equality using normalized comparison.
        /// </summary>
        /// <param name="path1">First path</param>
        /// <param name="path2">Second path</param>
        /// <returns>True if paths are equal after normalization</returns>
        public static bool PathsEqual(string path1, string path2)
        {
            // "A/b/" equals "a\b". Doubled inner separators still compare as different.
            return string.Equals(
                NormalizeForComparison(path1),
                NormalizeForComparison(path2),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks if a path starts with another path using case-insensitive comparison.
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <param name="prefix">The prefix to check for</param>
        /// <returns>True if path starts with prefix, ignoring case</returns>
        public static bool StartsWith(string path, string prefix)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(prefix))
                return false;

            // This is a plain prefix test with no separator or boundary handling, so "data"
            // matches "database/x". RemovePrefix adds the boundary check.
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes a prefix from a path and returns the remainder.
        /// </summary>
        /// <param name="path">The full path</param>
        /// <param name="prefix">The prefix to remove</param>
        /// <returns>Path with prefix removed, or original path if prefix not found</returns>
        public static string RemovePrefix(string path, string prefix)
        {
            // A null path is returned as null, not as empty.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(prefix))
                return path;

            // The prefix must end on a separator boundary. With prefix "data", "data/x" gives "x"
            // and "data" gives "". "database/x" is returned unchanged.
            if (StartsWith(path, prefix) && (IsFolder(prefix) || path.Length == prefix.Length || path[prefix.Length] is '/' or '\\'))
                return path.Substring(prefix.Length).TrimStart('/', '\\');

            return path;
        }

        /// <summary>
        /// Determines if a path represents a folder (ends with separator).
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>True if path ends with forward slash or backslash</returns>
        public static bool IsFolder(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            return path.EndsWith("/") || path.EndsWith("\\");
        }

        /// <summary>
        /// Ensures a path ends with the appropriate separator for its type.
        /// </summary>
        /// <param name="path">The path to process</param>
        /// <param name="separator">The separator to use (/ for S3, \ for local)</param>
        /// <returns>Path ending with the specified separator</returns>
        public static string EnsureFolderPath(string path, char separator = '/')
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // All trailing separators of either kind become a single given one: "a\\" with '/'
            // gives "a/".
            return path.TrimEnd('/', '\\') + separator;
        }

        /// <summary>
        /// Ensures a path does not end with any separator.
        /// </summary>
        /// <param name="path">The path to process</param>
        /// <returns>Path without trailing separators</returns>
        public static string EnsureFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            return path.TrimEnd('/', '\\');
        }

        /// <summary>
        /// Gets the appropriate separator for the given context.
        /// </summary>
        /// <param name="isS3">True for S3 paths, false for local paths</param>
        /// <returns>Forward slash for S3, the platform directory separator for local</returns>
        public static char GetPathSeparator(bool isS3)
        {
            // On non-Windows hosts the local separator is '/' as well.
            return isS3 ? '/' : Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Converts a path from one format to another.
        /// </summary>
        /// <param name="path">The path to convert</param>
        /// <param name="toS3">True to convert to S3 format, false to convert to local format</param>
        /// <returns>Converted path</returns>
        public static string ConvertPathFormat(string path, bool toS3)
        {
            if (string.IsNullOrEmpty(path))
                return string.Empty;

            // Local output uses the platform separator, unlike NormalizeLocalPath, which always
            // uses backslashes.
            return toS3 ? path.Replace('\\', '/') : path.Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
