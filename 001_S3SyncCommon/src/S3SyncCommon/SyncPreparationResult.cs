/*
 * Result of preparing a download pass: files mapped to their S3 metadata and local path, with
 * total size, skip counts and a message.
 */
using Amazon.S3.Model;

public class SyncPreparationResult
{
    public int TotalFilesToDownload => FilesToDownload.Count;
    public decimal TotalSizeInMB { get; set; }
    public int SkippedLargeFileCount { get; set; }
    public int SkippedNonImageFileCount { get; set; }
    public Dictionary<string, (GetObjectMetadataResponse metadata, string localPath)> FilesToDownload { get; set; } = new();
    public string Message { get; set; } = string.Empty;
}
