using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon;

/// <summary>
/// Delays each file event per path, merges events that arrive for the same path while one is
/// pending, then uploads or deletes in S3 and mirrors the change to an optional network folder.
/// </summary>
public class EnhancedDelayedFileEventProcessor : IDisposable
{
    public enum FileEventType { Created, Changed, Deleted, Renamed }

    private enum EventResolution { KeepExisting, ReplaceWithNew, KeepBoth, CancelBoth }

    /// <summary>
    /// For Renamed, FilePath is the new path and OriginalPath the old one. EnqueueEvent overwrites
    /// S3RelativePath and Priority.
    /// </summary>
    public class FileEvent
    {
        public FileEventType Type { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string OriginalPath { get; set; } = string.Empty;
        public string NewPath { get; set; } = string.Empty;
        public DateTime DetectedAt { get; set; }
        public int Priority { get; set; } = 0;
        public bool IsDirectory { get; set; } = false;
        public string S3RelativePath { get; set; } = string.Empty;
    }

    public class EnhancedProcessingConfig
    {
        /// <summary>
        /// Used for ordinary events; default-named and already-pending paths use fixed delays
        /// instead.
        /// </summary>
        public TimeSpan DefaultVerificationDelay { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ProcessingInterval { get; set; } = TimeSpan.FromMilliseconds(100);
        public TimeSpan FileStabilityCheckDelay { get; set; } = TimeSpan.FromMilliseconds(200);
        public int MaxConcurrentEvents { get; set; } = 50;
        public bool EnableEventCancellation { get; set; } = true;
        public bool EnableFileStabilityCheck { get; set; } = true;
        public TimeSpan MaxOperationWait { get; set; } = TimeSpan.FromSeconds(30);
        public bool EnableBulkOperationDetection { get; set; } = true;
        public int BulkOperationThreshold { get; set; } = BULK_OPERATION_THRESHOLD;
        public TimeSpan BulkOperationWindow { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan BulkOperationDelay { get; set; } = TimeSpan.FromSeconds(2);
        public int MaxBulkBatchSize { get; set; } = 500;
        public bool EnableMemoryManagement { get; set; } = true;
        public int MaxQueueSize { get; set; } = MAX_QUEUE_SIZE;
        public int MemoryPressureThreshold { get; set; } = MEMORY_PRESSURE_THRESHOLD;
        public TimeSpan MemoryCleanupInterval { get; set; } = TimeSpan.FromSeconds(30);
        public bool EnableAdaptiveProcessing { get; set; } = true;
        public TimeSpan QuietPeriodThreshold { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan MaxAdaptiveDelay { get; set; } = TimeSpan.FromMinutes(1);
        public TimeSpan EventDetectionWindow { get; set; } = TimeSpan.FromSeconds(10);
        public bool EnableEventRecovery { get; set; } = true;
        public int MaxRecoveryAttempts { get; set; } = 3;
        public TimeSpan RecoveryDelay { get; set; } = TimeSpan.FromSeconds(5);
        public bool EnableEventDropRecovery { get; set; } = true;
        public TimeSpan EventDropRecoveryDelay { get; set; } = TimeSpan.FromMinutes(3);
        public TimeSpan EventDropRecoveryQuietPeriod { get; set; } = TimeSpan.FromMinutes(3);
        public TimeSpan FullScanCooldownPeriod { get; set; } = TimeSpan.FromMinutes(3); // Cooldown period after network sync failures
    }

    private readonly ConcurrentQueue<FileEvent> _eventQueue = new();
    /// <summary>
    /// Keyed by full local path. An entry exists while that path's event is waiting or being
    /// processed.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingEvents = new();
    /// <summary>
    /// Mirrors _pendingEvents so conflict resolution knows which type is pending.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileEventType> _pendingEventTypes = new();
    /// <summary>
    /// Entries stay until Dispose, so one object guards a path for the processor's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _fileLocks = new();
    private readonly Timer _processingTimer;
    private readonly ILogger<EnhancedDelayedFileEventProcessor> _logger;
    private readonly EnhancedProcessingConfig _config;
    private readonly IS3Service _s3Service;
    private readonly string _watchPath;
    private readonly string? _removePrefix;
    private readonly string? _backupPrefix;
    private readonly int _maxDownloadSize;
    private readonly bool _imageOnly;
    private readonly ImprovedLocalFileWatcher? _fileWatcher;
    private readonly DebugLoggingService? _debugLoggingService;
    private readonly NetworkFolderSynchronizer? _networkSync;
    private bool _isDisposed;
    /// <summary>
    /// 0 when idle, 1 while a timer tick is working; swapped with Interlocked.
    /// </summary>
    private int _isProcessingQueue;
    
    // Network sync failure protection
    private volatile bool _networkSyncFailed = false;
    /// <summary>
    /// Read and written under _networkSyncLock.
    /// </summary>
    private DateTime _lastNetworkSyncFailure = DateTime.MinValue;
    private readonly object _networkSyncLock = new object();
    
    // Memory and bulk operation tracking
    private const int MAX_QUEUE_SIZE = 50000;
    private const int MEMORY_PRESSURE_THRESHOLD = 30000;
    private const int BULK_OPERATION_THRESHOLD = 100;
    private int _recentEventCount;
    /// <summary>
    /// EnqueueEvent writes this under both _networkSyncLock and _lastEventTimeLock, matching the
    /// lock each reader takes.
    /// </summary>
    private DateTime _lastEventTime = DateTime.MinValue;
    private DateTime _lastBulkCheckTime = DateTime.MinValue;
    /// <summary>
    /// Set only in DetectBulkOperation; it switches batch size and adaptive delay.
    /// </summary>
    private bool _isBulkOperationActive;
    private DateTime _lastBulkOperationStart = DateTime.MinValue;
    private readonly object _bulkOperationLock = new object();
    private readonly object _lastEventTimeLock = new object();

    /// <summary>
    /// removePrefix is passed to PathUtils to build S3 keys. maxDownloadSize is in MB, with 0
    /// meaning no limit. imageOnly and maxDownloadSize apply only to the missed-file scan.
    /// </summary>
    public EnhancedDelayedFileEventProcessor(
        ILogger<EnhancedDelayedFileEventProcessor> logger,
        IS3Service s3Service,
        string watchPath,
        string? removePrefix = null,
        string? backupPrefix = null,
        int maxDownloadSize = 0,
        bool imageOnly = true,
        EnhancedProcessingConfig? config = null,
        ImprovedLocalFileWatcher? fileWatcher = null,
        DebugLoggingService? debugLoggingService = null,
        NetworkFolderSynchronizer? networkSync = null)
    {
        _logger = logger;
        _s3Service = s3Service;
        _watchPath = watchPath;
        _removePrefix = removePrefix;
        _backupPrefix = backupPrefix;
        _maxDownloadSize = maxDownloadSize;
        _imageOnly = imageOnly;
        _fileWatcher = fileWatcher;
        _debugLoggingService = debugLoggingService;
        _networkSync = networkSync;
        _config = config ?? new EnhancedProcessingConfig();
        
        // Created last, so every field the callback reads is already set. The first tick comes
        // after one ProcessingInterval, 100 ms by default.
        _processingTimer = new Timer(ProcessEventQueue, null, _config.ProcessingInterval, _config.ProcessingInterval);
        _logger.LogInformation("EnhancedDelayedFileEventProcessor initialized with {DelaySeconds}s default delay", _config.DefaultVerificationDelay.TotalSeconds);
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
    /// Checks if network sync should be attempted, including failure protection checks
    /// </summary>
    private bool ShouldAttemptNetworkSync()
    {
        if (_networkSync == null)
        {
            LogDebug("Network sync is null, skipping network sync");
            return false;
        }

        lock (_networkSyncLock)
        {
            // If network sync has not failed, allow it
            if (!_networkSyncFailed)
            {
                LogDebug("Network sync has not failed, allowing network sync");
                return true;
            }

            // Check if we're still in the cooldown period after a full sync failure
            var cooldownPeriod = _config.FullScanCooldownPeriod;
            var timeSinceFailure = DateTime.UtcNow - _lastNetworkSyncFailure;
            
            if (timeSinceFailure < cooldownPeriod)
            {
                LogDebug($"Network sync in cooldown period ({cooldownPeriod.TotalMinutes:F1} minutes), skipping network sync");
                return false;
            }

            // Check if we're in the quiet period after event drops
            var quietPeriod = _config.EventDropRecoveryQuietPeriod;
            var timeSinceLastEvent = DateTime.UtcNow - _lastEventTime;
            
            if (timeSinceLastEvent < quietPeriod)
            {
                LogDebug($"Network sync waiting for quiet period ({quietPeriod.TotalMinutes:F1} minutes), skipping network sync");
                return false;
            }

            LogDebug("Network sync conditions met, allowing network sync");
            return true;
        }
    }

    /// <summary>
    /// Safely attempts to copy a file to the network folder with failure protection
    /// </summary>
    private async Task<bool> TryCopyToNetwork(string localFilePath, string s3RelativePath)
    {
        // With no network sync configured, the copy counts as successful, so callers have nothing
        // to retry.
        if (_networkSync == null)
        {
            LogDebug("Network sync is null, considering network sync successful");
            return true;
        }

        var networkPath = GetNetworkPathForLogging(s3RelativePath);
        LogDebug($"Attempting to copy to network: {localFilePath} -> {networkPath}");

        try
        {
            // Failure state is updated under the lock after the await, so the lock is never held
            // across network I/O.
            var success = await _networkSync.CopyFileToNetwork(localFilePath, s3RelativePath);
            
            LogDebug($"Network sync result: {success}");
            
            lock (_networkSyncLock)
            {
                if (success)
                {
                    // If network sync was previously failing and now succeeds, log recovery
                    if (_networkSyncFailed)
                    {
                        _logger.LogInformation("Network sync recovered - copying to network folder resumed");
                    }
                    else
                    {
                        _logger.LogDebug("Network sync successful - file copied to network folder");
                    }
                    _networkSyncFailed = false;
                }
                else
                {
                    // Mark network sync as failed to prevent endless attempts
                    _networkSyncFailed = true;
                    // This timestamp starts the FullScanCooldownPeriod.
                    _lastNetworkSyncFailure = DateTime.UtcNow;
                    _logger.LogWarning("Network sync failed - skipping future network copies until recovery");
                }
            }
            
            return success;
        }
        catch (Exception ex)
        {
            lock (_networkSyncLock)
            {
                // Mark network sync as failed due to exception
                _networkSyncFailed = true;
                _lastNetworkSyncFailure = DateTime.UtcNow;
                _logger.LogError(ex, "Network sync error - skipping future network copies until recovery");
            }
            return false;
        }
    }
    
    /// <summary>
    /// Checks if network sync should attempt recovery and try to re-enable it
    /// </summary>
    private async Task CheckNetworkSyncRecovery()
    {
        // Unlocked early exit on the volatile flag. The timing checks take the lock.
        if (_networkSync == null || !_networkSyncFailed) return;
        
        lock (_networkSyncLock)
        {
            var cooldownPeriod = _config.FullScanCooldownPeriod;
            var timeSinceFailure = DateTime.UtcNow - _lastNetworkSyncFailure;
            
            if (timeSinceFailure < cooldownPeriod)
            {
                return; // Still in cooldown period
            }
            
            var quietPeriod = _config.EventDropRecoveryQuietPeriod;
            var timeSinceLastEvent = DateTime.UtcNow - _lastEventTime;
            
            if (timeSinceLastEvent < quietPeriod)
            {
                return; // Still in quiet period
            }
        }
        
        // Try to recover by executing a full local-to-network sync
        _logger.LogInformation("Attempting network sync recovery after quiet period");
        // The lock ends before this await, since C# does not allow await inside a lock block.
        await TriggerNetworkSyncRecovery();
    }
    
    /// <summary>
    /// Triggers network sync recovery by executing a full local-to-network sync
    /// </summary>
    private async Task TriggerNetworkSyncRecovery()
    {
        if (_networkSync == null) return;
        
        try
        {
            _logger.LogInformation("Starting network sync recovery - performing full local-to-network sync");
            
            // Execute full local-to-network sync to catch any missed files while network sync was disabled
            await _networkSync.PerformScheduledSync();
            
            lock (_networkSyncLock)
            {
                // Cleared only when the full sync returns without throwing. A throw restarts the
                // cooldown.
                _networkSyncFailed = false;
                _logger.LogInformation("Network sync recovery completed successfully");
            }
        }
        catch (Exception ex)
        {
            lock (_networkSyncLock)
            {
                _networkSyncFailed = true;
                _lastNetworkSyncFailure = DateTime.UtcNow;
                _logger.LogError(ex, "Network sync recovery failed - will retry after cooldown period");
            }
        }
    }

    /// <summary>
    /// Entry point from the watcher. The event is routed to the per-path delayed scheduler. The
    /// size checks below look only at what _eventQueue already holds.
    /// </summary>
    public void EnqueueEvent(FileEvent fileEvent)
    {
        if (_isDisposed) return;

        // Track event timing for recovery purposes
        lock (_networkSyncLock)
        {
            _lastEventTime = DateTime.UtcNow;
        }

        // Memory management check
        var currentQueueSize = _eventQueue.Count;
        // Applying the recovery strategy also cancels every per-path delayed event and clears
        // _pendingEvents. Every event still waiting out its delay is dropped, not processed.
        if (currentQueueSize >= _config.MaxQueueSize)
        {
            _logger.LogWarning("🚨 MEMORY PROTECTION: Queue size ({QueueSize}) exceeds maximum ({MaxSize}). Applying recovery strategy...", 
                currentQueueSize, _config.MaxQueueSize);
            ApplyRecoveryStrategy();
            
            // Check again after recovery
            if (_eventQueue.Count >= _config.MaxQueueSize)
            {
                _logger.LogError("Queue still full after recovery. Dropping event for {FilePath}", fileEvent.FilePath);
                return;
            }
        }
        
        // Apply memory pressure relief if needed
        if (currentQueueSize >= _config.MemoryPressureThreshold)
        {
            _logger.LogWarning("⚠️ MEMORY PRESSURE: Queue size ({QueueSize}) is high. Applying aggressive cleanup...", currentQueueSize);
            ApplyMemoryPressureRelief();
        }
        
        lock (_lastEventTimeLock)
        {
            _lastEventTime = DateTime.UtcNow;
        }

        // Detect bulk operations
        if (_config.EnableBulkOperationDetection)
        {
            DetectBulkOperation();
        }

        // Set S3 relative path and calculate priority
        fileEvent.S3RelativePath = GetS3RelativePath(fileEvent.FilePath, fileEvent.IsDirectory);
        // Overwrites any Priority the caller set.
        fileEvent.Priority = CalculatePriority(fileEvent);

        // Skip queue duplicate check and go directly to per-event delayed processing
        SchedulePerEventDelayedProcessing(fileEvent);
    }

    /// <summary>
    /// Resolution table for two events on one path; the result says what happens to the newer
    /// event. Same type: the newer one replaces the older. Created then Changed: the Created timer
    /// keeps running and is not restarted, so with a 5 s delay, Created at t=0 and Changed at t=4 s
    /// upload at t=5 s. Created then Deleted: both are dropped. Deleted then Changed: the delete
    /// stays. Every other pair: the newer event replaces the older.
    /// </summary>
    private EventResolution ResolveEventConflictByType(FileEventType existingType, FileEventType newType)
    {
        // This is the core of our event resolution logic
        // Returns what to do with the new event based on the existing pending event

        if (existingType == newType)
        {
            // Same event type - always replace with newer event
            return EventResolution.ReplaceWithNew;
        }
        
        switch (existingType)
        {
            case FileEventType.Created:
                switch (newType)
                {
                    case FileEventType.Changed:
                        // File created then modified - keep the create event
                        // When file is created, it's empty, so we should wait for changes to complete
                        return EventResolution.KeepExisting;
                    case FileEventType.Deleted:
                        // File created then deleted quickly - cancel both
                        return EventResolution.CancelBoth;
                    default:
                        return EventResolution.ReplaceWithNew;
                }
            case FileEventType.Changed:
                switch (newType)
                {
                    case FileEventType.Created:
                        // File changed then created - replace with create
                        return EventResolution.ReplaceWithNew;
                    case FileEventType.Deleted:
                        // File changed then deleted - replace with delete
                        return EventResolution.ReplaceWithNew;
                    default:
                        return EventResolution.ReplaceWithNew;
                }
            case FileEventType.Deleted:
                switch (newType)
                {
                    case FileEventType.Created:
                        // File deleted then created - replace with create (file was restored)
                        return EventResolution.ReplaceWithNew;
                    case FileEventType.Changed:
                        // File deleted then changed - keep delete (file should be removed)
                        return EventResolution.KeepExisting;
                    case FileEventType.Renamed:
                        // File deleted then renamed - replace with rename (file moved/renamed)
                        return EventResolution.ReplaceWithNew;
                    default:
                        return EventResolution.ReplaceWithNew;
                }
            default:
                return EventResolution.ReplaceWithNew;
        }
    }
    
    /// <summary>
    /// Detects Windows default naming patterns that indicate temporary file operations
    /// </summary>
    private bool IsWindowsDefaultNaming(string filePath)
    {
        // Names match exactly, ignoring case. "New folder (5)" does not match.
        var fileName = Path.GetFileName(filePath);
        var directoryPath = Path.GetDirectoryName(filePath);
        // The parent folder is checked too, so files inside a just-created "New folder" also get
        // the longer delay.
        var parentFolderName = Path.GetFileName(directoryPath);
        
        // Check both the file name and parent folder name for Windows default patterns
        string[] windowsDefaultPatterns = new[]
        {
            // Windows folder default patterns
            "New folder",
            "New folder (2)", 
            "New folder (3)",
            "New folder (4)",
            
            // Windows file default patterns
            "New Text Document.txt",
            "New Microsoft Word Document.docx",
            "New Microsoft Excel Worksheet.xlsx",
            "New Bitmap Image.bmp",
            "New Rich Text Document.rtf"
        };
        
        // Check if either the file name or parent folder name matches Windows default patterns
        return windowsDefaultPatterns.Any(pattern => 
            fileName.Equals(pattern, StringComparison.OrdinalIgnoreCase) ||
            parentFolderName.Equals(pattern, StringComparison.OrdinalIgnoreCase));
    }
    
    /// <summary>
    /// Calculates adaptive delay based on event characteristics and conflict scenarios
    /// </summary>
    private TimeSpan CalculateAdaptiveDelayForEvent(FileEvent fileEvent)
    {
        // Check order: a default-named path gets a fixed 10 s, an already-pending path a fixed 8
        // s, anything else DefaultVerificationDelay. The fixed values ignore the setting, so
        // raising the default above 10 s shortens the wait for default-named paths relative to
        // others.
        var baseDelay = _config.DefaultVerificationDelay;
        
        // For Windows default naming patterns, use extended delay to allow renaming
        if (IsWindowsDefaultNaming(fileEvent.FilePath))
        {
            LogDebug($"Detected Windows default naming pattern: {fileEvent.FilePath}, using extended delay");
            // Use extended delay for Windows default naming patterns to allow user renaming
            return TimeSpan.FromSeconds(10); // Longer delay for renamed Windows default files
        }
        
        // If we have pending events for this path, extend the delay
        if (_pendingEvents.ContainsKey(fileEvent.FilePath))
        {
            LogDebug($"Detected rapid successive events for: {fileEvent.FilePath}, extending delay");
            return TimeSpan.FromSeconds(8); // Longer delay for rapid successive events
        }
        
        // Default delay for normal operations
        return baseDelay;
    }
    
    
    /// <summary>
    /// All pending-state checks and writes for a path happen under that path's lock. This keeps two
    /// events for the same path from both seeing no pending entry and both scheduling. The delayed
    /// Task.Run body runs outside the lock.
    /// </summary>
    private void SchedulePerEventDelayedProcessing(FileEvent fileEvent)
    {
        LogDebug($"🔍 EVENT ARRIVED: {fileEvent.Type} for {fileEvent.FilePath}");
        
        // Thread-safe file-level locking to prevent concurrent event processing
        lock (_fileLocks.GetOrAdd(fileEvent.FilePath, _ => new object()))
        {
            // Check if there's already a pending event for this path
            if (_pendingEvents.ContainsKey(fileEvent.FilePath) && 
                _pendingEventTypes.TryGetValue(fileEvent.FilePath, out var existingEventType))
            {
            // We have a conflict - same path with both events pending
            LogDebug($"🔄 DEDUPLICATION CHECK: Found existing {existingEventType} event for {fileEvent.FilePath}, new event is {fileEvent.Type}");
            
            var resolution = ResolveEventConflictByType(existingEventType, fileEvent.Type);
            LogDebug($"🧠 RESOLUTION DECISION: {resolution} for {fileEvent.FilePath} (existing: {existingEventType}, new: {fileEvent.Type})");
            
            switch (resolution)
            {
                case EventResolution.KeepExisting:
                    // Keep existing event type, cancel the new one
                    LogDebug($"✅ KEEPING EXISTING: {existingEventType} event for {fileEvent.FilePath}, cancelling new {fileEvent.Type} event");
                    // The existing timer keeps its original due time.
                    return; // Don't schedule new event
                    
                case EventResolution.ReplaceWithNew:
                    // Cancel existing and proceed with new event
                    LogDebug($"🔄 REPLACING: {existingEventType} with {fileEvent.Type} for {fileEvent.FilePath}");
                    // Removes and cancels the existing entry. The thread then sleeps 10 ms while
                    // still holding this path's lock.
                    CancelPendingEvent(fileEvent.FilePath);
                    // Add small delay to ensure cancellation completes
                    Thread.Sleep(10);
                    break;
                    
                case EventResolution.KeepBoth:
                    // Schedule both events with appropriate delays
                    _logger.LogInformation("➕ KEEPING BOTH: {ExistingType} and {NewType} for {FilePath}", existingEventType, fileEvent.Type, fileEvent.FilePath);
                    // Continue with normal scheduling below
                    break;
                    
                case EventResolution.CancelBoth:
                    // Cancel both events for quick operations (like temp files)
                    _logger.LogInformation("❌ CANCELLING BOTH: {ExistingType} and {NewType} for {FilePath} (temporary file scenario)", existingEventType, fileEvent.Type, fileEvent.FilePath);
                    // Typical case: a file created and deleted within the delay. Nothing is sent
                    // to S3 or the network for that path.
                    CancelPendingEvent(fileEvent.FilePath);
                    return; // Don't schedule new event
            }
            }
        
            // Calculate adaptive delay for this specific event
            var delay = CalculateAdaptiveDelayForEvent(fileEvent);
        
            LogDebug($"⏰ SCHEDULING: {fileEvent.Type} for {fileEvent.FilePath} with {delay.TotalSeconds}s delay");
        
            // Create cancellation token for this specific event
            var cts = new CancellationTokenSource();
            // Both maps are written before the task starts, so a later event for this path finds
            // this one pending. The lock makes the check-then-write step atomic.
            _pendingEvents[fileEvent.FilePath] = cts;
            _pendingEventTypes[fileEvent.FilePath] = fileEvent.Type;

            // Schedule this specific event to process after its own specific delay
            Task.Run(async () =>
            {
                try
                {
                    // Cancellation during the wait throws OperationCanceledException, which is
                    // caught below, so the event is skipped.
                    await Task.Delay(delay, cts.Token);
                
                    // Check if event was cancelled during the delay
                    if (!_pendingEvents.ContainsKey(fileEvent.FilePath))
                    {
                        _logger.LogInformation("❌ CANCELLED: {Type} for {FilePath} was cancelled during delay", fileEvent.Type, fileEvent.FilePath);
                        return;
                    }

                    // Processing is called directly, so these events never pass through
                    // _eventQueue batching or the priority sort.
                    LogDebug($"🚀 PROCESSING: {fileEvent.Type} for {fileEvent.FilePath} after {delay.TotalSeconds}s delay");
                
                    // Process the event directly
                    await ProcessEventAsync(fileEvent);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("❌ CANCELLED: {Type} for {FilePath} was cancelled during delay", fileEvent.Type, fileEvent.FilePath);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in delayed processing for {FilePath}", fileEvent.FilePath);
                }
                finally
                {
                    // Remove only this event's own entry: a newer event for the same path may have replaced it
                    if (_pendingEvents.TryRemove(new KeyValuePair<string, CancellationTokenSource>(fileEvent.FilePath, cts)))
                    {
                        // Reached only while this pair is still mapped. If ProcessEventAsync or
                        // CancelPendingEvent has already removed the pair, it is not disposed a
                        // second time.
                        cts.Dispose();
                        _pendingEventTypes.TryRemove(fileEvent.FilePath, out _);
                    }
                }
            });
        }
    }
    
    /// <summary>
    /// Counts events whose gap to the previous event is within BulkOperationWindow, so the window
    /// slides from event to event rather than being fixed. The very first call only sets
    /// _lastBulkCheckTime, so with threshold 100 the flag is set on the 101st event. It is cleared
    /// only when an event arrives after a longer gap; with no further events it stays set.
    /// </summary>
    private void DetectBulkOperation()
    {
        lock (_bulkOperationLock)
        {
            var now = DateTime.UtcNow;
            
            // Check if we're still within the detection window
            if (now - _lastBulkCheckTime <= _config.BulkOperationWindow)
            {
                _recentEventCount++;
                
                // Check if we've hit the threshold for bulk operation
                if (_recentEventCount >= _config.BulkOperationThreshold && !_isBulkOperationActive)
                {
                    _isBulkOperationActive = true;
                    _lastBulkOperationStart = now;
                    _logger.LogInformation("🔥 BULK OPERATION DETECTED: {EventCount} events in {WindowSeconds}s", _recentEventCount, _config.BulkOperationWindow.TotalSeconds);
                }
            }
            else
            {
                // Outside the window, end bulk operation if it was active
                if (_recentEventCount > 0)
                {
                    _logger.LogInformation("Bulk operation ended. Processed {EventCount} events", _recentEventCount);
                    _recentEventCount = 0;
                    _isBulkOperationActive = false;
                }
            }
            _lastBulkCheckTime = now;
        }
    }
    
    /// <summary>
    /// Sum of a type score and an event score, ranging from 3 (unlisted extension, Deleted) to 20
    /// (video, Created). For example, .jpg Changed scores 10+3=13. The extension is lowercased, so
    /// ".JPG" counts as an image.
    /// </summary>
    private int CalculatePriority(FileEvent fileEvent)
    {
        var extension = Path.GetExtension(fileEvent.FilePath).ToLower();
        var priority = 0;

        // Priority based on file type
        priority += extension switch
        {
            ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".tiff" or ".webp" => 10, // Images
            ".ppt" or ".doc" or ".xls" or ".docx" or ".xlsx" or ".pptx" => 8, // Documents
            ".txt" or ".log" or ".csv" => 5, // Text files
            ".mp4" or ".mov" or ".mkv" or ".avi" or ".wmv" or ".flv" => 15, // Videos
            _ => 1 // Other files
        };

        // Priority based on event type
        priority += fileEvent.Type switch
        {
            FileEventType.Created => 5,
            FileEventType.Changed => 3,
            FileEventType.Deleted => 2,
            FileEventType.Renamed => 4,
            _ => 1
        };

        return priority;
    }
    
    /// <summary>
    /// An event is removed only when Priority &lt; 5 and IsDuplicateEvent both hold. Kept events
    /// are re-enqueued in their original order.
    /// </summary>
    private void ApplyMemoryPressureRelief()
    {
        if (!_config.EnableMemoryManagement) return;

        // Remove low-priority duplicate events to free memory
        var lowPriorityEvents = new List<FileEvent>();
        var eventsToKeep = new ConcurrentQueue<FileEvent>();

        while (_eventQueue.TryDequeue(out var evt))
        {
            if (evt.Priority < 5 && IsDuplicateEvent(evt))
            {
                lowPriorityEvents.Add(evt);
            }
            else
            {
                eventsToKeep.Enqueue(evt);
            }
        }

        // Re-queue kept events
        while (eventsToKeep.TryDequeue(out var keptEvent))
        {
            _eventQueue.Enqueue(keptEvent);
        }

        if (lowPriorityEvents.Any())
        {
            _logger.LogInformation("Memory pressure relief: Removed {Count} low-priority events", lowPriorityEvents.Count);
        }
    }
    
    private void ApplyRecoveryStrategy()
    {
        if (!_config.EnableEventRecovery) return;

        _logger.LogWarning("Applying recovery strategy for full queue...");

        // Clear pending events to free memory
        foreach (var (_, cts) in _pendingEvents)
        {
            // Each waiting Task.Delay throws, so every delayed event is dropped.
            cts.Cancel();
        }
        _pendingEvents.Clear();

        // Apply memory pressure relief
        ApplyMemoryPressureRelief();

        // If still full, remove the oldest low-priority events
        if (_eventQueue.Count >= _config.MaxQueueSize)
        {
            var removedEvents = new List<FileEvent>();
            var eventsToKeep = new ConcurrentQueue<FileEvent>();
            var removedCount = 0;

            // Scanning stops once 1000 events are removed. Kept events are re-enqueued behind
            // those not yet scanned, so queue order changes.
            while (_eventQueue.TryDequeue(out var evt) && removedCount < 1000)
            {
                if (evt.Priority < 3 && removedCount < 1000)
                {
                    removedEvents.Add(evt);
                    removedCount++;
                }
                else
                {
                    eventsToKeep.Enqueue(evt);
                }
            }

            // Re-queue remaining events
            while (eventsToKeep.TryDequeue(out var keptEvent))
            {
                _eventQueue.Enqueue(keptEvent);
            }

            _logger.LogWarning("Recovery: Removed {Count} low-priority events", removedCount);
        }
    }
    
    private bool IsDuplicateEvent(FileEvent evt)
    {
        return false;
    }

    private void ScheduleDelayedProcessing(FileEvent fileEvent)
    {
        var cts = new CancellationTokenSource();
        _pendingEvents[fileEvent.FilePath] = cts;

        _logger.LogDebug("Event {Type} for {FilePath} queued (Priority: {Priority})", fileEvent.Type, fileEvent.FilePath, fileEvent.Priority);
    }

    private string GetS3RelativePath(string filePath, bool isDirectory = false)
    {
        return PathUtils.ToS3Path(filePath, _watchPath, isDirectory, _removePrefix);
    }

    /// <summary>
    /// Gets the network path for logging purposes by combining network folder with S3 relative path
    /// </summary>
    private string GetNetworkPathForLogging(string s3RelativePath)
    {
        if (_networkSync == null)
        {
            return s3RelativePath;
        }

        // Since NetworkFolderSynchronizer stores the config privately, read it through reflection
        var configField = _networkSync.GetType().GetField("_config", 
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        
        // The private field "_config" and the properties NetworkFolder and RemovePrefix are found
        // by name. If any is renamed, the result silently falls back to the S3 path. The value is
        // used only in log text.
        if (configField != null)
        {
            var config = configField.GetValue(_networkSync);
            var networkFolderProperty = config.GetType().GetProperty("NetworkFolder");
            var removePrefixProperty = config.GetType().GetProperty("RemovePrefix");
            
            if (networkFolderProperty != null && removePrefixProperty != null)
            {
                var networkFolder = networkFolderProperty.GetValue(config) as string;
                var removePrefix = removePrefixProperty.GetValue(config) as string;
                
                return PathUtils.ToNetworkPath(s3RelativePath, networkFolder, removePrefix);
            }
        }
        
        // Fallback to just the S3 relative path if we can't access the config
        return s3RelativePath;
    }

    /// <summary>
    /// Cancel comes before Dispose so the waiting Task.Delay observes the cancellation. The
    /// cancelled task's finally no longer finds its pair and does not dispose it again.
    /// </summary>
    private void CancelPendingEvent(string filePath)
    {
        if (_pendingEvents.TryRemove(filePath, out var cts))
        {
            _logger.LogInformation("🚫 CANCELLING PENDING EVENT: {FilePath}", filePath);
            cts.Cancel();
            cts.Dispose();
        }
        _pendingEventTypes.TryRemove(filePath, out _);
    }

    /// <summary>
    /// Timer callbacks are async void, so every exception is caught here; one that escaped would
    /// not return to the timer. The 0/1 swap makes ticks that fire during a running batch return at
    /// once.
    /// </summary>
    private async void ProcessEventQueue(object? state)
    {
        if (_isDisposed || Interlocked.Exchange(ref _isProcessingQueue, 1) == 1) return;

        try
        {
            // Adaptive delay based on processing conditions
            var adaptiveDelay = CalculateAdaptiveDelay();
            if (adaptiveDelay > TimeSpan.Zero)
            {
                await Task.Delay(adaptiveDelay);
            }

            await ProcessEventBatch();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing event queue");
        }
        finally
        {
            // Reset in finally, so a failed batch does not stop later ticks.
            Interlocked.Exchange(ref _isProcessingQueue, 0);
        }
    }
    
    /// <summary>
    /// Possible results: 100 ms during a bulk operation; zero after more than QuietPeriodThreshold
    /// with no event; otherwise 500 ms, capped at MaxAdaptiveDelay. For example, with
    /// MaxAdaptiveDelay set to 200 ms the result is 200 ms.
    /// </summary>
    private TimeSpan CalculateAdaptiveDelay()
    {
        if (!_config.EnableAdaptiveProcessing)
        {
            return TimeSpan.Zero;
        }
        
        lock (_lastEventTimeLock)
        {
            var timeSinceLastEvent = DateTime.UtcNow - _lastEventTime;
            
            // If bulk operation is active, use minimal delay
            if (_isBulkOperationActive)
            {
                return TimeSpan.FromMilliseconds(100); // Very fast processing during bulk operations
            }
            
            // If we're in a quiet period, process immediately
            if (timeSinceLastEvent > _config.QuietPeriodThreshold)
            {
                return TimeSpan.Zero;
            }
            
            // Otherwise, use a small adaptive delay
            var adaptiveDelay = TimeSpan.FromMilliseconds(500);
            return adaptiveDelay > _config.MaxAdaptiveDelay ? _config.MaxAdaptiveDelay : adaptiveDelay;
        }
    }

    private async Task ProcessEventBatch()
    {
        // Read without _bulkOperationLock; 500 events per batch during a bulk operation, 50
        // otherwise.
        var batchSize = _isBulkOperationActive ?
            _config.MaxBulkBatchSize : // Larger batches during bulk operations
            50; // Normal batch size

        var eventsToProcess = new List<FileEvent>();

        // Get events to process
        for (int i = 0; i < batchSize && _eventQueue.TryDequeue(out var fileEvent); i++)
        {
            eventsToProcess.Add(fileEvent);
        }

        if (!eventsToProcess.Any())
        {
            // Even if no events to process, check if we need to recover network sync
            await CheckNetworkSyncRecovery();
            // Network sync recovery is checked only on ticks that find the queue empty.
            return;
        }

        _logger.LogDebug("Processing batch of {Count} events (Bulk: {IsBulk})", eventsToProcess.Count, _isBulkOperationActive);

        // Sort by priority
        eventsToProcess.Sort((a, b) => b.Priority.CompareTo(a.Priority));

        // Process events concurrently
        var tasks = eventsToProcess.Select(evt => ProcessEventAsync(evt));
        // Sorting only changes start order, since every event in the batch starts at once.
        // ProcessEventAsync catches its own exceptions, so WhenAll does not fault from them.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// An event whose pending token is already cancelled is skipped. An event with no pending entry
    /// is processed anyway.
    /// </summary>
    private async Task ProcessEventAsync(FileEvent fileEvent)
    {
        try
        {
            // Check if event should be cancelled
            if (_pendingEvents.TryGetValue(fileEvent.FilePath, out var cts))
            {
                if (cts.Token.IsCancellationRequested)
                {
                    return; // Event was cancelled
                }
            }

            // File stability check - wait for file operations to complete
            if (_config.EnableFileStabilityCheck)
            {
                // A fixed wait before every event; file sizes are not compared.
                await Task.Delay(_config.FileStabilityCheckDelay);
            }
            
            switch (fileEvent.Type)
            {
                case FileEventType.Created:
                case FileEventType.Changed:
                case FileEventType.Renamed:
                    await ProcessFileChangeAsync(fileEvent);
                    break;
                case FileEventType.Deleted:
                    await ProcessFileDeletionAsync(fileEvent);
                    break;
            }

            // Remove from pending events, unless a newer event for the same path has replaced this one
            if (cts != null && _pendingEvents.TryRemove(new KeyValuePair<string, CancellationTokenSource>(fileEvent.FilePath, cts)))
            {
                // Runs only while this exact pair is still mapped. The scheduler's finally then
                // finds nothing to remove, so Dispose runs once.
                cts.Dispose();
                _pendingEventTypes.TryRemove(fileEvent.FilePath, out _);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing event: {Type} - {FilePath}", fileEvent.Type, fileEvent.FilePath);
        }
    }

    private async Task ProcessFileChangeAsync(FileEvent fileEvent)
    {
        LogDebug($"🔍 PROCESSING {fileEvent.Type}: FilePath='{fileEvent.FilePath}', S3RelativePath='{fileEvent.S3RelativePath}'");

        // Check if file was recently downloaded from cloud
        var wasRecentlyDownloaded = _fileWatcher?.WasRecentlyDownloaded(fileEvent.FilePath) ?? false;
        // Only the plain-file branch below honours this flag. The rename and directory branches
        // upload to S3 regardless.
        if (wasRecentlyDownloaded)
        {
            _logger.LogInformation("File was recently downloaded from cloud: {FilePath}", fileEvent.FilePath);
            _logger.LogInformation("Skipping S3 upload but will copy to network folder");
        }

        // Check if file/directory still exists before processing (prevents uploading temporary files)
        if (!File.Exists(fileEvent.FilePath) && !Directory.Exists(fileEvent.FilePath))
        {
            _logger.LogInformation("Skipping upload for {S3RelativePath} - file/directory no longer exists (likely temporary file)", fileEvent.S3RelativePath);
            return;
        }

        // Handle file renames by deleting old S3 object and uploading new one
        if (fileEvent.Type == FileEventType.Renamed && !string.IsNullOrEmpty(fileEvent.OriginalPath) && File.Exists(fileEvent.FilePath))
        {
            // Special case: Windows default pattern file renames are essentially creates
            if (IsWindowsDefaultNaming(fileEvent.OriginalPath))
            {
                // The user renamed a freshly created default-named file, so the rename is uploaded
                // as a new file.
                LogDebug($"Detected Windows default pattern file rename: {fileEvent.OriginalPath} -> {fileEvent.FilePath}, treating as create");
                
                // Cancel the pending created event for the original path
                CancelPendingEvent(fileEvent.OriginalPath);
                LogDebug("🚫 CANCELLED PENDING CREATED EVENT: {OriginalPath} (handled as Windows pattern file rename)", fileEvent.OriginalPath);
                
                _logger.LogInformation("File Created: {FilePath}, uploading to S3", fileEvent.FilePath);
                // Treat as a create operation - upload the file to S3
                await _s3Service.PutObjectAsync(fileEvent.FilePath, fileEvent.S3RelativePath);
                
                // Mark this file as recently created locally to prevent immediate download
                _fileWatcher?.MarkFileAsRecentlyCreatedLocally(fileEvent.FilePath);
                
                // Also copy to network folder if network sync is enabled and not disabled due to failures
                if (_networkSync != null && ShouldAttemptNetworkSync())
                {
                    var copySuccess = await TryCopyToNetwork(fileEvent.FilePath, fileEvent.S3RelativePath);
                    if (copySuccess)
                    {
                        var networkPath = GetNetworkPathForLogging(fileEvent.S3RelativePath);
                        LogDebug("📁 COPIED TO NETWORK: {FilePath} -> {NetworkPath}", fileEvent.FilePath, networkPath);
                    }
                }
                return; // Exit early for Windows pattern renames
            }

            // The old S3 path is derived without the isDirectory flag.
            var oldS3Path = GetS3RelativePath(fileEvent.OriginalPath);
            var newS3Path = fileEvent.S3RelativePath;

            _logger.LogInformation("File Renamed: {OriginalPath} -> {FilePath}, deleting old and uploading new", fileEvent.OriginalPath, fileEvent.FilePath);
            _logger.LogInformation("Deleting old S3 object: {OldS3Path}", oldS3Path);
            
            // Try to delete the old S3 object (original path) - this might not exist if it was a temp file
            try
            {
                // A failed delete is tolerated; the upload below runs either way.
                await _s3Service.DeleteObjectAsync(oldS3Path);
                _logger.LogInformation("Successfully deleted old S3 object: {OldS3Path}", oldS3Path);
            }
            catch (Exception ex)
            {
                _logger.LogInformation("Failed to delete old S3 object {OldS3Path} (expected for temp files): {Error}", oldS3Path, ex.Message);
            }
            
            _logger.LogInformation("Uploading new file: {NewS3Path}", newS3Path);
            // Then upload the new file
            await _s3Service.PutObjectAsync(fileEvent.FilePath, newS3Path);
            
            // Mark both old and new paths as recently processed to prevent S3 delete events from being processed
            _fileWatcher?.MarkFileAsRecentlyDeletedFromS3(oldS3Path);
            _fileWatcher?.MarkFileAsRecentlyUploaded(newS3Path);
            
            // If this is a directory rename, also mark the folder paths to prevent deletion
            if (fileEvent.IsDirectory)
            {
                _fileWatcher?.MarkFolderAsRecentlyRenamed(oldS3Path);
                _fileWatcher?.MarkFolderAsRecentlyRenamed(newS3Path);
                LogDebug("Marked folders as recently renamed to prevent S3 delete events: {OldPath} -> {NewPath}", oldS3Path, newS3Path);
            }
            
            _logger.LogInformation("Successfully uploaded new file: {NewS3Path}", newS3Path);
            _logger.LogInformation("Marked old path as recently deleted and new path as recently uploaded to prevent S3 event processing");
            
            // Also rename in network folder if network sync is enabled
            if (_networkSync != null)
            {
                try
                {
                    var networkRenameSuccess = await _networkSync.RenameFileOnNetwork(oldS3Path, newS3Path);
                    if (networkRenameSuccess)
                    {
                        LogDebug("📁 RENAMED ON NETWORK: {OldPath} -> {NewPath}", oldS3Path, newS3Path);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to rename file on network: {OldPath} -> {NewPath}", oldS3Path, newS3Path);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error renaming file on network: {OldPath} -> {NewPath}", oldS3Path, newS3Path);
                }
            }
        }
        else
        {
            // Handle directory changes
            if (fileEvent.IsDirectory)
            {
                // Check if this folder creation is actually a move operation (only for created events)
                if (fileEvent.Type == FileEventType.Created)
                {
                    // A folder created with the same name as a recently deleted folder is treated
                    // as a move. Otherwise its contents are scanned, because files moved in with
                    // it may raise no events.
                    var isMoveOperation = await DetectAndHandleFolderMove(fileEvent.FilePath, fileEvent.S3RelativePath);
                    if (!isMoveOperation)
                    {
                        // Even if not a move operation, scan for missed files that might have been moved into this folder
                        await ScanForMissedFilesInMovedFolder(fileEvent.FilePath, fileEvent.S3RelativePath);
                    }
                }
                
                // Check if this folder change is actually a rename operation
                if (fileEvent.Type == FileEventType.Changed)
                {
                    LogDebug("🔍 FOLDER CHANGE DETECTED: {FilePath}", fileEvent.FilePath);
                    
                    // CHECK: Does the reported path still exist?
                    LogDebug("🔍 CHECKING PATH EXISTENCE: {FilePath}", fileEvent.FilePath);
                    var pathExists = Directory.Exists(fileEvent.FilePath);
                    LogDebug($"🔍 PATH EXISTS: {pathExists}");
                    
                    // If path doesn't exist and we see duplicates in parent, this is likely a stale path issue
                    var parentDir = Path.GetDirectoryName(fileEvent.FilePath);
                    // Diagnostic only; nothing in this block changes the event.
                    if (Directory.Exists(parentDir))
                    {
                        var actualDirs = Directory.GetDirectories(parentDir);
                        LogDebug("🔍 ACTUAL FOLDERS IN PARENT: {Folders}", string.Join(", ", actualDirs));
                        
                        // Check if we have a naming conflict
                        var reportedFolderName = Path.GetFileName(fileEvent.FilePath);
                        var matchingFolders = actualDirs.Where(f => 
                            Path.GetFileName(f).Equals(reportedFolderName, StringComparison.OrdinalIgnoreCase))
                            .ToArray();
                            
                        LogDebug("🔍 MATCHING FOLDERS: {Matches}", string.Join(", ", matchingFolders));
                    }
                    else
                    {
                        _logger.LogWarning("🔍 PARENT DIRECTORY DOES NOT EXIST: {ParentDir}", parentDir);
                    }
                    
                    // When the reported folder is gone, the first sibling whose name differs is
                    // taken as its new name. With several siblings, the choice depends on the
                    // order Directory.GetDirectories returns them. The event's FilePath and
                    // S3RelativePath are overwritten, so every later step uses the corrected path.
                    if (!pathExists)
                    {
                        _logger.LogWarning("⚠️ STALE PATH DETECTED: {FilePath} does not exist!", fileEvent.FilePath);
                        LogDebug("🔍 ATTEMPTING: Path resolution for stale folder path");
                        LogDebug("🔍 WATCH PATH: {WatchPath}", _watchPath);
                        LogDebug("🔍 PARENT DIR: {ParentDir}", Path.GetDirectoryName(fileEvent.FilePath));
                        
                        // Try to find the actual folder by looking for any folder with a different name
                        var parentDirectory = Path.GetDirectoryName(fileEvent.FilePath);
                        if (Directory.Exists(parentDirectory))
                        {
                            var actualDirs = Directory.GetDirectories(parentDirectory);
                            LogDebug("🔍 FOUND FOLDERS: {Folders}", string.Join(", ", actualDirs));
                            
                            // Use the first folder that's different from what we expected
                            foreach (var actualPath in actualDirs)
                            {
                                var actualName = Path.GetFileName(actualPath);
                                var expectedName = Path.GetFileName(fileEvent.FilePath);
                                
                                if (!string.Equals(actualName, expectedName, StringComparison.OrdinalIgnoreCase))
                                {
                                    _logger.LogInformation("🎯 POTENTIAL RENAME: {OldPath} -> {NewPath}", fileEvent.FilePath, actualPath);
                                    fileEvent.FilePath = actualPath;
                                    fileEvent.S3RelativePath = GetS3RelativePath(actualPath, fileEvent.IsDirectory);
                                    LogDebug("✅ PATH CORRECTED: {FilePath}", fileEvent.FilePath);
                                    break;
                                }
                            }
                        }
                    }
                    
                    LogDebug("🔍 CHECKING: Is this a folder rename?");
                    
                    // Check if this folder was recently deleted and re-added with the same name (indicates rename)
                    var isRenameOperation = await DetectAndHandleFolderRename(fileEvent.FilePath, fileEvent.S3RelativePath);
                    
                    // On true, the rename has already moved S3 contents, created the marker and
                    // set the marks.
                    if (isRenameOperation)
                    {
                        LogDebug("✅ FOLDER RENAME HANDLED: {FilePath}", fileEvent.FilePath);
                        return; // Skip normal folder change processing
                    }
                    else
                    {
                        LogDebug("📁 REGULAR FOLDER CHANGE: {FilePath} (not a rename)", fileEvent.FilePath);
                    }
                }
                
                // Handle renamed directories by moving contents in S3
                if (fileEvent.Type == FileEventType.Renamed && !string.IsNullOrEmpty(fileEvent.OriginalPath))
                {
                    // Special case: Windows default pattern renames (New folder -> 3) are essentially creates
                    if (IsWindowsDefaultNaming(fileEvent.OriginalPath))
                    {
                        LogDebug("Detected Windows default pattern rename: {OriginalPath} -> {FilePath}, treating as create", fileEvent.OriginalPath, fileEvent.FilePath);
                        
                        // Cancel the pending created event for the original path to prevent duplicate processing
                        CancelPendingEvent(fileEvent.OriginalPath);
                        LogDebug("🚫 CANCELLED PENDING CREATED EVENT: {OriginalPath} (handled as Windows pattern rename)", fileEvent.OriginalPath);
                        
                        // Treat as a create operation - create folder marker in S3
                        _logger.LogInformation("Directory Created: {FilePath}, creating folder marker in S3", fileEvent.FilePath);
                        
                        // Ensure folder path ends with / for proper S3 folder key
                        var newFolderKey = fileEvent.S3RelativePath.TrimEnd('/') + "/";
                        // TrimEnd then one '/' gives exactly one trailing slash, e.g. "a/b//"
                        // becomes "a/b/".
                        await _s3Service.CreateFolderMarkerAsync(newFolderKey);
                        _logger.LogInformation("Created folder marker: {FolderKey}", newFolderKey);
                        
                        // Mark this folder as recently created to prevent immediate cloud sync
                        _fileWatcher?.MarkFileAsRecentlyCreatedLocally(fileEvent.FilePath);
                        
                        // Also copy to network folder if network sync is enabled and not disabled due to failures
                        if (_networkSync != null && ShouldAttemptNetworkSync())
                        {
                            var copySuccess = await TryCopyToNetwork(fileEvent.FilePath, fileEvent.S3RelativePath);
                            if (copySuccess)
                            {
                                var networkPath = GetNetworkPathForLogging(fileEvent.S3RelativePath);
                                LogDebug("📁 COPIED TO NETWORK: {FilePath} -> {NetworkPath}", fileEvent.FilePath, networkPath);
                            }
                        }
                        
                        return; // Exit early for Windows pattern renames
                    }

                    // Renamed directories arrive here, because the file-rename branch above
                    // requires File.Exists on the new path.
                    _logger.LogInformation("Directory Renamed: {OriginalPath} -> {FilePath}, moving contents in S3", fileEvent.OriginalPath, fileEvent.FilePath);

                    // Calculate old and new S3 paths for the directory
                    var oldDirS3Path = GetS3RelativePath(fileEvent.OriginalPath);
                    var newDirS3Path = fileEvent.S3RelativePath;

                    _logger.LogInformation("Moving S3 contents from: {OldPath} to: {NewPath}", oldDirS3Path, newDirS3Path);

                    // Check if destination folder already exists (potential conflict)
                    var (destinationExists, existingFolderModified) = await _s3Service.CheckDirectoryExistsAsync(newDirS3Path);
                    // The existence and conflict checks only log. The move below runs regardless,
                    // and conflicting objects are overwritten.
                    if (destinationExists)
                    {
                        _logger.LogWarning("Destination folder already exists in S3: {NewPath}. This may cause conflicts during move operation.", newDirS3Path);
                        _logger.LogWarning("Existing folder was last modified: {LastModified}", existingFolderModified);
                        
                        // Check for potential file conflicts before performing the move
                        var (hasConflicts, conflictingFiles) = await _s3Service.CheckForMoveConflictsAsync(oldDirS3Path, newDirS3Path);
                        if (hasConflicts)
                        {
                            _logger.LogWarning("Found {Count} conflicting files that will be overwritten:", conflictingFiles.Count);
                            foreach (var conflict in conflictingFiles.Take(10)) // Log first 10 conflicts
                            {
                                _logger.LogWarning("  - {FilePath}", conflict);
                            }
                            if (conflictingFiles.Count > 10)
                            {
                                _logger.LogWarning("  ... and {Count} more conflicts", conflictingFiles.Count - 10);
                            }
                        }
                    }

                    // Mark folders as recently renamed BEFORE S3 move to prevent file events from triggering folder deletions
                    _fileWatcher?.MarkFolderAsRecentlyRenamed(oldDirS3Path);
                    // Both names are marked before the move, so S3 events raised by the move are
                    // not taken as folder deletions.
                    _fileWatcher?.MarkFolderAsRecentlyRenamed(newDirS3Path);
                    LogDebug("🔍 MARKED FOLDERS AS RENAMED BEFORE S3 MOVE: {OldPath} -> {NewPath}", oldDirS3Path, newDirS3Path);

                    // Move the S3 directory contents
                    await _s3Service.MoveDirectoryAsync(oldDirS3Path, newDirS3Path);
                    
                    // Ensure folder marker exists for the new directory name
                    var folderKey = newDirS3Path.TrimEnd('/') + "/";
                    
                    // Scan for files that were moved into the folder but not detected by FileSystemWatcher
                    // This handles cases where the folder move is detected but file moves are missed
                    await ScanForMissedFilesInMovedFolder(fileEvent.FilePath, newDirS3Path);
                    
                    // The marker is created after MoveDirectoryAsync and after the missed-file
                    // scan. The scan uploads any local file under the new folder that S3 lacks or
                    // holds an older copy of.
                    await _s3Service.CreateFolderMarkerAsync(folderKey);
                    
                    // Also rename in network folder if network sync is enabled
                    if (_networkSync != null)
                    {
                        try
                        {
                            var networkRenameSuccess = await _networkSync.RenameDirectoryOnNetwork(oldDirS3Path, newDirS3Path);
                            if (networkRenameSuccess)
                            {
                                LogDebug("📁 RENAMED DIRECTORY ON NETWORK: {OldPath} -> {NewPath}", oldDirS3Path, newDirS3Path);
                            }
                            else
                            {
                                _logger.LogWarning("Failed to rename directory on network: {OldPath} -> {NewPath}", oldDirS3Path, newDirS3Path);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error renaming directory on network: {OldPath} -> {NewPath}", oldDirS3Path, newDirS3Path);
                        }
                    }
                    
                    _logger.LogInformation("Moved folder contents and created folder marker: {FolderKey}", folderKey);
                }
                else
                {
                    // Handle directory creation/changes by creating folder marker
                    _logger.LogInformation("Directory {Type}: {FilePath}, creating folder marker in S3", fileEvent.Type, fileEvent.FilePath);
                    
                    // Ensure folder path ends with / for proper S3 folder key
                    var folderKey = fileEvent.S3RelativePath.TrimEnd('/') + "/";
                    await _s3Service.CreateFolderMarkerAsync(folderKey);
                    _logger.LogInformation("Created folder marker: {FolderKey}", folderKey);
                    
                    // Mark this folder as recently created to prevent immediate cloud sync
                    _fileWatcher?.MarkFileAsRecentlyCreatedLocally(fileEvent.FilePath);
                    
                    // For regular folder creation/changes, also copy to network folder if network sync is enabled and not disabled due to failures
                    if (_networkSync != null && ShouldAttemptNetworkSync())
                    {
                        var copySuccess = await TryCopyToNetwork(fileEvent.FilePath, fileEvent.S3RelativePath);
                        if (copySuccess)
                        {
                            var networkPath = GetNetworkPathForLogging(fileEvent.S3RelativePath);
                            LogDebug("📁 COPIED TO NETWORK: {FilePath} -> {NetworkPath}", fileEvent.FilePath, networkPath);
                        }
                        else
                        {
                            LogDebug("⏭️ SKIPPED NETWORK COPY: {FilePath} (network sync disabled due to previous failures)", fileEvent.FilePath);
                        }
                    }
                }
            }
            else
            {
                // Handle file changes
                // Only upload to S3 if file wasn't recently downloaded from cloud
                if (!wasRecentlyDownloaded)
                {
                    _logger.LogInformation("File {Type}: {FilePath}, uploading to S3", fileEvent.Type, fileEvent.FilePath);
                    // S3 is uploaded before the local mark is set. The network copy below still
                    // runs for files skipped here.
                    await _s3Service.PutObjectAsync(fileEvent.FilePath, fileEvent.S3RelativePath);
                    
                    // Mark this file as recently created locally to prevent immediate download
                    _fileWatcher?.MarkFileAsRecentlyCreatedLocally(fileEvent.FilePath);
                }
                else
                {
                    _logger.LogInformation("Skipping S3 upload for {FilePath} (recently downloaded from cloud)", fileEvent.FilePath);
                }
                
                // Copy to network folder if network sync is enabled and not disabled due to failures
                if (_networkSync != null && ShouldAttemptNetworkSync())
                {
                    var copySuccess = await TryCopyToNetwork(fileEvent.FilePath, fileEvent.S3RelativePath);
                    if (copySuccess)
                    {
                        var networkPath = GetNetworkPathForLogging(fileEvent.S3RelativePath);
                        LogDebug("📁 COPIED TO NETWORK: {FilePath} -> {NetworkPath}", fileEvent.FilePath, networkPath);
                    }
                    else
                    {
                        LogDebug("⏭️ SKIPPED NETWORK COPY: {FilePath} (network sync disabled due to previous failures)", fileEvent.FilePath);
                    }
                }
            }
            
            // Mark file as recently uploaded to prevent immediate re-download
            _fileWatcher?.MarkFileAsRecentlyUploaded(fileEvent.S3RelativePath);
        }
    }

    /// <summary>
    /// A deletion runs only while its path still has a pending entry. An event reaching here
    /// without one is treated as cancelled. In the scheduled path the entry is still present,
    /// because the task's finally has not run yet.
    /// </summary>
    private async Task ProcessFileDeletionAsync(FileEvent fileEvent)
    {
        // Check if this deletion was cancelled during the delay period
        if (!_pendingEvents.ContainsKey(fileEvent.FilePath))
        {
            _logger.LogInformation("🚫 CANCELLED DELETION: {FilePath} was cancelled during delay", fileEvent.FilePath);
            return; // Deletion was cancelled, skip processing
        }

        // Check if this deletion is part of a rename operation or folder operation - if so, skip S3 deletion
        // Both files and folders can be temporarily deleted during rename operations
        var wasRecentlyDeleted = _fileWatcher?.WasRecentlyDeletedFromS3(fileEvent.S3RelativePath) ?? false;
        
        // A rename marks its old S3 path as recently deleted, so the delete half of that rename
        // skips S3.
        if (wasRecentlyDeleted)
        {
            _logger.LogInformation("Skipping S3 deletion for {S3RelativePath} - {Type} was recently deleted from S3", fileEvent.S3RelativePath, fileEvent.IsDirectory ? "directory" : "file");
            return; // Skip deletion - this is part of a rename operation
        }
        
        _logger.LogInformation("{Type} {S3RelativePath} was not recently deleted from S3, proceeding with deletion", fileEvent.IsDirectory ? "Directory" : "File", fileEvent.S3RelativePath);

        // Handle directory deletion specially
        if (fileEvent.IsDirectory)
        {
            _logger.LogInformation("Directory Deleted: {FilePath}, deleting folder and all contents from S3", fileEvent.FilePath);
            
            // Ensure directory key ends with / for proper folder deletion
            var directoryS3Path = fileEvent.S3RelativePath.EndsWith("/") 
                ? fileEvent.S3RelativePath 
                : fileEvent.S3RelativePath + "/";
            
            // The key always has exactly one trailing slash here, so folder deletion targets the
            // prefix, not a single object.
            await _s3Service.DeleteDirectoryAsync(directoryS3Path);
            
            // Also delete from network folder if network sync is enabled
            if (_networkSync != null)
            {
                try
                {
                    var networkPath = GetNetworkPathForLogging(directoryS3Path);
                    var networkDeleteSuccess = await _networkSync.DeleteFileFromNetwork(directoryS3Path);
                    if (networkDeleteSuccess)
                    {
                        LogDebug("🗑️ SUCCESSFULLY DELETED DIRECTORY FROM NETWORK: {NetworkPath}", networkPath);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to delete directory from network: {NetworkPath}", networkPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting directory from network: {S3Path}", directoryS3Path);
                }
            }
        }
        else
        {
            // Handle regular file deletion
            _logger.LogInformation("File Deleted: {FilePath}, deleting from S3", fileEvent.FilePath);
            await _s3Service.DeleteObjectAsync(fileEvent.S3RelativePath);
            
            // Also delete from network folder if network sync is enabled
            if (_networkSync != null)
            {
                try
                {
                    var networkPath = GetNetworkPathForLogging(fileEvent.S3RelativePath);
                    var networkDeleteSuccess = await _networkSync.DeleteFileFromNetwork(fileEvent.S3RelativePath);
                    if (networkDeleteSuccess)
                    {
                        LogDebug("🗑️ SUCCESSFULLY DELETED FROM NETWORK: {NetworkPath}", networkPath);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to delete file from network: {NetworkPath}", networkPath);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error deleting file from network: {S3Path}", fileEvent.S3RelativePath);
                }
            }
        }

        // Mark file as recently deleted from S3 to prevent cloud sync from re-downloading it
        var markedS3Path = fileEvent.S3RelativePath;
        // For directories, ensure the path ends with '/' before marking
        if (fileEvent.IsDirectory && !markedS3Path.EndsWith("/"))
        {
            markedS3Path = markedS3Path.TrimEnd('/') + "/";
        }
        // The mark is set after the S3 and network deletes, so cloud sync does not download the
        // object again.
        _fileWatcher?.MarkFileAsRecentlyDeletedFromS3(markedS3Path);
        
        // If this was a folder deletion, mark the local folder for rename detection
        if (fileEvent.S3RelativePath.EndsWith("/"))
        {
            // Reached only when S3RelativePath, as PathUtils produced it, already ends in '/'. The
            // slash added to markedS3Path above does not count here.
            _fileWatcher?.MarkLocalFolderAsRecentlyDeleted(fileEvent.FilePath);
            _logger.LogInformation("Marked local folder as recently deleted for rename detection: {FilePath}", fileEvent.FilePath);
        }
    }

    public int GetQueueSize() => _eventQueue.Count;
    
    /// <summary>
    /// Detects if a folder change is actually a rename operation by checking recently deleted folders
    /// </summary>
    private async Task<bool> DetectAndHandleFolderRename(string localFolderPath, string s3FolderPath)
    {
        try
        {
            LogDebug("🔍 DETECTING: Checking if folder change is actually a rename: {FilePath}", localFolderPath);
            
            // Check if this folder was recently deleted from this location
            var recentlyDeletedFolders = _fileWatcher?.GetRecentlyDeletedFolders() ?? new List<string>();
            LogDebug($"🔍 RECENT DELETIONS: Found {recentlyDeletedFolders.Count} recent deletions: {string.Join(", ", recentlyDeletedFolders)}");
            
            // Look for a recently deleted folder with the same name (indicating a rename operation)
            foreach (var deletedFolderPath in recentlyDeletedFolders)
            {
                var deletedFolderName = Path.GetFileName(deletedFolderPath);
                var newFolderName = Path.GetFileName(localFolderPath);
                
                // Check if the folder names match (case-insensitive)
                if (string.Equals(deletedFolderName, newFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("🎯 FOLDER RENAME DETECTED: {DeletedPath} -> {NewPath}", deletedFolderPath, localFolderPath);
                    
                    // Find the old S3 path that needs to be moved
                    var deletedS3Path = GetS3RelativePath(deletedFolderPath);
                    
                    LogDebug("📁 RENAMING S3 FOLDER: {OldS3Path} -> {NewS3Path}", deletedS3Path, s3FolderPath);
                    
                    // Move the S3 folder from old name to new name
                    await _s3Service.MoveDirectoryAsync(deletedS3Path, s3FolderPath);
                    
                    // Create folder marker for the new name
                    var folderKey = s3FolderPath.TrimEnd('/') + "/";
                    await _s3Service.CreateFolderMarkerAsync(folderKey);
                    
                    // Mark the old deletion as handled to avoid duplicate processing
                    _fileWatcher?.MarkFileAsRecentlyDeletedFromS3(deletedS3Path);
                    _fileWatcher?.MarkFileAsRecentlyUploaded(s3FolderPath);
                    
                    LogDebug("✅ FOLDER RENAME COMPLETED: {OldS3Path} -> {NewS3Path}", deletedS3Path, s3FolderPath);
                    return true; // This was a rename operation
                }
            }
            
            LogDebug("📁 REGULAR FOLDER CHANGE: {FolderPath} (not a rename)", localFolderPath);
            return false; // Not a rename operation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting folder rename for {FilePath}", localFolderPath);
            return false; // On error, treat as regular change
        }
    }
    
    /// <summary>
    /// Detects if a folder creation is actually a move operation by checking recently deleted folders
    /// </summary>
    private async Task<bool> DetectAndHandleFolderMove(string localFolderPath, string s3FolderPath)
    {
        try
        {
            LogDebug("🔍 DETECTING: Checking if folder creation is actually a move: {FilePath}", localFolderPath);
            
            // Check if this folder was recently deleted from its original location
            var recentlyDeletedFolders = _fileWatcher?.GetRecentlyDeletedFolders() ?? new List<string>();
            LogDebug($"🔍 RECENT DELETIONS: Found {recentlyDeletedFolders.Count} recent deletions: {string.Join(", ", recentlyDeletedFolders)}");
            
            // Look for a recently deleted folder with the same name (indicating a move operation)
            foreach (var deletedFolderPath in recentlyDeletedFolders)
            {
                var deletedFolderName = Path.GetFileName(deletedFolderPath);
                var newFolderName = Path.GetFileName(localFolderPath);
                
                // Check if the folder names match (case-insensitive)
                if (string.Equals(deletedFolderName, newFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("🎯 FOLDER MOVE DETECTED: {DeletedPath} -> {NewPath}", deletedFolderPath, localFolderPath);
                    
                    // Find the old S3 path that needs to be moved
                    var deletedS3Path = GetS3RelativePath(deletedFolderPath);
                    
                    LogDebug("📁 MOVING S3 FOLDER: {OldS3Path} -> {NewS3Path}", deletedS3Path, s3FolderPath);
                    
                    // Move the S3 folder from old location to new location
                    await _s3Service.MoveDirectoryAsync(deletedS3Path, s3FolderPath);
                    
                    // Create folder marker for the new location
                    var folderKey = s3FolderPath.TrimEnd('/') + "/";
                    await _s3Service.CreateFolderMarkerAsync(folderKey);
                    
                    // Mark the old deletion as handled to avoid duplicate processing
                    _fileWatcher?.MarkFileAsRecentlyDeletedFromS3(deletedS3Path);
                    _fileWatcher?.MarkFileAsRecentlyUploaded(s3FolderPath);
                    
                    LogDebug("✅ FOLDER MOVE COMPLETED: {OldS3Path} -> {NewS3Path}", deletedS3Path, s3FolderPath);
                    return true; // This was a move operation
                }
            }
            
            LogDebug("📁 REGULAR FOLDER CREATION: {FolderPath} (not a move)", localFolderPath);
            return false; // Not a move operation
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting folder move for {FilePath}", localFolderPath);
            return false; // On error, treat as regular creation
        }
    }
    
    /// <summary>
    /// Scans a moved folder for files that exist locally but are missing in S3
    /// This addresses the case where a folder is moved but FileSystemWatcher doesn't detect the individual files being moved
    /// </summary>
    private async Task ScanForMissedFilesInMovedFolder(string localFolderPath, string s3FolderPath)
    {
        try
        {
            if (!Directory.Exists(localFolderPath))
            {
                return;
            }

            LogDebug("🔍 SCANNING: Checking moved folder for missed files: {FilePath}", localFolderPath);

            // Get all files in the local folder
            var allLocalFiles = Directory.GetFiles(localFolderPath, "*.*", SearchOption.AllDirectories);
            var missedFiles = new List<string>();

            foreach (var localFilePath in allLocalFiles)
            {
                // Applies the image-only and size filters; only this scan uses them.
                if (!ShouldSyncFile(localFilePath)) continue;

                // Calculate S3 relative path
                var s3RelativePath = GetS3RelativePath(localFilePath);
                
                // Check if file exists in S3
                var (existsInS3, s3LastModified) = await _s3Service.CheckFileAsync(s3RelativePath);
                
                // If file doesn't exist in S3 or local is newer, it's a missed file
                if (!existsInS3 || ShouldUploadFile(localFilePath, s3LastModified))
                {
                    missedFiles.Add(localFilePath);
                    LogDebug("📁 MISSED FILE: {FileName} needs to be uploaded", Path.GetFileName(localFilePath));
                }
            }

            if (missedFiles.Any())
            {
                LogDebug("📤 UPLOADING: {Count} missed files from moved folder", missedFiles.Count);
                
                // Create events for missed files and process them
                foreach (var filePath in missedFiles)
                {
                    // IsDirectory is false and Priority is left at 0, because these events skip
                    // EnqueueEvent.
                    var fileEvent = new FileEvent
                    {
                        FilePath = filePath,
                        Type = FileEventType.Changed,
                        DetectedAt = DateTime.UtcNow,
                        IsDirectory = false,
                        S3RelativePath = GetS3RelativePath(filePath)
                    };
                    
                    // Process the file upload
                    await ProcessFileChangeAsync(fileEvent);
                }
            }
            else
            {
                LogDebug("✅ NO MISSED FILES: All files in moved folder are already synced");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning moved folder for missed files: {FilePath}", localFolderPath);
        }
    }
    
    /// <summary>
    /// Checks if a file should be synced based on filters
    /// </summary>
    private bool ShouldSyncFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath)) return false;

            if (_imageOnly && !FileUtils.IsImageFile(filePath)) return false;

            if (_maxDownloadSize > 0)
            {
                var fileInfo = new System.IO.FileInfo(filePath);
                // Integer division truncates. With a limit of 10, a 10.9 MB file counts as 10 and
                // is synced; an 11 MB file is skipped. A limit of 0 means no size check.
                var fileSizeMB = fileInfo.Length / (1024 * 1024);
                if (fileSizeMB > _maxDownloadSize) return false;
            }

            return true;
        }
        catch
        {
            // Any error while checking a file, such as a missing file or no access, excludes it.
            return false;
        }
    }
    
    /// <summary>
    /// Determines if a local file should be uploaded based on timestamp comparison with S3 file
    /// </summary>
    private bool ShouldUploadFile(string localPath, DateTime? s3LastModified)
    {
        try
        {
            if (!s3LastModified.HasValue)
            {
                return true; // File doesn't exist in S3
            }

            // A file not written locally since its last upload is not uploaded again. An error
            // defaults to uploading.
            var localLastModified = File.GetLastWriteTimeUtc(localPath);
            return localLastModified > s3LastModified.Value;
        }
        catch
        {
            return true; // On error, default to uploading
        }
    }

    /// <summary>
    /// The flag is set first so timer ticks and EnqueueEvent return. Tasks cancelled here later
    /// find the map empty in their finally and do not dispose again. Processing already running
    /// continues.
    /// </summary>
    public void Dispose()
    {
        _isDisposed = true;
        _processingTimer?.Dispose();
        
        // Cancel all pending events
        foreach (var (_, cts) in _pendingEvents)
        {
            cts.Cancel();
            cts.Dispose();
        }
        _pendingEvents.Clear();
        _pendingEventTypes.Clear();
        _fileLocks.Clear();
    }
}
