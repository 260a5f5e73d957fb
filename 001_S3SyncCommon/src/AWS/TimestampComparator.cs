using System;
using System.Collections.Generic;
using System.Globalization;

namespace S3SyncCommon
{
    /// <summary>
    /// Provides safe timestamp comparison utilities to handle precision and format compatibility issues
    /// between S3 and local file systems.
    /// </summary>
    public static class TimestampComparator
    {
        /// <summary>
        /// Tolerance window for timestamp comparisons to account for filesystem precision differences.
        /// </summary>
        private static readonly TimeSpan PrecisionTolerance = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Compares two timestamps to determine if the source timestamp is newer than the target.
        /// </summary>
        /// <param name="source">The source timestamp (typically local file).</param>
        /// <param name="target">The target timestamp (typically S3 object).</param>
        /// <returns>True if source timestamp is newer than target.</returns>
        public static bool IsNewer(DateTime source, DateTime target)
        {
            // A strict comparison with no tolerance; ShouldSync applies the tolerance before
            // calling this.
            return source > target;
        }

        /// <summary>
        /// Compares two timestamps to determine if they are equal within the tolerance window.
        /// </summary>
        /// <param name="source">The source timestamp.</param>
        /// <param name="target">The target timestamp.</param>
        /// <returns>True if timestamps are considered equal within tolerance.</returns>
        public static bool IsEqual(DateTime source, DateTime target)
        {
            // The 2 s window is inclusive. For example, 10:00:00.0 and 10:00:02.0 are equal.
            // Subtraction ignores DateTimeKind, so both values should be in UTC first.
            return Math.Abs((source - target).TotalSeconds) <= PrecisionTolerance.TotalSeconds;
        }

        /// <summary>
        /// Determines if a file should be synced based on timestamp comparison.
        /// </summary>
        /// <param name="source">The source timestamp.</param>
        /// <param name="target">The target timestamp.</param>
        /// <param name="forceSync">Whether to force sync regardless of timestamps.</param>
        /// <param name="ignoreTimestamp">Whether to ignore timestamp comparison.</param>
        /// <returns>True if the file should be synced.</returns>
        public static bool ShouldSync(DateTime source, DateTime target, bool forceSync = false, bool ignoreTimestamp = false)
        {
            // Either flag skips every timestamp check.
            if (forceSync || ignoreTimestamp)
                return true;

            // Equality is checked before IsNewer, so a source up to 2 s newer is not synced.
            if (IsEqual(source, target))
                return false;

            return IsNewer(source, target);
        }

        /// <summary>
        /// Determines if a file should be downloaded from S3 based on timestamp comparison.
        /// </summary>
        /// <param name="s3Timestamp">The S3 object timestamp.</param>
        /// <param name="localTimestamp">The local file timestamp.</param>
        /// <param name="forceSync">Whether to force download regardless of timestamps.</param>
        /// <param name="ignoreTimestamp">Whether to ignore timestamp comparison.</param>
        /// <returns>True if the file should be downloaded from S3.</returns>
        public static bool ShouldDownload(DateTime s3Timestamp, DateTime localTimestamp, bool forceSync = false, bool ignoreTimestamp = false)
        {
            // The S3 time is passed as source, so a download happens only when S3 is more than 2 s
            // newer.
            return ShouldSync(s3Timestamp, localTimestamp, forceSync, ignoreTimestamp);
        }

        /// <summary>
        /// Determines if a file should be uploaded to S3 based on timestamp comparison.
        /// </summary>
        /// <param name="localTimestamp">The local file timestamp.</param>
        /// <param name="s3Timestamp">The S3 object timestamp.</param>
        /// <param name="forceSync">Whether to force upload regardless of timestamps.</param>
        /// <param name="ignoreTimestamp">Whether to ignore timestamp comparison.</param>
        /// <returns>True if the file should be uploaded to S3.</returns>
        public static bool ShouldUpload(DateTime localTimestamp, DateTime s3Timestamp, bool forceSync = false, bool ignoreTimestamp = false)
        {
            // The local time is passed as source, so an upload happens only when the local file is
            // more than 2 s newer.
            return ShouldSync(localTimestamp, s3Timestamp, forceSync, ignoreTimestamp);
        }

        /// <summary>
        /// Parses a timestamp string from S3 metadata into a DateTime.
        /// Handles common S3 timestamp formats and standardizes to UTC.
        /// Safely handles both Unix timestamps, ISO formats, and other common date formats.
        /// </summary>
        /// <param name="timestampString">The timestamp string from S3 metadata.</param>
        /// <param name="fallbackTimestamp">The fallback timestamp if parsing fails.</param>
        /// <returns>The parsed DateTime in UTC, or fallback timestamp if parsing fails.</returns>
        public static DateTime ParseTimestamp(string timestampString, DateTime fallbackTimestamp)
        {
            // Null and empty return the fallback without any parsing.
            if (string.IsNullOrEmpty(timestampString))
                return fallbackTimestamp;
            
            // Try to parse as ISO date first (most common in S3 metadata)
            if (DateTime.TryParse(timestampString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime isoDate))
            {
                // Ensure UTC kind
                return isoDate.ToUniversalTime();
            }
            
            // Try to parse as HTTP date format (RFC 1123)
            if (DateTime.TryParseExact(timestampString, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime httpDate))
            {
                // AssumeUniversal alone yields a Local-kind value, and ToUniversalTime converts it
                // back to UTC kind.
                return httpDate.ToUniversalTime();
            }
            
            // Try to parse as Unix timestamp (seconds or milliseconds)
            if (long.TryParse(timestampString, out long unixTimestamp))
            {
                // FromUnixTimeSeconds accepts -62135596800 to 253402300799. A value such as
                // 1700000000000 is out of that range and is retried as milliseconds. Millisecond
                // values inside the seconds range are read as seconds.
                try
                {
                    // Try as seconds first
                    return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp).UtcDateTime;
                }
                catch (ArgumentOutOfRangeException)
                {
                    try
                    {
                        // Try as milliseconds
                        return DateTimeOffset.FromUnixTimeMilliseconds(unixTimestamp).UtcDateTime;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // A number outside both ranges falls back instead of throwing.
                        return fallbackTimestamp;
                    }
                }
            }
            
            // If none of the formats match, return fallback
            return fallbackTimestamp;
        }
        
        /// <summary>
        /// Determines the effective timestamp of an object from its metadata.
        /// </summary>
        /// <param name="metadata">The S3 metadata dictionary</param>
        /// <param name="fallbackTimestamp">The fallback timestamp (typically LastModified)</param>
        /// <returns>A DateTime representing the effective timestamp</returns>
        public static DateTime GetEffectiveTimestamp(Dictionary<string, string> metadata, DateTime fallbackTimestamp)
        {
            // Null and empty metadata both return the fallback.
            if (metadata == null || metadata.Count == 0)
                return fallbackTimestamp;
                
            // Try to get LastModified from metadata first
            if (metadata.TryGetValue("LastModified", out string lastModified) && !string.IsNullOrEmpty(lastModified))
            {
                DateTime parsedTime = ParseTimestamp(lastModified, fallbackTimestamp);
                // A parse equal to the fallback is treated as failure, so the next key is tried,
                // even if the stored time really equals the fallback.
                if (parsedTime != fallbackTimestamp)
                    return parsedTime;
            }
            
            // Try additional metadata fields that might contain timestamps
            if (metadata.TryGetValue("Timestamp", out string timestamp) && !string.IsNullOrEmpty(timestamp))
            {
                DateTime parsedTime = ParseTimestamp(timestamp, fallbackTimestamp);
                if (parsedTime != fallbackTimestamp)
                    return parsedTime;
            }
            
            // The lookup order is LastModified, then Timestamp, then CreationDate. Key matching
            // follows the dictionary's comparer.
            if (metadata.TryGetValue("CreationDate", out string creationDate) && !string.IsNullOrEmpty(creationDate))
            {
                DateTime parsedTime = ParseTimestamp(creationDate, fallbackTimestamp);
                if (parsedTime != fallbackTimestamp)
                    return parsedTime;
            }
                
            // Fall back to LastModified from S3
            return fallbackTimestamp;
        }

        /// <summary>
        /// Compares two timestamps and returns a standardized result for logging.
        /// </summary>
        /// <param name="timestamp1">First timestamp.</param>
        /// <param name="timestamp2">Second timestamp.</param>
        /// <returns>-1 if timestamp1 is older, 0 if equal, 1 if timestamp1 is newer.</returns>
        public static int Compare(DateTime timestamp1, DateTime timestamp2)
        {
            // Values within 2 s compare as 0, consistent with ShouldSync. For example, times 1.5 s
            // apart give 0.
            if (IsEqual(timestamp1, timestamp2))
                return 0;
            
            return timestamp1 > timestamp2 ? 1 : -1;
        }

        /// <summary>
        /// Gets the precision tolerance window.
        /// </summary>
        /// <returns>The precision tolerance window.</returns>
        public static TimeSpan GetPrecisionTolerance()
        {
            return PrecisionTolerance;
        }

        /// <summary>
        /// Checks if a timestamp is within the precision tolerance of another timestamp.
        /// </summary>
        /// <param name="timestamp1">First timestamp.</param>
        /// <param name="timestamp2">Second timestamp.</param>
        /// <returns>True if timestamps are within tolerance.</returns>
        public static bool IsWithinTolerance(DateTime timestamp1, DateTime timestamp2)
        {
            // Same test as IsEqual.
            return Math.Abs((timestamp1 - timestamp2).TotalSeconds) <= PrecisionTolerance.TotalSeconds;
        }

        /// <summary>
        /// Converts a DateTime to UTC for consistent comparison regardless of source timezone.
        /// </summary>
        /// <param name="timestamp">The timestamp to convert.</param>
        /// <returns>The timestamp in UTC.</returns>
        public static DateTime NormalizeToUtc(DateTime timestamp)
        {
            // ToUniversalTime treats Unspecified kind as local time.
            return timestamp.Kind == DateTimeKind.Utc 
                ? timestamp 
                : timestamp.ToUniversalTime();
        }

        /// <summary>
        /// Checks if a timestamp is within the specified duration from the current time.
        /// </summary>
        /// <param name="timestamp">The timestamp to check.</param>
        /// <param name="duration">The maximum age to consider as recent.</param>
        /// <returns>True if timestamp is within the specified duration from now.</returns>
        public static bool IsRecent(DateTime timestamp, TimeSpan duration)
        {
            var now = DateTime.UtcNow;
            // A timestamp in the future gives a negative difference and counts as recent. The
            // input should be UTC because Kind is ignored here.
            return (now - timestamp) <= duration;
        }

    }
}
