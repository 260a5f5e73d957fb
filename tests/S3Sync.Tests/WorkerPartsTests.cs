using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using S3SyncCommon;
using Xunit;
using static S3Sync.Tests.Sandbox;

namespace S3Sync.Tests;

/// <summary>
/// The worker's parts as NotificationWorker joins them, over a fresh Sandbox bucket: the S3 event rules and the event-drop recovery
/// </summary>
public class WorkerPartsTests
{
    /// <summary>
    /// Each test passes its own recovery settings, so it decides whether and when a start-up scan
    /// runs; processing falls back to the default config when null.
    /// </summary>
    internal static ImprovedLocalFileWatcher NewWatcher(Sandbox box, EventDropRecoveryConfig recovery,
        EnhancedDelayedFileEventProcessor.EnhancedProcessingConfig? processing = null, NetworkFolderSynchronizer? networkSync = null) =>
        new(box.Folder, box.Service, NullLoggerFactory.Instance, "", "", 100, false,
            processing ?? new EnhancedDelayedFileEventProcessor.EnhancedProcessingConfig(), recovery,
            new DebugLoggingService(NullLogger<DebugLoggingService>.Instance, Options.Create(new DebugLoggingOptions())), networkSync);

    /// <summary>
    /// The auto-sync rules come from autoSyncAuthUrl, so a test picks the rules by pointing it at a
    /// JsonServer.
    /// </summary>
    private static S3NotificationSynchronizer NewSynchronizer(Sandbox box, ImprovedLocalFileWatcher watcher, string autoSyncAuthUrl) =>
        new(new TransferUtility(box.S3), new SyncSetting { ClientId = "demo-client", ClientKey = "demo-secret", SyncFolder = box.Folder, CustomerId = "rules" },
            new SyncLoginResponse(), "", false, "", autoSyncAuthUrl, NullLogger<S3NotificationSynchronizer>.Instance, watcher, box.Bucket);

    [Fact] // W2 rules: each skip is a success (message deleted); auto-sync off keeps the message; the cleanup keeps the sync folder
    public async Task S3Event_SkipsNonImagesOversizeStaleAndOlder_AutoSyncOffKeepsMessage()
    {
        using var box = new Sandbox();
        // Recovery is off so that no scan can bring in the skipped files by another path and pass
        // the absence checks.
        using var watcher = NewWatcher(box, new EventDropRecoveryConfig { EnableEventDropRecovery = false });
        using var imageOnly = new JsonServer(new { Enabled = true, ImageOnly = true, MaxDownloadSize = 1, DownloadAttempt = 10, IntervalMinutes = 60 });
        var sync = NewSynchronizer(box, watcher, imageOnly.Url);
        // The nested empty folder checks that cleanup also removes a folder whose only content is
        // an empty folder.
        Directory.CreateDirectory(box.Local("empty/sub"));
        await sync.PerformPeriodicCleanupAsync(); // empty folders go, the sync folder itself stays though it holds no file
        Assert.Equal((false, true), (Directory.Exists(box.Local("empty")), Directory.Exists(box.Folder)));
        await box.PutAsync("notes.txt", "text");
        // 2 * 1024 * 1024 = 2,097,152 bytes, i.e. 2 MB against a limit of 1.
        await box.S3.PutObjectAsync(new PutObjectRequest { BucketName = box.Bucket, Key = "big.jpg", InputStream = new MemoryStream(new byte[2 * 1024 * 1024]) });
        // The S3 copy is stamped 2020 while the local file below is written now, so the local copy
        // is the newer one and must be kept.
        await box.PutAsync("older.jpg", "S3", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        box.WriteLocal("older.jpg", "local");
        await box.PutAsync("ok.jpg", "ok");

        // gone.jpg is never uploaded: an event for a missing object must still count as handled.
        foreach (var key in new[] { "notes.txt", "big.jpg", "older.jpg", "gone.jpg", "ok.jpg" })
        {
            Assert.True(await sync.HandleS3Event(WorkerHost.S3EventMessage(box.Bucket, key)), key);
        }

        Assert.False(File.Exists(box.Local("notes.txt")));                      // non-image in image-only mode
        Assert.False(File.Exists(box.Local("big.jpg")));                        // 2 MB over MaxDownloadSize 1
        Assert.Equal("local", File.ReadAllText(box.Local("older.jpg")));        // local copy is newer
        Assert.Equal("ok", File.ReadAllText(box.Local("ok.jpg")));

        using var autoSyncOff = new JsonServer(new { Enabled = false });
        // With auto-sync disabled the handler returns false, so the message stays on the queue.
        Assert.False(await NewSynchronizer(box, watcher, autoSyncOff.Url).HandleS3Event(WorkerHost.S3EventMessage(box.Bucket, "ok.jpg")));
    }

    [Fact] // W9; a watcher overflow recorded inside the detector's cooldown is kept until the scan may run
    public async Task StartUpRecoveryScan_AfterQuietPeriod_BringsMissedFilesBothWays_Additively()
    {
        using var box = new Sandbox();
        box.WriteLocal("before/local.jpg", "L"); // there before the watcher: no event will tell of it
        await box.PutAsync("remote/only.jpg", "R");

        // The scan waits out the 3 s quiet period, so the 1.5 s wait below still falls inside it.
        using var watcher = NewWatcher(box, new EventDropRecoveryConfig
        {
            EventDropRecoveryDelay = TimeSpan.FromSeconds(0.5), EventDropRecoveryQuietPeriod = TimeSpan.FromSeconds(3), FullScanCooldown = TimeSpan.FromMinutes(1),
        });

        await Task.Delay(1500);
        Assert.False(File.Exists(box.Local("remote/only.jpg"))); // still inside the quiet period
        Assert.True(await Eventually(async () => File.Exists(box.Local("remote/only.jpg")) && (await box.KeysAsync()).Contains("before/local.jpg"), 30));
        // Additive: the local file is uploaded, not overwritten or removed.
        Assert.Equal("L", File.ReadAllText(box.Local("before/local.jpg")));
        Assert.Contains("remote/only.jpg", await box.KeysAsync());

        var scans = 0;
        // The counter is Interlocked because the scan callback may run off the test thread.
        using var detector = new SmartEventDropDetector(NullLogger<SmartEventDropDetector>.Instance, NullLoggerFactory.Instance, box.Service, box.Folder, null,
            new SmartEventDropDetector.SmartDropDetectionConfig { MonitoringInterval = TimeSpan.FromMilliseconds(100), FullScanCooldown = TimeSpan.FromSeconds(2) },
            () => { Interlocked.Increment(ref scans); return Task.CompletedTask; });
        detector.RecordDropIndicator(SmartEventDropDetector.DropReason.FileSystemWatcherBufferOverflow, "overflow", 100);
        await Task.Delay(500); // monitored while the cooldown runs
        // At 500 ms the 2 s cooldown still holds the scan back, but the indicator is already
        // counted.
        Assert.Equal((0, 1), (scans, detector.GetDropStatistics().RecentDropIndicators));
        Assert.True(await Eventually(() => Task.FromResult(scans == 1), 10));

        // a recovery that outlasts the monitoring interval and the cooldown is not started again while it runs
        int running = 0, started = 0;
        var overlapped = false;
        using var slow = new SmartEventDropDetector(NullLogger<SmartEventDropDetector>.Instance, NullLoggerFactory.Instance, box.Service, box.Folder, null,
            new SmartEventDropDetector.SmartDropDetectionConfig { MonitoringInterval = TimeSpan.FromMilliseconds(100), FullScanCooldown = TimeSpan.Zero },
            async () => { Interlocked.Increment(ref started); overlapped |= Interlocked.Increment(ref running) > 1; await Task.Delay(1000); Interlocked.Decrement(ref running); });
        slow.RecordDropIndicator(SmartEventDropDetector.DropReason.FileSystemWatcherBufferOverflow, "overflow", 100);
        await Task.Delay(400); // the first recovery runs
        // Recorded about 400 ms in, while the first recovery is still running.
        slow.RecordDropIndicator(SmartEventDropDetector.DropReason.FileSystemWatcherBufferOverflow, "overflow again", 100);
        await Task.Delay(1500);
        // Two starts show that the second indicator was not lost, only delayed until the first run
        // ended.
        Assert.Equal((false, 2), (overlapped, started)); // the second ran after the first
    }
}
