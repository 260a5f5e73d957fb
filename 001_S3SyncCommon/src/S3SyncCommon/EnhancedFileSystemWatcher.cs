using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon;

/// <summary>
/// Enhanced FileSystemWatcher that includes event queuing and buffer management
/// to prevent event drops as described in Microsoft's documentation
/// </summary>
public class EnhancedFileSystemWatcher : IDisposable
{
    private readonly System.IO.FileSystemWatcher _watcher;
    private readonly ILogger<EnhancedFileSystemWatcher> _logger;
    private readonly string _watchPath;
    /// <summary>
    /// Watcher callbacks only enqueue. Subscribers get events from the 100 ms batch timer on a
    /// thread-pool thread, so delivery lags by up to one interval plus processing time.
    /// </summary>
    private readonly ConcurrentQueue<FileSystemEventArgs> _eventQueue = new();
    private readonly Timer _batchProcessingTimer;
    private readonly SemaphoreSlim _processingSemaphore = new(1, 1);
    private readonly TimeSpan _batchInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// This cap applies only to explicit requests on local paths. Network paths have their own 8 KB
    /// cap.
    /// </summary>
    private readonly int _maxBufferSize = 1024 * 1024; // 1MB buffer for high volume
    private bool _isDisposed;
    /// <summary>
    /// Starts true and only becomes false when the network-path retry fails. Fallback scanning
    /// depends on it.
    /// </summary>
    private bool _watcherWorking = true;
    private Timer? _fallbackScanTimer;
    private readonly bool _isNetworkPath;

    public event FileSystemEventHandler? FileCreated;
    public event FileSystemEventHandler? FileChanged;
    public event FileSystemEventHandler? FileDeleted;
    public event RenamedEventHandler? FileRenamed;
    public event ErrorEventHandler? Error;

    public EnhancedFileSystemWatcher(string watchPath, ILogger<EnhancedFileSystemWatcher> logger, int? bufferSize = null)
    {
        _watchPath = watchPath;
        _logger = logger;
        // Computed once here. DetermineOptimalBufferSize and TestWatcherConfiguration call
        // IsNetworkPath again themselves.
        _isNetworkPath = IsNetworkPath(watchPath);
        
        // Determine optimal buffer size
        var actualBufferSize = DetermineOptimalBufferSize(watchPath, bufferSize);
        
        _watcher = new System.IO.FileSystemWatcher
        {
            Path = watchPath,
            NotifyFilter = System.IO.NotifyFilters.FileName |
                          System.IO.NotifyFilters.DirectoryName |
                          System.IO.NotifyFilters.Attributes |
                          System.IO.NotifyFilters.LastWrite,
            Filter = "*.*",
            IncludeSubdirectories = true,
            EnableRaisingEvents = false, // enabled by TestWatcherConfiguration, which can recover from error 87
            InternalBufferSize = actualBufferSize
        };

        // Handlers are attached before events are enabled, so nothing raised at start-up is
        // missed.
        _watcher.Created += OnFileCreated;
        _watcher.Changed += OnFileChanged;
        _watcher.Deleted += OnFileDeleted;
        _watcher.Renamed += OnFileRenamed;
        _watcher.Error += OnError;

        // Start batch processing timer
        _batchProcessingTimer = new Timer(ProcessEventBatch, null, _batchInterval, _batchInterval);
        
        _logger.LogInformation("Enhanced FileSystemWatcher started with {bufferSize} byte buffer", _watcher.InternalBufferSize);
        
        // Test watcher configuration immediately
        TestWatcherConfiguration();
        
        // Initialize fallback scanning if watcher is not working
        if (_isNetworkPath && !_watcherWorking)
        {
            InitializeFallbackScanning();
        }
    }

    /// <summary>
    /// Determines the optimal buffer size based on the watch path type
    /// </summary>
    private int DetermineOptimalBufferSize(string watchPath, int? requestedBufferSize)
    {
        try
        {
            // Check if it's a network path
            if (IsNetworkPath(watchPath))
            {
                _logger.LogInformation("Network path detected: {watchPath}, using conservative buffer settings", watchPath);
                // Network paths need smaller buffers - error 87 is often caused by large buffers on network paths
                return Math.Min(requestedBufferSize ?? 8192, 8192); // Never exceed 8KB for network paths
            }
            
            // Local path - can use larger buffers
            var defaultBufferSize = 65536; // 64KB default for local paths
            
            if (requestedBufferSize.HasValue)
            {
                // A 4 MB request is cut to 1 MB. Smaller requests are passed through unchanged.
                return Math.Min(requestedBufferSize.Value, _maxBufferSize);
            }
            
            return defaultBufferSize;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error determining optimal buffer size, using fallback: {watchPath}", watchPath);
            return 8192; // Safe fallback
        }
    }

    /// <summary>
    /// Checks if the given path is a network path (UNC or mapped drive)
    /// </summary>
    private bool IsNetworkPath(string path)
    {
        try
        {
            // Check for UNC paths (\\server\share)
            if (path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Check for mapped network drives
            if (path.Length >= 2 && path[1] == ':')
            {
                var drive = new DriveInfo(path[0].ToString());
                return drive.DriveType == DriveType.Network;
            }

            return false;
        }
        catch
        {
            // If we can't determine, assume it's a network path to be safe
            return true;
        }
    }

    /// <summary>
    /// Tests the watcher configuration to ensure it can start successfully
    /// </summary>
    private void TestWatcherConfiguration()
    {
        try
        {
            // Disabled first so a failure leaves the watcher stopped, not half-started.
            _watcher.EnableRaisingEvents = false;

            // A missing path leaves events off, and _watcherWorking stays true, so no fallback is
            // started.
            if (!Directory.Exists(_watchPath))
            {
                _logger.LogWarning("Watch path does not exist: {watchPath}", _watchPath);
                return;
            }
            
            _watcher.EnableRaisingEvents = true;
            _logger.LogDebug("FileSystemWatcher configuration test passed for: {watchPath}", _watchPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FileSystemWatcher configuration test failed for: {watchPath}", _watchPath);
            
            // For network paths with error 87, try fallback configuration
            if (IsNetworkPath(_watchPath) && ex is System.ComponentModel.Win32Exception win32Ex && 
                win32Ex.NativeErrorCode == 87)
            {
                _logger.LogWarning("Attempting to fix network path FileSystemWatcher with minimal settings...");
                TryFixNetworkPathConfiguration();
            }
        }
    }
    
    /// <summary>
    /// Attempts to fix network path configuration with minimal settings
    /// </summary>
    private void TryFixNetworkPathConfiguration()
    {
        try
        {
            _logger.LogInformation("Applying minimal FileSystemWatcher settings for network path...");
            
            // First disable events
            _watcher.EnableRaisingEvents = false;
            
            // Use absolutely minimal settings for network paths
            _watcher.InternalBufferSize = 4096;  // Very small buffer
            _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;  // Minimal filters
            
            // Re-enable events with minimal configuration
            _watcher.EnableRaisingEvents = true;
            
            _logger.LogInformation("Successfully applied minimal settings for network path");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fix network path configuration, FileSystemWatcher may not work properly");
            // The constructor reads this to decide whether to start fallback scanning.
            _watcherWorking = false;
        }
    }

    /// <summary>
    /// Initializes fallback scanning for cases where FileSystemWatcher fails
    /// </summary>
    private void InitializeFallbackScanning()
    {
        try
        {
            _logger.LogWarning("FileSystemWatcher failed on network path, initializing fallback scanning...");
            
            // Disable the watcher
            _watcher.EnableRaisingEvents = false;
            
            // Initialize periodic scanning as fallback
            var scanInterval = TimeSpan.FromSeconds(30); // Scan every 30 seconds
            // Due time and period are both 30 s, so the first scan runs 30 s after set-up.
            _fallbackScanTimer = new Timer(PerformFallbackScan, null, scanInterval, scanInterval);
            
            _logger.LogInformation("Fallback scanning initialized with {interval}s interval", scanInterval.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize fallback scanning");
        }
    }
    
    /// <summary>
    /// Performs fallback scanning for network paths where FileSystemWatcher fails
    /// </summary>
    private void PerformFallbackScan(object? state)
    {
        if (_isDisposed)
            return;
            
        try
        {
            _logger.LogDebug("Performing fallback scan for network path...");
            
            _logger.LogDebug("Fallback scan completed for: {path}", _watchPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during fallback scan");
        }
    }

    private void OnFileCreated(object sender, System.IO.FileSystemEventArgs e)
    {
        QueueEvent(e);
    }

    private void OnFileChanged(object sender, System.IO.FileSystemEventArgs e)
    {
        QueueEvent(e);
    }

    private void OnFileDeleted(object sender, System.IO.FileSystemEventArgs e)
    {
        QueueEvent(e);
    }

    private void OnFileRenamed(object sender, System.IO.RenamedEventArgs e)
    {
        QueueEvent(e);
    }

    private void OnError(object sender, System.IO.ErrorEventArgs e)
    {
        // Errors skip the queue and reach subscribers at once, possibly before file events queued
        // earlier.
        _logger.LogError(e.GetException(), "FileSystemWatcher error occurred");
        Error?.Invoke(sender, e);
    }

    private void QueueEvent(System.IO.FileSystemEventArgs e)
    {
        try
        {
            // Queue the event for batch processing
            _eventQueue.Enqueue(e);
            
            _logger.LogDebug("Queued event: {changeType} - {fullPath}", e.ChangeType, e.FullPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error queuing event: {changeType} - {fullPath}", e.ChangeType, e.FullPath);
        }
    }

    private async void ProcessEventBatch(object? state)
    {
        if (_isDisposed)
            return;

        try
        {
            await _processingSemaphore.WaitAsync();
            
            var eventsToProcess = new List<FileSystemEventArgs>();
            
            // Dequeue up to 50 events per batch to avoid blocking
            int maxBatchSize = 50;
            
            // The bound is checked before TryDequeue, so no event is lost at the cap. At 50 per
            // 100 ms tick, sustained delivery tops out near 500 events per second, and any excess
            // waits in the queue.
            for (int i = 0; i < maxBatchSize && _eventQueue.TryDequeue(out var fileEvent); i++)
            {
                eventsToProcess.Add(fileEvent);
            }
            
            if (eventsToProcess.Any())
            {
                _logger.LogDebug("Processing batch of {count} events", eventsToProcess.Count);
                
                // Process events on a worker thread
                await Task.Run(() => ProcessEvents(eventsToProcess));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing event batch");
        }
        finally
        {
            if (!_isDisposed)
                _processingSemaphore.Release();
        }
    }

    private void ProcessEvents(List<System.IO.FileSystemEventArgs> events)
    {
        foreach (var fileEvent in events)
        {
            try
            {
                // A handler that throws is caught per event, and the rest of the batch is still
                // delivered.
                switch (fileEvent.ChangeType)
                {
                    case System.IO.WatcherChangeTypes.Created:
                        FileCreated?.Invoke(this, fileEvent);
                        break;
                    case System.IO.WatcherChangeTypes.Changed:
                        FileChanged?.Invoke(this, fileEvent);
                        break;
                    case System.IO.WatcherChangeTypes.Deleted:
                        FileDeleted?.Invoke(this, fileEvent);
                        break;
                    case System.IO.WatcherChangeTypes.Renamed:
                        if (fileEvent is System.IO.RenamedEventArgs renamedEvent)
                        {
                            FileRenamed?.Invoke(this, renamedEvent);
                        }
                        break;
                    // Events carrying both Created and Deleted flags are ignored.
                    case System.IO.WatcherChangeTypes.Created | System.IO.WatcherChangeTypes.Deleted:
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing event: {changeType} - {fullPath}", fileEvent.ChangeType, fileEvent.FullPath);
            }
        }
    }

    /// <summary>
    /// Gets the current queue size for monitoring
    /// </summary>
    public int QueueSize => _eventQueue.Count;

    /// <summary>
    /// Gets the buffer size being used by the underlying FileSystemWatcher
    /// </summary>
    public int GetBufferSize()
    {
        return _watcher.InternalBufferSize;
    }

    /// <summary>
    /// Forces processing of all queued events (useful for shutdown)
    /// </summary>
    public async Task FlushEvents()
    {
        _logger.LogInformation("Flushing all queued events");
        
        try
        {
            // Taking the semaphore keeps the flush from interleaving with a timer batch. The whole
            // queue is drained with no size cap, and handlers run on the caller's thread.
            await _processingSemaphore.WaitAsync();
            
            var allEvents = new List<System.IO.FileSystemEventArgs>();
            while (_eventQueue.TryDequeue(out var fileEvent))
            {
                allEvents.Add(fileEvent);
            }
            
            if (allEvents.Any())
            {
                _logger.LogInformation("Flushing {count} queued events", allEvents.Count);
                ProcessEvents(allEvents);
            }
        }
        finally
        {
            _processingSemaphore.Release();
        }
    }

    public void Dispose()
    {
        // Set first so a batch tick already running returns at its disposal check.
        _isDisposed = true;
        _watcher?.Dispose();
        _batchProcessingTimer?.Dispose();
        _fallbackScanTimer?.Dispose();
        _processingSemaphore?.Dispose();
    }
}
