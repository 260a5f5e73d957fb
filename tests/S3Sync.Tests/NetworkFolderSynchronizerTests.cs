/*
 * Exercises the network-folder mirror against real temporary folders. Most tests build a
 * NetworkFolderSynchronizer through NewSync, which points it at a "local" folder and a given
 * network folder under one temp root and strips the "cust/" key prefix, then check what lands on
 * disk. The manual sync, the cron scheduler and the watcher all drive a synchronizer, so the tests
 * cover list copies, scheduled passes, and key events such as renames and deletes. Failures come
 * from placing an ordinary file where a folder must be, so creating folders under it fails until
 * the file is deleted.
 */
using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

public class NetworkFolderSynchronizerTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own root and starts
    /// from empty folders.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("netsync-").FullName;
    /// <summary>
    /// Neither folder is created here; Write creates them on demand when it makes a file's parent
    /// folder.
    /// </summary>
    private string Local => Path.Combine(_root, "local");
    private string Network => Path.Combine(_root, "network");

    /// <summary>
    /// The recursive delete also removes the extra folders and blocker files that tests create
    /// under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Retry is enabled only when retryAttempts is positive. The unreachable-folder test passes 1
    /// attempt with a 1 s delay, which gives it time to delete the blocking file before the retry
    /// runs.
    /// </summary>
    private NetworkFolderSynchronizer NewSync(string networkFolder, int retryAttempts = 0, int retryDelaySeconds = 0) =>
        new(new NetworkSyncConfig { LocalFolder = Local, NetworkFolder = networkFolder, RemovePrefix = "cust/",
            EnableRetry = retryAttempts > 0, RetryAttempts = retryAttempts, RetryDelaySeconds = retryDelaySeconds },
            NullLogger<NetworkFolderSynchronizer>.Instance);

    /// <summary>
    /// Creates any missing parent folders and returns the path so callers can pass it straight on.
    /// </summary>
    private static string Write(string path, string content, DateTime? lastWriteUtc = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // This runs after the write because writing resets the last write time to now.
        if (lastWriteUtc != null) File.SetLastWriteTimeUtc(path, lastWriteUtc.Value);
        return path;
    }

    /// <summary>
    /// Records every report synchronously and in order, unlike Progress&lt;T&gt;, which posts to a
    /// context or the thread pool. This makes Reports[^1] reliably the final report once the call
    /// returns.
    /// </summary>
    private sealed class ListProgress : IProgress<(int processed, int total, string currentFile)>
    {
        public List<(int processed, int total, string currentFile)> Reports { get; } = new();
        public void Report((int processed, int total, string currentFile) value) => Reports.Add(value);
    }

    [Fact] // L5; a failed copy from a list is not counted as copied
    public async Task ManualNetworkSync_CopiesFolderTreeAtRelativePathsWithProgress()
    {
        // A fixed UTC time lets the copy's timestamp be compared exactly; b.jpg keeps whatever
        // time the write gives it.
        var stamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        Write(Path.Combine(Local, "a.jpg"), "A", stamp);
        Write(Path.Combine(Local, "sub", "deep", "b.jpg"), "B");
        var progress = new ListProgress();

        var manual = new ManualNetworkSync(NewSync(Network), Local, Network, NullLogger<ManualNetworkSync>.Instance);
        await manual.SyncLocalToNetwork(null, false, progress, CancellationToken.None);

        Assert.Equal("A", File.ReadAllText(Path.Combine(Network, "a.jpg")));
        // The network copy keeps the source file's last write time, not the time of copying.
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(Network, "a.jpg")));
        Assert.Equal("B", File.ReadAllText(Path.Combine(Network, "sub", "deep", "b.jpg")));
        // Only files are counted: a.jpg and sub/deep/b.jpg give 2 of 2, and the folders sub and
        // deep add nothing.
        Assert.Equal((2, 2), (progress.Reports[^1].processed, progress.Reports[^1].total));

        var listed = Write(Path.Combine(Local, "c.jpg"), "C");
        // With a folder at the target path, the file copy cannot succeed.
        Directory.CreateDirectory(Path.Combine(Network, "c.jpg")); // a folder stands where the copy should go
        var listProgress = new ListProgress();
        await manual.SyncLocalToNetworkFromListAsync(new() { listed }, false, listProgress, CancellationToken.None);
        // The last report carries a summary in the file field: copied over listed, here 0 of 1.
        Assert.Equal("Completed: 0/1 files copied", listProgress.Reports[^1].currentFile);
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException; the token is
        // already cancelled before the call.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manual.SyncLocalToNetworkFromListAsync(new() { listed }, false, null, new CancellationToken(true))); // a cancel stops the list
    }

    [Fact] // W4: the scheduler, given its cron expression after it started, runs the pass: it copies missing and newer files, never overwrites a newer network copy; a scheduler whose expression is emptied runs nothing (waits for the next minute)
    public async Task PerformScheduledSync_CopiesNewAndNewerFilesOnly()
    {
        // newer.jpg is a day newer locally, so it replaces the network copy; older.jpg is a day
        // newer on the network, so it stays.
        var older = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var newer = older.AddDays(1);
        Write(Path.Combine(Local, "sub", "new.jpg"), "new");
        Write(Path.Combine(Local, "newer.jpg"), "local", newer);
        Write(Path.Combine(Network, "newer.jpg"), "network", older);
        Write(Path.Combine(Local, "older.jpg"), "local", older);
        Write(Path.Combine(Network, "older.jpg"), "network", newer);
        // An empty local folder must still appear on the network side after the pass.
        Directory.CreateDirectory(Path.Combine(Local, "empty"));

        while (DateTime.UtcNow.Second >= 55) await Task.Delay(500); // the schedules change before the next minute starts
        // A second pair of folders with no prefix and its own network folder. If idle-network ever
        // appears, the emptied schedule still ran.
        var idleLocal = Path.Combine(_root, "idle-local");
        Write(Path.Combine(idleLocal, "a.jpg"), "A");
        // This scheduler starts with an every-minute expression that is blanked below.
        using var emptied = new NetworkSyncScheduler(NullLogger<NetworkSyncScheduler>.Instance, new NetworkFolderSynchronizer(
            new NetworkSyncConfig { LocalFolder = idleLocal, NetworkFolder = Path.Combine(_root, "idle-network") }, NullLogger<NetworkFolderSynchronizer>.Instance), "* * * * *");
        // This scheduler starts with no expression and receives one below.
        using var scheduler = new NetworkSyncScheduler(NullLogger<NetworkSyncScheduler>.Instance, NewSync(Network), "");
        await emptied.StartAsync(CancellationToken.None);
        await scheduler.StartAsync(CancellationToken.None);
        await Task.Delay(1500); // both loops have begun
        // Both updates happen before the next minute boundary, so the emptied scheduler would fire
        // at that boundary if the change were ignored.
        Assert.False(File.Exists(Path.Combine(Network, "sub", "new.jpg"))); // a scheduler without a schedule runs nothing
        emptied.UpdateSchedule("");
        scheduler.UpdateSchedule("* * * * *");

        // The 135 s limit leaves room past the next two minute boundaries plus the copy itself.
        Assert.True(await Sandbox.Eventually(() => Task.FromResult(File.Exists(Path.Combine(Network, "sub", "new.jpg"))), 135));
        // The extra 2 s gives the emptied scheduler time to act at the same boundary, so the
        // following check can catch a stray run.
        await Task.Delay(2000);
        Assert.False(Directory.Exists(Path.Combine(_root, "idle-network")));

        Assert.Equal("new", File.ReadAllText(Path.Combine(Network, "sub", "new.jpg")));
        Assert.Equal("local", File.ReadAllText(Path.Combine(Network, "newer.jpg")));
        // The overwritten network file takes the local file's timestamp.
        Assert.Equal(newer, File.GetLastWriteTimeUtc(Path.Combine(Network, "newer.jpg")));
        Assert.Equal("network", File.ReadAllText(Path.Combine(Network, "older.jpg")));
        Assert.True(Directory.Exists(Path.Combine(Network, "empty")));
    }

    [Fact] // W4: events mirrored by S3 key (prefix removed): folder copy, renames, deletes
    public async Task FolderCopy_Renames_AndDeletes_FollowTheKeys()
    {
        var sync = NewSync(Network);
        Directory.CreateDirectory(Path.Combine(Local, "made"));
        Write(Path.Combine(Network, "dir", "a.jpg"), "a");
        Write(Path.Combine(Network, "old", "x", "b.jpg"), "b");
        Write(Path.Combine(Network, "gone", "c.jpg"), "c");
        Write(Path.Combine(Network, "d.jpg"), "d");

        // The source is a folder and the key ends in '/', so a folder is created on the network
        // side instead of a file copy.
        Assert.True(await sync.CopyFileToNetwork(Path.Combine(Local, "made"), "cust/made/"));
        // RemovePrefix strips "cust/", so cust/dir/a.jpg maps to dir/a.jpg under the network
        // folder.
        Assert.True(await sync.RenameFileOnNetwork("cust/dir/a.jpg", "cust/dir2/a2.jpg"));
        // The whole subtree moves, so old/x/b.jpg ends up at new/x/b.jpg; a trailing '/' on the
        // target key is accepted.
        Assert.True(await sync.RenameDirectoryOnNetwork("cust/old", "cust/new/"));
        // A key ending in '/' removes the folder gone together with c.jpg inside it.
        Assert.True(await sync.DeleteFileFromNetwork("cust/gone/"));
        Assert.True(await sync.DeleteFileFromNetwork("cust/d.jpg"));

        Assert.True(Directory.Exists(Path.Combine(Network, "made")));
        Assert.False(File.Exists(Path.Combine(Network, "dir", "a.jpg")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(Network, "dir2", "a2.jpg")));
        Assert.False(Directory.Exists(Path.Combine(Network, "old")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(Network, "new", "x", "b.jpg")));
        Assert.False(Directory.Exists(Path.Combine(Network, "gone")));
        Assert.False(File.Exists(Path.Combine(Network, "d.jpg")));
    }

    [Fact] // W4: unreachable network folder -> false after retries, scheduled sync throws; a retry recovers
    public async Task UnreachableNetworkFolder_FailsAfterRetries_AndRecoversOnRetry()
    {
        var file = Write(Path.Combine(Local, "a.jpg"), "A");
        // blocker is a file, so blocker/net can never be created as a folder while it exists.
        var blocker = Write(Path.Combine(_root, "blocker"), ""); // a file where the network folder's parent should be
        var sync = NewSync(Path.Combine(blocker, "net"), retryAttempts: 1, retryDelaySeconds: 1);

        // The copy reports failure as false after its retry instead of throwing.
        Assert.False(await sync.CopyFileToNetwork(file, "cust/a.jpg"));
        // The scheduled pass lets the IOException escape to its caller.
        await Assert.ThrowsAnyAsync<IOException>(sync.PerformScheduledSync);

        // The task is kept unawaited so the blocker can be deleted during the 1 s retry delay.
        var pending = sync.CopyFileToNetwork(file, "cust/a.jpg"); // first attempt has failed
        File.Delete(blocker);
        Assert.True(await pending);
        // Once the file is gone, blocker/net is created as a folder path and the retry copies into
        // it.
        Assert.Equal("A", File.ReadAllText(Path.Combine(blocker, "net", "a.jpg")));

        // through the watcher: after a failed copy, once the cooldown and the quiet period pass, the full pass brings the file over
        using var box = new Sandbox();
        // A separate blocker for the watcher's synchronizer. Retry is off there, so only a later
        // full pass can bring the file over.
        var mirrorBlocker = Write(Path.Combine(_root, "mirror-blocker"), "");
        // Short delays (0.5 s verification, 1 s cooldown and quiet period) keep the wait well
        // inside the 15 s limit below.
        using var watcher = WorkerPartsTests.NewWatcher(box, new EventDropRecoveryConfig { EnableEventDropRecovery = false },
            new() { DefaultVerificationDelay = TimeSpan.FromSeconds(0.5), FullScanCooldownPeriod = TimeSpan.FromSeconds(1), EventDropRecoveryQuietPeriod = TimeSpan.FromSeconds(1) },
            new NetworkFolderSynchronizer(new NetworkSyncConfig { LocalFolder = box.Folder, NetworkFolder = Path.Combine(mirrorBlocker, "net"), EnableRetry = false },
                NullLogger<NetworkFolderSynchronizer>.Instance));
        // Writing into the sandbox folder makes the watcher upload the file to the bucket first.
        box.WriteLocal("b.jpg", "B");
        Assert.True(await Sandbox.Eventually(async () => (await box.KeysAsync()).Contains("b.jpg")));
        await Task.Delay(500); // the copy after the upload has failed
        File.Delete(mirrorBlocker);
        Assert.True(await Sandbox.Eventually(() => Task.FromResult(File.Exists(Path.Combine(mirrorBlocker, "net", "b.jpg"))), 15));
    }
}
