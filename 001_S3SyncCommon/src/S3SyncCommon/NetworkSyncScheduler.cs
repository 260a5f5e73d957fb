/*
 * Runs a hosted background loop that calls PerformScheduledSync on the injected synchronizer
 * whenever the current UTC time reaches the next occurrence of a cron schedule. The constructor
 * and UpdateSchedule parse the expression into _schedule and set _nextRun, and ExecuteAsync reads
 * both on every pass. A null _schedule means no sync runs, but the loop keeps waking so a later
 * UpdateSchedule can turn syncing on. Sync errors are logged and do not end the loop; only
 * cancellation of the stopping token does.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NCrontab;

namespace S3SyncCommon
{
    public class NetworkSyncScheduler : BackgroundService
    {
        private readonly ILogger<NetworkSyncScheduler> _logger;
        private readonly NetworkFolderSynchronizer _networkSync;
        /// <summary>
        /// Last expression given, kept so UpdateSchedule can skip an identical one; null or
        /// whitespace means disabled.
        /// </summary>
        private string _cronExpression;
        /// <summary>
        /// Null when disabled or when the expression failed to parse; ExecuteAsync checks it before
        /// each run.
        /// </summary>
        private CrontabSchedule? _schedule;
        /// <summary>
        /// UTC time when the next sync is due, only acted on while _schedule is non-null.
        /// </summary>
        private DateTime _nextRun;

        public NetworkSyncScheduler(
            ILogger<NetworkSyncScheduler> logger,
            NetworkFolderSynchronizer networkSync,
            string cronExpression)
        {
            _logger = logger;
            _networkSync = networkSync;
            _cronExpression = cronExpression;

            if (!string.IsNullOrWhiteSpace(_cronExpression))
            {
                try
                {
                    _schedule = CrontabSchedule.Parse(_cronExpression);
                    // Based on UtcNow so it matches the UtcNow comparisons in ExecuteAsync.
                    _nextRun = _schedule.GetNextOccurrence(DateTime.UtcNow);
                    _logger.LogInformation("Network sync scheduler initialized with cron expression: " + _cronExpression);
                    _logger.LogInformation($"Next scheduled run: {_nextRun:yyyy-MM-dd HH:mm:ss} UTC");
                }
                catch (Exception ex)
                {
                    // The failure is logged rather than thrown, so the service still starts but
                    // never syncs until UpdateSchedule supplies a valid expression.
                    _logger.LogError(ex, "Invalid cron expression: " + _cronExpression);
                    _schedule = null;
                }
            }
            else
            {
                _logger.LogInformation("Network sync scheduler disabled (empty cron expression)");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Only logs; the loop below still runs so the schedule can be enabled later.
            if (_schedule == null)
            {
                _logger.LogInformation("Network sync scheduler is disabled - no cron expression provided");
            }

            _logger.LogInformation("Network sync scheduler started");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;

                    // A sync is attempted only when a schedule exists and its due time has passed.
                    if (_schedule != null && now >= _nextRun)
                    {
                        _logger.LogInformation("Triggering scheduled network sync...");
                        try
                        {
                            await _networkSync.PerformScheduledSync();
                            _logger.LogInformation("Scheduled network sync completed successfully");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error during scheduled network sync");
                        }

                        // Calculate next run from current time (not from scheduled time)
                        // This prevents missing runs if one sync takes longer than the cron interval
                        _nextRun = _schedule.GetNextOccurrence(now);
                        _logger.LogInformation($"Next scheduled run: {_nextRun:yyyy-MM-dd HH:mm:ss} UTC");
                    }

                    // Waits are at least one minute: if the next run is 20 seconds away the loop
                    // sleeps a full minute, so a run can start up to about a minute late. With no
                    // schedule, _nextRun may be far in the past, and the clamp also turns that
                    // negative span into a valid one-minute delay for Task.Delay.
                    var delay = _nextRun - DateTime.UtcNow;
                    if (delay.TotalMinutes < 1)
                    {
                        delay = TimeSpan.FromMinutes(1);
                    }

                    _logger.LogDebug($"Waiting {delay.TotalMinutes:F1} minutes until next check");
                    // Cancelling the token ends this wait with OperationCanceledException, which
                    // the catch below turns into a loop exit.
                    await Task.Delay(delay, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Network sync scheduler is stopping");
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unexpected error in network sync scheduler");
                    // Waits five minutes before the next pass after an unexpected error.
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                }
            }

            _logger.LogInformation("Network sync scheduler stopped");
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive. A new schedule is only seen by the loop
        /// once its current wait ends, because that wait was computed from the old _nextRun.
        /// </summary>
        public void UpdateSchedule(string newCronExpression)
        {
            // Early return if the cron expression hasn't changed
            if (_cronExpression == newCronExpression)
            {
                _logger.LogDebug("Network sync schedule unchanged, skipping update");
                return;
            }

            _logger.LogInformation($"Updating network sync schedule: '{_cronExpression}' -> '{newCronExpression}'");

            // Clear the current schedule to destroy the old scheduled job
            _schedule = null;
            _logger.LogInformation("Old network sync scheduled job destroyed");

            // Update the cron expression
            _cronExpression = newCronExpression;

            // An empty or whitespace expression leaves _schedule null, disabling runs.
            if (string.IsNullOrWhiteSpace(_cronExpression))
            {
                _logger.LogInformation("Network sync scheduler disabled (empty cron expression)");
                return;
            }

            try
            {
                // Create a new scheduled job with the new expression
                _schedule = CrontabSchedule.Parse(_cronExpression);
                _nextRun = _schedule.GetNextOccurrence(DateTime.UtcNow);
                _logger.LogInformation("Network sync schedule updated: " + _cronExpression);
                _logger.LogInformation($"Next scheduled run: {_nextRun:yyyy-MM-dd HH:mm:ss} UTC");
            }
            catch (Exception ex)
            {
                // _schedule stays null here because it was cleared before parsing.
                _logger.LogError(ex, "Invalid cron expression: " + _cronExpression);
                _logger.LogInformation("Network sync scheduler disabled due to invalid cron expression");
            }
        }
    }
}
