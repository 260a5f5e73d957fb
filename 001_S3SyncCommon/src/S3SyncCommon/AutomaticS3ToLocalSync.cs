/*
 * Keeps a local folder in step with S3 objects through two timer-driven paths: queued S3 events
 * drained in small batches, and a periodic full scan handed to SafeManualSync. ProcessS3Event only
 * enqueues. Each event-timer tick takes up to ten events under a one-slot semaphore and handles
 * them concurrently. Created or updated objects that pass the size, image and timestamp filters
 * are downloaded, and deleted objects remove the local file and then prune folders left empty.
 * Keys become local paths by stripping an optional prefix and combining the rest within the local
 * root, and the configuration chosen at construction decides which timers exist and what is
 * filtered.
 */
using S3SyncCommon;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon;

/// <summary>
/// Service for automatic S3-to-local synchronization without manual operations
/// </summary>
public class AutomaticS3ToLocalSync : IDisposable
{
    private readonly ILogger<AutomaticS3ToLocalSync> _logger;
    private readonly IS3Service _s3Service;
    private readonly string _localPath;
    private readonly string? _removePrefix;
    /// <summary>
    /// Filled by ProcessS3Event from any thread and drained only by ProcessS3Events, so nothing
    /// queued is acted on until the event timer fires.
    /// </summary>
    private readonly ConcurrentQueue<S3Event> _s3EventQueue = new();
    /// <summary>
    /// Left null when periodic scanning is disabled, which is why Dispose uses null-conditional
    /// calls on both timers.
    /// </summary>
    private readonly Timer _periodicScanTimer;
    private readonly Timer _eventProcessingTimer;
    /// <summary>
    /// One slot, so a tick that fires while an earlier batch is still downloading waits for it
    /// instead of draining the queue in parallel.
    /// </summary>
    private readonly SemaphoreSlim _processingSemaphore = new(1, 1);
    private bool _isDisposed;
    private readonly AutomaticSyncConfig _config;

    public AutomaticS3ToLocalSync(
        ILogger<AutomaticS3ToLocalSync> logger,
        IS3Service s3Service,
        string localPath,
        string? removePrefix = null,
        AutomaticSyncConfig? config = null)
    {
        _logger = logger;
        _s3Service = s3Service;
        _localPath = localPath;
        _removePrefix = removePrefix;
        // A null config falls back to the defaults: all three switches on, a scan every 5 minutes,
        // an event batch every 30 seconds and a 100 MB limit.
        _config = config ?? new AutomaticSyncConfig();

        // Initialize timers
        if (_config.EnablePeriodicScan)
        {
            // Due time equals the period, so the first tick comes one full interval after
            // construction; with the defaults the first scan runs after 5 minutes.
            _periodicScanTimer = new Timer(PerformPeriodicScan, null, 
                _config.PeriodicScanInterval, _config.PeriodicScanInterval);
        }

        if (_config.EnableEventProcessing)
        {
            _eventProcessingTimer = new Timer(ProcessS3Events, null, 
                _config.EventProcessingInterval, _config.EventProcessingInterval);
        }

        _logger.LogInformation("AutomaticS3ToLocalSync initialized with automatic synchronization");
    }

    /// <summary>
    /// Queue an S3 event for processing
    /// </summary>
    public void ProcessS3Event(S3Event s3Event)
    {
        // With automatic sync off, events are dropped rather than queued, so turning the flag on
        // later does not replay them.
        if (!_config.EnableAutomaticSync)
        {
            return;
        }

        _s3EventQueue.Enqueue(s3Event);
        _logger.LogDebug($"Queued S3 event: {s3Event.Type} - {s3Event.S3Key}");
    }

    /// <summary>
    /// Process S3 events automatically
    /// </summary>
    private async void ProcessS3Events(object? state)
    {
        // Runs as a timer callback declared async void, so the try/catch below is what keeps
        // exceptions from leaving the callback.
        if (_isDisposed || !_config.EnableEventProcessing)
        {
            return;
        }

        try
        {
            await _processingSemaphore.WaitAsync();

            var eventsToProcess = new List<S3Event>();
            // At most 10 events leave the queue per tick; with the 30-second default, 25 queued
            // events take three ticks of 10, 10 and 5.
            var batchSize = 10;
            
            // The count test comes before TryDequeue in the condition, so once 10 events are taken
            // no eleventh is removed from the queue and then left out of the batch.
            for (int i = 0; i < batchSize && _s3EventQueue.TryDequeue(out var s3Event); i++)
            {
                eventsToProcess.Add(s3Event);
            }

            if (eventsToProcess.Any())
            {
                _logger.LogDebug($"Processing batch of {eventsToProcess.Count} S3 events");
                
                // Process events concurrently
                var processingTasks = eventsToProcess.Select(evt => ProcessS3EventAsync(evt));
                // Each per-event handler catches its own exceptions, so one failed download or
                // delete does not stop the others in the batch.
                await Task.WhenAll(processingTasks);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing S3 events");
        }
        finally
        {
            // Release is skipped after Dispose because Dispose has already disposed the semaphore
            // and releasing it would throw.
            if (!_isDisposed) _processingSemaphore.Release();
        }
    }

    /// <summary>
    /// Process a single S3 event
    /// </summary>
    private async Task ProcessS3EventAsync(S3Event s3Event)
    {
        try
        {
            // The path is resolved before the switch so both branches act on the same mapped path;
            // an exception from the mapping is logged by the catch below.
            var localFilePath = GetLocalFilePath(s3Event.S3Key);

            // An event type not matched by a case here is ignored without logging.
            switch (s3Event.Type)
            {
                case S3EventType.ObjectCreated:
                case S3EventType.ObjectUpdated:
                    await HandleS3FileCreatedOrUpdated(s3Event, localFilePath);
                    break;

                case S3EventType.ObjectDeleted:
                    await HandleS3FileDeleted(s3Event, localFilePath);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error processing S3 event: {s3Event.Type} - {s3Event.S3Key}");
        }
    }

    /// <summary>
    /// Handle S3 file creation or update
    /// </summary>
    private async Task HandleS3FileCreatedOrUpdated(S3Event s3Event, string localFilePath)
    {
        try
        {
            // Check if we should download this file
            if (!ShouldDownloadFile(s3Event, localFilePath))
            {
                // GetSkipReason evaluates the filters again only to build this log text.
                _logger.LogDebug($"Skipping download for {s3Event.S3Key}: {GetSkipReason(s3Event, localFilePath)}");
                return;
            }

            // Ensure directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(localFilePath)!);

            // Download the file
            await _s3Service.DownloadFileAsync(s3Event.S3Key, localFilePath);

            // Update file timestamp to match S3
            if (s3Event.LastModified.HasValue)
            {
                // Matching the local write time to S3 lets a later ShouldDownloadFile check see
                // equal timestamps and skip the same object.
                File.SetLastWriteTimeUtc(localFilePath, s3Event.LastModified.Value);
            }

            _logger.LogInformation($"Downloaded S3 file: {s3Event.S3Key} -> {localFilePath}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to download S3 file: {s3Event.S3Key}");
        }
    }

    /// <summary>
    /// Handle S3 file deletion
    /// </summary>
    private async Task HandleS3FileDeleted(S3Event s3Event, string localFilePath)
    {
        try
        {
            // A missing local file makes the deletion a no-op, and no folder cleanup runs.
            if (File.Exists(localFilePath))
            {
                File.Delete(localFilePath);
                _logger.LogInformation($"Deleted local file: {localFilePath} (S3 file deleted)");

                // Clean up empty directories
                await CleanupEmptyDirectories(Path.GetDirectoryName(localFilePath));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to delete local file: {localFilePath}");
        }
    }

    /// <summary>
    /// Check if file should be downloaded
    /// </summary>
    private bool ShouldDownloadFile(S3Event s3Event, string localFilePath)
    {
        // Check file size limit
        if (s3Event.FileSize.HasValue)
        {
            // The long literal widens the product, so large limits do not overflow int; with 100
            // the limit is 104,857,600 bytes, and an event without a size skips this check.
            if (s3Event.FileSize.Value > _config.MaxFileSizeMB * 1024L * 1024)
            {
                return false;
            }
        }

        // Check if it's an image and image-only mode is enabled
        if (_config.EnableImageOnly)
        {
            // An object counts as an image if either its key extension or its content type says
            // so.
            if (!IsImageFile(s3Event.S3Key, s3Event.ContentType))
            {
                return false;
            }
        }

        // Check if local file exists and has different timestamp
        if (File.Exists(localFilePath))
        {
            var localFileInfo = new System.IO.FileInfo(localFilePath);
            // With no LastModified on the event, an existing local file is overwritten without
            // comparing times.
            if (s3Event.LastModified.HasValue)
            {
                // Skip if timestamps are equal (within 2 second tolerance)
                if (Math.Abs((s3Event.LastModified.Value - localFileInfo.LastWriteTimeUtc).TotalSeconds) <= TimestampComparator.GetPrecisionTolerance().TotalSeconds)
                {
                    // Times within TimestampComparator's tolerance count as equal; with a 2-second
                    // tolerance, S3 at 10:00:03 and local at 10:00:02 give a 1-second gap and the
                    // download is skipped.
                    return false;
                }

                // Beyond the tolerance, only an S3 copy strictly newer than the local file is
                // downloaded.
                if (localFileInfo.LastWriteTimeUtc >= s3Event.LastModified.Value)
                {
                    return false; // Local file is newer or same
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Get reason for skipping file
    /// </summary>
    private string GetSkipReason(S3Event s3Event, string localFilePath)
    {
        // Checks size first and image type second, the same order as ShouldDownloadFile, so the
        // reason named is the first of these filters that rejects the event.
        if (s3Event.FileSize.HasValue)
        {
            if (s3Event.FileSize.Value > _config.MaxFileSizeMB * 1024L * 1024)
            {
                return $"File size exceeds limit ({_config.MaxFileSizeMB}MB)";
            }
        }

        if (_config.EnableImageOnly)
        {
            if (!IsImageFile(s3Event.S3Key, s3Event.ContentType))
            {
                return "Non-image file (image-only mode enabled)";
            }
        }

        if (File.Exists(localFilePath))
        {
            var localFileInfo = new System.IO.FileInfo(localFilePath);
            if (s3Event.LastModified.HasValue)
            {
                // Use timestamp comparison utility
                if (!TimestampComparator.ShouldDownload(s3Event.LastModified.Value, localFileInfo.LastWriteTimeUtc))
                {
                    if (TimestampComparator.IsEqual(s3Event.LastModified.Value, localFileInfo.LastWriteTimeUtc))
                    {
                        return "Equal timestamps within tolerance";
                    }
                    else
                    {
                        return "Local file is newer or same age";
                    }
                }
            }
        }

        // Returned when none of the checks in this method rejects the event.
        return "Unknown reason";
    }

    /// <summary>
    /// Check if file is an image
    /// </summary>
    private bool IsImageFile(string s3Key, string contentType)
    {
        // ToLower makes the extension match case-insensitive; a key with no extension yields an
        // empty string, and the content type alone decides.
        var extension = Path.GetExtension(s3Key).ToLower();
        var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
        
        return imageExtensions.Contains(extension) || 
               contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Get local file path from S3 key
    /// </summary>
    private string GetLocalFilePath(string s3Key)
    {
        var relativePath = s3Key;
        
        // The prefix is matched ignoring case and removed together with any slashes that follow
        // it; with prefix "photos", the key "photos/trip/a.jpg" becomes "trip/a.jpg".
        if (!string.IsNullOrEmpty(_removePrefix) && s3Key.StartsWith(_removePrefix, StringComparison.OrdinalIgnoreCase))
        {
            relativePath = s3Key[_removePrefix.Length..].TrimStart('/');
        }

        // Convert forward slashes to backslashes for Windows
        relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

        return PathUtils.CombineWithinBase(_localPath, relativePath, s3Key);
    }

    /// <summary>
    /// Clean up empty directories
    /// </summary>
    private async Task CleanupEmptyDirectories(string? directoryPath)
    {
        // Stops at the local root, compared without its trailing separator, so the sync folder
        // itself is not deleted even when it is empty.
        if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath) || directoryPath == Path.TrimEndingDirectorySeparator(_localPath))
        {
            return;
        }

        try
        {
            // Check if directory is empty
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
                _logger.LogDebug($"Deleted empty directory: {directoryPath}");
                
                // Recursively check parent directory
                var parentDir = Path.GetDirectoryName(directoryPath);
                if (!string.IsNullOrEmpty(parentDir) && parentDir != Path.TrimEndingDirectorySeparator(_localPath))
                {
                    // Climbs one level per call until a non-empty folder or the root is reached;
                    // deleting root/a/b/c.jpg can remove b and then a.
                    await CleanupEmptyDirectories(parentDir);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to cleanup directory: {directoryPath}");
        }
    }

    /// <summary>
    /// Perform periodic scan to detect changes
    /// </summary>
    private async void PerformPeriodicScan(object? state)
    {
        // Timer callback declared async void; the catch below keeps scan failures from leaving the
        // timer thread.
        if (_isDisposed || !_config.EnablePeriodicScan)
        {
            return;
        }

        try
        {
            _logger.LogInformation("Performing periodic S3-to-local scan");
            
            await PerformS3ToLocalScan();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during periodic S3-to-local scan");
        }
    }

    /// <summary>
    /// Perform S3-to-local scan
    /// </summary>
    private async Task PerformS3ToLocalScan()
    {
        try
        {
            // A new SafeManualSync with a null logger is built for each scan and given the same
            // prefix, size limit and image-only switch; scans do not take the processing
            // semaphore, so a scan can overlap an event batch.
            var safeSync = new SafeManualSync(Microsoft.Extensions.Logging.Abstractions.NullLogger<SafeManualSync>.Instance,
                _s3Service, _localPath, _removePrefix, _config.MaxFileSizeMB, _config.EnableImageOnly);
            var result = await safeSync.SyncS3ToLocalAsync();
            _logger.LogInformation($"S3-to-local scan completed: {result.FilesProcessed} files downloaded");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during S3-to-local scan");
        }
    }

    /// <summary>
    /// Force immediate S3-to-local sync
    /// </summary>
    public async Task ForceS3ToLocalSync()
    {
        _logger.LogInformation("Forcing immediate S3-to-local sync");
        // Runs the same scan as the timer path on the caller's task, whatever the
        // EnablePeriodicScan switch or disposal state.
        await PerformS3ToLocalScan();
    }

    /// <summary>
    /// Get sync status
    /// </summary>
    public S3ToLocalSyncStatus GetSyncStatus()
    {
        // QueuedEvents is a snapshot of the queue length at the moment of the call.
        return new S3ToLocalSyncStatus
        {
            IsEnabled = _config.EnableAutomaticSync,
            PeriodicScanEnabled = _config.EnablePeriodicScan,
            EventProcessingEnabled = _config.EnableEventProcessing,
            QueuedEvents = _s3EventQueue.Count,
            LastScanTime = DateTime.UtcNow,
            LocalPath = _localPath
        };
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        // The flag is set first so timer callbacks that are already pending see it and return
        // early.
        _isDisposed = true;
        _periodicScanTimer?.Dispose();
        _eventProcessingTimer?.Dispose();
        _processingSemaphore?.Dispose();
    }

    /// <summary>
    /// S3 event types
    /// </summary>
    public enum S3EventType
    {
        ObjectCreated,
        ObjectDeleted,
        ObjectUpdated
    }

    /// <summary>
    /// S3 event information
    /// </summary>
    public class S3Event
    {
        public S3EventType Type { get; set; }
        public string S3Key { get; set; } = string.Empty;
        public DateTime DetectedAt { get; set; }
        /// <summary>
        /// FileSize and LastModified are optional; when either is null, the matching size check or
        /// timestamp comparison is skipped.
        /// </summary>
        public long? FileSize { get; set; }
        public DateTime? LastModified { get; set; }
        /// <summary>
        /// Defaults to empty so IsImageFile can call StartsWith on it directly; an empty type
        /// leaves the decision to the extension.
        /// </summary>
        public string ContentType { get; set; } = string.Empty;
    }

    /// <summary>
    /// Automatic sync configuration
    /// </summary>
    public class AutomaticSyncConfig
    {
        /// <summary>
        /// Only controls enqueuing in ProcessS3Event; the timers run on their own switches.
        /// </summary>
        public bool EnableAutomaticSync { get; set; } = true;
        public bool EnablePeriodicScan { get; set; } = true;
        public bool EnableEventProcessing { get; set; } = true;
        public bool EnableImageOnly { get; set; } = false;
        public TimeSpan PeriodicScanInterval { get; set; } = TimeSpan.FromMinutes(5);
        public TimeSpan EventProcessingInterval { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Compared in bytes as MaxFileSizeMB × 1,048,576.
        /// </summary>
        public int MaxFileSizeMB { get; set; } = 100;
        public TimeSpan EventTimeout { get; set; } = TimeSpan.FromMinutes(10);
    }
}
