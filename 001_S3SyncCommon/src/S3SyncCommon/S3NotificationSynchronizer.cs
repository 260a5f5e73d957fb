/*
 * Turns S3 object notifications into changes in a local sync folder. Each notification arrives as
 * an SNS envelope whose Message string holds an EventBridge S3 event. HandleS3Event sends "Object
 * Created" and "Object Tags Added" events through a cached remote auto-sync check
 * (ValidateAutoSyncState) and then to DownloadFile. It sends "Object Deleted" events to
 * DeleteLocalFile, which then prunes parent directories left empty. The auto-sync check rewrites
 * the image-only flag and the size limit that DownloadFile reads, and both paths consult and mark
 * the shared file watcher so local changes and these downloads do not trigger each other.
 * PerformPeriodicCleanupAsync is a separate entry point that sweeps empty directories under the
 * sync folder.
 */
using Amazon.S3;
using Amazon.S3.Transfer;
using System.Net.Http;
using System.Text;
using S3SyncCommon;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FileInfo = S3SyncCommon.FileInfo;

/// <summary>
/// Holds the auto-sync state between events, so the cached enable decision and its counters carry
/// over from one call to the next on the same instance.
/// </summary>
public class S3NotificationSynchronizer
{
    /// <summary>
    /// Root of the sync folder, taken from SyncSetting.SyncFolder; every local path is resolved
    /// against it, and IsWithinSyncFolder rejects anything that resolves outside it.
    /// </summary>
    private readonly string localPath;
    private readonly ILogger<S3NotificationSynchronizer> _logger;
    /// <summary>
    /// One client per instance, created in the constructor and shared by the auto-sync check and
    /// the audit posts.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _queueManagementApiUrl;
    private readonly string _customerId;
    private readonly SyncSetting _syncSetting;
    /// <summary>
    /// Bucket used for the metadata request, the download and the audit record.
    /// </summary>
    private string bucketName;
    private readonly TransferUtility _transferUtility;
    private readonly string _auditUrl;
    private readonly string _autoSyncAuthUrl;
    private readonly bool _auditDownload;
    private readonly ImprovedLocalFileWatcher _fileWatcher;
    /// <summary>
    /// Key prefix stripped before an S3 key is mapped to a local path; DeleteLocalFile strips it
    /// itself, while DownloadFile passes it to PathUtils.ToLocalPath.
    /// </summary>
    private readonly string _removePrefix;
    private readonly DebugLoggingService _debugLoggingService;
    private readonly NetworkFolderSynchronizer _networkSync;
    /// <summary>
    /// Size limit in whole megabytes; a value of zero or less turns the limit off, because
    /// DownloadFile only applies it when it is positive.
    /// </summary>
    private int _maxDownloadSize;
    /// <summary>
    /// Null means no check has run yet, which forces a remote check on the first validation.
    /// </summary>
    private bool? _autoSyncEnabled = null;
    /// <summary>
    /// Starts at MinValue so the refresh interval counts as already elapsed before the first check.
    /// </summary>
    private DateTime _lastAutoSyncCheck = DateTime.MinValue;
    /// <summary>
    /// Counts validations answered from the cache since the last remote check; each check resets it
    /// to 0.
    /// </summary>
    private int _downloadAttemptCount = 0;
    private TimeSpan _autoSyncRefreshInterval;
    /// <summary>
    /// How many cached answers are allowed before the next remote check; a value of 0 makes every
    /// validation go to the server.
    /// </summary>
    private int _autoSyncDownloadAttempt;
    /// <summary>
    /// When true, DownloadFile skips any object that FileUtils.IsImageFile does not accept.
    /// </summary>
    private bool _imageOnly;

    /// <summary>
    /// Seeds the auto-sync settings from the login response; ValidateAutoSyncState later replaces
    /// them with values from the auth endpoint.
    /// </summary>
    public S3NotificationSynchronizer(
        TransferUtility transferUtility,
        SyncSetting syncSetting,
        SyncLoginResponse syncLoginResponse,
        string queueManagementApiUrl,
        bool auditDownload,
        string auditUrl,
        string autoSyncAuthUrl,
        ILogger<S3NotificationSynchronizer> logger,
        ImprovedLocalFileWatcher fileWatcher,
        string bucketName,
        DebugLoggingService debugLoggingService = null,
        NetworkFolderSynchronizer networkSync = null)
    {
        _transferUtility = transferUtility;
        localPath = syncSetting.SyncFolder;
        _httpClient = new HttpClient();
        _queueManagementApiUrl = queueManagementApiUrl;
        _customerId = syncSetting.CustomerId;
        _syncSetting = syncSetting;
        _auditUrl = auditUrl;
        _auditDownload = auditDownload;
        _autoSyncAuthUrl = autoSyncAuthUrl;
        _logger = logger;
        _fileWatcher = fileWatcher;
        _removePrefix = syncLoginResponse.RemovePrefix;
        _maxDownloadSize = syncLoginResponse.MaxDownloadSize;
        // The login response gives the interval in minutes; for example, 15 becomes a 15-minute
        // span between forced re-checks.
        _autoSyncRefreshInterval = TimeSpan.FromMinutes(syncLoginResponse.AutoSyncSettingsRefreshInterval);
        _autoSyncDownloadAttempt = syncLoginResponse.AutoSyncDownloadAttempt;
        this.bucketName = bucketName;
        _imageOnly = syncLoginResponse.ImageOnly;
        _debugLoggingService = debugLoggingService;
        _networkSync = networkSync;
        _logger.LogInformation($"Initialized synchronizer for customer {bucketName}-{_customerId}");
    }

    // Helper method to log debug messages only if debug logging is enabled
    private void LogDebug(string message, params object[] args)
    {
        // The null-conditional call makes this a no-op when no debug service was supplied, so the
        // arguments are then never formatted or written.
        _debugLoggingService?.LogDebug(_logger, message, args);
    }

    private void LogDebug(string message)
    {
        _debugLoggingService?.LogDebug(_logger, message);
    }

    /// <summary>
    /// Returns true when the event was applied or deliberately ignored, and false when auto-sync is
    /// disabled or any step throws; every exception is caught here and never escapes.
    /// </summary>
    public async Task<bool> HandleS3Event(string messageJson)
    {
        try
        {
            // The envelope is read with default options, so its property names must match exactly;
            // only the inner event is read case-insensitively. A null envelope throws on the next
            // line and ends in the catch as false.
            var snsMessage = JsonSerializer.Deserialize<SNSMessage>(messageJson);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true
            };
            var eventBridgeEvent = JsonSerializer.Deserialize<EventBridgeS3Event>(snsMessage.Message, options);

            // Events without a Detail block count as handled, so they report success without
            // touching the disk.
            if (eventBridgeEvent?.Detail == null)
                return true;

            LogDebug($"Received S3 event: {JsonSerializer.Serialize(eventBridgeEvent)}");
            LogDebug($"S3 Event Details - Type: {eventBridgeEvent.DetailType}, Key: {eventBridgeEvent.Detail.Object.Key}, Time: {eventBridgeEvent.Time}");

            var processingResult = true;

            // Detail types are matched exactly; any other type leaves processingResult at true and
            // is ignored.
            if (eventBridgeEvent.DetailType == "Object Created" || eventBridgeEvent.DetailType == "Object Tags Added")
            {
                // The auto-sync gate covers downloads only; deletions go through even while
                // auto-sync is off.
                if (!await ValidateAutoSyncState())
                {
                    _logger.LogWarning("Auto-sync is disabled. Skipping download.");
                    return false;
                }

                processingResult = await DownloadFile(eventBridgeEvent.Detail.Object.Key, eventBridgeEvent.DetailType);
            }
            else if (eventBridgeEvent.DetailType == "Object Deleted")
            {
                processingResult = await DeleteLocalFile(eventBridgeEvent.Detail.Object.Key);
            }

            return processingResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process S3 event");
            return false;
        }
    }

    /// <summary>
    /// Calls the auth endpoint only when no answer is cached yet, when the cached answer has been
    /// used _autoSyncDownloadAttempt times, or when the refresh interval has passed. Otherwise it
    /// bumps the counter and returns the cached answer. For example, with 5 attempts and a
    /// 10-minute interval, the five calls after a check are answered from cache (the counter goes 1
    /// to 5), and the sixth checks again unless 10 minutes pass first.
    /// </summary>
    private async Task<bool> ValidateAutoSyncState()
    {
        try
        {
            if (!_autoSyncEnabled.HasValue ||
                _downloadAttemptCount >= _autoSyncDownloadAttempt ||
                DateTime.UtcNow - _lastAutoSyncCheck >= _autoSyncRefreshInterval)
            {
                _logger.LogInformation("Checking auto-sync state...");

                var request = new SyncLoginRequest
                {
                    ClientId = _syncSetting.ClientId,
                    ClientSecret = _syncSetting.ClientKey,
                    Workstation = _syncSetting.CustomerId,
                    SyncSize = -1  // Indicate this is an auth check only
                };

                var content = new StringContent(
                    JsonSerializer.Serialize(request),
                    Encoding.UTF8,
                    "application/json");

                // If this call throws, the catch returns false but leaves the timestamp and
                // counter unchanged, so the condition above still holds and the next call checks
                // again right away.
                var response = await _httpClient.PostAsync(_autoSyncAuthUrl, content);

                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        AllowTrailingCommas = true
                    };

                    var autoSyncResponse = JsonSerializer.Deserialize<AutoSyncAuthResponse>(responseContent, options);

                    if (autoSyncResponse != null)
                    {
                        _autoSyncEnabled = autoSyncResponse.Enabled;
                        // Server values overwrite those from the login response; an
                        // IntervalMinutes of 0 makes the elapsed-time test true on every call.
                        _autoSyncDownloadAttempt = autoSyncResponse.DownloadAttempt;
                        _autoSyncRefreshInterval = TimeSpan.FromMinutes(autoSyncResponse.IntervalMinutes);
                        _imageOnly = autoSyncResponse.ImageOnly;
                        
                        // Update max download size if it's different from the current value
                        if (autoSyncResponse.MaxDownloadSize > 0 && _maxDownloadSize != autoSyncResponse.MaxDownloadSize)
                        {
                            _logger.LogInformation($"Updating max download size from {_maxDownloadSize}MB to {autoSyncResponse.MaxDownloadSize}MB");
                            _maxDownloadSize = autoSyncResponse.MaxDownloadSize;
                        }
                        
                        _logger.LogInformation(
                            $"Auto-sync configuration updated - Enabled: {_autoSyncEnabled}, " +
                            $"Download Attempt: {_autoSyncDownloadAttempt}, " +
                            $"Interval: {autoSyncResponse.IntervalMinutes} minutes, " +
                            $"Max Download Size: {_maxDownloadSize}MB, " +
                            $"Image Only: {_imageOnly}");
                    }
                    else
                    {
                        // A null body disables auto-sync, the same as a failed status code below.
                        _autoSyncEnabled = false;
                        _logger.LogError("Failed to deserialize auto-sync auth response");
                    }
                }
                else
                {
                    _autoSyncEnabled = false;
                    _logger.LogWarning($"Auto-sync auth request failed with status code: {response.StatusCode}");
                }

                // These are reset even after a failed check, so a false answer from a failed check
                // stays cached for the whole interval or attempt window.
                _lastAutoSyncCheck = DateTime.UtcNow;
                _downloadAttemptCount = 0;
            }
            else
            {
                _downloadAttemptCount++;
            }

            return _autoSyncEnabled.GetValueOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate auto-sync state");
            return false;
        }
    }

    /// <summary>
    /// Runs a fixed series of skip checks (path outside the folder, missing object, folder marker,
    /// image-only, echo and rename checks, size, newer local copy) before downloading. Every skip
    /// returns true so the event counts as handled; false comes only from an exception caught at
    /// the end.
    /// </summary>
    private async Task<bool> DownloadFile(string key, string eventType)
    {
        try
        {
            // Event keys arrive URL-encoded; UrlDecode also turns '+' into a space, so
            // "my+file.txt" becomes "my file.txt".
            var decodedKey = HttpUtility.UrlDecode(key);
            LogDebug($"Attempting to download file. Original key: {key}, Decoded key: {decodedKey}");

            // Convert S3 path to local path and normalize for this filesystem
            var localFilePath = PathUtils.ToLocalPath(decodedKey, localPath, _removePrefix);
            // Keys with ".." segments could map outside the sync folder; those are skipped and
            // reported as handled.
            if (!IsWithinSyncFolder(localFilePath))
            {
                _logger.LogWarning($"Skipping download for {decodedKey} - resolved path is outside the sync folder");
                return true;
            }
            var localDirectory = Path.GetDirectoryName(localFilePath);

            // Get object metadata first to check if it exists and get its content type
            Amazon.S3.Model.GetObjectMetadataResponse objectMetadata;

            // The 30-second timeout covers only the metadata request; a cancellation there is
            // caught by the outer handler and returns false.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                try
                {
                    // The metadata supplies the size, the timestamps and the user metadata that
                    // the later checks need, and a NotFound here marks the event as stale.
                    objectMetadata = await _transferUtility.S3Client.GetObjectMetadataAsync(bucketName, decodedKey, cts.Token);
                }
                catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogWarning($"Skipping download for {decodedKey} - object no longer exists in S3 (stale event)");
                    return true; // Return true to continue processing other events
                }
            }

            // Check if this is a directory marker or folder creation event
            if (IsDirectoryEvent(decodedKey, objectMetadata.ContentLength))
            {
                LogDebug($"Detected folder creation event for: {decodedKey}");
                
                // Check if this is an upload that we recently made (echo prevention)
                if (_fileWatcher.WasRecentlyCreatedLocally(localFilePath))
                {
                    LogDebug($"Skipping folder creation for {decodedKey} as it was recently created locally");
                    return true;
                }
                
                // Create the local directory immediately for empty folders
                if (!Directory.Exists(localFilePath))
                {
                    // CreateDirectory also creates any missing intermediate directories.
                    Directory.CreateDirectory(localFilePath);
                    LogDebug($"Created local directory: {localFilePath}");
                }
                else
                {
                    LogDebug($"Directory already exists: {localFilePath}");
                }
                
                // Mark this directory as recently downloaded to prevent sync cycles
                _fileWatcher.MarkFileAsRecentlyDownloaded(localFilePath);
                
                return true; // Directory created successfully, no need to download content
            }

            // Check if imageOnly is enabled and skip non-image files
            if (_imageOnly && !FileUtils.IsImageFile(objectMetadata, decodedKey))
            {
                LogDebug($"Skipping non-image file: {decodedKey} (imageOnly mode is enabled)");
                return true; // Return true here to indicate successful processing (skipped)
            }

            // Check if this is an upload that we recently made (echo prevention)
            if (_fileWatcher.WasRecentlyUploaded(decodedKey))
            {
                LogDebug($"Skipping download for {decodedKey} as it was recently uploaded by us");
                return true;
            }

            // Check if this was recently created by user in our local folder (echo prevention)
            LogDebug($"Checking if {localFilePath} was recently created locally");
            if (_fileWatcher.WasRecentlyCreatedLocally(localFilePath))
            {
                LogDebug($"Skipping download for {decodedKey} as it was recently created locally");
                return true;
            }
            LogDebug($"File {localFilePath} was not recently created locally, allowing download");

            // Check if this file is in a recently renamed folder (conflict resolution)
            if (_fileWatcher.WasRecentlyRenamedFolder(decodedKey))
            {
                LogDebug($"Skipping download for {decodedKey} as it's in a recently renamed folder");
                return true;
            }

            // Check file size limit
            long objectSizeMB = objectMetadata.ContentLength / (1024 * 1024);
            if (_maxDownloadSize > 0 && objectSizeMB > _maxDownloadSize)
            {
                _logger.LogWarning($"Skipping large file: {decodedKey}. Size: {objectSizeMB}MB exceeds limit of {_maxDownloadSize}MB");
                return true; // Return true here to indicate successful processing (skipped)
            }

            // Check if local file exists and compare last modified times
            if (File.Exists(localFilePath))
            {
                var localLastModified = File.GetLastWriteTimeUtc(localFilePath);
                var originalLastModifiedMetadata = objectMetadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                    ? objectMetadata.Metadata["x-amz-meta-original-lastmodified"]
                    : null;

                // Parse the original timestamp or fall back to S3's last modified time
                var s3LastModified = originalLastModifiedMetadata != null && DateTime.TryParse(originalLastModifiedMetadata, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalTimestamp)
                    ? originalTimestamp
                    : objectMetadata.LastModified;

                // Skip download if local file is newer or same age as S3 file
                if (localLastModified >= s3LastModified)
                {
                    LogDebug($"Skipping download for {decodedKey} as local version is newer or same (Local: {localLastModified.ToLocalTime():MM/dd/yyyy HH:mm:ss}, S3: {s3LastModified.ToLocalTime():MM/dd/yyyy HH:mm:ss})");
                    return true;
                }
            }

            // Ensure local directory exists
            if (!Directory.Exists(localDirectory))
            {
                Directory.CreateDirectory(localDirectory);
            }

            // Mark this file as downloading to prevent sync cycles
            _fileWatcher.AddDownloadingFile(localFilePath);
            
            // Mark this file as recently downloaded to prevent immediate re-upload
            _fileWatcher.MarkFileAsRecentlyDownloaded(localFilePath);

            LogDebug($"📥 STARTING DOWNLOAD: {decodedKey} -> {localFilePath}");

            try
            {
                var downloadRequest = new TransferUtilityDownloadRequest
                {
                    BucketName = bucketName,
                    Key = decodedKey,
                    FilePath = localFilePath
                };

                try
                {
                    // A NotFound during the transfer is treated as a stale event and still passes
                    // through the finally block.
                    await _transferUtility.DownloadAsync(downloadRequest);
                }
                catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _logger.LogWarning($"Skipping download for {decodedKey} - object no longer exists in S3 (stale event during download)");
                    return true; // Return true to continue processing other events
                }

                // Set the last modified time from metadata if available
                var originalLastModified = objectMetadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified")
                    ? objectMetadata.Metadata["x-amz-meta-original-lastmodified"]
                    : null;
                if (originalLastModified != null && DateTime.TryParse(originalLastModified, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastModifiedTime))
                {
                    File.SetLastWriteTimeUtc(localFilePath, lastModifiedTime);
                    LogDebug($"Restored original last modified time {lastModifiedTime} for file {decodedKey}");
                }

                _logger.LogInformation($"Successfully downloaded file {decodedKey} to {localFilePath}");
                LogDebug($"📥 DOWNLOAD COMPLETED: {decodedKey} -> {localFilePath}");

                // Copy file to network folder if network sync is enabled
                if (_networkSync != null)
                {
                    try
                    {
                        var networkCopySuccess = await _networkSync.CopyFileToNetwork(localFilePath, decodedKey);
                        if (networkCopySuccess)
                        {
                            LogDebug($"📁 COPIED TO NETWORK: {localFilePath} -> {decodedKey}");
                        }
                        else
                        {
                            _logger.LogWarning($"Failed to copy file to network: {localFilePath}");
                        }
                    }
                    catch (Exception networkEx)
                    {
                        _logger.LogError(networkEx, $"Error copying file to network: {localFilePath}");
                    }
                }

                // Update the downloaded file timestamp again after all operations complete
                _fileWatcher.MarkFileAsRecentlyDownloaded(localFilePath);
                
                // Also update timestamps for parent directories to prevent folder sync cycles
                string parentDir = Path.GetDirectoryName(localFilePath);
                while (!string.IsNullOrEmpty(parentDir) && 
                       parentDir != Path.GetDirectoryName(_syncSetting.SyncFolder))
                {
                    _fileWatcher.MarkFileAsRecentlyDownloaded(parentDir);
                    LogDebug($"Marked parent directory as recently downloaded: {parentDir}");
                    parentDir = Path.GetDirectoryName(parentDir);
                }

                // The audit is posted only when auditing is on and a URL is set; UploadAuditFile
                // catches its own errors, so a failed audit still returns true.
                if (_auditDownload && !string.IsNullOrEmpty(_auditUrl))
                {
                    var audit = new S3Audit
                    {
                        ClientId = _syncSetting.ClientId,
                        BucketName = bucketName,
                        Workstation = _syncSetting.CustomerId,
                        Files = new List<FileInfo>
                        {
                            new FileInfo
                            {
                                // The audit records the decoded S3 key, not the local path, and
                                // the event's detail type.
                                FilePath = decodedKey,
                                FileSize = objectMetadata.ContentLength,
                                Event = eventType
                            }
                        }
                    };
                    await UploadAuditFile(audit);
                }

                return true;
            }
            finally
            {
                // Always remove the file from downloading set, even if download fails
                await _fileWatcher.RemoveDownloadingFile(localFilePath);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged here, not the full exception; returning false reports the
            // event as failed.
            _logger.LogError($"Error downloading file {key}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the raw, still-encoded key for the watcher checks, the trailing-slash test and the
    /// network delete, and the decoded key only to build the local path. The key is mapped to a
    /// path here in place, not through PathUtils.ToLocalPath.
    /// </summary>
    private async Task<bool> DeleteLocalFile(string key)
    {
        try
        {
            // If the file was recently deleted locally by our own hard delete operation,
            // we should skip processing this event to avoid redundant network copy deletion
            if (_fileWatcher.WasRecentlyDeletedFromS3(key))
            {
                LogDebug($"Skipping redundant local deletion for {key} - file was recently deleted locally");
                return true;
            }

            // Check if this file is in a recently renamed folder (conflict resolution)
            if (_fileWatcher.WasRecentlyRenamedFolder(key))
            {
                LogDebug($"Skipping deletion for {key} as it's in a recently renamed folder");
                return true;
            }

            // Mark this key as processed to prevent duplicate processing
            _fileWatcher.MarkFileAsRecentlyDeletedFromS3(key);
            
            // Decode the S3 object key
            var decodedKey = HttpUtility.UrlDecode(key);
            LogDebug($"Attempting to delete file. Original key: {key}, Decoded key: {decodedKey}");
            
            // Remove the prefix from the key if configured
            var adjustedKey = decodedKey;
            // The prefix is removed only when the key actually starts with it; other keys are
            // mapped unchanged.
            if (!string.IsNullOrEmpty(_removePrefix) && PathNormalizer.StartsWith(decodedKey, _removePrefix))
            {
                adjustedKey = PathNormalizer.RemovePrefix(decodedKey, _removePrefix);
                LogDebug($"Removed prefix from key. New key: {adjustedKey}");
            }
            
            // Convert S3 path separators to local OS path separators
            adjustedKey = PathNormalizer.ConvertPathFormat(adjustedKey, false);
            
            // Get local file path
            var localFilePath = Path.Combine(localPath, adjustedKey);
            if (!IsWithinSyncFolder(localFilePath))
            {
                _logger.LogWarning($"Skipping deletion for {decodedKey} - resolved path is outside the sync folder");
                return true;
            }
            
            LogDebug($"Checking for file at path: {localFilePath}");
            
            // Handle directory deletion (when key ends with '/')
            if (key.EndsWith("/"))
            {
                if (Directory.Exists(localFilePath))
                {
                    try
                    {
                        Directory.Delete(localFilePath, true);
                        LogDebug($"Successfully deleted directory at {localFilePath}");
                    }
                    catch (DirectoryNotFoundException)
                    {
                        LogDebug($"Directory {localFilePath} already deleted");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Error while trying to delete directory {localFilePath}: {ex.Message}");
                        
                        // If directory delete fails, let's see if it's empty and try again
                        try {
                            var remainingEntries = Directory.GetFileSystemEntries(localFilePath);
                            if (remainingEntries.Length == 0) {
                                Directory.Delete(localFilePath, false);
                                LogDebug($"Successfully deleted empty directory at {localFilePath}");
                            } else {
                                LogDebug($"Directory {localFilePath} is not empty, has {remainingEntries.Length} entries remaining");
                            }
                        } catch (Exception emptyDirEx) {
                            _logger.LogWarning($"Error while trying to delete empty directory {localFilePath}: {emptyDirEx.Message}");
                        }
                    }
                }
                else
                {
                    _logger.LogWarning($"Directory not found at {localFilePath}");
                }
                
                // Also delete from network folder if it exists
                if (_networkSync != null)
                {
                    try
                    {
                        var networkDeleteSuccess = await _networkSync.DeleteFileFromNetwork(key);
                        if (networkDeleteSuccess)
                        {
                            LogDebug($"🗑️ DELETED DIRECTORY FROM NETWORK: {key}");
                        }
                        else
                        {
                            _logger.LogWarning($"Failed to delete directory from network: {key}");
                        }
                    }
                    catch (Exception networkEx)
                    {
                        _logger.LogError(networkEx, $"Error deleting directory from network: {key}");
                    }
                }
                
                return true;
            }
            
            // Check if file exists and delete it
            if (File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
                LogDebug($"Successfully deleted file at {localFilePath}");
                
                // Also delete from network folder if it exists
                if (_networkSync != null)
                {
                    try
                    {
                        var networkDeleteSuccess = await _networkSync.DeleteFileFromNetwork(key);
                        if (networkDeleteSuccess)
                        {
                            LogDebug($"🗑️ DELETED FROM NETWORK: {key}");
                        }
                        else
                        {
                            _logger.LogWarning($"Failed to delete file from network: {key}");
                        }
                    }
                    catch (Exception networkEx)
                    {
                        _logger.LogError(networkEx, $"Error deleting file from network: {key}");
                    }
                }
                
                // Check if the parent directory is empty and clean it up with retries
                await CleanupEmptyParentDirectoriesAsync(localFilePath);
                
                return true;
            }
            
            // A missing file still counts as handled, and no network delete is attempted for it.
            _logger.LogWarning($"File or directory not found at {localFilePath}");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error deleting file {key}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Walks upward from the deleted file's directory, deleting each directory that is now empty.
    /// It stops at the sync root (relative path "."), at a directory that is missing or not empty,
    /// or when a delete fails. For example, deleting Sync\a\b\f.txt where b and a become empty
    /// removes b, then a, then stops at Sync. Full paths are compared, so a trailing separator on
    /// localPath does not matter.
    /// </summary>
    private async Task CleanupEmptyParentDirectoriesAsync(string filePath)
    {
        try
        {
            var currentDir = Path.GetDirectoryName(filePath);
            
            while (!string.IsNullOrEmpty(currentDir) && Directory.Exists(currentDir) && Path.GetRelativePath(Path.GetFullPath(localPath), Path.GetFullPath(currentDir)) != ".")
            {
                // Add a small delay to ensure file operations are complete
                await Task.Delay(100);
                
                var entries = Directory.GetFileSystemEntries(currentDir);
                if (entries.Length == 0)
                {
                    // Directory is empty, try to delete it with retries
                    bool deleted = await RetryDirectoryDelete(currentDir, 3);
                    if (deleted)
                    {
                        _logger.LogInformation($"Deleted empty parent directory: {currentDir}");
                        
                        // Move up to parent directory
                        currentDir = Path.GetDirectoryName(currentDir);
                    }
                    else
                    {
                        _logger.LogWarning($"Failed to delete directory after retries: {currentDir}");
                        break;
                    }
                }
                else
                {
                    // Directory is not empty, stop cleanup
                    _logger.LogDebug($"Directory not empty, stopping cleanup: {currentDir} ({entries.Length} entries)");
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Error while trying to clean up empty parent directories: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true when the directory is already gone or is deleted, and false when it has become
    /// non-empty, access is denied or every attempt fails. With 3 attempts the waits are 500 ms and
    /// then 1000 ms, with no wait after the last attempt. The emptiness check runs again on each
    /// attempt because files can appear between tries.
    /// </summary>
    private async Task<bool> RetryDirectoryDelete(string directoryPath, int maxRetries = 3)
    {
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    return true; // Already deleted
                }

                var entries = Directory.GetFileSystemEntries(directoryPath);
                if (entries.Length > 0)
                {
                    _logger.LogDebug($"Directory {directoryPath} is no longer empty ({entries.Length} entries), skipping deletion");
                    return false;
                }

                Directory.Delete(directoryPath, false);
                return true;
            }
            catch (IOException ex) when (ex.Message.Contains("being used by another process"))
            {
                _logger.LogDebug($"Directory {directoryPath} is locked (attempt {attempt}/{maxRetries}): {ex.Message}");
                if (attempt < maxRetries)
                {
                    await Task.Delay(500 * attempt); // Increasing backoff
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.LogWarning($"Access denied when trying to delete directory {directoryPath}: {ex.Message}");
                return false; // Don't retry for permission issues
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"Unexpected error deleting directory {directoryPath} (attempt {attempt}/{maxRetries}): {ex.Message}");
                if (attempt < maxRetries)
                {
                    await Task.Delay(500 * attempt);
                }
            }
        }

        return false;
    }

    // Public method for periodic cleanup of empty directories
    public async Task PerformPeriodicCleanupAsync()
    {
        try
        {
            _logger.LogInformation("Starting periodic cleanup of empty directories...");
            await CleanupEmptyDirectoriesRecursively(localPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during periodic cleanup");
        }
    }

    /// <summary>
    /// Post-order walk: children are cleaned first, so a chain of empty folders collapses in one
    /// pass. For example, with Sync\a\b both empty, b is deleted and a then reads as empty and is
    /// deleted too. Each call catches its own errors, so a failing subtree does not stop its
    /// siblings.
    /// </summary>
    private async Task CleanupEmptyDirectoriesRecursively(string directoryPath)
    {
        try
        {
            if (!Directory.Exists(directoryPath))
                return;

            // Get all subdirectories
            var subdirectories = Directory.GetDirectories(directoryPath);
            
            // First, recursively clean up subdirectories
            foreach (var subdir in subdirectories)
            {
                await CleanupEmptyDirectoriesRecursively(subdir);
            }
            
            // After cleaning subdirectories, check if this directory is now empty (the sync folder itself stays)
            var remainingEntries = Directory.GetFileSystemEntries(directoryPath);
            // The root is protected by plain string equality; this holds because the walk starts
            // from localPath itself, and the child paths from GetDirectories never equal it.
            if (remainingEntries.Length == 0 && directoryPath != localPath)
            {
                bool deleted = await RetryDirectoryDelete(directoryPath, 3);
                if (deleted)
                {
                    _logger.LogInformation($"Periodic cleanup: Deleted empty directory: {directoryPath}");
                }
                else
                {
                    _logger.LogDebug($"Periodic cleanup: Could not delete directory (may be locked): {directoryPath}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Error during recursive cleanup of {directoryPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// A non-success status throws in EnsureSuccessStatusCode and is logged with nothing rethrown.
    /// Both log lines read Files[0], so the audit must hold at least one entry, which DownloadFile
    /// always provides.
    /// </summary>
    private async Task UploadAuditFile(S3Audit audit)
    {
        try
        {
            var content = new StringContent(
                JsonSerializer.Serialize(audit),
                Encoding.UTF8,
                "application/json");
            var response = await _httpClient.PostAsync(_auditUrl, content);
            response.EnsureSuccessStatusCode();
            _logger.LogInformation($"Successfully uploaded audit for file {audit.Files[0].FilePath}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to upload audit for file {audit.Files[0].FilePath}");
        }
    }

    /// <summary>
    /// An empty localPath falls back to the current directory. GetRelativePath gives "." for the
    /// root itself (accepted), a "..\"-prefixed path for siblings such as C:\Other (rejected), and
    /// an absolute path for a different drive such as D:\x (rejected because it is rooted). A name
    /// like "..foo" is accepted because only ".." as a whole segment is tested.
    /// </summary>
    private bool IsWithinSyncFolder(string path)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(localPath) ? "." : localPath);
        var relative = Path.GetRelativePath(basePath, Path.GetFullPath(path));
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// A key counts as a directory only when it ends with '/'; a zero-length object without the
    /// slash is treated as an ordinary file.
    /// </summary>
    private bool IsDirectoryEvent(string s3Key, long contentLength)
    {
        // Check for S3 directory marker (ends with '/')
        if (s3Key.EndsWith("/"))
        {
            _logger.LogDebug($"Detected folder marker: {s3Key} (size: {contentLength})");
            return true;
        }

        return false;
    }
}
