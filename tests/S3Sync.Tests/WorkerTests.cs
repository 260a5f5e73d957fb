using System.Diagnostics;
using Amazon.S3.Model;
using Microsoft.Extensions.Hosting;
using S3SyncCommon;
using Xunit;
using static S3Sync.Tests.Sandbox;

namespace S3Sync.Tests;

/// <summary>
/// The service's jobs through NotificationWorker polling its real queue on the stand-ins
/// </summary>
[Collection("Serial")]
public class WorkerTests : IAsyncLifetime
{
    /// <summary>
    /// Eight hex characters from a new Guid keep each test's keys apart in the shared bucket, and
    /// they limit DisposeAsync to this test's keys.
    /// </summary>
    private readonly string Prefix = "worker-" + Guid.NewGuid().ToString("N")[..8] + "/"; // this test's keys in the shared bucket

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        var listed = await WorkerHost.S3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = WorkerHost.Bucket, Prefix = Prefix });
        foreach (var o in listed.S3Objects) await WorkerHost.S3.DeleteObjectAsync(WorkerHost.Bucket, o.Key);
    }

    /// <summary>
    /// Listing with the key as prefix returns false for a missing key instead of throwing; the
    /// exact match is needed because the prefix also matches longer keys.
    /// </summary>
    private static async Task<bool> KeyExists(string key) =>
        (await WorkerHost.S3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = WorkerHost.Bucket, Prefix = key })).S3Objects.Any(o => o.Key == key);

    private static Task<GetObjectMetadataResponse> Head(string key) => WorkerHost.S3.GetObjectMetadataAsync(WorkerHost.Bucket, key);

    /// <summary>
    /// The worker takes the local file time from this metadata, written in round-trip "o" form so
    /// that it parses back to the same instant.
    /// </summary>
    private static Task PutS3(string key, string content, DateTime originalLastModified)
    {
        var request = new PutObjectRequest { BucketName = WorkerHost.Bucket, Key = key, ContentBody = content };
        request.Metadata.Add("original-lastmodified", originalLastModified.ToString("o"));
        return WorkerHost.S3.PutObjectAsync(request);
    }

    [Fact] // W1, and W8: the SQS client is built from the operational secret
    public async Task StartUp_ReadsRegistry_SavesNewCustomerId_AndPollsItsQueueWithTheSecretsCredentials()
    {
        // saveCustomerId false leaves the worker to create and save a new customer id.
        await using var host = await WorkerHost.StartAsync(saveCustomerId: false);

        Assert.Matches("-[A-Z0-9]{6}$", host.CustomerId);       // saved to the registry by StartAsync
        var queueUrl = await host.QueueUrlAsync();                 // created by the backend for that customer
        Assert.Contains($"Queue URL: {queueUrl}", host.Logs);
        Assert.Contains($"Watching {host.Folder} for local changes", host.Logs); // SyncFolder from the registry
        Assert.True(await Eventually(async () => host.Logged("Credentials refreshed from Secrets Manager") && host.Logged("Created new SQS client"), 10));

        // This stops the worker the way the host does on shutdown.
        await ((IHostedService)host.Worker).StopAsync(CancellationToken.None); // the host stops the service: its parts are disposed
        Assert.True(await Eventually(async () => host.Logged("Download tracking server stopped"), 10));
    }

    [Fact] // W1 error paths: empty settings end the service (Environment.Exit(0)); a refused login stops the start
    public async Task StartUp_EmptySettingsExitWithMessage_RefusedLoginThrows()
    {
        // An empty registry directory, passed in by the environment variable, gives the service no
        // settings.
        var emptyRegistry = Directory.CreateTempSubdirectory("s3sync-reg-empty-").FullName;
        // The service runs as its own process because Environment.Exit would end the test run
        // itself.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SyncService.dll"))
        {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true,
        };
        start.Environment["S3SYNC_REGISTRY_DIR"] = emptyRegistry;
        var output = "";
        // The console logger writes on a background thread, which Environment.Exit can cut short: up to three runs.
        for (var run = 0; run < 3 && !output.Contains("Invalid settings found. Please check the settings."); run++)
        {
            using var service = Process.Start(start)!;
            // stdout is read before waiting so that a full pipe cannot block the child from
            // exiting.
            var stdout = service.StandardOutput.ReadToEndAsync();
            Assert.True(service.WaitForExit(60_000));
            Assert.Equal(0, service.ExitCode);
            output = await stdout;
        }
        Assert.Contains("Invalid settings found. Please check the settings.", output);
        Directory.Delete(emptyRegistry, true);

        // A wrong client key makes the login answer 401, which must stop the start with an
        // exception.
        await using var host = new WorkerHost(key: "wrong-secret");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Worker.StartAsync(CancellationToken.None));
        Assert.Contains("Identity Pool ID", error.Message);
        Assert.Contains(host.Logs, l => l.Contains("401"));
    }

    [Fact] // W2
    public async Task S3Event_DownloadsWithOriginalTimestampAndAudit_DeleteEventRemovesFileAndEmptyParents()
    {
        await using var host = await WorkerHost.StartAsync();
        var key = Prefix + "w2/deep/photo.jpg";
        // Odd seconds make the exact timestamp comparison below meaningful.
        var stamp = new DateTime(2023, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        await PutS3(key, "jpeg bytes", stamp);
        var local = Path.Combine(host.Folder, Prefix, "w2", "deep", "photo.jpg");

        await host.SendS3EventAsync(key);

        // No messages left means the handled event was deleted from the queue.
        Assert.True(await Eventually(async () => File.Exists(local) && await host.MessagesLeftAsync() == 0));
        Assert.Equal("jpeg bytes", File.ReadAllText(local));
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(local));
        Assert.Contains($"Successfully uploaded audit for file {key}", host.Logs); // the backend's auditUrl took it (2xx)

        await WorkerHost.S3.DeleteObjectAsync(WorkerHost.Bucket, key);
        // created: false sends a removal event for the same key.
        await host.SendS3EventAsync(key, created: false);

        Assert.True(await Eventually(async () => !File.Exists(local) && await host.MessagesLeftAsync() == 0));
        // The empty parents are removed up to and including the prefix folder.
        Assert.True(await Eventually(async () => !Directory.Exists(Path.Combine(host.Folder, Prefix.TrimEnd('/'))), 10));
        Assert.True(Directory.Exists(host.Folder), "the sync folder itself must stay");
    }

    [Fact] // W3, and W4: with NetworkMappingEnabled the network folder follows downloads and local changes
    public async Task LocalChanges_AreUploadedRenamedAndDeleted_DownloadsAreNotEchoedBack_NetworkFolderMirrors()
    {
        var network = Directory.CreateTempSubdirectory("s3sync-network-").FullName;
        await using var host = await WorkerHost.StartAsync(networkFolder: network); // DefaultDelaySeconds 2 from the dynamic configuration
        var networkFolder = Path.Combine(network, Prefix, "w3");
        var dir = Prefix + "w3/";
        var downloaded = dir + "down.jpg";
        await PutS3(downloaded, "from S3", new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await host.SendS3EventAsync(downloaded);
        Assert.True(await Eventually(async () => File.Exists(Path.Combine(host.Folder, Prefix, "w3", "down.jpg"))));
        Assert.True(await Eventually(async () => File.Exists(Path.Combine(networkFolder, "down.jpg"))));
        // This is compared at the end: an unchanged LastModified proves the download was not
        // uploaded back.
        var downloadedAt = (await Head(downloaded)).LastModified;

        var folder = Path.Combine(host.Folder, Prefix, "w3", "made");
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "a.txt");
        File.WriteAllText(file, "local");

        // Creating a folder also creates its "made/" marker key.
        Assert.True(await Eventually(async () => await KeyExists(dir + "made/a.txt") && await KeyExists(dir + "made/")));
        Assert.Equal(File.GetLastWriteTimeUtc(file).ToString("o"), (await Head(dir + "made/a.txt")).Metadata["x-amz-meta-original-lastmodified"]);
        Assert.True(await Eventually(async () => File.Exists(Path.Combine(networkFolder, "made", "a.txt"))));

        File.Move(file, Path.Combine(folder, "b.txt"));
        Assert.True(await Eventually(async () => await KeyExists(dir + "made/b.txt") && !await KeyExists(dir + "made/a.txt")));
        Assert.True(await Eventually(async () => File.Exists(Path.Combine(networkFolder, "made", "b.txt")) && !File.Exists(Path.Combine(networkFolder, "made", "a.txt"))));

        File.Delete(Path.Combine(folder, "b.txt"));
        Assert.True(await Eventually(async () => !await KeyExists(dir + "made/b.txt") && !File.Exists(Path.Combine(networkFolder, "made", "b.txt"))));

        // a renamed folder with a file and a sub-folder: S3 and the network folder hold them under the new name only
        var trip = Path.Combine(host.Folder, Prefix, "w3", "trip");
        Directory.CreateDirectory(trip);
        File.WriteAllText(Path.Combine(trip, "beach.png"), "two");
        Assert.True(await Eventually(async () => File.Exists(Path.Combine(networkFolder, "trip", "beach.png"))));
        Directory.CreateDirectory(Path.Combine(trip, "day1"));
        File.WriteAllText(Path.Combine(trip, "day1", "sea.png"), "three");
        Assert.True(await Eventually(async () => await KeyExists(dir + "trip/day1/sea.png")));
        var holiday = Path.Combine(host.Folder, Prefix, "w3", "holiday");
        Directory.Move(trip, holiday);
        Assert.True(await Eventually(async () => await KeyExists(dir + "holiday/beach.png") && !await KeyExists(dir + "trip/beach.png")
            && await KeyExists(dir + "holiday/day1/sea.png")
            && File.Exists(Path.Combine(networkFolder, "holiday", "beach.png")) && !Directory.Exists(Path.Combine(networkFolder, "trip"))));
        Assert.DoesNotContain(host.Logs, l => l.Contains("Failed to rename directory on network"));

        // the sub-folder, known under its new name, moved out of the sync folder (as to a recycle bin): its S3 contents go
        var bin = Directory.CreateTempSubdirectory("s3sync-bin-").FullName;
        // A folder moved out of the sync folder is treated as deleted.
        Directory.Move(Path.Combine(holiday, "day1"), Path.Combine(bin, "day1"));
        Assert.True(await Eventually(async () => !await KeyExists(dir + "holiday/day1/sea.png")));
        Directory.Delete(bin, true);

        // by now the download's own file events are long past their delay: it was not uploaded back
        Assert.Equal(downloadedAt, (await Head(downloaded)).LastModified);
        Directory.Delete(network, true);
    }

    [Fact] // W6: env S3SYNC_* > dynamic > appsettings.json; an out-of-range answer is rejected whole; no configUrl -> appsettings.json
    public async Task DynamicConfig_AppliedAndOverriddenByEnv_RejectedWhenOutOfRange_AppsettingsWithoutUrl()
    {
        // A double underscore in an environment variable maps to
        // "DelayedProcessing:DefaultDelaySeconds". The variable is process-wide, so the finally
        // block removes it before the other starts.
        Environment.SetEnvironmentVariable("S3SYNC_DelayedProcessing__DefaultDelaySeconds", "1");
        try
        {
            await using var dynamic = await WorkerHost.StartAsync();
            Assert.Contains("Configuration Source: Dynamic Server (Version: 1)", dynamic.Logs);
            Assert.Contains("  DefaultDelaySeconds: 1", dynamic.Logs); // env, over the server's 2
        }
        finally
        {
            Environment.SetEnvironmentVariable("S3SYNC_DelayedProcessing__DefaultDelaySeconds", null);
        }

        // DefaultDelaySeconds 0 is out of range, so the whole answer is dropped and
        // appsettings.json's 5 applies.
        using (var badServer = new JsonServer(new { Version = "bad", DelayedProcessing = new { DefaultDelaySeconds = 0 } }))
        await using (var rejected = await WorkerHost.StartAsync(new Dictionary<string, string?> { ["configUrl"] = badServer.Url }))
        {
            Assert.Contains(rejected.Logs, l => l.Contains("SERVER CONFIGURATION VALIDATION FAILED"));
            Assert.Contains("Configuration Source: appsettings.json", rejected.Logs);
            Assert.Contains("  DefaultDelaySeconds: 5", rejected.Logs);
        }

        using (var zeroServer = new JsonServer(new { Version = "zero", ConfigRefresh = new { IntervalMinutes = 0, EnablePeriodicRefresh = true } }))
        await using (var disabled = await WorkerHost.StartAsync(new Dictionary<string, string?> { ["configUrl"] = zeroServer.Url }))
        {
            // Waiting for the polling loop gives a refresh the chance to run before the single
            // fetch is counted.
            Assert.True(await Eventually(async () => disabled.Logged("Created new SQS client"), 10)); // the polling loop has checked the configuration
            Assert.Single(disabled.Logs, l => l.Contains("Fetching dynamic configuration")); // an interval of 0 disables the refresh
        }

        // GAPS 14: without a dynamic configuration, ints and bools come from appsettings.json (MaxQueueSize was 0: every local event dropped)
        await using var noUrl = await WorkerHost.StartAsync(new Dictionary<string, string?>
        {
            ["configUrl"] = "", ["DelayedProcessing:DefaultDelaySeconds"] = "1",
        });
        Directory.CreateDirectory(Path.Combine(noUrl.Folder, Prefix));
        File.WriteAllText(Path.Combine(noUrl.Folder, Prefix, "w6.txt"), "x");
        Assert.True(await Eventually(() => KeyExists(Prefix + "w6.txt")));
    }

    [Fact] // W8 error path: without the operational secret no SQS client is made and nothing is received
    public async Task OperationalCredentials_MissingSecret_NothingIsReceived()
    {
        // A new Guid in the name makes sure the secret does not exist.
        await using var noSecret = await WorkerHost.StartAsync(new Dictionary<string, string?> { ["AWS:SecretName"] = "absent-" + Guid.NewGuid() });
        var key = Prefix + "w8.jpg";
        await PutS3(key, "x", DateTime.UtcNow);
        await noSecret.SendS3EventAsync(key);

        Assert.True(await Eventually(async () => noSecret.Logged("Error in notification worker"), 10));
        Assert.False(noSecret.Logged("Created new SQS client"));
        // The message is still on the queue, since without a client nothing received it.
        Assert.Equal(1, await noSecret.MessagesLeftAsync());
        Assert.False(File.Exists(Path.Combine(noSecret.Folder, Prefix, "w8.jpg")));
    }
}
