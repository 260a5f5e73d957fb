using S3SyncCommon;

namespace S3SyncCommon;

/// <summary>
/// Status information for S3-to-local synchronization
/// </summary>
public class S3ToLocalSyncStatus
{
    /// <summary>
    /// Whether automatic synchronization is enabled
    /// </summary>
    public bool IsEnabled { get; set; }

    /// <summary>
    /// Whether periodic scanning is enabled
    /// </summary>
    public bool PeriodicScanEnabled { get; set; }

    /// <summary>
    /// Whether event processing is enabled
    /// </summary>
    public bool EventProcessingEnabled { get; set; }

    /// <summary>
    /// Number of events currently queued for processing
    /// </summary>
    public int QueuedEvents { get; set; }

    /// <summary>
    /// Last time a scan was performed
    /// </summary>
    public DateTime LastScanTime { get; set; }

    /// <summary>
    /// Local path being monitored
    /// </summary>
    public string LocalPath { get; set; } = string.Empty;
}
