using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;
using static S3SyncCommon.AutomaticS3ToLocalSync;
using AutoEvent = S3SyncCommon.AutomaticS3ToLocalSync.S3Event;

namespace S3Sync.Tests;

public class AutomaticS3ToLocalSyncTests : IDisposable
{
    private static readonly DateTime T = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly Sandbox _sb = new();

    public void Dispose() => _sb.Dispose();

    private AutomaticS3ToLocalSync NewSync(AutomaticSyncConfig config) =>
        new(NullLogger<AutomaticS3ToLocalSync>.Instance, _sb.Service, _sb.Folder, "cust/", config);

    private static AutoEvent Created(string key, long size = 3, string contentType = "image/jpeg") =>
        new() { Type = S3EventType.ObjectCreated, S3Key = key, FileSize = size, ContentType = contentType, LastModified = T };

    /// <summary>
    /// With the sync folder /tmp/abc, the key strips to "../abc-escape.jpg" and lands at
    /// /tmp/abc-escape.jpg.
    /// </summary>
    private string EscapingKey => $"cust/../{Path.GetFileName(_sb.Folder)}-escape.jpg"; // resolves beside the sync folder

    [Fact] // L6: queued events download (nested, with the event's timestamp) or delete (and empty parents) on the timer; filters, newer local copies and keys outside the folder skip
    public async Task ProcessS3Event_OnTheTimer_DownloadsAndDeletes_SkippingFilteredAndOlder()
    {
        // The escaping key really exists in the bucket, so only the key check keeps it from coming
        // down.
        foreach (var key in new[] { "cust/notes.txt", "cust/big.jpg", "cust/older.jpg", "cust/photos/2024/a.jpg", EscapingKey })
            await _sb.PutAsync(key, "s3", T);
        // The local copy is a day newer than the S3 object, so its event must leave "local" in
        // place.
        _sb.WriteLocal("older.jpg", "local", T.AddDays(1));
        _sb.WriteLocal("old/deep/b.jpg", "gone");
        var outside = _sb.Folder + "-outside.jpg";
        File.WriteAllText(outside, "stays");
        // The periodic scan is off, so only the queued events act. Image-only and the 1 MB limit
        // are there to skip notes.txt and big.jpg.
        using var sync = NewSync(new() { EnablePeriodicScan = false, EnableImageOnly = true, MaxFileSizeMB = 1, EventProcessingInterval = TimeSpan.FromMilliseconds(200) });

        sync.ProcessS3Event(Created(EscapingKey));
        sync.ProcessS3Event(new AutoEvent { Type = S3EventType.ObjectDeleted, S3Key = outside }); // a key with a leading separator
        sync.ProcessS3Event(Created("cust/notes.txt", contentType: "text/plain"));
        // 2 MB is over MaxFileSizeMB = 1. The size comes from the event, not from the 2-byte
        // object stored in the bucket.
        sync.ProcessS3Event(Created("cust/big.jpg", size: 2 * 1024 * 1024));
        sync.ProcessS3Event(Created("cust/older.jpg"));
        sync.ProcessS3Event(new AutoEvent { Type = S3EventType.ObjectDeleted, S3Key = "cust/old/deep/b.jpg" });
        sync.ProcessS3Event(Created("cust/photos/2024/a.jpg"));

        Assert.True(await Sandbox.Eventually(() => Task.FromResult( // downloaded with the event's time, deleted with its empty parents
            File.GetLastWriteTimeUtc(_sb.Local("photos/2024/a.jpg")) == T && !Directory.Exists(_sb.Local("old"))), 10));
        Assert.False(File.Exists(_sb.Local("notes.txt")));
        Assert.False(File.Exists(_sb.Local("big.jpg")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("older.jpg")));
        // Every queued event was taken off the queue, including the skipped ones.
        Assert.Equal(0, sync.GetSyncStatus().QueuedEvents);
        Assert.False(File.Exists(_sb.Folder + "-escape.jpg"));
        Assert.Equal("stays", File.ReadAllText(outside));
        File.Delete(outside);

        // a sync folder given with a trailing separator stays when its last file is deleted
        using var box = new Sandbox();
        box.WriteLocal("last.jpg", "x");
        using var trailing = new AutomaticS3ToLocalSync(NullLogger<AutomaticS3ToLocalSync>.Instance, box.Service, box.Folder + Path.DirectorySeparatorChar, "cust/",
            new() { EnablePeriodicScan = false, EventProcessingInterval = TimeSpan.FromMilliseconds(200) });
        trailing.ProcessS3Event(new AutoEvent { Type = S3EventType.ObjectDeleted, S3Key = "cust/last.jpg" });
        Assert.True(await Sandbox.Eventually(() => Task.FromResult(!File.Exists(box.Local("last.jpg"))), 10));
        // Gives any empty-parent cleanup time to run before the folder itself is checked.
        await Task.Delay(500);
        Assert.True(Directory.Exists(box.Folder));
    }

    [Fact] // L6: a forced scan, and the periodic one, bring down what exists only in the bucket (GAPS 16), keys outside the folder skipped; automatic sync off queues nothing
    public async Task ForcedAndPeriodicScans_BringDownBucketOnlyFiles()
    {
        await _sb.PutAsync("cust/forced/a.jpg", "a", T);
        await _sb.PutAsync(EscapingKey, "e", T);
        using (var sync = NewSync(new() { EnablePeriodicScan = false, EnableEventProcessing = false }))
        {
            await sync.ForceS3ToLocalSync();
            Assert.False(File.Exists(_sb.Folder + "-escape.jpg")); // skipped, the rest still comes down
            Assert.Equal("a", File.ReadAllText(_sb.Local("forced/a.jpg")));
            Assert.Equal(T, File.GetLastWriteTimeUtc(_sb.Local("forced/a.jpg")));
        }

        await _sb.PutAsync("cust/periodic/b.jpg", "b", T);
        // Event processing is off, so only the 300 ms periodic scan can bring the file down.
        using (var sync = NewSync(new() { EnableEventProcessing = false, PeriodicScanInterval = TimeSpan.FromMilliseconds(300) }))
            Assert.True(await Sandbox.Eventually(() => Task.FromResult(File.Exists(_sb.Local("periodic/b.jpg"))), 10));

        using var off = NewSync(new() { EnableAutomaticSync = false, EnablePeriodicScan = false, EnableEventProcessing = false });
        // With automatic sync off, events are dropped rather than queued.
        off.ProcessS3Event(Created("cust/x.jpg"));
        Assert.Equal(0, off.GetSyncStatus().QueuedEvents);
    }
}
