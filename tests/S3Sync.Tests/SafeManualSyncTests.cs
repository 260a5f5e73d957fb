/*
 * Tests SafeManualSync, which copies between the sandbox bucket under "cust/" and its local folder
 * in one or both directions. It decides which side is newer from the "original-lastmodified"
 * metadata on objects, not from upload time. NewSync builds it in image-only mode with a size
 * limit in MB, so non-image and oversize objects are left out of the counts. Each test seeds both
 * sides through Sandbox, runs one sync form, then checks the result counts, the progress
 * callbacks, contents and timestamps, and the final key list.
 */
using Amazon.S3;
using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

public class SafeManualSyncTests : IDisposable
{
    /// <summary>
    /// Offsets from this fixed UTC base time give each file a clear newer or older side.
    /// </summary>
    private static readonly DateTime T = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly Sandbox _sb = new();

    public void Dispose() => _sb.Dispose();

    /// <summary>
    /// maxFileSizeMB is passed through unchanged; the first test passes 1 so that a 1 MB + 1 byte
    /// object is skipped.
    /// </summary>
    private SafeManualSync NewSync(int maxFileSizeMB = 0) =>
        new(NullLogger<SafeManualSync>.Instance, _sb.Service, _sb.Folder, "cust/", maxFileSizeMB, imageOnly: true);

    [Fact] // L1: S3 -> local, newer by x-amz-meta-original-lastmodified wins, size and image filters, progress, nested keys (GAPS 15); a failed listing fails
    public async Task SyncS3ToLocal_DownloadsMissingAndNewerOnly_WithFiltersAndProgress()
    {
        // The nested key makes the sync create the local folders photos/2024.
        await _sb.PutAsync("cust/photos/2024/new.jpg", "new", T);
        await _sb.PutAsync("cust/newer.jpg", "s3", T.AddDays(1));
        _sb.WriteLocal("newer.jpg", "local", T);
        await _sb.PutAsync("cust/older.jpg", "s3", T.AddDays(-1)); // uploaded just now, but originally older
        _sb.WriteLocal("older.jpg", "local", T);
        await _sb.PutAsync("cust/same.jpg", "s3", T.AddSeconds(1)); // within the 2 s tolerance
        _sb.WriteLocal("same.jpg", "local", T);
        // Excluded by the image-only mode: not downloaded and not counted.
        await _sb.PutAsync("cust/notes.txt", "text", T);
        // 1024 * 1024 + 1 bytes, one byte over the 1 MB limit.
        await _sb.PutAsync("cust/big.jpg", new string('x', 1024 * 1024 + 1), T);
        // Lies outside the "cust/" prefix, so it is never listed.
        await _sb.PutAsync("other/outside.jpg", "x", T);
        // Stays untouched, because a download sync deletes nothing locally.
        _sb.WriteLocal("local-only.jpg", "keep", T);
        var progress = new List<(int total, int done)>();

        var result = await NewSync(maxFileSizeMB: 1).SyncS3ToLocalAsync(progressCallback: (t, d) => progress.Add((t, d)));

        Assert.True(result.Success);
        // Only new.jpg and newer.jpg qualify, so 2 are to process, 2 are processed and there are
        // no errors.
        Assert.Equal((2, 2, 0), (result.FilesToProcess, result.FilesProcessed, result.Errors.Count));
        // One report comes before any download (2, 0), then one after each file.
        Assert.Equal(new[] { (2, 0), (2, 1), (2, 2) }, progress);
        Assert.Equal("new", File.ReadAllText(_sb.Local("photos/2024/new.jpg")));
        // The downloaded file takes the metadata time, not the upload time.
        Assert.Equal(T, File.GetLastWriteTimeUtc(_sb.Local("photos/2024/new.jpg")));
        Assert.Equal("s3", File.ReadAllText(_sb.Local("newer.jpg")));
        Assert.Equal(T.AddDays(1), File.GetLastWriteTimeUtc(_sb.Local("newer.jpg")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("older.jpg")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("same.jpg")));
        // Leaves out notes.txt, big.jpg and outside.jpg; "photos" is the folder made for the
        // nested key.
        Assert.Equal(new[] { "local-only.jpg", "newer.jpg", "older.jpg", "photos", "same.jpg" },
            Directory.GetFileSystemEntries(_sb.Folder).Select(Path.GetFileName).Order());

        // A missing bucket makes the listing fail, which comes back as Success false rather than
        // an exception.
        var noBucket = new S3Service(_sb.S3, _sb.Bucket + "-missing", NullLogger<S3Service>.Instance);
        Assert.False((await new SafeManualSync(NullLogger<SafeManualSync>.Instance, noBucket, _sb.Folder, "cust/").SyncS3ToLocalAsync()).Success);
        // Nothing listens on port 1, and MaxErrorRetry 0 makes the request fail at once.
        using var closedPort = new AmazonS3Client(new AmazonS3Config { ServiceURL = "http://127.0.0.1:1", ForcePathStyle = true, MaxErrorRetry = 0 });
        var unreachable = new S3Service(closedPort, _sb.Bucket, NullLogger<S3Service>.Instance); // a failed metadata request is not a missing file
        await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => unreachable.CheckFileAsync("cust/newer.jpg"));
    }

    [Fact] // L1: both ways at once; uploads carry the original timestamp; nothing is deleted on either side
    public async Task SyncBidirectional_CopiesEachFileTheNeededWay_AndDeletesNothing()
    {
        await _sb.PutAsync("cust/down/s3-only.jpg", "s3", T);
        await _sb.PutAsync("cust/s3-newer.jpg", "s3", T.AddDays(1));
        _sb.WriteLocal("s3-newer.jpg", "local", T);
        await _sb.PutAsync("cust/local-newer.jpg", "s3", T);
        _sb.WriteLocal("local-newer.jpg", "local", T.AddDays(1));
        _sb.WriteLocal("up/local-only.jpg", "local", T);
        // Not uploaded, because image-only mode excludes it.
        _sb.WriteLocal("notes.txt", "text", T);
        var uploads = new List<(int, int)>();
        var downloads = new List<(int, int)>();

        var result = await NewSync().SyncBidirectionalAsync(false, default, (t, d) => uploads.Add((t, d)), (t, d) => downloads.Add((t, d)));

        Assert.True(result.Success);
        // 4 = 2 downloads (s3-only, s3-newer) + 2 uploads (local-newer, local-only).
        Assert.Equal((4, 4), (result.FilesToProcess, result.FilesProcessed));
        Assert.Equal((2, 2), uploads[^1]);
        Assert.Equal((2, 2), downloads[^1]);
        Assert.Equal("s3", File.ReadAllText(_sb.Local("down/s3-only.jpg")));
        Assert.Equal("s3", File.ReadAllText(_sb.Local("s3-newer.jpg")));
        Assert.Equal("local", File.ReadAllText(_sb.Local("local-newer.jpg")));
        var meta = await _sb.S3.GetObjectMetadataAsync(_sb.Bucket, "cust/local-newer.jpg");
        // The uploaded object's metadata, parsed and converted to UTC, equals the local file's
        // write time.
        Assert.Equal(T.AddDays(1), DateTime.Parse(meta.Metadata["original-lastmodified"]).ToUniversalTime());
        // No notes.txt key appears, and s3-newer.jpg is not uploaded back over the newer S3 copy.
        Assert.Equal(new[] { "cust/down/s3-only.jpg", "cust/local-newer.jpg", "cust/s3-newer.jpg", "cust/up/local-only.jpg" },
            (await _sb.KeysAsync()).Order());
    }

    [Fact] // L1: the FromList(s) forms copy the listed files and count vanished ones as errors, not failures
    public async Task SyncBidirectionalFromLists_CopiesListedFiles_AndReportsVanishedOnes()
    {
        await _sb.PutAsync("cust/a/b.jpg", "s3", T);
        var up = _sb.WriteLocal("c/d.jpg", "local", T);
        var downloads = new List<(int, int)>();
        var uploads = new List<(int, int)>();
        // gone.jpg does not exist in the bucket.
        var toDownload = new List<FileToSync> { new() { S3Key = "cust/a/b.jpg" }, new() { S3Key = "cust/gone.jpg" } };
        // x.jpg does not exist on disk.
        var toUpload = new List<FileToSync> { new() { S3Key = "cust/c/d.jpg", LocalPath = up }, new() { S3Key = "cust/x.jpg", LocalPath = _sb.Local("x.jpg") } };

        var result = await NewSync().SyncBidirectionalFromListsAsync(toDownload, toUpload, default, (t, d) => uploads.Add((t, d)), (t, d) => downloads.Add((t, d)));

        Assert.True(result.Success);
        // 4 are listed, 2 are copied and 2 are errors, yet Success stays true.
        Assert.Equal((4, 2, 2), (result.FilesToProcess, result.FilesProcessed, result.Errors.Count));
        // Each side reports once: the total counts both listed entries, and done counts only the
        // copy that succeeded.
        Assert.Equal(new[] { (2, 1) }, downloads);
        Assert.Equal(new[] { (2, 1) }, uploads);
        Assert.Equal("s3", File.ReadAllText(_sb.Local("a/b.jpg")));
        Assert.Equal(T, File.GetLastWriteTimeUtc(_sb.Local("a/b.jpg")));
        // The vanished x.jpg leaves no key behind.
        Assert.Equal(new[] { "cust/a/b.jpg", "cust/c/d.jpg" }, (await _sb.KeysAsync()).Order());
    }
}
