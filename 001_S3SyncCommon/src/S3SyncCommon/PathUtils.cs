using System;
using System.IO;

namespace S3SyncCommon
{
    /// <summary>
    /// Utility functions for path manipulation and conversion.
    /// These methods delegate to PathNormalizer for consistent path handling.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// Converts a local file system path to an S3 object key.
        /// </summary>
        /// <param name="localPath">Local path</param>
        /// <param name="watchPath">Base directory being watched</param>
        /// <param name="removePrefix">Optional prefix to prepend to the key</param>
        /// <returns>Normalized S3 object key</returns>
        public static string ToS3Path(string localPath, string watchPath, string removePrefix = null)
        {
            // If localPath equals watchPath, the relative path is ".".
            var relativePath = Path.GetRelativePath(watchPath, localPath);
            // This probes the disk. A path that was already deleted reports false and gets a file
            // key, even if it was a folder. Deletion callers need the overload with an explicit
            // isDirectory.
            var isDirectory = Directory.Exists(localPath);

            // Convert directory separators to S3 format
            relativePath = PathNormalizer.ConvertPathFormat(relativePath, toS3: true);

            // Apply custom prefix if specified
            if (!string.IsNullOrEmpty(removePrefix))
            {
                // Despite its name, removePrefix is prepended here: "backup" plus "a/b.txt" gives
                // "backup/a/b.txt".
                relativePath = PathNormalizer.ConvertPathFormat(Path.Combine(removePrefix, relativePath), toS3: true);
            }

            // Normalize according to whether it's a directory
            return PathNormalizer.NormalizeS3Key(relativePath, isDirectory);
        }

        /// <summary>
        /// Converts a local file system path to an S3 object key, with an explicit isDirectory flag.
        /// </summary>
        /// <param name="localPath">Local path</param>
        /// <param name="watchPath">Base directory being watched</param>
        /// <param name="isDirectory">Whether the path is a directory</param>
        /// <param name="removePrefix">Optional prefix to prepend to the key</param>
        /// <returns>Normalized S3 object key</returns>
        public static string ToS3Path(string localPath, string watchPath, bool isDirectory, string removePrefix = null)
        {
            var relativePath = Path.GetRelativePath(watchPath, localPath);

            // Convert directory separators to S3 format
            relativePath = PathNormalizer.ConvertPathFormat(relativePath, toS3: true);

            // Apply custom prefix if specified
            if (!string.IsNullOrEmpty(removePrefix))
            {
                relativePath = PathNormalizer.ConvertPathFormat(Path.Combine(removePrefix, relativePath), toS3: true);
            }

            // Normalize according to whether it's a directory
            return PathNormalizer.NormalizeS3Key(relativePath, isDirectory);
        }

        /// <summary>
        /// Converts an S3 object key to a local file system path.
        /// </summary>
        /// <param name="s3Key">S3 object key</param>
        /// <param name="localPath">Base local path</param>
        /// <param name="removePrefix">Optional prefix to remove from the key</param>
        /// <returns>Local file system path</returns>
        public static string ToLocalPath(string s3Key, string localPath, string removePrefix = null)
        {
            var adjustedKey = s3Key;

            // Remove custom prefix if specified
            if (!string.IsNullOrEmpty(removePrefix) && PathNormalizer.StartsWith(s3Key, removePrefix))
            {
                // Example: key "backup/a/b.txt" with prefix "backup" gives "a/b.txt". "backup2/x"
                // keeps the full key because of the boundary rule in RemovePrefix.
                adjustedKey = PathNormalizer.RemovePrefix(s3Key, removePrefix);
            }

            // Convert S3 path format to local format
            var localRelativePath = PathNormalizer.ConvertPathFormat(adjustedKey, toS3: false);
            // Throws InvalidOperationException for keys such as "../x" that escape localPath.
            return CombineWithinBase(localPath, localRelativePath, s3Key);
        }

        /// <summary>
        /// Converts an S3 object key to a network folder path.
        /// </summary>
        /// <param name="s3Key">S3 object key</param>
        /// <param name="networkFolder">Network folder path</param>
        /// <param name="removePrefix">Optional prefix to remove from the key</param>
        /// <returns>Network path</returns>
        public static string ToNetworkPath(string s3Key, string networkFolder, string removePrefix = null)
        {
            var adjustedKey = s3Key;

            // Remove custom prefix if specified
            if (!string.IsNullOrEmpty(removePrefix) && PathNormalizer.StartsWith(s3Key, removePrefix))
            {
                adjustedKey = PathNormalizer.RemovePrefix(s3Key, removePrefix);
            }

            // Convert S3 path format to network format
            var networkRelativePath = PathNormalizer.ConvertPathFormat(adjustedKey, toS3: false);
            return CombineWithinBase(networkFolder, networkRelativePath, s3Key);
        }

        /// <summary>
        /// Combines a base folder with a relative path derived from an S3 key and ensures
        /// the result resolves to a location inside the base folder.
        /// </summary>
        internal static string CombineWithinBase(string basePath, string relativePath, string s3Key)
        {
            // Path.Combine returns relativePath alone when it is rooted. The containment check
            // below then rejects it unless it lies under the base.
            var combined = Path.Combine(basePath ?? string.Empty, relativePath ?? string.Empty);
            // An empty base resolves against the current working directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            var combinedFull = Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined);
            // The trailing separator stops "C:\data" from accepting "C:\database\x".
            var basePrefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;

            // Resolving to the base folder itself is allowed, for example when the key equals the
            // prefix. The comparison ignores case.
            if (!string.Equals(Path.TrimEndingDirectorySeparator(combinedFull), Path.TrimEndingDirectorySeparator(baseFull), StringComparison.OrdinalIgnoreCase) &&
                !combinedFull.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"S3 key '{s3Key}' resolves outside the target folder '{basePath}'");
            }

            // The unresolved combined path is returned, so a relative base stays relative.
            return combined;
        }

        /// <summary>
        /// Normalizes paths to use forward slashes and removes trailing slashes.
        /// </summary>
        [Obsolete("Use PathNormalizer.NormalizeForS3() or PathNormalizer.NormalizeLocalPath() instead")]
        public static string NormalizePath(string path)
        {
            return PathNormalizer.NormalizeForS3(path);
        }

        /// <summary>
        /// Normalizes paths for case-insensitive comparison.
        /// </summary>
        [Obsolete("Use PathNormalizer.NormalizeForComparison() instead")]
        public static string NormalizeForComparison(string path)
        {
            return PathNormalizer.NormalizeForComparison(path);
        }
    }
}
