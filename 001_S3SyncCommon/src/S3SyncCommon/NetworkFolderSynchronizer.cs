using Microsoft.Extensions.Logging;

namespace S3SyncCommon
{
    /// <summary>
    /// Mirrors the local sync folder into a network folder: copies, renames and deletes by S3 key,
    /// and performs the full local-to-network pass on schedule.
    /// </summary>
    public class NetworkFolderSynchronizer : IDisposable
    {
        private readonly NetworkSyncConfig _config;
        private readonly ILogger<NetworkFolderSynchronizer> _logger;

        /// <summary>
        /// Initialize the network folder synchronizer
        /// </summary>
        public NetworkFolderSynchronizer(NetworkSyncConfig config, ILogger<NetworkFolderSynchronizer> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Copy a local file (keeping its last write time) or create a local folder at the network path of the S3 key
        /// </summary>
        public Task<bool> CopyFileToNetwork(string localPath, string s3RelativePath)
        {
            return WithRetry("copy to network", s3RelativePath, () =>
            {
                var networkPath = ToNetworkPath(s3RelativePath);
                if (Directory.Exists(localPath))
                {
                    Directory.CreateDirectory(networkPath);
                    return;
                }
                CopyFile(localPath, networkPath);
            });
        }

        /// <summary>
        /// Delete a file from the network folder; a key ending with "/" deletes the folder and its contents
        /// </summary>
        public Task<bool> DeleteFileFromNetwork(string s3Path)
        {
            return WithRetry("delete from network", s3Path, () =>
            {
                var networkPath = ToNetworkPath(s3Path);
                if (!s3Path.EndsWith("/"))
                {
                    if (File.Exists(networkPath))
                        File.Delete(networkPath);
                }
                else if (Directory.Exists(networkPath))
                    Directory.Delete(networkPath, true);
            });
        }

        /// <summary>
        /// Rename (move) a file in the network folder
        /// </summary>
        public Task<bool> RenameFileOnNetwork(string oldS3Path, string newS3Path)
        {
            return WithRetry("rename file on network", oldS3Path, () =>
            {
                var newPath = ToNetworkPath(newS3Path);
                Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
                File.Move(ToNetworkPath(oldS3Path), newPath, true);
            });
        }

        /// <summary>
        /// Rename (move) a folder and its contents in the network folder; when the new folder exists already,
        /// what is left of the old one is moved into it (files there are overwritten) and the old folder removed
        /// </summary>
        public Task<bool> RenameDirectoryOnNetwork(string oldS3Path, string newS3Path)
        {
            return WithRetry("rename directory on network", oldS3Path, () =>
            {
                var oldPath = ToNetworkPath(oldS3Path);
                var newPath = ToNetworkPath(newS3Path);
                Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
                if (!Directory.Exists(newPath))
                {
                    Directory.Move(oldPath, newPath);
                    return;
                }
                foreach (var dir in Directory.EnumerateDirectories(oldPath, "*", SearchOption.AllDirectories))
                    Directory.CreateDirectory(Path.Combine(newPath, Path.GetRelativePath(oldPath, dir)));
                foreach (var file in Directory.GetFiles(oldPath, "*", SearchOption.AllDirectories))
                    File.Move(file, Path.Combine(newPath, Path.GetRelativePath(oldPath, file)), true);
                Directory.Delete(oldPath, true);
            });
        }

        /// <summary>
        /// Full local-to-network pass: folders are created and files missing on the network or newer locally are copied;
        /// nothing is deleted. Throws when the network folder cannot be reached or created.
        /// </summary>
        public async Task PerformScheduledSync()
        {
            _logger.LogInformation("Starting scheduled network sync: {LocalFolder} -> {NetworkFolder}", _config.LocalFolder, _config.NetworkFolder);
            Directory.CreateDirectory(_config.NetworkFolder);

            int copied = 0, failed = 0;
            foreach (var dir in Directory.EnumerateDirectories(_config.LocalFolder, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(ToNetworkPath(PathUtils.ToS3Path(dir, _config.LocalFolder, true, _config.RemovePrefix)));
            }
            foreach (var file in Directory.EnumerateFiles(_config.LocalFolder, "*", SearchOption.AllDirectories))
            {
                var s3Key = PathUtils.ToS3Path(file, _config.LocalFolder, false, _config.RemovePrefix);
                var networkPath = ToNetworkPath(s3Key);
                if (File.Exists(networkPath) && File.GetLastWriteTimeUtc(file) <= File.GetLastWriteTimeUtc(networkPath))
                    continue;

                if (await CopyFileToNetwork(file, s3Key)) copied++; else failed++;
            }

            _logger.LogInformation("Scheduled network sync completed: {Copied} files copied, {Failed} failed", copied, failed);
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
        }

        private string ToNetworkPath(string s3Key)
        {
            return Path.TrimEndingDirectorySeparator(PathUtils.ToNetworkPath(s3Key, _config.NetworkFolder, _config.RemovePrefix));
        }

        private static void CopyFile(string localPath, string networkPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(networkPath)!);
            File.Copy(localPath, networkPath, true);
            File.SetLastWriteTimeUtc(networkPath, File.GetLastWriteTimeUtc(localPath));
        }

        /// <summary>
        /// Run a network operation, retrying per EnableRetry / RetryAttempts / RetryDelaySeconds; false (logged) when every attempt fails
        /// </summary>
        private async Task<bool> WithRetry(string operation, string s3Path, Action action)
        {
            var attempts = 1 + (_config.EnableRetry ? Math.Max(0, _config.RetryAttempts) : 0);
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return true;
                }
                catch (Exception ex) when (attempt < attempts)
                {
                    _logger.LogWarning("Network {Operation} failed for {S3Path} (attempt {Attempt}/{Attempts}): {Message}", operation, s3Path, attempt, attempts, ex.Message);
                    await Task.Delay(TimeSpan.FromSeconds(_config.RetryDelaySeconds));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Network {Operation} failed for {S3Path}", operation, s3Path);
                    return false;
                }
            }
        }
    }
}
