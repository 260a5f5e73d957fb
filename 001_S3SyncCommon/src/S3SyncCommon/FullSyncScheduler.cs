/*
 * Runs a bidirectional sync through SyncOrchestrator on a cron schedule in UTC. The constructor
 * and UpdateSchedule parse the expression into _schedule and set _nextRun. A blank or unparseable
 * expression leaves _schedule null, which stops syncs but not the loop. ExecuteAsync checks the
 * clock, runs the sync once _nextRun has passed, moves _nextRun on and sleeps at least one minute.
 * Because the loop only reads these fields after each sleep, a schedule set through UpdateSchedule
 * takes effect once the current delay ends.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NCrontab;

namespace S3SyncCommon;

/// <summary>
/// Background service that schedules periodic full bidirectional syncs
/// </summary>
public class FullSyncScheduler : BackgroundService
{
    private readonly ILogger<FullSyncScheduler> _logger;
    private readonly SyncOrchestrator _orchestrator;
    private string? _cronExpression;
    private CrontabSchedule? _schedule;
    /// <summary>
    /// Stays at DateTime.MinValue when no expression ever parsed. The loop then computes a large
    /// negative sleep, which is clamped to one minute.
    /// </summary>
    private DateTime _nextRun;

    public FullSyncScheduler(
        ILogger<FullSyncScheduler> logger,
        SyncOrchestrator orchestrator,
        string? cronExpression)
    {
        _logger = logger;
        _orchestrator = orchestrator;
        _cronExpression = cronExpression;

        if (!string.IsNullOrWhiteSpace(_cronExpression))
        {
            try
            {
                // Parse with no options expects NCrontab's standard five-field format, so an
                // expression with a seconds field throws and lands in the catch.
                _schedule = CrontabSchedule.Parse(_cronExpression);
                _nextRun = _schedule.GetNextOccurrence(DateTime.UtcNow);
                _logger.LogInformation("Full sync scheduler initialized with cron expression: {cron}", _cronExpression);
                _logger.LogInformation("Next scheduled run: {nextRun:yyyy-MM-dd HH:mm:ss} UTC", _nextRun);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Invalid cron expression: {cron}", _cronExpression);
                // The scheduler stays disabled, but ExecuteAsync still starts and loops.
                _schedule = null;
            }
        }
        else
        {
            _logger.LogInformation("Full sync scheduler disabled (empty cron expression)");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_schedule == null)
        {
            _logger.LogInformation("Full sync scheduler is disabled - no cron expression provided");
        }

        _logger.LogInformation("Full sync scheduler started");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Captured before the sync starts, so the next occurrence is computed from the
                // trigger time rather than the finish time.
                var now = DateTime.UtcNow;
                
                // Check if it's time to run the scheduled sync
                if (_schedule != null && now >= _nextRun)
                {
                    _logger.LogInformation("Triggering scheduled full bidirectional sync...");
                    
                    try
                    {
                        // Run the full bidirectional sync
                        var result = await _orchestrator.PerformBidirectionalSyncAsync(
                            forceSync: false,
                            includeLargeFiles: false,
                            includeNonImageFiles: false,
                            cancellationToken: stoppingToken);
                        
                        if (result.Success)
                        {
                            _logger.LogInformation("Scheduled full sync completed successfully: {filesProcessed} files processed", 
                                result.FilesProcessed);
                        }
                        else
                        {
                            _logger.LogWarning("Scheduled full sync completed with errors: {message}", result.Message);
                            if (result.Errors.Count > 0)
                            {
                                foreach (var error in result.Errors)
                                {
                                    _logger.LogWarning("Sync error: {error}", error);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A cancellation thrown by the sync is also caught here and only logged.
                        // The loop then ends when the following Task.Delay sees the cancelled
                        // token.
                        _logger.LogError(ex, "Error during scheduled full bidirectional sync");
                    }
                    
                    // Calculate next run time
                    _nextRun = _schedule.GetNextOccurrence(now);
                    // If the sync ran past the next occurrence, that time is already in the past.
                    // For example, with a five-minute schedule, now 12:00 and a seven-minute sync,
                    // _nextRun is 12:05. At 12:07 the sleep is clamped to one minute, so the next
                    // sync starts near 12:08.
                    _logger.LogInformation("Next scheduled run: {nextRun:yyyy-MM-dd HH:mm:ss} UTC", _nextRun);
                }
                
                // Sleep until the next scheduled run, but at least 1 minute
                var sleepTime = _nextRun - DateTime.UtcNow;
                // The clamp also delays runs that are due soon. A run due in 30 seconds waits a
                // full minute instead, so syncs can start up to a minute late.
                if (sleepTime.TotalMinutes < 1)
                {
                    sleepTime = TimeSpan.FromMinutes(1);
                }
                
                _logger.LogDebug("Waiting {sleepTime:F1} minutes until next check", sleepTime.TotalMinutes);
                await Task.Delay(sleepTime, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Raised when stoppingToken cancels Task.Delay, which is the normal shutdown path.
                _logger.LogInformation("Full sync scheduler is stopping");
                break;
            }
            catch (Exception ex)
            {
                // The five-minute pause after this is outside the try, so a cancellation during it
                // ends ExecuteAsync without reaching the stopping log.
                _logger.LogError(ex, "Unexpected error in full sync scheduler");
                // Wait a bit before retrying to avoid tight error loops
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
        }
        
        _logger.LogInformation("Full sync scheduler stopped");
    }

    /// <summary>
    /// Updates the schedule configuration
    /// </summary>
    public void UpdateSchedule(string? newCronExpression)
    {
        // Check if cron expression has actually changed
        if (_cronExpression == newCronExpression)
        {
            // The comparison is ordinal. null and an empty string count as different, although
            // both disable the scheduler.
            _logger.LogDebug("Full sync schedule unchanged, skipping update");
            return;
        }

        _logger.LogInformation("Updating full sync schedule: '{oldCron}' -> '{newCron}'", _cronExpression, newCronExpression);

        // AGGRESSIVELY destroy the old scheduled job
        _schedule = null;

        // Clear the old cron expression
        _cronExpression = newCronExpression;

        // Destroy the old job and create a new one if needed
        _logger.LogInformation("Old full sync scheduled job destroyed");

        // _schedule was already cleared above, so returning here leaves the scheduler disabled.
        if (string.IsNullOrWhiteSpace(_cronExpression))
        {
            _logger.LogInformation("Full sync scheduler disabled (empty cron expression)");
            return;
        }

        try
        {
            _schedule = CrontabSchedule.Parse(_cronExpression);
            _nextRun = _schedule.GetNextOccurrence(DateTime.UtcNow);
            _logger.LogInformation("Full sync schedule updated: {cron}", _cronExpression);
            _logger.LogInformation("Next scheduled run: {nextRun:yyyy-MM-dd HH:mm:ss} UTC", _nextRun);
        }
        catch (Exception ex)
        {
            // _cronExpression keeps the invalid text, so calling again with the same string is
            // skipped as unchanged, and the scheduler stays disabled until the expression differs.
            _logger.LogError(ex, "Invalid cron expression: {cron}", _cronExpression);
            _logger.LogInformation("Full sync scheduler disabled due to invalid cron expression");
        }
    }
}
