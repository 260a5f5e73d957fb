/*
 * Two plain data holders pair a local file's path, size and write time with its S3 key, and
 * optionally with the size, time and metadata of an object already stored under that key.
 */
using System;
using System.Collections.Generic;

namespace S3SyncCommon
{
    public class FileToSync
    {
        public string S3Key { get; set; } = string.Empty;
        public string LocalPath { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public S3FileInfo? ExistingS3File { get; set; }
    }

    public class S3FileInfo
    {
        public string Key { get; set; } = string.Empty;
        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }
}
