/*
 * Wraps one S3 bucket with the file, folder-marker and prefix operations a sync client needs,
 * sending requests through the injected client and, for downloads, a TransferUtility built in the
 * constructor. Uploads stamp the local file's last-write time into object metadata, and
 * CheckFileAsync and DownloadFileAsync read that value back ahead of S3's LastModified, so local
 * timestamps survive a round trip. All writes, deletes, moves and downloads run inside
 * S3ErrorHandler.TryS3Operation with a label for logging. MoveDirectoryAsync builds on
 * MoveObjectAsync, which copies and then calls DeleteObjectAsync, which first probes
 * CheckFileAsync.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography;
using System.Globalization;
using S3SyncCommon;

public class S3Service : IS3Service, IDisposable
{
    private readonly AmazonS3Client _s3Client;
    private readonly string _bucketName;
    private readonly TransferUtility _transferUtility;
    private readonly ILogger<S3Service> _logger;
    private readonly DebugLoggingService _debugLoggingService;

    /// <summary>
    /// debugLoggingService may be null; the LogDebug helpers then do nothing, while errors and
    /// warnings still go to the logger.
    /// </summary>
    public S3Service(AmazonS3Client s3Client, string bucketName, ILogger<S3Service> logger, DebugLoggingService debugLoggingService = null)
    {
        _s3Client = s3Client;
        _bucketName = bucketName;
        _logger = logger;
        _debugLoggingService = debugLoggingService;
        
        // Two concurrent service requests and a 16 MB part threshold; only DownloadFileAsync uses
        // this utility, since uploads call the client's PutObjectAsync directly.
        var transferConfig = new TransferUtilityConfig
        {
            ConcurrentServiceRequests = 2,
            MinSizeBeforePartUpload = 16 * 1024 * 1024 // 16 MB
        };

        _transferUtility = new TransferUtility(_s3Client, transferConfig);
    }

    private void LogDebug(string message, params object[] args)
    {
        _debugLoggingService?.LogDebug(_logger, message, args);
    }

    private void LogDebug(string message)
    {
        _debugLoggingService?.LogDebug(_logger, message);
    }

    /// <summary>
    /// Returns (false, null) only for a 404; any other failure, including the 30-second token
    /// cancelling, is logged and rethrown. The date prefers the upload-time value written by
    /// PutObjectAsync over the object's own LastModified.
    /// </summary>
    public async Task<(bool Exists, DateTime? LastModified)> CheckFileAsync(string key)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)); // 30 second timeout for metadata check

            var metadata = await _s3Client.GetObjectMetadataAsync(_bucketName, key, cts.Token);

            // Check for custom metadata timestamp first (original file timestamp when uploaded)
            var customTimestamp = metadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified") 
                ? metadata.Metadata["x-amz-meta-original-lastmodified"] 
                : null;
            
            // RoundtripKind keeps the kind encoded in the string, e.g. an "o"-format value ending
            // in Z parses with Kind Utc instead of being shifted to local time; an unparsable
            // value falls through to LastModified.
            if (customTimestamp != null && DateTime.TryParse(customTimestamp, null, DateTimeStyles.RoundtripKind, out var originalTimestamp))
            {
                // Use original file timestamp from metadata (when the file was originally uploaded)
                return (true, originalTimestamp);
            }
            
            // Fall back to S3 object's LastModified - when we uploaded it to S3 
            return (true, metadata.LastModified);
        }
        catch (AmazonS3Exception s3Ex) when (s3Ex.StatusCode == HttpStatusCode.NotFound)
        {
            return (false, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking file in S3: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// A key ending in "/" is treated as a prefix and everything under it is removed via
    /// DeleteDirectoryAsync.
    /// </summary>
    public async Task DeleteObjectAsync(string key)
    {
        await S3ErrorHandler.TryS3Operation(async () =>
        {
            // If it's a directory (ends with /), use DeleteDirectoryAsync instead
            if (key.EndsWith("/"))
            {
                await DeleteDirectoryAsync(key);
                return;
            }

            // Check if object exists before trying to delete
            var (exists, _) = await CheckFileAsync(key);
            if (!exists)
            {
                return; // Object doesn't exist, so no need to delete
            }

            var request = new DeleteObjectRequest
            {
                BucketName = _bucketName,
                Key = key
            };

            using var deleteCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _s3Client.DeleteObjectAsync(request, deleteCts.Token);
        }, $"DeleteObjectAsync({key})", _logger);
    }

    /// <summary>
    /// Streams the file in a single PutObject request with a 5-minute limit; a timeout or a file
    /// locked by another process is logged here and rethrown to TryS3Operation.
    /// </summary>
    public async Task PutObjectAsync(string localFilePath, string key)
    {
        LogDebug($"🚀 STARTING S3 upload: {localFilePath} -> {key}");
        var startTime = DateTime.UtcNow;

        await S3ErrorHandler.TryS3Operation(async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5)); // 5 minute timeout for upload

            try
            {
                // FileShare.Read lets other readers open the file at the same time, but the open
                // fails with an IOException if another process holds it with write access.
                using (var fileStream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var request = new PutObjectRequest
                    {
                        InputStream = fileStream,
                        BucketName = _bucketName,
                        Key = key,
                        DisableMD5Stream = true,
                        Metadata =
                        {
                            ["x-amz-meta-original-lastmodified"] = File.GetLastWriteTimeUtc(localFilePath).ToString("o")
                        }
                    };

                    await _s3Client.PutObjectAsync(request, cts.Token);
                }

                var uploadTime = (DateTime.UtcNow - startTime);
                LogDebug($"✅ COMPLETED S3 upload: {key} in {uploadTime.TotalSeconds:F1}s");
            }
            catch (OperationCanceledException)
            {
                _logger.LogError($"S3 upload timed out for {key} after 5 minutes");
                throw;
            }
            catch (IOException ioEx) when (ioEx.Message.Contains("being used by another process"))
            {
                _logger.LogWarning($"File {localFilePath} is locked, skipping upload");
                throw;
            }
        }, $"PutObjectAsync({key})", _logger);
    }

    /// <summary>
    /// Streams the whole object through SHA-256 in 8 KB chunks, so memory use stays fixed for large
    /// objects, and returns the digest as Base64.
    /// </summary>
    private async Task<string> CalculateObjectChecksumAsync(string key)
    {
        using var response = await _s3Client.GetObjectAsync(_bucketName, key);
        using var stream = response.ResponseStream;
        using var sha256 = SHA256.Create();

        var buffer = new byte[8192];
        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            sha256.TransformBlock(buffer, 0, bytesRead, buffer, 0);
        }
        // A zero-length final block finishes the hash so that Hash is populated; without it Hash
        // would not be available.
        sha256.TransformFinalBlock(buffer, 0, 0);

        return Convert.ToBase64String(sha256.Hash);
    }

    /// <summary>
    /// S3 has no rename, so a move is a server-side copy that keeps metadata, including the
    /// original-timestamp entry, followed by deleting the source. If the copy throws, the source
    /// stays in place; if the delete fails, both keys exist.
    /// </summary>
    public async Task MoveObjectAsync(string sourceKey, string destinationKey)
    {
        await S3ErrorHandler.TryS3Operation(async () =>
        {
            var copyRequest = new CopyObjectRequest
            {
                SourceBucket = _bucketName,
                SourceKey = sourceKey,
                DestinationBucket = _bucketName,
                DestinationKey = destinationKey,
                MetadataDirective = S3MetadataDirective.COPY
            };

            await _s3Client.CopyObjectAsync(copyRequest);
            // DeleteObjectAsync runs its own TryS3Operation nested inside this one and first
            // checks that the source still exists.
            await DeleteObjectAsync(sourceKey);
        }, $"MoveObjectAsync({sourceKey} -> {destinationKey})", _logger);
    }

    /// <summary>
    /// Writes a zero-byte object under the given key as a folder placeholder. Because
    /// CheckDirectoryExistsAsync lists by prefix, a marker makes an otherwise empty folder report
    /// as existing.
    /// </summary>
    public async Task CreateFolderMarkerAsync(string key)
    {
        await S3ErrorHandler.TryS3Operation(async () =>
        {
            var request = new PutObjectRequest
            {
                BucketName = _bucketName,
                Key = key,
                ContentBody = "",
                ContentType = "application/x-directory",
                DisableDefaultChecksumValidation = true,
                DisableMD5Stream = true
            };

            using var putCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            await _s3Client.PutObjectAsync(request, putCts.Token);
        }, $"CreateFolderMarkerAsync({key})", _logger);
    }

    /// <summary>
    /// Any error is logged and reported as (false, null), the same result as an absent folder. The
    /// prefix is matched as plain text, so "docs" also matches "docs-old/a.txt". The date returned
    /// is that of the first key in listing order, e.g. the marker "docs/" ahead of "docs/a.txt".
    /// </summary>
    public async Task<(bool Exists, DateTime? LastModified)> CheckDirectoryExistsAsync(string prefix)
    {
        try
        {
            var request = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = prefix,
                MaxKeys = 1  // We just need to know if any objects exist
            };

            var response = await _s3Client.ListObjectsV2Async(request);

            var mostRecentModified = response.S3Objects.Count > 0 
                ? (DateTime?)response.S3Objects[0].LastModified 
                : null;

            return (response.S3Objects.Count > 0, mostRecentModified);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking directory in S3: {ex.Message}");
            return (false, null);
        }
    }

    /// <summary>
    /// Lists up to 1000 keys per page, which is also the per-request limit of DeleteObjects, and
    /// deletes each page in one batch before asking for the next.
    /// </summary>
    public async Task DeleteDirectoryAsync(string prefix)
    {
        await S3ErrorHandler.TryS3Operation(async () =>
        {
            // First, list all objects with this prefix
            var listRequest = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = prefix,
                MaxKeys = 1000
            };

            do
            {
                var response = await _s3Client.ListObjectsV2Async(listRequest);
                
                // Delete all objects with this prefix
                if (response.S3Objects.Count > 0)
                {
                    var deleteRequest = new DeleteObjectsRequest
                    {
                        BucketName = _bucketName,
                        Objects = response.S3Objects.Select(obj => new KeyVersion { Key = obj.Key }).ToList(),
                        ChecksumAlgorithm = ChecksumAlgorithm.SHA256
                    };

                    using var deleteObjectsCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                    await _s3Client.DeleteObjectsAsync(deleteRequest, deleteObjectsCts.Token);
                }

                // If we have more objects to delete, update the continuation token
                listRequest.ContinuationToken = response.NextContinuationToken;

            } while (!string.IsNullOrEmpty(listRequest.ContinuationToken));
        }, $"DeleteDirectoryAsync({prefix})", _logger);
    }

    /// <summary>
    /// Normalizes both prefixes to exactly one trailing slash, e.g. "docs//" and "docs" both become
    /// "docs/", and an empty prefix becomes "/". It then moves each listed object one at a time,
    /// keeping the part of its key after the prefix.
    /// </summary>
    public async Task MoveDirectoryAsync(string sourcePrefix, string destinationPrefix)
    {
        await S3ErrorHandler.TryS3Operation(async () =>
        {
            // Ensure prefixes end with slash
            sourcePrefix = sourcePrefix.TrimEnd('/') + "/";
            destinationPrefix = destinationPrefix.TrimEnd('/') + "/";

            // First, list all objects with the source prefix
            var listRequest = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = sourcePrefix,
                MaxKeys = 1000
            };

            // Failures are collected instead of thrown so the remaining objects still move; they
            // are reported together after the last page.
            var errors = new List<(string sourceKey, string destinationKey, Exception error)>();

            do
            {
                var response = await _s3Client.ListObjectsV2Async(listRequest);
                
                // Move each object to the new location
                foreach (var obj in response.S3Objects)
                {
                    // E.g. source "a/", destination "b/" and key "a/x/y.txt" give "b/x/y.txt".
                    var newKey = destinationPrefix + obj.Key.Substring(sourcePrefix.Length);
                    try
                    {
                        await MoveObjectAsync(obj.Key, newKey);
                    }
                    catch (Exception ex)
                    {
                        // An exception whose message mentions "Object not found" is treated as
                        // already moved and is neither retried nor counted as an error.
                        if (ex.Message.Contains("Object not found", StringComparison.OrdinalIgnoreCase))
                        {
                            // Written straight to the logger, not through the optional debug
                            // service, so the logger's own level decides whether it appears.
                            _logger.LogDebug($"Object {obj.Key} not found during move (expected if already moved): {ex.Message}");
                            continue;
                        }
                        errors.Add((obj.Key, newKey, ex));
                    }
                }

                // If we have more objects to process, update the continuation token
                listRequest.ContinuationToken = response.NextContinuationToken;

            } while (!string.IsNullOrEmpty(listRequest.ContinuationToken));

            // If we encountered any errors, throw an aggregate exception
            if (errors.Any())
            {
                var errorMessages = string.Join("\n", errors.Select(e => $"- Failed to move {e.sourceKey} to {e.destinationKey}: {e.error.Message}"));
                // The message lists one line per failure, and the original exceptions are attached
                // as inner exceptions.
                throw new AggregateException($"Failed to move {errors.Count} objects while moving directory from {sourcePrefix} to {destinationPrefix}:\n{errorMessages}", 
                    errors.Select(e => e.error));
            }
        }, $"MoveDirectoryAsync({sourcePrefix} -> {destinationPrefix})", _logger);
    }

    /// <summary>
    /// Uses the same prefix normalization and key mapping as MoveDirectoryAsync and probes each
    /// destination with CheckFileAsync, one metadata request per source object. Since a copy
    /// replaces any object at its destination, this reveals keys a move would overwrite. Any error,
    /// including a non-404 probe failure, is logged and returned as (false, empty list), the same
    /// result as finding no conflicts.
    /// </summary>
    public async Task<(bool hasConflicts, List<string> conflictingKeys)> CheckForMoveConflictsAsync(string sourcePrefix, string destinationPrefix)
    {
        try
        {
            // Ensure prefixes end with slash
            sourcePrefix = sourcePrefix.TrimEnd('/') + "/";
            destinationPrefix = destinationPrefix.TrimEnd('/') + "/";

            var conflictingKeys = new List<string>();

            // List all objects with the source prefix
            var sourceListRequest = new ListObjectsV2Request
            {
                BucketName = _bucketName,
                Prefix = sourcePrefix,
                MaxKeys = 1000
            };

            do
            {
                var sourceResponse = await _s3Client.ListObjectsV2Async(sourceListRequest);
                
                // For each object in the source, check if a destination object exists
                foreach (var sourceObj in sourceResponse.S3Objects)
                {
                    var destinationKey = destinationPrefix + sourceObj.Key.Substring(sourcePrefix.Length);
                    var (exists, _) = await CheckFileAsync(destinationKey);
                    
                    if (exists)
                    {
                        conflictingKeys.Add(destinationKey);
                    }
                }

                sourceListRequest.ContinuationToken = sourceResponse.NextContinuationToken;
            }
            while (!string.IsNullOrEmpty(sourceListRequest.ContinuationToken));

            return (conflictingKeys.Any(), conflictingKeys);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error checking for move conflicts from {sourcePrefix} to {destinationPrefix}");
            return (false, new List<string>());
        }
    }

    /// <summary>
    /// Fetches metadata, then downloads to localFilePath via TransferUtility, both under one
    /// 10-minute token. Afterwards it sets the local last-write time to the uploaded original
    /// timestamp or, failing that, S3's LastModified in UTC.
    /// </summary>
    public async Task DownloadFileAsync(string s3Key, string localFilePath)
    {
        LogDebug($"🚀 STARTING S3 download: {s3Key} -> {localFilePath}");
        var startTime = DateTime.UtcNow;

        await S3ErrorHandler.TryS3Operation(async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10)); // 10 minute timeout for download
            // Declared outside the try so the timestamp step below can use it; this compiles
            // because the only catch rethrows.
            GetObjectMetadataResponse metadataResponse;

            try
            {
                // Save original LastModified from S3
                metadataResponse = await _s3Client.GetObjectMetadataAsync(_bucketName, s3Key, cts.Token);

                // Use TransferUtility for efficient downloading
                var downloadRequest = new TransferUtilityDownloadRequest
                {
                    FilePath = localFilePath,
                    BucketName = _bucketName,
                    Key = s3Key
                };
                
                await _transferUtility.DownloadAsync(downloadRequest, cts.Token);
                
                var downloadTime = (DateTime.UtcNow - startTime);
                LogDebug($"✅ COMPLETED S3 download: {s3Key} in {downloadTime.TotalSeconds:F1}s");
            }
            catch (OperationCanceledException)
            {
                _logger.LogError($"S3 download timed out for {s3Key} after 10 minutes");
                throw;
            }

            DateTime timestampFromS3;

            // Check for custom metadata timestamp first (original file timestamp when uploaded)
            var customTimestamp = metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified") 
                ? metadataResponse.Metadata["x-amz-meta-original-lastmodified"] 
                : null;
            
            if (customTimestamp != null && DateTime.TryParse(customTimestamp, null, DateTimeStyles.RoundtripKind, out var metadataTimestamp))
            {
                timestampFromS3 = metadataTimestamp;
                LogDebug($"🔍 Metadata raw value: '{customTimestamp}'");
                LogDebug($"🔍 Metadata parsed: {metadataTimestamp:yyyy-MM-dd HH:mm:ss.fff} (Kind: {metadataTimestamp.Kind})");
                LogDebug($"🔍 Using custom metadata timestamp (UTC): {timestampFromS3:yyyy-MM-dd HH:mm:ss.fff}");
            }
            else
            {
                // Fall back to S3 object's LastModified (when uploaded to S3)
                timestampFromS3 = metadataResponse.LastModified.ToUniversalTime();
                LogDebug($"🔍 Using S3 object timestamp (converted to UTC): {timestampFromS3:yyyy-MM-dd HH:mm:ss.fff}");
            }

            // Use the original LastModified from S3 (preferably from metadata) to set the local file timestamp
            File.SetLastWriteTimeUtc(localFilePath, timestampFromS3);
            
            // Read back only to log how far the stored time differs from the intended one, e.g. on
            // file systems that round timestamps.
            var fileTimestamp = File.GetLastWriteTimeUtc(localFilePath);
            LogDebug($"🔍 File timestamp set to: {fileTimestamp:yyyy-MM-dd HH:mm:ss.fff} (Kind: {fileTimestamp.Kind})");
            LogDebug($"🔍 Timestamp difference: {(fileTimestamp - timestampFromS3).TotalMilliseconds} ms");
        }, $"DownloadFileAsync({s3Key} -> {localFilePath})", _logger);
    }

    /// <summary>
    /// Only the TransferUtility is disposed by this method.
    /// </summary>
    public void Dispose()
    {
        _transferUtility?.Dispose();
    }
}
