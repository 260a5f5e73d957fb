/*
 * Watches the health of a file-change pipeline. Callers report each event with TrackEvent, confirm
 * it with MarkEventProcessed, and report suspected losses with RecordDropIndicator. A timer calls
 * MonitorForDroppedEvents every MonitoringInterval, and it weighs recent drop indicators and
 * unprocessed events against the config. It then either runs the injected recovery callback as a
 * full scan, or checks recently written local files against S3 and uploads any whose key is
 * absent. The tracked-event dictionary, the indicator queue and the counters are shared between
 * caller threads and the timer thread, so they use concurrent collections and Interlocked, and
 * entries older than one hour are pruned after each tick.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon
{
    /// <summary>
    /// Smart event drop detection and recovery system that monitors file system events
    /// and automatically detects when events are lost, triggering targeted recovery scans.
    /// </summary>
    public class SmartEventDropDetector : IDisposable
    {
        private readonly ILogger<SmartEventDropDetector> _logger;
        private readonly ILoggerFactory _loggerFactory;
        private readonly string _watchPath;
        private readonly IS3Service _s3Service;
        /// <summary>
        /// Passed with the watch path to PathUtils.ToS3Path when the partial scan maps a local file
        /// to its S3 key.
        /// </summary>
        private readonly string? _removePrefix;
        /// <summary>
        /// Recovery action for a full scan; when null, a full scan only logs that a manual sync is
        /// needed.
        /// </summary>
        private readonly Func<Task>? _onEventDropDetected;
        
        /// <summary>
        /// Keyed by file path, so only the latest event per path is kept; a newer event replaces
        /// the older one, including its processed mark.
        /// </summary>
        private readonly ConcurrentDictionary<string, EventInfo> _trackedEvents = new();
        /// <summary>
        /// Indicators are enqueued in arrival order, which lets GetRecentDropIndicators discard
        /// expired ones from the front.
        /// </summary>
        private readonly ConcurrentQueue<EventDropIndicator> _dropIndicators = new();
        private readonly Timer _monitoringTimer;
        private readonly SmartDropDetectionConfig _config;
        private readonly DebugLoggingService? _debugLoggingService;
        
        /// <summary>
        /// Starts at construction time, so the first full scan can only run once FullScanCooldown
        /// (10 minutes by default) has passed since the detector was created.
        /// </summary>
        private DateTime _lastFullScan = DateTime.UtcNow;
        private long _totalEventsReceived = 0;
        private long _totalEventsProcessed = 0;
        /// <summary>
        /// Sum of the estimated counts passed to RecordDropIndicator, not a count of observed
        /// losses.
        /// </summary>
        private long _totalEventsDropped = 0;
        private bool _isDisposed = false;
        /// <summary>
        /// A 0 or 1 flag swapped with Interlocked.Exchange, so a timer tick that arrives while an
        /// earlier tick is still awaiting a scan returns at once instead of overlapping it.
        /// </summary>
        private int _isMonitoring = 0;

        public SmartEventDropDetector(
            ILogger<SmartEventDropDetector> logger,
            ILoggerFactory loggerFactory,
            IS3Service s3Service,
            string watchPath,
            string? removePrefix = null,
            SmartDropDetectionConfig? config = null,
            Func<Task>? onEventDropDetected = null,
            DebugLoggingService? debugLoggingService = null)
        {
            _logger = logger;
            _loggerFactory = loggerFactory;
            _s3Service = s3Service;
            _watchPath = watchPath;
            _removePrefix = removePrefix;
            _onEventDropDetected = onEventDropDetected;
            _debugLoggingService = debugLoggingService;
            _config = config ?? new SmartDropDetectionConfig();

            // Start monitoring timer
            _monitoringTimer = new Timer(MonitorForDroppedEvents, null, _config.MonitoringInterval, _config.MonitoringInterval);

            _logger.LogInformation("SmartEventDropDetector initialized with smart drop detection");
        }

        /// <summary>
        /// Log debug message using debug logging service if available
        /// </summary>
        private void LogDebug(string message, params object[] args)
        {
            // With no debug logging service supplied, these messages are discarded, unlike the
            // direct _logger.LogDebug calls elsewhere in the class.
            _debugLoggingService?.LogDebug(_logger, message, args);
        }

        /// <summary>
        /// Log debug message using debug logging service if available (single parameter overload)
        /// </summary>
        private void LogDebug(string message)
        {
            _debugLoggingService?.LogDebug(_logger, message);
        }

        /// <summary>
        /// Track a file system event
        /// </summary>
        public void TrackEvent(string filePath, EventType eventType, int priority = 1)
        {
            // When detection is disabled, events are neither stored nor counted, so timeouts can
            // never request a scan.
            if (!_config.EnableSmartDetection)
                return;

            var eventInfo = new EventInfo
            {
                FilePath = filePath,
                ReceivedAt = DateTime.UtcNow,
                Type = eventType,
                Priority = priority
            };

            // A repeat event for the same path replaces the stored entry with a fresh one, so its
            // timeout clock restarts and any earlier processed mark is lost.
            _trackedEvents.AddOrUpdate(filePath, eventInfo, (key, existing) => eventInfo);
            Interlocked.Increment(ref _totalEventsReceived);

            _logger.LogDebug($"Tracking event: {eventType} - {filePath} (Priority: {priority})");
        }

        /// <summary>
        /// Mark an event as processed
        /// </summary>
        public void MarkEventProcessed(string filePath)
        {
            if (!_config.EnableSmartDetection)
                return;

            // Paths never tracked, or already pruned by CleanupOldTrackingData, are ignored
            // without logging.
            if (_trackedEvents.TryGetValue(filePath, out var eventInfo))
            {
                // Mutates the shared EventInfo in place, which GetTimedOutEvents later reads
                // through IsProcessed; every call for a tracked path stamps a new time and raises
                // the processed counter again.
                eventInfo.ProcessedAt = DateTime.UtcNow;
                Interlocked.Increment(ref _totalEventsProcessed);
                
                _logger.LogDebug($"Event processed: {filePath}");
            }
        }

        /// <summary>
        /// Record a potential event drop indicator
        /// </summary>
        public void RecordDropIndicator(DropReason reason, string details, int estimatedCount = 1)
        {
            // Unlike TrackEvent, this records even when EnableSmartDetection is false; the
            // indicator is weighed on the next timer tick.
            var indicator = new EventDropIndicator
            {
                DetectedAt = DateTime.UtcNow,
                Reason = reason,
                Details = details,
                EstimatedDroppedCount = estimatedCount
            };

            _dropIndicators.Enqueue(indicator);
            Interlocked.Add(ref _totalEventsDropped, estimatedCount);

            _logger.LogWarning($"🚨 Event drop detected: {reason} - {details} (Estimated: {estimatedCount} events)");
        }

        /// <summary>
        /// Monitor for dropped events and trigger recovery scans
        /// </summary>
        private async void MonitorForDroppedEvents(object? state)
        {
            // Ticks after Dispose return at once; Exchange sets the busy flag and returns its
            // previous value, so a tick that finds 1 leaves without touching the flag.
            if (_isDisposed || Interlocked.Exchange(ref _isMonitoring, 1) == 1)
                return;

            try
            {
                var analysis = await AnalyzeEventDrops();
                
                // When the analysis sets both flags, only the full scan runs.
                if (analysis.NeedsFullScan)
                {
                    _logger.LogWarning($"🔍 Full scan triggered: {analysis.Reason}");
                    await TriggerFullScan(analysis);
                }
                else if (analysis.NeedsPartialScan)
                {
                    LogDebug($"🔍 Partial scan triggered: {analysis.Reason}");
                    await TriggerPartialScan(analysis);
                }
                else
                {
                    _logger.LogDebug("No scan needed - system is healthy");
                }

                // Clean up old tracking data
                CleanupOldTrackingData();
            }
            catch (Exception ex)
            {
                // The scan methods catch their own errors, so this mainly sees failures from
                // analysis or cleanup; because the handler is async void, nothing reaches the
                // timer.
                _logger.LogError(ex, "Error during drop monitoring");
            }
            finally
            {
                // Released in finally so an error never leaves the flag at 1, which would block
                // every later tick.
                Interlocked.Exchange(ref _isMonitoring, 0);
            }
        }

        /// <summary>
        /// Analyze current state to determine if event drop occurred
        /// </summary>
        private async Task<DropAnalysisResult> AnalyzeEventDrops()
        {
            // Three checks run in order, and each one that fires overwrites the Reason and
            // EstimatedDroppedCount set by an earlier one; a buffer overflow indicator, checked
            // last, therefore decides the final reason.
            var analysis = new DropAnalysisResult();

            // Check for immediate drop indicators
            var recentIndicators = GetRecentDropIndicators();
            if (recentIndicators.Any())
            {
                var totalEstimatedDrops = recentIndicators.Sum(d => d.EstimatedDroppedCount);
                // The rate divides recent estimated drops by all events ever received, with
                // Math.Max keeping the divisor at least 1. Example: 3 drops against 40 received is
                // 7.5%, above the default 5%, so a full scan is requested although 3 is under the
                // default threshold of 10; with nothing received yet, a single drop gives 100%.
                var dropRate = (double)totalEstimatedDrops / Math.Max(1, Interlocked.Read(ref _totalEventsReceived));

                if (totalEstimatedDrops >= _config.DropThreshold || dropRate >= _config.DropRateThreshold)
                {
                    analysis.NeedsFullScan = true;
                    analysis.Reason = $"High drop rate detected: {totalEstimatedDrops} events ({dropRate:P2})";
                    analysis.EstimatedDroppedCount = totalEstimatedDrops;
                }
            }

            // Check for timed-out events (potential drops)
            var timedOutEvents = GetTimedOutEvents();
            if (timedOutEvents.Any())
            {
                // Priority 5 or higher forces a full scan. With the default priority of 1, four
                // timed-out events request nothing and five request only a partial scan.
                var highPriorityTimeouts = timedOutEvents.Count(e => e.Priority >= 5);
                if (highPriorityTimeouts > 0)
                {
                    analysis.NeedsFullScan = true;
                    analysis.Reason = $"High-priority events timed out: {highPriorityTimeouts} events";
                    analysis.EstimatedDroppedCount = highPriorityTimeouts;
                }
                else if (timedOutEvents.Count >= 5)
                {
                    // This can set NeedsPartialScan alongside a NeedsFullScan from the first
                    // check; the full scan then runs and logs this timeout reason.
                    analysis.NeedsPartialScan = true;
                    analysis.Reason = $"Multiple events timed out: {timedOutEvents.Count} events";
                    analysis.EstimatedDroppedCount = timedOutEvents.Count;
                }
            }

            // Check for FileSystemWatcher buffer overflow indicators
            var bufferOverflowIndicators = recentIndicators
                .Where(d => d.Reason == DropReason.FileSystemWatcherBufferOverflow)
                .ToList();

            // Reuses the list fetched at the start, so a single buffer overflow indicator forces a
            // full scan regardless of counts or rate.
            if (bufferOverflowIndicators.Any())
            {
                analysis.NeedsFullScan = true;
                analysis.Reason = "FileSystemWatcher buffer overflow detected";
                analysis.EstimatedDroppedCount = bufferOverflowIndicators.Sum(d => d.EstimatedDroppedCount);
            }

            return analysis;
        }

        /// <summary>
        /// Get recent drop indicators (last 5 minutes)
        /// </summary>
        private List<EventDropIndicator> GetRecentDropIndicators()
        {
            // Indicators older than five minutes are discarded here, on each tick, rather than by
            // a separate timer.
            var cutoff = DateTime.UtcNow.AddMinutes(-5);

            // Drop expired indicators; recent ones stay queued until a full scan handles them
            while (_dropIndicators.TryPeek(out var indicator) && indicator.DetectedAt < cutoff)
            {
                // Removal stops at the first indicator inside the window, relying on arrival
                // order; indicators within the window stay queued and are counted again on every
                // tick until TriggerFullScan clears them.
                _dropIndicators.TryDequeue(out _);
            }

            // Returns a snapshot, so indicators added during analysis wait for the next tick.
            return _dropIndicators.ToList();
        }

        /// <summary>
        /// Get events that have timed out without being processed
        /// </summary>
        private List<EventInfo> GetTimedOutEvents()
        {
            // An event counts as timed out when it is unprocessed and older than EventTimeout;
            // since entries older than an hour are pruned, with the defaults this covers events
            // received between 5 and 60 minutes ago.
            var cutoff = DateTime.UtcNow.Subtract(_config.EventTimeout);
            return _trackedEvents.Values
                .Where(e => !e.IsProcessed && e.ReceivedAt < cutoff)
                .ToList();
        }

        /// <summary>
        /// Trigger a full directory scan to recover dropped events
        /// Uses the actual scheduled bidirectional sync process
        /// </summary>
        private async Task TriggerFullScan(DropAnalysisResult analysis)
        {
            // The cooldown is checked before the queue is cleared, so a skipped scan leaves the
            // indicators queued and the next tick requests a full scan again.
            if (DateTime.UtcNow - _lastFullScan < _config.FullScanCooldown)
            {
                _logger.LogInformation("Full scan skipped due to cooldown period");
                return;
            }

            _logger.LogWarning($"🔍 Starting full directory scan due to: {analysis.Reason}");
            // The timestamp and the clearing happen before the callback runs, so a failed callback
            // still starts a new cooldown and the indicators that caused it are gone.
            _lastFullScan = DateTime.UtcNow;
            _dropIndicators.Clear();

            try
            {
                // Use the actual scheduled bidirectional sync process
                if (_onEventDropDetected != null)
                {
                    LogDebug("🔄 Triggering scheduled bidirectional sync for event drop recovery");
                    // Awaited while the busy flag is held, so monitoring ticks are skipped until
                    // the callback finishes.
                    await _onEventDropDetected();
                    LogDebug("✅ Scheduled bidirectional sync completed for event drop recovery");
                }
                else
                {
                    _logger.LogWarning("⚠️ No event drop recovery callback configured - manual sync required");
                    _logger.LogInformation("💡 Use manual bidirectional sync from UI for full directory scanning");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during full directory scan");
            }
        }

        /// <summary>
        /// Trigger a partial scan for recently modified files
        /// </summary>
        private async Task TriggerPartialScan(DropAnalysisResult analysis)
        {
            // When disabled, a partial-scan request does nothing and no other recovery runs.
            if (!_config.EnablePartialScan)
                return;

            LogDebug($"🔍 Starting partial scan due to: {analysis.Reason}");

            try
            {
                // Scan files modified in the last 10 minutes
                var recentFiles = GetRecentFiles(TimeSpan.FromMinutes(10));
                var missingFiles = new List<string>();

                // An exception from path mapping or CheckFileAsync aborts the whole scan through
                // the outer catch, before any upload starts.
                foreach (var file in recentFiles)
                {
                    var s3Key = PathUtils.ToS3Path(file, _watchPath, _removePrefix);
                    // Each recent file costs one CheckFileAsync call, and only existence is
                    // examined, so a file already present under its key is not uploaded again even
                    // if its content changed.
                    var (exists, _) = await _s3Service.CheckFileAsync(s3Key);
                    
                    if (!exists)
                    {
                        missingFiles.Add(file);
                    }
                }

                // Uploads start only after all checks finish; each one has its own try, so a
                // single failure does not stop the rest.
                if (missingFiles.Any())
                {
                    _logger.LogInformation($"Partial scan found {missingFiles.Count} missing files, uploading...");
                    
                    foreach (var file in missingFiles)
                    {
                        try
                        {
                            var s3Key = PathUtils.ToS3Path(file, _watchPath, _removePrefix);
                            await _s3Service.PutObjectAsync(file, s3Key);
                            _logger.LogInformation($"Uploaded missing file: {file}");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, $"Failed to upload missing file: {file}");
                        }
                    }
                }
                else
                {
                    _logger.LogInformation("Partial scan found no missing files");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during partial scan");
            }
        }

        /// <summary>
        /// Get files modified in a time window
        /// </summary>
        private List<string> GetRecentFiles(TimeSpan timeWindow)
        {
            // With the ten-minute window passed by TriggerPartialScan, a file last written 9
            // minutes ago is included and one written 11 minutes ago is not.
            var cutoff = DateTime.UtcNow - timeWindow;
            var recentFiles = new List<string>();

            try
            {
                // A missing directory yields an empty list. GetFiles lists the whole tree first,
                // and if it or any GetLastWriteTimeUtc call throws, ToList never completes and the
                // empty list is returned.
                if (Directory.Exists(_watchPath))
                {
                    // Scan the whole directory tree for recently modified files
                    recentFiles = Directory.GetFiles(_watchPath, "*.*", SearchOption.AllDirectories)
                        .Where(file => File.GetLastWriteTimeUtc(file) >= cutoff)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting recent files");
            }

            return recentFiles;
        }

        /// <summary>
        /// Clean up old tracking data to prevent memory leaks
        /// </summary>
        private void CleanupOldTrackingData()
        {
            // Entries are pruned by ReceivedAt alone, processed or not, so an event still
            // unprocessed after an hour stops counting as a timeout.
            var cutoff = DateTime.UtcNow.AddHours(-1); // Keep tracking data for 1 hour
            
            var keysToRemove = _trackedEvents
                .Where(kvp => kvp.Value.ReceivedAt < cutoff)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in keysToRemove)
            {
                _trackedEvents.TryRemove(key, out _);
            }

            if (keysToRemove.Any())
            {
                _logger.LogDebug($"Cleaned up {keysToRemove.Count} old tracking entries");
            }
        }

        /// <summary>
        /// Get drop statistics
        /// </summary>
        public DropStatistics GetDropStatistics()
        {
            // Each counter is read atomically, but the three reads are separate, so the totals can
            // come from slightly different moments.
            var totalReceived = Interlocked.Read(ref _totalEventsReceived);
            var totalProcessed = Interlocked.Read(ref _totalEventsProcessed);
            var totalDropped = Interlocked.Read(ref _totalEventsDropped);

            // DropRate here divides lifetime estimated drops by lifetime events, unlike the
            // analysis, which uses only indicators from the last five minutes; it is 0 when
            // nothing has been received.
            return new DropStatistics
            {
                TotalEventsReceived = totalReceived,
                TotalEventsProcessed = totalProcessed,
                TotalEventsDropped = totalDropped,
                DropRate = totalReceived > 0 ? (double)totalDropped / totalReceived : 0.0,
                TrackedEventsCount = _trackedEvents.Count,
                RecentDropIndicators = _dropIndicators.Count
            };
        }

        public void Dispose()
        {
            // Setting the flag first makes any tick that starts afterwards return at once; a tick
            // already running finishes its current scan.
            _isDisposed = true;
            _monitoringTimer?.Dispose();
        }



        #region Configuration and Data Classes

        /// <summary>
        /// Configuration for smart drop detection
        /// </summary>
        public class SmartDropDetectionConfig
        {
            /// <summary>
            /// Serves as both the first delay and the period of the timer.
            /// </summary>
            public TimeSpan MonitoringInterval { get; set; } = TimeSpan.FromSeconds(30);
            /// <summary>
            /// Age after which an unprocessed event counts as timed out in GetTimedOutEvents.
            /// </summary>
            public TimeSpan EventTimeout { get; set; } = TimeSpan.FromMinutes(5);
            /// <summary>
            /// Compared with the summed estimated counts of indicators from the last five minutes.
            /// </summary>
            public int DropThreshold { get; set; } = 10; // Drop this many events to trigger full scan
            public double DropRateThreshold { get; set; } = 0.05; // 5% drop rate threshold
            /// <summary>
            /// Measured from _lastFullScan, which is also set at construction.
            /// </summary>
            public TimeSpan FullScanCooldown { get; set; } = TimeSpan.FromMinutes(10);
            /// <summary>
            /// Gates only TrackEvent and MarkEventProcessed; the timer and RecordDropIndicator keep
            /// running when false.
            /// </summary>
            public bool EnableSmartDetection { get; set; } = true;
            public bool EnablePartialScan { get; set; } = true;
        }

        /// <summary>
        /// Information about a tracked event
        /// </summary>
        public class EventInfo
        {
            public string FilePath { get; set; } = string.Empty;
            public DateTime ReceivedAt { get; set; }
            public DateTime? ProcessedAt { get; set; }
            public EventType Type { get; set; }
            public int Priority { get; set; }
            /// <summary>
            /// Stays false until MarkEventProcessed stamps ProcessedAt, and becomes false again
            /// when TrackEvent replaces the entry.
            /// </summary>
            public bool IsProcessed => ProcessedAt.HasValue;
            public TimeSpan Age => DateTime.UtcNow - ReceivedAt;
        }

        /// <summary>
        /// Event drop indicator
        /// </summary>
        public class EventDropIndicator
        {
            public DateTime DetectedAt { get; set; }
            public DropReason Reason { get; set; }
            public string Details { get; set; } = string.Empty;
            public int EstimatedDroppedCount { get; set; }
        }

        public enum EventType
        {
            Created,
            Changed,
            Deleted,
            Renamed
        }

        public enum DropReason
        {
            /// <summary>
            /// An indicator with this reason forces a full scan on its own in AnalyzeEventDrops;
            /// other reasons only count toward the threshold and the rate.
            /// </summary>
            FileSystemWatcherBufferOverflow,
            DelayedQueueFull,
            MemoryPressure,
            ProcessingTimeout,
            SystemError
        }

        #endregion
    }

    /// <summary>
    /// Result of drop analysis
    /// </summary>
    public class DropAnalysisResult
    {
        /// <summary>
        /// AnalyzeEventDrops can set both flags, and MonitorForDroppedEvents then runs only the
        /// full scan.
        /// </summary>
        public bool NeedsFullScan { get; set; }
        public bool NeedsPartialScan { get; set; }
        public string Reason { get; set; } = string.Empty;
        public int EstimatedDroppedCount { get; set; }
    }

    /// <summary>
    /// Statistics about event drops
    /// </summary>
    public class DropStatistics
    {
        public long TotalEventsReceived { get; set; }
        public long TotalEventsProcessed { get; set; }
        public long TotalEventsDropped { get; set; }
        public double DropRate { get; set; }
        public int TrackedEventsCount { get; set; }
        /// <summary>
        /// Counts every queued indicator, including any older than five minutes that the next tick
        /// has not yet discarded.
        /// </summary>
        public int RecentDropIndicators { get; set; }
    }
}
