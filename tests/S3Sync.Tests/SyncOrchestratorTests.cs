using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

public class SyncOrchestratorTests : IDisposable
{
    /// <summary>
    /// A fixed UTC stamp, so downloaded write times can be compared exactly with the S3 metadata.
    /// </summary>
    private static readonly DateTime T = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly Sandbox _sb = new();

    public void Dispose() => _sb.Dispose();

    // As NotificationWorker builds it: prefix = PathPrefix, removePrefix = RemovePrefix
    private SyncOrchestrator NewOrchestrator(string prefix, int maxFileSize = 1) =>
        new(NullLogger<SyncOrchestrator>.Instance, NullLoggerFactory.Instance, _sb.Service, _sb.Folder, _sb.Bucket,
            prefix, prefix, maxFileSize, imageOnly: true);

    /// <summary>
    /// With a 1 MB limit and image-only mode this gives 2 downloads: album/s3-only.jpg, and
    /// s3-newer.jpg, whose S3 copy is a day newer. It gives 1 upload, album/local-only.jpg. big.jpg
    /// is 1024*1024+1 bytes, one byte over 1 MB, so it is skipped as large. notes.txt and local.txt
    /// are skipped as non-images.
    /// </summary>
    private async Task SeedAsync(string prefix)
    {
        await _sb.PutAsync(prefix + "album/s3-only.jpg", "s3", T);
        await _sb.PutAsync(prefix + "s3-newer.jpg", "s3", T.AddDays(1));
        _sb.WriteLocal("s3-newer.jpg", "local", T);
        await _sb.PutAsync(prefix + "big.jpg", new string('x', 1024 * 1024 + 1), T);
        await _sb.PutAsync(prefix + "notes.txt", "text", T);
        _sb.WriteLocal("album/local-only.jpg", "local", T);
        _sb.WriteLocal("local.txt", "text", T);
    }

    [Theory] // L2: the preview counts what the whole-folder sync then moves, both ways, additive only
    [InlineData("cust/")]
    [InlineData("")] // the demo client's PathPrefix
    public async Task WholeFolder_PreviewMatchesBidirectionalSync(string prefix)
    {
        await SeedAsync(prefix);
        var orchestrator = NewOrchestrator(prefix);

        // The preview runs first, against the seeded state. The recount at the end must be 0
        // because both sides then match.
        var preview = await orchestrator.CalculateSyncAsync(SyncDirection.Bidirectional, false, false, false);
        var progress = new System.Collections.Concurrent.ConcurrentBag<(int, int)>();
        // The callback reports (total, done). A thread-safe bag keeps every call, whichever thread
        // makes it.
        var result = await orchestrator.PerformBidirectionalSyncAsync(false, false, false, progressCallback: (total, done) => progress.Add((total, done)));

        Assert.True(result.Success);
        // (2, 2) and (1, 1) are the final reports of the download and upload phases.
        Assert.Contains((2, 2), progress); // downloads
        Assert.Contains((1, 1), progress); // uploads
        Assert.Equal((2, 1), (preview.FilesToDownload, preview.FilesToUpload));
        Assert.Equal((1, 1), (preview.SkippedLargeFiles, preview.SkippedNonImageFiles));
        Assert.Equal(preview.TotalFilesToProcess, result.FilesProcessed);
        Assert.Equal("s3", File.ReadAllText(_sb.Local("album/s3-only.jpg")));
        Assert.Equal("s3", File.ReadAllText(_sb.Local("s3-newer.jpg")));
        Assert.Contains(prefix + "album/local-only.jpg", await _sb.KeysAsync());
        Assert.Equal(0, (await orchestrator.CalculateSyncAsync(SyncDirection.Bidirectional, false, false, false)).TotalFilesToProcess);
    }

    [Fact] // L2: a selected S3 folder / local folder syncs only that selection, the include flags lift the filters, keys resolving outside the folder are skipped
    public async Task SelectedPaths_SyncOnlyTheSelection()
    {
        await SeedAsync("cust/");
        await _sb.PutAsync("cust/album/notes.txt", "text", T);
        var orchestrator = NewOrchestrator("cust/");

        // a nested local folder maps to its own S3 folder: the newer S3 copy comes down, the older local one is not uploaded
        await _sb.PutAsync("cust/album/2024/deep.jpg", "newer in S3", T.AddDays(1));
        // The local copy is stamped T and the S3 copy T plus one day, so this run makes exactly
        // one download and no upload.
        _sb.WriteLocal("album/2024/deep.jpg", "older", T);
        var nested = await orchestrator.PerformBidirectionalSyncAsync(false, false, false, selectedLocalPath: _sb.Local("album/2024"));
        Assert.Equal((1, "newer in S3"), (nested.FilesProcessed, File.ReadAllText(_sb.Local("album/2024/deep.jpg"))));

        // Once the "cust/" prefix is removed, the two ".." segments climb out of album and out of
        // the sync folder. The key would land beside that folder as "<folder>-escape.jpg", the
        // path checked below.
        var escapingKey = $"cust/album/../../{Path.GetFileName(_sb.Folder)}-escape.jpg";
        await _sb.PutAsync(escapingKey, "e", T);
        // The last flag lifts the image-only filter, so album/notes.txt is counted as well.
        var down = await orchestrator.CalculateSyncAsync(SyncDirection.S3ToLocal, false, false, true, selectedS3Path: "cust/album/");
        var downResult = await orchestrator.PerformS3ToLocalSyncAsync(false, false, true, selectedS3Path: "cust/album/");
        Assert.False(File.Exists(_sb.Folder + "-escape.jpg"));
        // Removed so that the later key listing compares against a fixed set.
        await _sb.S3.DeleteObjectAsync(_sb.Bucket, escapingKey);
        var up = await orchestrator.CalculateSyncAsync(SyncDirection.LocalToS3, false, false, false, selectedLocalPath: _sb.Local("album"));
        var upResult = await orchestrator.PerformLocalToS3SyncAsync(false, false, false, selectedLocalPath: _sb.Local("album"));

        // Down: album/s3-only.jpg and album/notes.txt. album/2024/deep.jpg already matches after
        // the nested run.
        Assert.Equal((2, 2), (down.FilesToDownload, downResult.FilesProcessed));
        Assert.Equal("text", File.ReadAllText(_sb.Local("album/notes.txt")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("s3-newer.jpg"))); // outside the selection
        // Up: only album/local-only.jpg. deep.jpg is equal on both sides.
        Assert.Equal((1, 1), (up.FilesToUpload, upResult.FilesProcessed));
        Assert.Equal(new[] { "cust/album/2024/deep.jpg", "cust/album/local-only.jpg", "cust/album/notes.txt", "cust/album/s3-only.jpg", "cust/big.jpg", "cust/notes.txt", "cust/s3-newer.jpg" },
            (await _sb.KeysAsync()).Order());

        // a size limit of 2048 MB skips nothing small; a cancelled selection is reported as cancelled; a preview that cannot list throws
        var largePreview = await NewOrchestrator("cust/", maxFileSize: 2048).CalculateSyncAsync(SyncDirection.S3ToLocal, false, false, false);
        Assert.Equal((2, 0), (largePreview.FilesToDownload, largePreview.SkippedLargeFiles)); // big.jpg and s3-newer.jpg
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled before the call still returns a result carrying this message, not an
        // exception.
        Assert.Equal("Sync was cancelled by user", (await orchestrator.PerformBidirectionalSyncAsync(false, false, false, selectedS3Path: "cust/album/", cancellationToken: cancelled.Token)).Message);
        var noBucket = new SyncOrchestrator(NullLogger<SyncOrchestrator>.Instance, NullLoggerFactory.Instance, new S3Service(_sb.S3, _sb.Bucket + "-missing", NullLogger<S3Service>.Instance),
            _sb.Folder, _sb.Bucket + "-missing", "cust/", "cust/", maxFileSize: 1, imageOnly: true);
        // The preview lets the missing-bucket error through instead of folding it into a result.
        await Assert.ThrowsAsync<Amazon.S3.AmazonS3Exception>(() => noBucket.CalculateSyncAsync(SyncDirection.Bidirectional, false, false, false));
    }

    [Fact] // W5: on the cron schedule, given after the start, the scheduler runs the orchestrator's bidirectional sync; one whose schedule is emptied runs nothing (waits for the next minute)
    public async Task FullSyncScheduler_OnSchedule_CopiesMissingFilesBothWays()
    {
        await _sb.PutAsync("s3/only.jpg", "s3", T);
        _sb.WriteLocal("local/only.jpg", "local", T);
        using var idle = new Sandbox();
        idle.WriteLocal("local/only.jpg", "local", T);
        while (DateTime.UtcNow.Second >= 55) await Task.Delay(500); // the schedules change before the next minute starts
        // This one starts with an every-minute schedule on a separate sandbox. It is cleared
        // before the next minute, so that bucket must stay empty.
        using var emptied = new FullSyncScheduler(NullLogger<FullSyncScheduler>.Instance,
            new(NullLogger<SyncOrchestrator>.Instance, NullLoggerFactory.Instance, idle.Service, idle.Folder, idle.Bucket, "", "", maxFileSize: 1, imageOnly: true), "* * * * *");
        // This one starts with no schedule and gets one only after the check below.
        using var scheduler = new FullSyncScheduler(NullLogger<FullSyncScheduler>.Instance, NewOrchestrator(""), "");

        await emptied.StartAsync(CancellationToken.None);
        await scheduler.StartAsync(CancellationToken.None);
        await Task.Delay(1500); // both loops have begun
        Assert.False(File.Exists(_sb.Local("s3/only.jpg"))); // a scheduler without a schedule runs nothing
        emptied.UpdateSchedule("");
        scheduler.UpdateSchedule("* * * * *");
        try
        {
            // 135 s covers a wait of up to a full minute for the next cron tick, plus the sync
            // itself.
            Assert.True(await Sandbox.Eventually(async () => // downloaded with its original time, and uploaded
                File.GetLastWriteTimeUtc(_sb.Local("s3/only.jpg")) == T && (await _sb.KeysAsync()).Contains("local/only.jpg"), 135));
            // Extra time in which a run by the cleared scheduler would have uploaded to the idle
            // bucket.
            await Task.Delay(2000);
            Assert.Empty(await idle.KeysAsync());
        }
        finally { await scheduler.StopAsync(CancellationToken.None); await emptied.StopAsync(CancellationToken.None); }
    }
}
