/*
 * Tests the two steps of Synchronizer against a fresh Sandbox bucket and folder. PrepareSyncWithS3
 * lists keys under a prefix and decides which objects to fetch. ExecuteSync then downloads them
 * and posts one audit through a recording HTTP handler. xUnit builds a new instance per test, so
 * each test gets its own Sandbox, which Dispose frees. The class joins the Serial collection
 * because one test rewrites the process-wide TZ variable.
 */
using Amazon.S3.Transfer;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

[Collection("Serial")] // one test changes the process time zone
public class SynchronizerTests : IDisposable
{
    /// <summary>
    /// A fixed UTC instant that object and file times are set from, so comparisons are exact.
    /// T.AddDays(1) counts as newer and T.AddDays(-1) as older.
    /// </summary>
    private static readonly DateTime T = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly Sandbox _sb = new();

    public void Dispose() => _sb.Dispose();

    /// <summary>
    /// A null lastSync leaves LastSyncTime empty, so no object is held back by age.
    /// </summary>
    private SyncSetting Setting(DateTime? lastSync = null) =>
        new() { ClientId = "demo-client", ClientKey = "demo-secret", SyncFolder = _sb.Folder, CustomerId = "ws-l3", LastSyncTime = lastSync };

    /// <summary>
    /// Only keys under cust/ are considered, and every call through this helper passes the same 1
    /// and true.
    /// </summary>
    private Task<SyncPreparationResult> Prepare(SyncSetting setting, bool force = false) =>
        Synchronizer.PrepareSyncWithS3(setting, force, _sb.Bucket, "cust", "cust/", new TransferUtility(_sb.S3), 1, true);

    /// <summary>Passes requests on to the backend and keeps what was posted and answered</summary>
    private sealed class Recorder() : DelegatingHandler(new HttpClientHandler())
    {
        public List<(string url, string body, int status)> Posts { get; } = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var response = await base.SendAsync(request, token);
            // The body and status are stored only after the response arrives, so a send that
            // throws leaves no entry.
            Posts.Add((request.RequestUri!.ToString(), await request.Content!.ReadAsStringAsync(token), (int)response.StatusCode));
            return response;
        }
    }

    [Fact] // L3
    public async Task PrepareThenExecute_DownloadsNewerFilesUnderThePrefix_KeepsTimestamps_AndAudits()
    {
        // There is one object per rule: a new key, an S3 copy newer than the local file, an older
        // one, an oversize one, a non-image, and a key outside the prefix.
        await _sb.PutAsync("cust/photos/new.jpg", "new", T);
        await _sb.PutAsync("cust/newer.jpg", "s3", T.AddDays(1));
        _sb.WriteLocal("newer.jpg", "local", T);
        await _sb.PutAsync("cust/older.jpg", "s3", T.AddDays(-1));
        _sb.WriteLocal("older.jpg", "local", T);
        // 1024*1024 + 100*1024 = 1,150,976 bytes; this is the single skipped large file.
        await _sb.PutAsync("cust/big.jpg", new string('x', 1024 * 1024 + 1024 * 100), T);
        await _sb.PutAsync("cust/notes.txt", "text", T);
        await _sb.PutAsync("other/outside.jpg", "x", T);
        var recorder = new Recorder();

        var prep = await Prepare(Setting());
        var (count, success, _) = await Synchronizer.ExecuteSync(prep, Setting(), _sb.Bucket, new TransferUtility(_sb.S3),
            true, "http://127.0.0.1:5080/audit", new HttpClient(recorder));

        // older.jpg is absent because its local copy is newer. big.jpg, notes.txt and
        // other/outside.jpg drop out by size, type and prefix.
        Assert.Equal(new[] { "cust/newer.jpg", "cust/photos/new.jpg" }, prep.FilesToDownload.Keys.Order());
        Assert.Equal((1, 1), (prep.SkippedLargeFileCount, prep.SkippedNonImageFileCount));
        Assert.Equal((2, true), (count, success));
        Assert.Equal("new", File.ReadAllText(_sb.Local("photos/new.jpg")));
        // A downloaded file takes the S3 time as its write time, not the moment of download.
        Assert.Equal(T, File.GetLastWriteTimeUtc(_sb.Local("photos/new.jpg")));
        Assert.Equal(T.AddDays(1), File.GetLastWriteTimeUtc(_sb.Local("newer.jpg")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("older.jpg")));
        // The run makes one post in total, not one per downloaded file.
        var (url, body, status) = Assert.Single(recorder.Posts);
        Assert.Equal(("http://127.0.0.1:5080/audit", 200), (url, status));
        Assert.Contains("\"ClientId\":\"demo-client\"", body);
        Assert.Contains("\"FilePath\":\"cust/photos/new.jpg\"", body);
    }

    [Fact] // L3 rules: files older than the last sync wait for a forced run; keys escaping the folder are skipped; bad arguments throw
    public async Task Prepare_LastSyncTimeForceAndEscapingKeys_AndArgumentChecks()
    {
        await _sb.PutAsync("cust/before.jpg", "b", T.AddDays(-1));
        await _sb.PutAsync("cust/after.jpg", "a", T.AddDays(1));
        // The key climbs out of cust/ with .. to name a file beside the sync folder. The next
        // assertions show it never appears among the downloads.
        await _sb.PutAsync($"cust/../{Path.GetFileName(_sb.Folder)}-escape.jpg", "e", T);

        // With LastSyncTime T, before.jpg (T-1d) waits and after.jpg (T+1d) is kept.
        Assert.Equal(new[] { "cust/after.jpg" }, (await Prepare(Setting(T))).FilesToDownload.Keys);
        Assert.Equal(new[] { "cust/after.jpg", "cust/before.jpg" }, (await Prepare(Setting(T), force: true)).FilesToDownload.Keys.Order());
        var zone = Environment.GetEnvironmentVariable("TZ"); // a LastSyncTime read back as local time is compared in UTC
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        // TimeZoneInfo caches the local zone, so the cache is cleared for TZ to take effect, and
        // again after it is restored.
        TimeZoneInfo.ClearCachedData();
        // T+1d-1h in Tokyo reads as T+1d+8h on the clock. Converted back to UTC it is still before
        // after.jpg, so that file stays. Read as if it were UTC, it would drop the file.
        try { Assert.Equal(new[] { "cust/after.jpg" }, (await Prepare(Setting(T.AddDays(1).AddHours(-1).ToLocalTime()))).FilesToDownload.Keys); }
        finally { Environment.SetEnvironmentVariable("TZ", zone); TimeZoneInfo.ClearCachedData(); }
        // Together with the three keys above, this gives more than 1000 keys, beyond one
        // ListObjectsV2 page.
        foreach (var chunk in Enumerable.Range(0, 1000).Chunk(50)) // a listing of more than one page: progress never passes its total
            await Task.WhenAll(chunk.Select(i => _sb.PutAsync($"cust/page/{i}.txt", "p", T)));
        var progress = new List<(int total, int done)>();
        // Every (total, done) call is recorded, so the check sees any moment where done ran ahead.
        await Synchronizer.PrepareSyncWithS3(Setting(), false, _sb.Bucket, "cust", "cust/", new TransferUtility(_sb.S3), 1, true, (total, done) => progress.Add((total, done)));
        Assert.DoesNotContain(progress, p => p.done > p.total);
        await Assert.ThrowsAsync<ArgumentException>(() => Prepare(new SyncSetting { SyncFolder = " " }));
        // An empty prefix pair with 0 and false is rejected as well.
        await Assert.ThrowsAsync<ArgumentException>(() => Synchronizer.PrepareSyncWithS3(Setting(), false, _sb.Bucket, "", "", new TransferUtility(_sb.S3), 0, false));
    }
}
