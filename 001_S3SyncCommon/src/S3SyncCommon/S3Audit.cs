/*
 * Data shapes for an audit record: client, bucket and workstation identifiers plus file entries
 * with path, size and event.
 */
using System.Collections.Generic;

namespace S3SyncCommon
{
    public class S3Audit
    {
        public string ClientId { get; set; }
        public string BucketName { get; set; }
        public string Workstation { get; set; }
        public List<FileInfo> Files { get; set; }
    }

    public class FileInfo
    {
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        public string Event { get; set; }
    }
}
