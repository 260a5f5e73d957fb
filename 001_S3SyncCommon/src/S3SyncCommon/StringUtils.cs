using System;
using System.Linq;

namespace S3SyncCommon
{
    public static class StringUtils
    {
        /// <summary>
        /// Sanitize workstation name for AWS naming conventions
        /// </summary>
        public static string SanitizeWorkstationName(string name)
        {
            // Remove invalid characters for AWS resource names
            return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Generate a random alphanumeric string of specified length
        /// </summary>
        public static string GenerateRandomString(int length)
        {
            // Length 0 returns an empty string. A negative length makes Enumerable.Repeat throw
            // ArgumentOutOfRangeException.
            var random = new Random();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
