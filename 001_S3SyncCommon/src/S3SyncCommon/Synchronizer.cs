/*
 * Synchronizes files one way, from an S3 prefix into a local folder, in two steps.
 * PrepareSyncWithS3 lists the objects, reads each object's metadata, compares timestamps with the
 * local files and builds a SyncPreparationResult. ExecuteSync then downloads the planned files,
 * restores their timestamps and may post one JSON audit. Prepare must run first, because
 * ExecuteSync only acts on the result it receives. The static logger is shared by all calls, and
 * until ConfigureLogger is called nothing is logged.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Win32;

using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Logging;
using S3SyncCommon;

public static class Synchronizer
{
    private static ILogger? _logger;

    public static void ConfigureLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Makes no local changes except creating the sync folder. Progress is reported twice through
    /// callback: first across the listing and metadata phase, then across the comparison phase.
    /// </summary>
    public static async Task<SyncPreparationResult> PrepareSyncWithS3(
        SyncSetting syncSetting,
        bool forceDownload,
        string bucketName,
        string prefix,
        string removePrefix,
        TransferUtility transferUtility,
        int maxFileSize,
        bool imageOnly,
        Action<int, int>? callback = null,    // total and processed count
        CancellationToken cancellationToken = default)
    {

        if (string.IsNullOrWhiteSpace(syncSetting.SyncFolder))
        {
            throw new ArgumentException("Local folder path is null or empty", nameof(syncSetting.SyncFolder));
        }

        if (string.IsNullOrWhiteSpace(bucketName))
        {
            throw new ArgumentException("Bucket name is null or empty", nameof(bucketName));
        }

        if (string.IsNullOrWhiteSpace(prefix))
        {
            throw new ArgumentException("Prefix is null or empty", nameof(prefix));
        }

        // ListObjectsV2 matches the prefix as a plain string, so "photos" would also match
        // "photos2/x". With the slash added it becomes "photos/" and only the folder's contents
        // match.
        if (!prefix.EndsWith("/"))
        {
            // Ensure the prefix ends with a slash for S3 compatibility
            prefix += "/";
        }

        var result = new SyncPreparationResult();

        var s3Client = transferUtility.S3Client;

        // Sends a placeholder total of 100 because the real object count is not known until the
        // first page arrives.
        callback?.Invoke(100, 0);
        int processedCount = 0;
        int listedCount = 0;

        // Get list of files from S3 with metadata
        var s3Files = new Dictionary<string, (DateTime LastModified, GetObjectMetadataResponse Metadata)>();

        var listRequest = new ListObjectsV2Request
        {
            BucketName = bucketName,
            Prefix = prefix, // Ensure the prefix ends with a slash
            MaxKeys = 1000
        };

        // Reads pages of up to 1000 keys and follows NextContinuationToken until it is empty.
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var listResponse = await s3Client.ListObjectsV2Async(listRequest);
            listedCount += listResponse.S3Objects.Count;
            // The total is announced here only while nothing has been processed yet. After that,
            // the growing listedCount reaches the caller through the per-object calls.
            if (processedCount == 0 && listResponse.S3Objects.Count > 0)
            {
                callback?.Invoke(listedCount, 0);
            }

            // Keys ending in "/" are folder placeholders. They are skipped but still included in
            // listedCount, so processedCount can end below the total.
            foreach (var obj in listResponse.S3Objects.Where(o => !o.Key.EndsWith("/")))
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Get metadata for each object
                    var metadata = await s3Client.GetObjectMetadataAsync(bucketName, obj.Key);

                    var lastModified = obj.LastModified;

                    var originalLastModified = metadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                        ? metadata.Metadata["x-amz-meta-original-lastmodified"]
                        : null;
                    // A custom original-timestamp value takes precedence over S3's own
                    // LastModified. RoundtripKind keeps the Kind of a string that ends in "Z"
                    // instead of converting it to local time.
                    if (originalLastModified != null && DateTime.TryParse(originalLastModified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalLastModifiedParsed))
                    {
                        lastModified = originalLastModifiedParsed;
                    }
                    else
                    {
                        lastModified = obj.LastModified.ToUniversalTime();
                    }
                    s3Files.Add(obj.Key, (lastModified, metadata));

                    processedCount += 1;
                    callback?.Invoke(listedCount, processedCount);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, $"Failed to get metadata for {obj.Key}");

                    // If the metadata call fails, the object is left out of s3Files and is not
                    // downloaded in this run, but it still counts toward progress.
                    processedCount += 1;
                    callback?.Invoke(listedCount, processedCount);
                }
            }

            listRequest.ContinuationToken = listResponse.NextContinuationToken;
        }
        while (!string.IsNullOrEmpty(listRequest.ContinuationToken));


        // Creating the folder first means GetFiles does not throw on a first run with no folder.
        Directory.CreateDirectory(syncSetting.SyncFolder);

        // Get list of local files with timestamps
        var localFiles = Directory.GetFiles(syncSetting.SyncFolder, "*", SearchOption.AllDirectories)
            .ToDictionary(
                f =>
                {
                    var relativePath = Path.GetRelativePath(syncSetting.SyncFolder, f);
                    if (!string.IsNullOrEmpty(removePrefix))
                    {
                        relativePath = Path.Combine(removePrefix, relativePath).Replace("\\", "/");
                    }
                    return relativePath.Replace(Path.DirectorySeparatorChar, '/');
                },
                f => File.GetLastWriteTimeUtc(f)
            );

        callback?.Invoke(s3Files.Count, 0);
        processedCount = 0;
        // Find files that need to be downloaded
        foreach (var (key, (lastModified, metadata)) in s3Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativeKey = key;
            // Reverses the mapping above: with removePrefix "site1", the key "site1/a/b.jpg"
            // becomes "a/b.jpg", and then "a\b.jpg" on Windows.
            if (!string.IsNullOrEmpty(removePrefix) && key.StartsWith(removePrefix, StringComparison.OrdinalIgnoreCase))
            {
                relativeKey = key.Substring(removePrefix.Length).TrimStart('/');
            }
            relativeKey = relativeKey.Replace('/', Path.DirectorySeparatorChar);

            var localFilePath = Path.Combine(syncSetting.SyncFolder, relativeKey);

            // Keys containing ".." segments could resolve outside SyncFolder, so those objects are
            // skipped.
            if (!IsWithinFolder(syncSetting.SyncFolder, localFilePath))
            {
                _logger?.LogWarning($"Skipping file {key}: its local path falls outside the sync folder");
                processedCount++;
                callback?.Invoke(s3Files.Count, processedCount);
                continue;
            }

            // Use S3's Last-Modified as the timestamp for comparison
            var originalTimestamp = lastModified;

            // Check if file exists locally and is newer on S3
            var s3OriginalLastModified = metadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                ? metadata.Metadata["x-amz-meta-original-lastmodified"]
                : null;
            if (s3OriginalLastModified != null && DateTime.TryParse(s3OriginalLastModified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedOriginalLastModified))
            {
                originalTimestamp = parsedOriginalLastModified;
            }

            // Converts bytes to MB rounded to one decimal: 5,767,168 bytes gives 5.5.
            var objectSizeInMB = Math.Round((decimal)metadata.ContentLength / 1048576, 1);

            // A file is chosen when it is missing locally or older than the S3 timestamp. It must
            // also be newer than the last sync, unless there is no last sync or forceDownload is
            // set.
            if ((!localFiles.ContainsKey(key) || localFiles[key] < originalTimestamp)
                && ( forceDownload || (!syncSetting.LastSyncTime.HasValue || originalTimestamp > syncSetting.LastSyncTime.Value.ToUniversalTime())))
            {
                // A maxFileSize of zero or less disables the limit. The rounded size is compared,
                // so 10.04 MB rounds to 10.0 and passes a limit of 10.
                if (maxFileSize > 0 && objectSizeInMB > maxFileSize)
                {
                    _logger?.LogWarning($"Skipping large file: {key}. Size: {objectSizeInMB:F1}MB exceeds limit of {maxFileSize}MB");
                    result.SkippedLargeFileCount++;
                }
                else if (imageOnly && !FileUtils.IsImageFile(metadata, key))
                {
                    _logger?.LogInformation($"Skipping non-image file: {key} with content type {metadata.Headers.ContentType} (imageOnly mode is enabled)");
                    result.SkippedNonImageFileCount++;
                }
                else
                {
                    result.FilesToDownload.Add(key, (metadata, localFilePath));
                    result.TotalSizeInMB += objectSizeInMB;
                }
            }
            processedCount++;
            callback?.Invoke(s3Files.Count, processedCount);
        }

        return result;
    }

    /// <summary>
    /// Downloads files in the order of prepResult.FilesToDownload. A download exception is not
    /// caught, so it ends the run before any audit is sent.
    /// </summary>
    public static async Task<(int DownloadedCount, bool Success, string Message)> ExecuteSync(
        SyncPreparationResult prepResult,
        SyncSetting syncSetting,
        string bucketName,
        TransferUtility transferUtility,
        bool auditDownload,
        string auditUrl,
        HttpClient httpClient,
        int maxDownloadSize = 5000, // Default to 5000MB
        Action<int, int>? callback = null,    // total and processed count
        Action<object[]>? feedbacks = null,
        CancellationToken cancellationToken = default)
    {
        if (prepResult.TotalFilesToDownload == 0)
        {
            return (0, true, "No files to synchronize");
        }

        callback?.Invoke(prepResult.FilesToDownload.Count, 0);

        int downloadedCount = 0;

        List<S3SyncCommon.FileInfo> auditFiles = [];
        // Download new/updated files from S3
        foreach (var (s3Key, (metadata, localFilePath)) in prepResult.FilesToDownload)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Double-check file size before attempting to download
            if (metadata.ContentLength > ((long)maxDownloadSize * 1024 * 1024))
            {
                _logger?.LogWarning($"Skipping file {s3Key} as it exceeds max download size of {maxDownloadSize}MB");
                continue;
            }

            // GetDirectoryName returns null only for a root path, which cannot be a file
            // destination.
            Directory.CreateDirectory(Path.GetDirectoryName(localFilePath) ?? throw new InvalidOperationException($"Directory path {localFilePath} is null"));
            
            // Download the file directly to local path
            await DownloadFileFromS3(localFilePath, bucketName, s3Key, transferUtility);
            
            downloadedCount++;
            // Audit entries are collected only when auditing is on and a URL is set, and each
            // entry is labelled "ManualSync".
            if (auditDownload && !string.IsNullOrEmpty(auditUrl))
            {
                auditFiles.Add(new S3SyncCommon.FileInfo
                {
                    FilePath = s3Key,
                    FileSize = metadata.ContentLength,
                    Event = "ManualSync"
                });
            }
            feedbacks?.Invoke(["Downloaded", s3Key]);
            _logger?.LogInformation($"Downloaded file: {s3Key}");

            callback?.Invoke(prepResult.FilesToDownload.Count, downloadedCount);
        }

        // Upload audit file to server
        if (auditDownload && !string.IsNullOrEmpty(auditUrl) && auditFiles.Count > 0)
        {
            await UploadAuditFile(
                new S3Audit
                {
                    ClientId = syncSetting.ClientId,
                    BucketName = bucketName,
                    Workstation = syncSetting.CustomerId,
                    Files = auditFiles
                },
                auditUrl,
                httpClient
                );
        }

        // Reaching this point always means success with an empty message, even if some files were
        // skipped by size.
        return (downloadedCount, true, "");
    }

    /// <summary>
    /// Appending the separator stops "C:\Sync" from accepting "C:\Sync2\x". Both paths are fully
    /// resolved first, so ".." segments are taken into account.
    /// </summary>
    private static bool IsWithinFolder(string baseFolder, string path)
    {
        var root = Path.GetFullPath(baseFolder);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Metadata is fetched again here because ExecuteSync only passes the key. Setting the write
    /// time to the original timestamp makes the next PrepareSyncWithS3 treat the file as up to date
    /// instead of older.
    /// </summary>
    private static async Task DownloadFileFromS3(string localFilePath, string bucketName, string s3Key, TransferUtility transferUtility)
    {
        // Read object metadata to get the original timestamp to preserve
        var metadataResponse =await transferUtility.S3Client.GetObjectMetadataAsync(bucketName, s3Key);
        var request = new TransferUtilityDownloadRequest
        {
            BucketName = bucketName,
            Key = s3Key,
            FilePath = localFilePath
        };

        await transferUtility.DownloadAsync(request);

        var originalLastModified = metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
            ? metadataResponse.Metadata["x-amz-meta-original-lastmodified"]
            : null;
        // Preserve timestamp from S3 metadata
        if (originalLastModified != null && DateTime.TryParse(originalLastModified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastModified))
        {
            System.IO.File.SetLastWriteTimeUtc(localFilePath, lastModified);
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, so an audit error never changes the result of
    /// ExecuteSync. The log names only the first file, and the caller makes sure the list is not
    /// empty.
    /// </summary>
    private static async Task UploadAuditFile(S3Audit audit, string auditUrl, HttpClient httpClient)
    {
        try
        {
            // Convert audit data to JSON content for API request
            var jsonContent = JsonSerializer.Serialize(audit);
            var content = new StringContent(jsonContent,
                System.Text.Encoding.UTF8, "application/json");
                
            // Make API request to upload audit data
            var response = await httpClient.PostAsync(auditUrl, content);
            response.EnsureSuccessStatusCode();
            _logger?.LogInformation($"Successfully uploaded audit for file {audit.Files[0].FilePath}");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, $"Failed to upload audit for file {audit.Files[0].FilePath}");
        }
    }
}
