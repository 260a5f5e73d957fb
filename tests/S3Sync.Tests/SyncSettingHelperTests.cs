/*
 * Tests SyncSettingHelper's registry settings and its two backend calls. The first test points
 * S3SYNC_REGISTRY_DIR at a fresh temp folder, checks the empty defaults, saves values one key at a
 * time, and reads them back along with the time SyncTimeRecorder stored. The second test needs a
 * backend listening at Backend with a demo client, and checks both accepted and refused answers.
 * The environment variable is process-wide, hence the Serial collection.
 */
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

[Collection("Serial")] // points the registry stand-in (S3SYNC_REGISTRY_DIR) at a folder of its own
public class SyncSettingHelperTests
{
    /// <summary>
    /// The second test fails if nothing listens at this address.
    /// </summary>
    private const string Backend = "http://127.0.0.1:5080";

    [Fact] // L4: settings and the last sync time round-trip through the registry
    public async Task Settings_AndLastSyncTime_RoundTripThroughTheRegistry()
    {
        // The previous value may be null; restoring null in finally removes the variable again.
        var previous = Environment.GetEnvironmentVariable("S3SYNC_REGISTRY_DIR");
        var registry = Directory.CreateTempSubdirectory("registry-").FullName;
        Environment.SetEnvironmentVariable("S3SYNC_REGISTRY_DIR", registry);
        try
        {
            // Nothing is saved yet, so the values load as nulls and false.
            var empty = await SyncSettingHelper.LoadSavedSettingsFromRegistry();
            Assert.Equal((null, null, false, null), (empty.ClientId, empty.SyncFolder, empty.NetworkMappingEnabled, empty.LastSyncTime));
            Assert.Null(SyncTimeRecorder.GetLastSyncTime());

            var stamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            // SyncFolder is saved with surrounding spaces to check that loading trims it to
            // "/data/sync".
            foreach (var (key, value) in new[] { ("Client", "demo-client"), ("Key", "demo-secret"), ("SyncFolder", " /data/sync "),
                         ("CustomerId", "c-1"), ("NetworkMappingEnabled", "True"), ("NetworkFolder", "/mnt/share") })
            {
                await SyncSettingHelper.SaveSettingsToRegistry(key, value);
            }
            // Stored through a separate class, yet LoadSavedSettingsFromRegistry reads it too.
            SyncTimeRecorder.RecordLastSyncTime(stamp);

            var loaded = await SyncSettingHelper.LoadSavedSettingsFromRegistry();
            // The string "True" saved for NetworkMappingEnabled loads as the bool true.
            Assert.Equal(("demo-client", "demo-secret", "/data/sync", "c-1", true, "/mnt/share"),
                (loaded.ClientId, loaded.ClientKey, loaded.SyncFolder, loaded.CustomerId, loaded.NetworkMappingEnabled, loaded.NetworkFolder));
            // Compared after ToUniversalTime because the loaded value need not come back as UTC.
            Assert.Equal(stamp, loaded.LastSyncTime!.Value.ToUniversalTime());
            Assert.Equal(stamp, SyncTimeRecorder.GetLastSyncTime()!.Value.ToUniversalTime());
        }
        finally
        {
            Environment.SetEnvironmentVariable("S3SYNC_REGISTRY_DIR", previous);
            Directory.Delete(registry, true);
        }
    }

    [Fact] // L4: login returns the client's settings, a wrong secret throws; manual-sync auth gives the size limit or the refusal
    public async Task BackendCalls_LoginAndManualSyncAuth_AnswerOrRefuse()
    {
        var login = await SyncSettingHelper.CallExternalApiAsync(Backend + "/auth", "demo-client", "demo-secret");
        Assert.Equal(("demo-client", "s3sync-demo", 100, true), (login!.ClientId, login.BucketName, login.MaxDownloadSize, login.AuditDownload));
        // A wrong secret throws rather than returning null.
        await Assert.ThrowsAsync<HttpRequestException>(() => SyncSettingHelper.CallExternalApiAsync(Backend + "/auth", "demo-client", "wrong"));

        // Accepted: true, an empty message and 100. Refused: false, "Not Authorized" and -1.
        Assert.Equal((true, "", 100, false), await SyncSettingHelper.CallManualSyncAuthAsync(Backend + "/manualsyncauth", "demo-client", "demo-secret", "ws", 5));
        Assert.Equal((false, "Not Authorized", -1, true), await SyncSettingHelper.CallManualSyncAuthAsync(Backend + "/manualsyncauth", "demo-client", "wrong", "ws", 5));
        // An unreachable address does not throw; the failure comes back in the message text.
        var unreachable = await SyncSettingHelper.CallManualSyncAuthAsync("http://127.0.0.1:1/manualsyncauth", "demo-client", "demo-secret", "ws", 5);
        Assert.StartsWith("Request failed:", unreachable.message);
    }
}
