/*
 * Turns file system events under the sync folder into queued events for
 * EnhancedDelayedFileEventProcessor, dropping events for files that are mid-download and deciding
 * whether each path is a folder. The processor gets this watcher as a constructor argument, so it
 * can read and set the timestamped "recently ..." maps kept here. An entry counts only while it is
 * younger than _trackingWindow, and a timer prunes expired entries. Recovery scans come from a
 * delayed start-up task and from the drop detector's callback. Each waits for a quiet period after
 * the last event, honours a cooldown and a one-at-a-time flag, then runs a SafeManualSync
 * bidirectional pass. Dispose cancels _cts first, so pending waits and scans stop.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon;

/// <summary>
/// Watches the sync folder and hands local changes to the EnhancedDelayedFileEventProcessor,
/// keeps the "recently ..." tracking that prevents sync cycles, and recovers dropped events with an additive full scan
/// </summary>
public class ImprovedLocalFileWatcher : IDisposable
{
    private readonly string _syncFolder;
    private readonly IS3Service _s3Service;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ImprovedLocalFileWatcher> _logger;
    private readonly string _removePrefix;
    private readonly int _maxDownloadSize;
    private readonly bool _imageOnly;
    private readonly EventDropRecoveryConfig _recoveryConfig;
    private readonly DebugLoggingService _debugLoggingService;
    private readonly DownloadTrackingServer? _downloadTrackingServer;
    private readonly EnhancedFileSystemWatcher _watcher;
    private readonly EnhancedDelayedFileEventProcessor _processor;
    private readonly SmartEventDropDetector _dropDetector;
    private readonly CancellationTokenSource _cts = new();
    private readonly Timer _cleanupTimer;

    /// <summary>
    /// Local-path maps use OrdinalIgnoreCase, so "A.JPG" and "a.jpg" share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _recentlyDownloaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps keyed by S3 key use the default ordinal comparer, so these keys are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _recentlyUploaded = new();
    private readonly ConcurrentDictionary<string, DateTime> _recentlyCreatedLocally = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, DateTime> _recentlyDeletedFromS3 = new();
    private readonly ConcurrentDictionary<string, DateTime> _recentlyRenamedFolders = new();
    private readonly ConcurrentDictionary<string, DateTime> _recentlyDeletedFolders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set; the byte value is never read. Paths listed here have all their watcher events
    /// ignored until RemoveDownloadingFile is called.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _downloadingFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folder paths seen so far, used as a set. A deleted path no longer exists on disk, so this
    /// set is the only way OnChange can tell that a deleted path was a folder.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _knownDirectories = new(StringComparer.OrdinalIgnoreCase);

    private TimeSpan _trackingWindow = TimeSpan.FromSeconds(30);
    private DateTime _lastEventTime = DateTime.UtcNow;
    private DateTime _lastFullScan = DateTime.MinValue;
    /// <summary>
    /// 0 or 1, switched only through Interlocked.Exchange so that two recovery scans cannot
    /// overlap.
    /// </summary>
    private int _scanRunning;

    public ImprovedLocalFileWatcher(
        string syncFolder,
        IS3Service s3Service,
        ILoggerFactory loggerFactory,
        string removePrefix,
        string backupPrefix,
        int maxDownloadSize,
        bool imageOnly,
        EnhancedDelayedFileEventProcessor.EnhancedProcessingConfig config,
        EventDropRecoveryConfig eventDropRecoveryConfig,
        DebugLoggingService debugLoggingService,
        NetworkFolderSynchronizer? networkSync = null,
        DownloadTrackingServer? downloadTrackingServer = null)
    {
        _syncFolder = syncFolder;
        _s3Service = s3Service;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ImprovedLocalFileWatcher>();
        _removePrefix = removePrefix;
        _maxDownloadSize = maxDownloadSize;
        _imageOnly = imageOnly;
        // A null recovery config falls back to a default EventDropRecoveryConfig.
        _recoveryConfig = eventDropRecoveryConfig ?? new EventDropRecoveryConfig();
        _debugLoggingService = debugLoggingService;
        _downloadTrackingServer = downloadTrackingServer;

        // Seeds the known-folder set with every existing subfolder. Directory.GetDirectories
        // throws if the sync folder does not exist, so the constructor fails in that case.
        foreach (var directory in Directory.GetDirectories(syncFolder, "*", SearchOption.AllDirectories))
        {
            _knownDirectories[Normalize(directory)] = 0;
        }

        _processor = new EnhancedDelayedFileEventProcessor(
            loggerFactory.CreateLogger<EnhancedDelayedFileEventProcessor>(), s3Service, syncFolder, removePrefix, backupPrefix,
            maxDownloadSize, imageOnly, config, this, debugLoggingService, networkSync);

        _dropDetector = new SmartEventDropDetector(
            loggerFactory.CreateLogger<SmartEventDropDetector>(), loggerFactory, s3Service, syncFolder, removePrefix,
            new SmartEventDropDetector.SmartDropDetectionConfig { FullScanCooldown = _recoveryConfig.FullScanCooldown },
            () => RunRecoveryScanAsync("dropped file system events"), debugLoggingService);

        _watcher = new EnhancedFileSystemWatcher(syncFolder, loggerFactory.CreateLogger<EnhancedFileSystemWatcher>());
        _watcher.FileCreated += (_, e) => OnChange(EnhancedDelayedFileEventProcessor.FileEventType.Created, e.FullPath);
        _watcher.FileChanged += (_, e) => OnChange(EnhancedDelayedFileEventProcessor.FileEventType.Changed, e.FullPath);
        _watcher.FileDeleted += (_, e) => OnChange(EnhancedDelayedFileEventProcessor.FileEventType.Deleted, e.FullPath);
        _watcher.FileRenamed += (_, e) => OnChange(EnhancedDelayedFileEventProcessor.FileEventType.Renamed, e.FullPath, e.OldFullPath);
        // A watcher error counts as a buffer-overflow drop indicator, with the value 100 passed to
        // the detector.
        _watcher.Error += (_, e) => _dropDetector.RecordDropIndicator(
            SmartEventDropDetector.DropReason.FileSystemWatcherBufferOverflow, e.GetException()?.Message ?? "watcher error", 100);

        // The first prune runs after five minutes, then every five minutes.
        // UpdateTrackingDurations can change both.
        _cleanupTimer = new Timer(_ => CleanupTracking(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));

        if (_recoveryConfig.EnableEventDropRecovery)
        {
            // The start-up scan starts only if the delay completes. If Dispose cancels _cts first,
            // the continuation is skipped. The nested task is discarded, so RunRecoveryScanAsync
            // handles its own exceptions.
            _ = Task.Delay(_recoveryConfig.EventDropRecoveryDelay, _cts.Token)
                .ContinueWith(_ => RunRecoveryScanAsync("start-up"), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        _logger.LogInformation("Watching {SyncFolder} for local changes", syncFolder);
    }

    private void OnChange(EnhancedDelayedFileEventProcessor.FileEventType type, string path, string oldPath = "")
    {
        var key = Normalize(path);
        // A skipped event also leaves _lastEventTime unchanged, so downloads do not hold back the
        // recovery quiet period.
        if (_downloadingFiles.ContainsKey(key))
        {
            _debugLoggingService?.LogDebug(_logger, $"Ignoring {type} for {path}: file is being downloaded");
            return;
        }

        _lastEventTime = DateTime.UtcNow;
        // For a delete, TryRemove both answers "was this a folder" and forgets it. Other events
        // ask the disk directly. Example: deleting a seeded "sync/photos" gives IsDirectory true,
        // while deleting "sync/a.jpg" gives false.
        var isDirectory = type == EnhancedDelayedFileEventProcessor.FileEventType.Deleted
            ? _knownDirectories.TryRemove(key, out _)
            : Directory.Exists(path);
        if (type == EnhancedDelayedFileEventProcessor.FileEventType.Renamed)
        {
            var oldKey = Normalize(oldPath);
            _knownDirectories.TryRemove(oldKey, out _);
            // a renamed folder's sub-folders are known under the new name from now on
            foreach (var subfolder in _knownDirectories.Keys.Where(k => k.StartsWith(oldKey + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                _knownDirectories.TryRemove(subfolder, out _);
                _knownDirectories[key + subfolder[oldKey.Length..]] = 0;
            }
        }
        // For a rename, the new path is registered if it exists as a folder on disk.
        if (isDirectory && type != EnhancedDelayedFileEventProcessor.FileEventType.Deleted)
        {
            _knownDirectories[key] = 0;
        }

        // OriginalPath is an empty string unless the event is a rename.
        _processor.EnqueueEvent(new EnhancedDelayedFileEventProcessor.FileEvent
        {
            Type = type,
            FilePath = path,
            OriginalPath = oldPath,
            DetectedAt = DateTime.UtcNow,
            IsDirectory = isDirectory
        });
    }

    /// <summary>
    /// Additive bidirectional scan of the whole folder, honouring the quiet period and the cooldown
    /// </summary>
    private async Task RunRecoveryScanAsync(string reason)
    {
        try
        {
            TimeSpan wait;
            // Recomputed on every pass because events that arrive during the delay move
            // _lastEventTime forward. Example: a 10 s quiet period with the last event 4 s ago
            // waits 6 s. If another event comes 3 s into that wait, the loop waits another 10 s.
            while ((wait = _lastEventTime + _recoveryConfig.EventDropRecoveryQuietPeriod - DateTime.UtcNow) > TimeSpan.Zero)
            {
                await Task.Delay(wait, _cts.Token);
            }

            // The cooldown check comes first, so the flag is not touched during cooldown. Exchange
            // sets the flag and returns its old value; if the old value was 1, another scan is
            // already running. _lastFullScan starts at MinValue, so the first scan always passes
            // the cooldown.
            if (DateTime.UtcNow - _lastFullScan < _recoveryConfig.FullScanCooldown || Interlocked.Exchange(ref _scanRunning, 1) == 1)
            {
                _logger.LogInformation("Event drop recovery scan ({Reason}) skipped: cooldown or scan in progress", reason);
                return;
            }

            try
            {
                _logger.LogInformation("Starting event drop recovery scan ({Reason})", reason);
                var safeSync = new SafeManualSync(_loggerFactory.CreateLogger<SafeManualSync>(), _s3Service, _syncFolder,
                    _removePrefix, _maxDownloadSize, _imageOnly, debugLoggingService: _debugLoggingService);
                var result = await safeSync.SyncBidirectionalAsync(false, _cts.Token);
                _logger.LogInformation("Event drop recovery scan completed: {FilesProcessed} files processed", result.FilesProcessed);
            }
            finally
            {
                // Stamped even when the scan throws, so the cooldown also follows a failed scan.
                // Clearing the flag here lets later scans run.
                _lastFullScan = DateTime.UtcNow;
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Event drop recovery scan failed");
        }
    }

    /// <summary>
    /// Set how long tracked operations are remembered and how often expired entries are removed
    /// </summary>
    public void UpdateTrackingDurations(int trackingWindowSeconds, int cleanupIntervalMinutes)
    {
        // The new window applies at once to every IsRecent check and to pruning. Change restarts
        // the prune schedule from now.
        _trackingWindow = TimeSpan.FromSeconds(trackingWindowSeconds);
        _cleanupTimer.Change(TimeSpan.FromMinutes(cleanupIntervalMinutes), TimeSpan.FromMinutes(cleanupIntervalMinutes));
        _logger.LogInformation("Tracking durations updated: {Window}s window, {Cleanup}min cleanup", trackingWindowSeconds, cleanupIntervalMinutes);
    }

    public void MarkFileAsRecentlyDownloaded(string filePath) => _recentlyDownloaded[Normalize(filePath)] = DateTime.UtcNow;

    /// <summary>
    /// Counts as recent if either this map or the cross-process download tracking server, when one
    /// is given, knows the file.
    /// </summary>
    public bool WasRecentlyDownloaded(string filePath) =>
        IsRecent(_recentlyDownloaded, Normalize(filePath)) || (_downloadTrackingServer?.WasRecentlyDownloaded(filePath) ?? false);

    public void MarkFileAsRecentlyUploaded(string s3Key) => _recentlyUploaded[s3Key] = DateTime.UtcNow;

    public bool WasRecentlyUploaded(string s3Key) => IsRecent(_recentlyUploaded, s3Key);

    public void MarkFileAsRecentlyCreatedLocally(string filePath) => _recentlyCreatedLocally[Normalize(filePath)] = DateTime.UtcNow;

    public bool WasRecentlyCreatedLocally(string filePath) => IsRecent(_recentlyCreatedLocally, Normalize(filePath));

    public void MarkFileAsRecentlyDeletedFromS3(string s3Key) => _recentlyDeletedFromS3[s3Key] = DateTime.UtcNow;

    public bool WasRecentlyDeletedFromS3(string s3Key) => IsRecent(_recentlyDeletedFromS3, s3Key);

    /// <summary>
    /// The key is stored with exactly one trailing "/", so "a/b" and "a/b/" mark the same folder.
    /// </summary>
    public void MarkFolderAsRecentlyRenamed(string s3FolderPath) => _recentlyRenamedFolders[s3FolderPath.TrimEnd('/') + "/"] = DateTime.UtcNow;

    /// <summary>
    /// True for a recently renamed folder and for every key under it
    /// </summary>
    public bool WasRecentlyRenamedFolder(string s3Key) =>
        _recentlyRenamedFolders.Any(f => DateTime.UtcNow - f.Value <= _trackingWindow && (s3Key.TrimEnd('/') + "/").StartsWith(f.Key, StringComparison.Ordinal));

    public void MarkLocalFolderAsRecentlyDeleted(string folderPath) => _recentlyDeletedFolders[Normalize(folderPath)] = DateTime.UtcNow;

    /// <summary>
    /// Returns normalized local paths, and only entries still inside the window.
    /// </summary>
    public List<string> GetRecentlyDeletedFolders() =>
        _recentlyDeletedFolders.Where(f => DateTime.UtcNow - f.Value <= _trackingWindow).Select(f => f.Key).ToList();

    public void AddDownloadingFile(string filePath) => _downloadingFiles[Normalize(filePath)] = 0;

    /// <summary>
    /// Removal is synchronous; the Task return value is always already completed.
    /// </summary>
    public Task RemoveDownloadingFile(string filePath)
    {
        _downloadingFiles.TryRemove(Normalize(filePath), out _);
        return Task.CompletedTask;
    }

    private bool IsRecent(ConcurrentDictionary<string, DateTime> tracked, string key) =>
        tracked.TryGetValue(key, out var markedAt) && DateTime.UtcNow - markedAt <= _trackingWindow;

    private static string Normalize(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private void CleanupTracking()
    {
        // Only the six timestamp maps are pruned. The downloading and known-folder sets are not.
        foreach (var tracked in new[] { _recentlyDownloaded, _recentlyUploaded, _recentlyCreatedLocally, _recentlyDeletedFromS3, _recentlyRenamedFolders, _recentlyDeletedFolders })
        {
            // Removing entries from a ConcurrentDictionary while enumerating it does not throw.
            foreach (var entry in tracked.Where(e => DateTime.UtcNow - e.Value > _trackingWindow))
            {
                tracked.TryRemove(entry.Key, out _);
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _watcher.Dispose();
        _processor.Dispose();
        _dropDetector.Dispose();
        _cleanupTimer.Dispose();
    }
}
