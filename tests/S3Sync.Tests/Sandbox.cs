using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

/// <summary>
/// A fresh bucket on the S3 stand-in (moto, started by stubs/start.sh, reached through AWS_ENDPOINT_URL) and a fresh local folder
/// </summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// S3 bucket names must be lowercase and at most 63 characters. "t-" plus 20 lowercase hex
    /// digits of a new Guid gives a unique 22-character name.
    /// </summary>
    public string Bucket { get; } = "t-" + Guid.NewGuid().ToString("N")[..20];
    public string Folder { get; } = Directory.CreateTempSubdirectory("s3sync-test-").FullName;
    public AmazonS3Client S3 { get; } = new(RegionEndpoint.USEast1);
    public S3Service Service { get; }

    public Sandbox(string? bucket = null)
    {
        // The property initializer has already run, so a null argument keeps the generated name.
        // The bucket is created synchronously because a constructor cannot await.
        Bucket = bucket ?? Bucket;
        S3.PutBucketAsync(Bucket).GetAwaiter().GetResult();
        Service = new S3Service(S3, Bucket, NullLogger<S3Service>.Instance);
    }

    /// <summary>
    /// Tests write relative paths with '/' as keys do, and this turns them into platform paths.
    /// </summary>
    public string Local(string relativePath) => Path.Combine(Folder, relativePath.Replace('/', Path.DirectorySeparatorChar));

    public string WriteLocal(string relativePath, string content, DateTime? lastWriteUtc = null)
    {
        var path = Local(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        if (lastWriteUtc != null) File.SetLastWriteTimeUtc(path, lastWriteUtc.Value);
        return path;
    }

    public Task PutAsync(string key, string content, DateTime? originalLastModified = null)
    {
        var request = new PutObjectRequest { BucketName = Bucket, Key = key, ContentBody = content };
        if (originalLastModified != null) request.Metadata.Add("original-lastmodified", originalLastModified.Value.ToString("o"));
        return S3.PutObjectAsync(request);
    }

    public async Task<List<string>> KeysAsync() =>
        (await S3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = Bucket })).S3Objects.Select(o => o.Key).ToList();

    /// <summary>
    /// Polls until the condition holds or the time runs out
    /// </summary>
    public static async Task<bool> Eventually(Func<Task<bool>> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (await condition()) return true;
            await Task.Delay(250);
        }
        // One last check after the deadline, so a condition that came true during the final 250 ms
        // delay still counts.
        return await condition();
    }

    public void Dispose()
    {
        S3.Dispose();
        Directory.Delete(Folder, true);
    }
}

/// <summary>
/// Tests that touch machine-wide state (the registry folder S3SYNC_REGISTRY_DIR, the download tracking pipe) run one at a time
/// </summary>
[CollectionDefinition("Serial", DisableParallelization = true)]
public class SerialCollection { }
