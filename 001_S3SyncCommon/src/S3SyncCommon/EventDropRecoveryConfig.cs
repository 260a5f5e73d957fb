namespace S3SyncCommon;

/// <summary>
/// Configuration for event drop recovery behavior
/// </summary>
public class EventDropRecoveryConfig
{
    /// <summary>
    /// Enable automatic full scan when events appear to have been dropped
    /// </summary>
    public bool EnableEventDropRecovery { get; set; } = true;

    /// <summary>
    /// Time delay before triggering full scan after startup
    /// Allows watcher to stabilize and process any immediate events
    /// </summary>
    public TimeSpan EventDropRecoveryDelay { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Quiet period required before triggering recovery scan
    /// Ensures system is stable before performing expensive operations
    /// </summary>
    public TimeSpan EventDropRecoveryQuietPeriod { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Cooldown period between recovery scans to prevent excessive scanning
    /// </summary>
    public TimeSpan FullScanCooldown { get; set; } = TimeSpan.FromMinutes(3);
}
