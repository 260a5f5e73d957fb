using Amazon.S3.Model;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

/// <summary>
/// The rules the sync jobs rest on: which side is newer, how keys and paths map, what counts as an image
/// </summary>
public class SyncRulesTests
{
    [Fact] // newer wins only beyond the 2 s filesystem tolerance; force and ignoreTimestamp always copy
    public void TimestampComparator_NewerWinsBeyondTolerance_ForceAndIgnoreAlwaysCopy()
    {
        var t = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        // ShouldDownload takes the S3 time first. ShouldUpload takes the local time first. A 3 s
        // lead copies and a 2 s lead does not, so the tolerance boundary is strictly above 2 s.
        Assert.True(TimestampComparator.ShouldDownload(t.AddSeconds(3), t));
        Assert.False(TimestampComparator.ShouldDownload(t.AddSeconds(2), t));   // equal within tolerance
        Assert.False(TimestampComparator.ShouldDownload(t, t.AddDays(1)));      // local is newer
        Assert.True(TimestampComparator.ShouldUpload(t.AddDays(1), t));
        Assert.True(TimestampComparator.ShouldDownload(t, t, forceSync: true));
        Assert.True(TimestampComparator.ShouldUpload(t, t.AddDays(1), ignoreTimestamp: true));
    }

    [Fact] // local path <-> key: prefix added/removed (case-insensitive), platform separators, folders keep '/', keys may not escape the folder, share paths
    public void PathUtils_MapBetweenKeysAndPaths()
    {
        var root = Directory.CreateTempSubdirectory("paths-").FullName;
        var sep = Path.DirectorySeparatorChar;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "album", "2024"));

            Assert.Equal("cust/album/2024/a.jpg", PathUtils.ToS3Path(Path.Combine(root, "album", "2024", "a.jpg"), root, "cust/"));
            // A prefix without a trailing '/' is still joined as a folder, and an existing
            // directory maps to a key ending in '/'.
            Assert.Equal("cust/album/2024/", PathUtils.ToS3Path(Path.Combine(root, "album", "2024"), root, "cust"));
            Assert.Equal("album/a.jpg", PathUtils.ToS3Path(Path.Combine(root, "album", "a.jpg"), root));
            // The bool marks the path as a folder, which matters because "new" is never created on
            // disk.
            Assert.Equal("cust/new/", PathUtils.ToS3Path(Path.Combine(root, "new"), root, true, "cust/"));

            // The prefix is matched case-insensitively: "CUST/" is removed for the prefix "cust/".
            Assert.Equal($"{root}{sep}album{sep}2024{sep}a.jpg", PathUtils.ToLocalPath("CUST/album/2024/a.jpg", root, "cust/"));
            // A key outside the prefix keeps its whole path under the root.
            Assert.Equal($"{root}{sep}other{sep}a.jpg", PathUtils.ToLocalPath("other/a.jpg", root, "cust/"));
            Assert.Equal($"{root}{sep}customer{sep}a.jpg", PathUtils.ToLocalPath("customer/a.jpg", root, "cust")); // a prefix is removed only as whole folders
            Assert.Equal($"/mnt/share{sep}album{sep}a.jpg", PathUtils.ToNetworkPath("cust/album/a.jpg", "/mnt/share", "cust/"));
            // Keys whose ".." segments leave the root throw instead of mapping to a path.
            Assert.Throws<InvalidOperationException>(() => PathUtils.ToLocalPath("cust/../../etc/passwd", root, "cust/"));
            Assert.Throws<InvalidOperationException>(() => PathUtils.ToNetworkPath("../x.jpg", "/mnt/share", "cust/"));
            Assert.Equal(@"\\server\share\a", PathNormalizer.NormalizeLocalPath("//server//share/a/", false)); // a share path keeps its leading \\
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact] // image-only mode: an image Content-Type or an image extension (any case) counts; other files do not
    public void FileUtils_RecognisesImagesByContentTypeOrExtension()
    {
        static GetObjectMetadataResponse Meta(string contentType) => new() { Headers = { ContentType = contentType } };

        Assert.True(FileUtils.IsImageFile(Meta("image/png"), "cust/scan"));
        // With a generic Content-Type only the extension decides. "cust/jpg" below has no
        // extension, so it is not an image.
        Assert.True(FileUtils.IsImageFile(Meta("binary/octet-stream"), "cust/PHOTO.JPG"));
        Assert.True(FileUtils.IsImageFile(Meta("binary/octet-stream"), "cust/a.heic"));
        Assert.False(FileUtils.IsImageFile(Meta("text/plain"), "cust/notes.txt"));
        Assert.False(FileUtils.IsImageFile(Meta("binary/octet-stream"), "cust/jpg"));
        // The overload that takes only a path decides by extension, in any case.
        Assert.Equal((true, false), (FileUtils.IsImageFile(Path.Combine("album", "b.Png")), FileUtils.IsImageFile(Path.Combine("album", "b.pdf"))));
    }
}
