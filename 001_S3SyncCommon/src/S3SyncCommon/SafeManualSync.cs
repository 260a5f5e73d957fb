/*
 * Copies files between an S3 bucket and a local folder in either direction or both, and issues
 * only downloads, uploads, listings and existence or metadata checks, never deletes. The scanning
 * entry points list the bucket and the local tree, map each key to a local path or each local path
 * to a key, filter by size, image type and timestamp, and then transfer the chosen files one at a
 * time. Listing the bucket reads the service's private client and bucket fields by reflection and
 * makes one metadata request per object. The FromList entry points skip scanning and transfer
 * lists built elsewhere, rechecking only that each source still exists. Bidirectional methods
 * start both directions together, await both, and merge their counts and errors into one result.
 */
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;
using Amazon;
using System.Text.Json.Serialization;
using Amazon.S3;
using Microsoft.Win32;
using System.Net.Http;
using Amazon.Runtime.CredentialManagement;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Threading;
using NCrontab;
using System.Linq;
using System.Web;

namespace S3SyncCommon
{
    /// <summary>
    /// 安全的手动同步 - 完全独立于定时任务，绝不删除文件
    /// </summary>
    public class SafeManualSync
    {
        private readonly ILogger<SafeManualSync> _logger;
        private readonly IS3Service _s3Service;
        private readonly string _localPath;
        /// <summary>
        /// Serves three roles: the listing prefix sent to S3, the leading part stripped from each
        /// key before it is joined to _localPath, and the argument PathUtils.ToS3Path receives when
        /// turning a local path back into a key. Null lists the whole bucket.
        /// </summary>
        private readonly string? _removePrefix;
        /// <summary>
        /// Limit in megabytes; the checks multiply it by 1024L * 1024, so 10 means 10,485,760
        /// bytes. Zero or a negative value turns the limit off, as does _ignoreSize.
        /// </summary>
        private readonly int _maxFileSize;
        /// <summary>
        /// When true, the download and upload checks both drop files that IsImageFile rejects, and
        /// forceSync does not override this.
        /// </summary>
        private readonly bool _imageOnly;
        private readonly bool _ignoreSize;
        /// <summary>
        /// Only forwarded to TimestampComparator alongside forceSync; no other step reads it.
        /// </summary>
        private readonly bool _ignoreTimestamp;
        /// <summary>
        /// Optional; when null, both LogDebug helpers do nothing, so messages sent through them are
        /// lost while direct _logger calls still appear.
        /// </summary>
        private readonly DebugLoggingService? _debugLoggingService;

        /// <summary>
        /// Stores the settings without checking them. localPath need not exist, because the local
        /// scan returns an empty list for a missing folder. The defaults give no size limit,
        /// image-only filtering and timestamp comparison turned on.
        /// </summary>
        public SafeManualSync(
            ILogger<SafeManualSync> logger,
            IS3Service s3Service,
            string localPath,
            string? removePrefix = null,
            int maxFileSize = 0,
            bool imageOnly = true,
            bool ignoreSize = false,
            bool ignoreTimestamp = false,
            DebugLoggingService? debugLoggingService = null)
        {
            _logger = logger;
            _s3Service = s3Service;
            _localPath = localPath;
            _removePrefix = removePrefix;
            _maxFileSize = maxFileSize;
            _imageOnly = imageOnly;
            _ignoreSize = ignoreSize;
            _ignoreTimestamp = ignoreTimestamp;
            _debugLoggingService = debugLoggingService;
        }

        /// <summary>
        /// 调试输出方法，使用DebugLoggingService控制
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="args">格式化参数</param>
        private void LogDebug(string message, params object[] args)
        {
            // Hands the message and the logger to DebugLoggingService instead of calling _logger
            // directly; the null-conditional drops the call when no service was supplied.
            _debugLoggingService?.LogDebug(_logger, message, args);
        }

        /// <summary>
        /// 调试输出方法（无参数版本）
        /// </summary>
        /// <param name="message">消息内容</param>
        private void LogDebug(string message)
        {
            _debugLoggingService?.LogDebug(_logger, message);
        }

        /// <summary>
        /// 执行安全的S3到本地同步（不删除任何本地文件）
        /// </summary>
        /// <param name="forceSync">强制同步所有文件，忽略时间戳</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progressCallback">进度回调：totalFiles, filesReceived</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncS3ToLocalAsync(bool forceSync = false, CancellationToken cancellationToken = default, Action<int, int>? progressCallback = null, Func<string, string, Task>? onFileDownloaded = null)
        {
            _logger.LogInformation("Starting safe S3-to-Local sync (additive only)");
            _logger.LogInformation($"Sync settings: LocalPath='{_localPath}', RemovePrefix='{_removePrefix}', MaxFileSize={_maxFileSize}MB, ImageOnly={_imageOnly}, ForceSync={forceSync}");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.S3ToLocal,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true
            };

            // Any exception escaping the steps below ends up in the catch and becomes a failed
            // result instead of being rethrown. This includes the OperationCanceledException from
            // the token check and failures of either listing.
            try
            {
                // 获取所有 S3 文件
                var s3Files = await GetAllS3FilesAsync();
                _logger.LogInformation($"Found {s3Files.Count} files in S3");

                // 获取所有本地文件
                var localFiles = await GetAllLocalFilesAsync();
                // The local list is only counted for this log line; download decisions check each
                // target path on disk instead.
                _logger.LogInformation($"Found {localFiles.Count} files locally");

                // 判断需要下载的文件（只对比时间戳）
                var filesToDownload = new List<FileToSync>();

                _logger.LogInformation($"Starting file evaluation for {s3Files.Count} S3 files...");
                
                // The three counters only feed log lines; once the loop ends, evaluationCount
                // equals downloadCount plus skipCount.
                var evaluationCount = 0;
                var downloadCount = 0;
                var skipCount = 0;
                
                foreach (var s3File in s3Files)
                {
                    evaluationCount++;
                    string localFilePath;
                    // An InvalidOperationException from path mapping counts the key as skipped and
                    // the scan goes on; any other exception type escapes to the outer catch and
                    // fails the whole run.
                    try
                    {
                        localFilePath = GetLocalFilePath(s3File.Key);
                    }
                    catch (InvalidOperationException ex)
                    {
                        skipCount++;
                        _logger.LogWarning($"  [{evaluationCount}/{s3Files.Count}] ❌ Will skip: {ex.Message}");
                        continue;
                    }
                    
                    // The filter and timestamp rules live in ShouldDownloadFile. The plan entry
                    // also copies the size and the S3 time, which may come from metadata, but the
                    // download loop reads only S3Key and LocalPath.
                    if (ShouldDownloadFile(s3File, localFilePath, forceSync))
                    {
                        downloadCount++;
                        filesToDownload.Add(new FileToSync
                        {
                            S3Key = s3File.Key,
                            LocalPath = localFilePath,
                            Size = s3File.Size,
                            LastModified = s3File.LastModified
                        });
                        LogDebug($"  [{evaluationCount}/{s3Files.Count}] ✅ Will download: {s3File.Key}");
                    }
                    else
                    {
                        skipCount++;
                        _logger.LogInformation($"  [{evaluationCount}/{s3Files.Count}] ❌ Will skip: {s3File.Key}");
                    }
                }
                
                _logger.LogInformation($"📊 File evaluation complete: {evaluationCount} evaluated, {downloadCount} to download, {skipCount} skipped");
                
                _logger.LogInformation($"📋 Summary: {downloadCount} files will be downloaded, {skipCount} files will be skipped");

                // FilesToProcess counts planned downloads rather than all S3 keys, so skipped keys
                // never appear in the totals.
                result.FilesToProcess = filesToDownload.Count;
                LogDebug($"🚀 Starting download of {filesToDownload.Count} files");

                // 初始化进度
                progressCallback?.Invoke(filesToDownload.Count, 0);

                // 只下载文件，绝不删除本地任何文件
                for (int i = 0; i < filesToDownload.Count; i++)
                {
                    // Files go one at a time in list order; nothing here runs transfers in
                    // parallel.
                    var file = filesToDownload[i];
                    // Cancellation is checked only between files, and the S3 calls receive no
                    // token, so a transfer already under way finishes first. The outer catch then
                    // turns the cancellation into a failed result, and files finished so far stay
                    // counted.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        await _s3Service.DownloadFileAsync(file.S3Key, file.LocalPath);
                        result.FilesProcessed++;

                        // 通知文件下载完成
                        if (onFileDownloaded != null)
                        {
                            // The callback gets the local path first, then the key. If it throws,
                            // the failure is only logged: the file still counts as processed and
                            // no entry goes into Errors.
                            try
                            {
                                await onFileDownloaded(file.LocalPath, file.S3Key);
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, $"Failed to notify about download: {file.S3Key}");
                            }
                        }

                        _logger.LogInformation($"Downloaded: {file.S3Key}");

                        // 更新进度
                        progressCallback?.Invoke(filesToDownload.Count, i + 1);
                    }
                    catch (Exception ex)
                    {
                        // A failed download adds an error but does not stop the loop, and progress
                        // still advances to i + 1. So the callback reaches (total, total) whenever
                        // the loop completes; for example, 5 planned files with 1 failure end at
                        // (5, 5) while FilesProcessed is 4.
                        _logger.LogError(ex, $"Failed to download: {file.S3Key}");
                        result.Errors.Add($"Failed to download {file.S3Key}: {ex.Message}");

                        // 仍然更新进度（即使失败）
                        progressCallback?.Invoke(filesToDownload.Count, i + 1);
                    }
                }

                // Stays true when individual files failed; callers must inspect Errors or compare
                // FilesProcessed with FilesToProcess to notice them.
                result.Success = true;
                result.Message = $"S3-to-Local sync completed: {result.FilesProcessed} files downloaded";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during S3-to-Local sync");
                result.Success = false;
                result.Message = $"S3-to-Local sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so every returned result
                // carries an EndTime.
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 执行安全的本地到S3同步（不删除任何S3文件）
        /// </summary>
        /// <param name="forceSync">强制同步所有文件，忽略时间戳</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progressCallback">进度回调：totalFiles, filesProcessed</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncLocalToS3Async(bool forceSync = false, CancellationToken cancellationToken = default, Action<int, int>? progressCallback = null)
        {
            // Mirrors SyncS3ToLocalAsync with the roles swapped: local files drive the loop, and
            // the S3 listing is only searched for a matching key.
            _logger.LogInformation("Starting safe Local-to-S3 sync (additive only)");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.LocalToS3,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true
            };

            try
            {
                // 获取所有本地文件
                var localFiles = await GetAllLocalFilesAsync();
                _logger.LogInformation($"Found {localFiles.Count} files locally");

                // 获取所有 S3 文件
                var s3Files = await GetAllS3FilesAsync();
                _logger.LogInformation($"Found {s3Files.Count} files in S3");

                // 判断需要上传的文件（只对比时间戳）
                var filesToUpload = new List<FileToSync>();

                // Each local file gets its key and is then looked up in the S3 list. Unlike the
                // download side, there is no per-file catch, so an exception from GetS3Key or from
                // reading file info fails the whole run.
                foreach (var localFile in localFiles)
                {
                    var s3Key = GetS3Key(localFile);

                    if (ShouldUploadFile(localFile, s3Key, s3Files, forceSync))
                    {
                        // Size and time are read again here for the plan entry; the upload loop
                        // below does not use them.
                        var fileInfo = new System.IO.FileInfo(localFile);
                        filesToUpload.Add(new FileToSync
                        {
                            S3Key = s3Key,
                            LocalPath = localFile,
                            Size = fileInfo.Length,
                            LastModified = fileInfo.LastWriteTimeUtc
                        });
                    }
                }

                result.FilesToProcess = filesToUpload.Count;
                _logger.LogInformation($"Will upload {filesToUpload.Count} files");

                // 初始化进度
                progressCallback?.Invoke(filesToUpload.Count, 0);

                // 只上传文件，绝不删除S3任何文件
                for (int i = 0; i < filesToUpload.Count; i++)
                {
                    var file = filesToUpload[i];
                    // Same rule as the download loop: the token is checked only between files, and
                    // the S3 calls get no token.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // Takes the local path first, then the key, which is the reverse of
                        // DownloadFileAsync.
                        await _s3Service.PutObjectAsync(file.LocalPath, file.S3Key);
                        result.FilesProcessed++;
                        _logger.LogInformation($"Uploaded: {file.S3Key}");

                        // 更新进度
                        progressCallback?.Invoke(filesToUpload.Count, i + 1);
                    }
                    catch (Exception ex)
                    {
                        // As on the download side, a failure is recorded and progress still moves
                        // on to i + 1.
                        _logger.LogError(ex, $"Failed to upload: {file.S3Key}");
                        result.Errors.Add($"Failed to upload {file.S3Key}: {ex.Message}");

                        // 仍然更新进度（即使失败）
                        progressCallback?.Invoke(filesToUpload.Count, i + 1);
                    }
                }

                // True despite per-file failures; only a listing error, an exception while
                // planning, or cancellation makes it false.
                result.Success = true;
                result.Message = $"Local-to-S3 sync completed: {result.FilesProcessed} files uploaded";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Local-to-S3 sync");
                result.Success = false;
                result.Message = $"Local-to-S3 sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 执行安全的双向同步（只新增，不删除）
        /// </summary>
        /// <param name="forceSync">强制同步所有文件，忽略时间戳</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncBidirectionalAsync(bool forceSync = false, CancellationToken cancellationToken = default)
        {
            // A call passing only forceSync and a token binds to this overload, because C# prefers
            // the candidate that needs no omitted optional arguments. It behaves like the overload
            // below with no callbacks.
            _logger.LogInformation("Starting safe bidirectional sync (additive only)");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.Bidirectional,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true
            };

            try
            {
                // 启动 S3 到本地的同步
                var s3ToLocalTask = SyncS3ToLocalAsync(forceSync, cancellationToken);

                // 启动本地到 S3 的同步
                var localToS3Task = SyncLocalToS3Async(forceSync, cancellationToken);

                // 等待两个任务都完成
                var s3ToLocalResult = await s3ToLocalTask;
                // Both child calls were started before either await, so their scans and transfers
                // interleave at await points. Each child lists S3 and the local folder on its own,
                // so files the other direction writes after a plan is built are not reconsidered.
                var localToS3Result = await localToS3Task;

                // 汇总结果
                result.FilesToProcess = s3ToLocalResult.FilesToProcess + localToS3Result.FilesToProcess;
                // Counts simply add up; for example, 3 planned downloads and 2 planned uploads
                // give FilesToProcess 5.
                result.FilesProcessed = s3ToLocalResult.FilesProcessed + localToS3Result.FilesProcessed;
                result.Errors.AddRange(s3ToLocalResult.Errors);
                result.Errors.AddRange(localToS3Result.Errors);
                // The children catch their own failures and report them through Success and
                // Errors. A failed direction therefore normally shows up here as false with its
                // messages merged, not in this method's catch.
                result.Success = s3ToLocalResult.Success && localToS3Result.Success;
                result.Message = $"Bidirectional sync completed: {result.FilesProcessed} files processed";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bidirectional sync");
                result.Success = false;
                result.Message = $"Bidirectional sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 执行安全的双向同步（只新增，不删除）- 支持进度回调
        /// </summary>
        /// <param name="forceSync">强制同步所有文件，忽略时间戳</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="uploadProgressCallback">上传进度回调：totalFiles, filesProcessed</param>
        /// <param name="downloadProgressCallback">下载进度回调：totalFiles, filesReceived</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncBidirectionalAsync(bool forceSync = false, CancellationToken cancellationToken = default, Action<int, int>? uploadProgressCallback = null, Action<int, int>? downloadProgressCallback = null)
        {
            // Same flow as the overload above, except that each direction gets its own progress
            // callback. Because the two directions interleave, their progress reports can arrive
            // in any order.
            _logger.LogInformation("Starting safe bidirectional sync with progress tracking (additive only)");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.Bidirectional,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true
            };

            try
            {
                // 启动 S3 到本地的同步
                var s3ToLocalTask = SyncS3ToLocalAsync(forceSync, cancellationToken, downloadProgressCallback);

                // 启动本地到 S3 的同步
                var localToS3Task = SyncLocalToS3Async(forceSync, cancellationToken, uploadProgressCallback);

                // 等待两个任务都完成
                var s3ToLocalResult = await s3ToLocalTask;
                var localToS3Result = await localToS3Task;

                // 汇总结果
                result.FilesToProcess = s3ToLocalResult.FilesToProcess + localToS3Result.FilesToProcess;
                result.FilesProcessed = s3ToLocalResult.FilesProcessed + localToS3Result.FilesProcessed;
                result.Errors.AddRange(s3ToLocalResult.Errors);
                result.Errors.AddRange(localToS3Result.Errors);
                result.Success = s3ToLocalResult.Success && localToS3Result.Success;
                result.Message = $"Bidirectional sync completed: {result.FilesProcessed} files processed";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during bidirectional sync");
                result.Success = false;
                result.Message = $"Bidirectional sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 获取所有 S3 文件（包括从元数据中获取原始时间）
        /// </summary>
        private async Task<List<S3FileInfo>> GetAllS3FilesAsync()
        {
            // Builds the S3 side of every scan from one paged listing plus one metadata request
            // per object, so N objects cost N extra round trips.
            var s3Files = new List<S3FileInfo>();

            try
            {
                LogDebug("Getting all S3 files...");

                // 通过反射获取 S3 客户端和桶名
                var s3ClientField = _s3Service.GetType().GetField("_s3Client",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // The client is read from a private instance field named _s3Client on the
                // service's runtime type. If that field is absent, is private to a base class, or
                // does not hold an IAmazonS3, s3Client is null and the method throws.
                var s3Client = s3ClientField?.GetValue(_s3Service) as Amazon.S3.IAmazonS3;

                if (s3Client != null)
                {
                    var bucketNameField = _s3Service.GetType().GetField("_bucketName",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // A missing _bucketName field yields an empty bucket name rather than an error
                    // at this point; the listing request is still sent.
                    var bucketName = bucketNameField?.GetValue(_s3Service)?.ToString() ?? "";

                    // 列出所有对象
                    var listRequest = new Amazon.S3.Model.ListObjectsV2Request
                    {
                        BucketName = bucketName,
                        Prefix = _removePrefix ?? "",
                        MaxKeys = 1000
                    };

                    // Pages of up to 1000 keys are requested until no continuation token comes
                    // back. Prefix limits the results to keys beginning with _removePrefix, so an
                    // upload key outside it finds no match in ShouldUploadFile and counts as new.
                    do
                    {
                        var response = await s3Client.ListObjectsV2Async(listRequest);

                        // Keys ending in a slash are dropped here, so they never become download
                        // candidates.
                        foreach (var obj in response.S3Objects)
                        {
                            // 跳过文件夹
                            if (obj.Key.EndsWith("/"))
                                continue;

                            // 获取文件元数据（包括原始文件时间）
                            var metadata = new Dictionary<string, string>();
                            // This starting value is replaced on every path below. The final value
                            // is the S3 time converted to UTC, or whatever kind the metadata
                            // string parses to.
                            var originalLastModified = obj.LastModified;

                            try
                            {
                                // A failed metadata call affects only that object: it is still
                                // listed, with its S3 time and empty metadata, and nothing reaches
                                // the caller's Errors.
                                var metadataResponse = await s3Client.GetObjectMetadataAsync(bucketName, obj.Key);

                                // 复制原始元数据
                                foreach (var key in metadataResponse.Metadata.Keys)
                                {
                                    // The metadata is copied so IsImageFile can later test the
                                    // content-type keys without another request.
                                    metadata[key] = metadataResponse.Metadata[key];
                                }

                                // 检查是否有原始文件时间元数据
                                if (metadataResponse.Metadata.Keys.Contains("x-amz-meta-original-lastmodified"))
                                {
                                    var originalTimeStr = metadataResponse.Metadata["x-amz-meta-original-lastmodified"];
                                    // RoundtripKind keeps the kind written in the string: a
                                    // trailing Z yields a UTC value, an explicit offset is
                                    // converted to local time, and no zone gives Unspecified with
                                    // no conversion.
                                    if (DateTime.TryParse(originalTimeStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedTime))
                                    {
                                        originalLastModified = parsedTime;
                                    }
                                    else
                                    {
                                        originalLastModified = obj.LastModified.ToUniversalTime(); // 回退到S3对象时间
                                    }
                                }
                                else
                                {
                                    originalLastModified = obj.LastModified.ToUniversalTime(); // 使用S3对象时间
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning($"Failed to get metadata for {obj.Key}: {ex.Message}");
                                // 使用S3对象时间作为回退
                                originalLastModified = obj.LastModified.ToUniversalTime();
                            }

                            s3Files.Add(new S3FileInfo
                            {
                                Key = obj.Key,
                                Size = obj.Size,
                                LastModified = originalLastModified,
                                Metadata = metadata
                            });
                        }

                        // Copying NextContinuationToken into the same request object selects the
                        // next page; a null or empty token ends the loop.
                        listRequest.ContinuationToken = response.NextContinuationToken;
                    } while (!string.IsNullOrEmpty(listRequest.ContinuationToken));
                }
                else
                {
                    // Thrown inside the try so the catch below logs it before rethrowing.
                    throw new InvalidOperationException("S3 client not available");
                }
            }
            catch (Exception ex)
            {
                // Listing failures are rethrown, so the calling sync method fails as a whole.
                _logger.LogError(ex, "Error getting S3 files");
                throw;
            }

            return s3Files;
        }

        /// <summary>
        /// 获取所有本地文件
        /// </summary>
        private async Task<List<string>> GetAllLocalFilesAsync()
        {
            // Runs synchronously despite being async. A missing folder gives an empty list, which
            // makes uploads plan nothing.
            var localFiles = new List<string>();

            try
            {
                if (Directory.Exists(_localPath))
                {
                    // Every file in every subfolder is taken, then temporary and system names are
                    // removed. These filters apply only to the local scan, so S3 keys with such
                    // names are still considered for download.
                    localFiles = Directory.GetFiles(_localPath, "*.*", SearchOption.AllDirectories)
                        .Where(file => !IsTemporaryFile(file))
                        .Where(file => !IsSystemFile(file))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting local files");
                throw;
            }

            return localFiles;
        }

        /// <summary>
        /// 判断是否应该下载文件
        /// </summary>
        private bool ShouldDownloadFile(S3FileInfo s3File, string localFilePath, bool forceSync)
        {
            // Filters run in a fixed order (size, image type, local existence, timestamps), and
            // the first failing one decides. forceSync and _ignoreTimestamp reach only the
            // timestamp step, so they never bring back an oversized or non-image file.
            LogDebug($"🔍 Evaluating S3 file: {s3File.Key}");
            LogDebug($"  📊 S3 size: {s3File.Size} bytes, LastModified: {s3File.LastModified:yyyy-MM-dd HH:mm:ss} UTC");
            LogDebug($"  📁 Local path: {localFilePath}");
            // Unlike the lines above, this line and the later existence and skip logs go to
            // _logger directly, so they appear even without the debug service.
            _logger.LogInformation($"  ⚡ Force sync: {forceSync}");

            // 检查文件大小限制
            if (!_ignoreSize && _maxFileSize > 0 && s3File.Size > _maxFileSize * 1024L * 1024)
            {
                // The logged size uses integer division. With limit 10 the cutoff is 10,485,760
                // bytes, so a 10.5 MB file is skipped but reported as 10MB against a 10MB limit.
                _logger.LogInformation($"  ❌ SKIP: File size {s3File.Size / (1024 * 1024)}MB exceeds limit {_maxFileSize}MB");
                return false;
            }

            // 检查图片文件限制
            if (_imageOnly && !IsImageFile(s3File))
            {
                _logger.LogInformation($"  ❌ SKIP: Non-image file (image-only mode enabled)");
                return false;
            }

            // 检查本地文件是否存在
            if (File.Exists(localFilePath))
            {
                var localFileInfo = new System.IO.FileInfo(localFilePath);
                _logger.LogInformation($"  📄 Local file exists: {localFileInfo.Length} bytes");
                _logger.LogInformation($"  🕐 Local file times: UTC={localFileInfo.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss}, Local={localFileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
                _logger.LogInformation($"  🕐 S3 file time: {s3File.LastModified:yyyy-MM-dd HH:mm:ss} UTC");

                // 判断是否需要下载（S3文件更新则直接下载）
                if (!TimestampComparator.ShouldDownload(s3File.LastModified, localFileInfo.LastWriteTimeUtc, forceSync, _ignoreTimestamp))
                {
                    // Once the comparator says no, IsEqual only chooses which skip reason is
                    // logged; both branches return false.
                    if (TimestampComparator.IsEqual(s3File.LastModified, localFileInfo.LastWriteTimeUtc))
                    {
                        _logger.LogInformation($"  ❌ SKIP: Equal timestamps (timestamps within {TimestampComparator.GetPrecisionTolerance().TotalSeconds} second tolerance)");
                    }
                    else
                    {
                        _logger.LogInformation($"  ❌ SKIP: Local file is newer or same age (Local UTC: {localFileInfo.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss} >= S3 UTC: {s3File.LastModified:yyyy-MM-dd HH:mm:ss})");
                    }
                    return false;
                }

                LogDebug($"  ✅ DOWNLOAD: S3 file is newer (S3 UTC: {s3File.LastModified:yyyy-MM-dd HH:mm:ss} > Local UTC: {localFileInfo.LastWriteTimeUtc:yyyy-MM-dd HH:mm:ss})");
            }
            else
            {
                // A missing local file is downloaded without any timestamp check.
                LogDebug($"  ✅ DOWNLOAD: Local file does not exist");
            }

            return true;
        }

        /// <summary>
        /// 判断是否应该上传文件
        /// </summary>
        private bool ShouldUploadFile(string localFilePath, string s3Key, List<S3FileInfo> s3Files, bool forceSync)
        {
            // Same filter order as the download check, but on the local file. The image test here
            // looks only at the extension, since a local file has no stored metadata.
            var localFileInfo = new System.IO.FileInfo(localFilePath);

            // 检查文件大小限制
            if (!_ignoreSize && _maxFileSize > 0 && localFileInfo.Length > _maxFileSize * 1024L * 1024)
                return false;

            // 检查图片文件限制
            if (_imageOnly && !IsImageFile(localFilePath))
                return false;

            // 查找对应的 S3 文件
            var existingS3File = s3Files.FirstOrDefault(f => f.Key == s3Key);

            // A linear search runs for each local file, so planning costs the local count times
            // the S3 count in comparisons. The key must match exactly, including case, and a key
            // absent from the listing is uploaded once the filters pass.
            if (existingS3File != null)
            {
                // 判断是否需要上传（基于时间戳）
                if (!TimestampComparator.ShouldUpload(localFileInfo.LastWriteTimeUtc, existingS3File.LastModified, forceSync, _ignoreTimestamp))
                {
                    return false; // S3文件更新或相同，不需要上传
                }
            }

            // 文件不存在或本地文件更新，需要上传
            return true;
        }

        /// <summary>
        /// 获取 S3 文件对应的本地路径
        /// </summary>
        private string GetLocalFilePath(string s3Key)
        {
            // When the key does not start with the prefix, the whole key is used as the relative
            // path.
            string relativePath = s3Key;
            
            // 移除前缀
            if (!string.IsNullOrEmpty(_removePrefix) && PathNormalizer.StartsWith(s3Key, _removePrefix))
            {
                relativePath = PathNormalizer.RemovePrefix(s3Key, _removePrefix);
                LogDebug($"  🔄 Path mapping: S3 key '{s3Key}' -> normalized '{relativePath}' (removed prefix '{_removePrefix}')");
            }
            else
            {
                LogDebug($"  🔄 Path mapping: S3 key '{s3Key}' -> normalized '{relativePath}' (no prefix removal)");
            }

            // S3使用正斜杠，本地文件系统需要转换为平台特定的分隔符
            relativePath = PathNormalizer.ConvertPathFormat(relativePath, false);

            // CombineWithinBase also receives the original key. An InvalidOperationException
            // raised anywhere in this mapping is what the scanning download loop treats as a skip.
            var localPath = PathUtils.CombineWithinBase(_localPath, relativePath, s3Key);
            // Logged at Information level for every key evaluated, so each listed object adds a
            // line here.
            _logger.LogInformation($"  📂 Final local path: {localPath}");

            return localPath;
        }

        /// <summary>
        /// 获取本地文件对应的 S3 key
        /// </summary>
        private string GetS3Key(string localFilePath)
        {
            // Key building, including how _removePrefix is applied, is left to PathUtils.ToS3Path.
            // The result must equal the listed key exactly for ShouldUploadFile to find an
            // existing object.
            return PathUtils.ToS3Path(localFilePath, _localPath, _removePrefix);
        }

        /// <summary>
        /// 判断是否为图片文件
        /// </summary>
        private bool IsImageFile(string filePath)
        {
            // Lowercasing makes .JPG match .jpg. Only the last extension counts, so photo.jpg.bak
            // is not an image, and a name with no extension gives an empty string that matches
            // nothing.
            var extension = Path.GetExtension(filePath).ToLower();
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };
            return imageExtensions.Contains(extension);
        }

        /// <summary>
        /// 判断 S3 文件是否为图片文件
        /// </summary>
        private bool IsImageFile(S3FileInfo s3File)
        {
            // 从文件扩展名判断
            var extension = Path.GetExtension(s3File.Key).ToLower();
            // The extension is tried first and wins. Metadata is consulted only when the extension
            // is not in the list, for example a key with no extension whose stored content type
            // begins with image/.
            var imageExtensions = new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" };

            if (imageExtensions.Contains(extension))
            {
                return true;
            }

            // 从元数据判断 Content-Type
            if (s3File.Metadata != null)
            {
                // Both checks lowercase the value first, so IMAGE/PNG also passes.
                if (s3File.Metadata.ContainsKey("Content-Type") && s3File.Metadata["Content-Type"].ToLower().StartsWith("image/"))
                {
                    return true;
                }

                if (s3File.Metadata.ContainsKey("x-amz-meta-content-type") && s3File.Metadata["x-amz-meta-content-type"].ToLower().StartsWith("image/"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 判断是否为临时文件
        /// </summary>
        private bool IsTemporaryFile(string filePath)
        {
            // Catches names beginning with ~ such as ~$doc.docx, names beginning or ending with
            // .tmp, and names containing ~RF. The extension tests add case-insensitive forms, so
            // report.TMP is caught even though EndsWith(".tmp") is case-sensitive.
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(filePath);

            return fileName.StartsWith("~") ||
                   fileName.StartsWith(".tmp") ||
                   fileName.EndsWith(".tmp") ||
                   fileName.EndsWith(".temp") ||
                   fileName.Contains("~RF") ||
                   extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase) ||
                   extension.Equals(".temp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 判断是否为系统文件
        /// </summary>
        private bool IsSystemFile(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            var extension = Path.GetExtension(filePath);

            // Any name starting with a dot is excluded, so .hidden and similar files never upload;
            // .log and .lock files are excluded by extension in any letter case.
            return fileName.StartsWith(".") || // Unix 系统文件
                   fileName.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || // Windows 缩略图
                   fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || // Windows Desktop 文件夹配置
                   extension.Equals(".log", StringComparison.OrdinalIgnoreCase) || // 日志文件
                   extension.Equals(".lock", StringComparison.OrdinalIgnoreCase); // 锁文件
        }



        /// <summary>
        /// 执行安全的S3到本地同步 - 使用预先计算的文件列表
        /// </summary>
        /// <param name="filesToDownload">预先计算好的需要下载的文件列表（包含S3Key和LocalPath）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progressCallback">进度回调：totalFiles, filesReceived</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncS3ToLocalFromListAsync(List<FileToSync> filesToDownload, CancellationToken cancellationToken = default, Action<int, int>? progressCallback = null, Func<string, string, Task>? onFileDownloaded = null)
        {
            // Unlike SyncS3ToLocalAsync, no size, image or timestamp filter runs here; the list is
            // taken as given apart from an existence check per key.
            _logger.LogInformation($"Starting optimized S3-to-Local sync with {filesToDownload.Count} pre-calculated files");

            // FilesToProcess is fixed at the list length up front, so skipped and failed entries
            // still count toward it.
            var result = new SafeSyncResult
            {
                Direction = SyncDirection.S3ToLocal,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true,
                FilesToProcess = filesToDownload.Count
            };

            try
            {
                _logger.LogInformation($"Processing {filesToDownload.Count} files for download...");

                var processedCount = 0;

                // 只下载文件，绝不删除本地任何文件
                foreach (var fileToSync in filesToDownload)
                {
                    // Cancellation is checked between files, as in the scanning methods. Because
                    // processedCount is copied into the result only after the loop, a cancelled
                    // run leaves FilesProcessed at its initial value.
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // 检查S3文件是否仍然存在（防止在预筛选期间文件被删除）
                        var s3FileResult = await _s3Service.CheckFileAsync(fileToSync.S3Key);
                        // One extra existence request is made per file. A key deleted since
                        // planning becomes an Errors entry, so the final message counts it among
                        // the skipped files.
                        if (!s3FileResult.Exists)
                        {
                            _logger.LogWarning($"S3 file no longer exists, skipping: {fileToSync.S3Key}");
                            result.Errors.Add($"S3 file no longer exists: {fileToSync.S3Key}");
                            // continue bypasses the progress callback, so the reported count stops
                            // short of the total whenever entries are missing.
                            continue;
                        }

                        // 根据S3 key计算本地路径
                        var localFilePath = GetLocalFilePath(fileToSync.S3Key);

                        // 确保目标目录存在
                        var directoryPath = Path.GetDirectoryName(localFilePath);
                        // The target computed just above ignores the entry's LocalPath and is
                        // rebuilt from the key with the current _removePrefix and _localPath. A
                        // mapping exception lands in the per-file catch as an error.
                        if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                        {
                            // Parent folders are created first, so the download finds its folder
                            // in place for nested keys.
                            Directory.CreateDirectory(directoryPath);
                        }

                        // 下载到本地路径
                        await _s3Service.DownloadFileAsync(fileToSync.S3Key, localFilePath);

                        processedCount++;

                        // 通知文件下载完成
                        if (onFileDownloaded != null)
                        {
                            try
                            {
                                await onFileDownloaded(localFilePath, fileToSync.S3Key);
                            }
                            catch (Exception ex)
                            {
                                // Callback failures are only logged, and the file stays counted as
                                // downloaded.
                                _logger.LogWarning(ex, $"Failed to notify about download: {fileToSync.S3Key}");
                            }
                        }

                        // 进度回调 - 报告实际下载完成的文件数量
                        progressCallback?.Invoke(filesToDownload.Count, processedCount);

                        // Uses the ILogger extension directly, so this line follows the logger's
                        // own level filter rather than DebugLoggingService.
                        _logger.LogDebug($"Downloaded: {fileToSync.S3Key} -> {localFilePath}");
                    }
                    catch (Exception ex)
                    {
                        // Download and mapping failures are recorded and the loop continues;
                        // progress is not advanced for them.
                        _logger.LogError(ex, $"Failed to download {fileToSync.S3Key}");
                        result.Errors.Add($"Failed to download {fileToSync.S3Key}: {ex.Message}");
                    }
                }

                result.FilesProcessed = processedCount;
                // True even if every entry failed. For example, 4 entries with 1 missing key and 1
                // failed download give FilesProcessed 2 and the suffix "(2 files skipped due to
                // errors)".
                result.Success = true;
                result.Message = $"S3-to-Local sync completed: {processedCount} files downloaded";
                
                // 添加跳过文件统计信息
                if (result.Errors.Count > 0)
                {
                    result.Message += $" ({result.Errors.Count} files skipped due to errors)";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during optimized S3-to-Local sync");
                result.Success = false;
                result.Message = $"S3-to-Local sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 执行安全的本地到S3同步 - 使用预先计算的文件列表
        /// </summary>
        /// <param name="filesToUpload">预先计算好的需要上传的文件列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progressCallback">进度回调：totalFiles, filesProcessed</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncLocalToS3FromListAsync(List<FileToSync> filesToUpload, CancellationToken cancellationToken = default, Action<int, int>? progressCallback = null)
        {
            // Upload counterpart of the list-driven download: no filters run, each entry's S3Key
            // and LocalPath are used unchanged, and the only recheck is that the local file still
            // exists.
            _logger.LogInformation($"Starting optimized Local-to-S3 sync with {filesToUpload.Count} pre-calculated files");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.LocalToS3,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true,
                FilesToProcess = filesToUpload.Count
            };

            try
            {
                _logger.LogInformation($"Processing {filesToUpload.Count} files for upload...");

                var processedCount = 0;

                // 只上传文件，使用预先计算的路径，绝不删除S3任何文件
                foreach (var fileToSync in filesToUpload)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        // 检查本地文件是否仍然存在（防止在预筛选期间文件被删除）
                        if (!File.Exists(fileToSync.LocalPath))
                        {
                            // A vanished file is logged, added to Errors and skipped without a
                            // progress report.
                            _logger.LogWarning($"Local file no longer exists, skipping: {fileToSync.LocalPath}");
                            result.Errors.Add($"Local file no longer exists: {fileToSync.LocalPath}");
                            continue;
                        }

                        // 使用预计算的路径直接上传
                        await _s3Service.PutObjectAsync(fileToSync.LocalPath, fileToSync.S3Key);

                        processedCount++;

                        // 进度回调 - 报告实际上传完成的文件数量
                        progressCallback?.Invoke(filesToUpload.Count, processedCount);

                        _logger.LogDebug($"Uploaded: {fileToSync.LocalPath} -> {fileToSync.S3Key}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Failed to upload {fileToSync.LocalPath}");
                        result.Errors.Add($"Failed to upload {fileToSync.LocalPath}: {ex.Message}");
                    }
                }

                // Assigned only after the loop, so a cancelled run reports FilesProcessed at its
                // initial value even if some uploads finished.
                result.FilesProcessed = processedCount;
                result.Success = true;
                result.Message = $"Local-to-S3 sync completed: {processedCount} files uploaded";
                
                // 添加跳过文件统计信息
                if (result.Errors.Count > 0)
                {
                    result.Message += $" ({result.Errors.Count} files skipped due to errors)";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during optimized Local-to-S3 sync");
                result.Success = false;
                result.Message = $"Local-to-S3 sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// 执行安全的双向同步 - 使用预先计算的文件列表，避免重复计算
        /// </summary>
        /// <param name="filesToDownload">预先计算好的需要从S3下载的文件列表</param>
        /// <param name="filesToUpload">预先计算好的需要上传到S3的文件列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="uploadProgressCallback">上传进度回调：totalFiles, filesProcessed</param>
        /// <param name="downloadProgressCallback">下载进度回调：totalFiles, filesReceived</param>
        /// <returns>同步结果</returns>
        public async Task<SafeSyncResult> SyncBidirectionalFromListsAsync(
            List<FileToSync> filesToDownload,
            List<FileToSync> filesToUpload,
            CancellationToken cancellationToken = default,
            Action<int, int>? uploadProgressCallback = null,
            Action<int, int>? downloadProgressCallback = null,
            Func<string, string, Task>? onFileDownloaded = null)
        {
            // Unlike the scanning bidirectional overloads, the total is set from the two list
            // lengths before any work starts, and only the download side receives
            // onFileDownloaded.
            _logger.LogInformation($"Starting optimized bidirectional sync with {filesToDownload.Count} downloads and {filesToUpload.Count} uploads");

            var result = new SafeSyncResult
            {
                Direction = SyncDirection.Bidirectional,
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true,
                FilesToProcess = filesToDownload.Count + filesToUpload.Count
            };

            try
            {
                // 使用预先计算的文件列表执行双向同步
                var downloadTask = SyncS3ToLocalFromListAsync(filesToDownload, cancellationToken, downloadProgressCallback, onFileDownloaded);
                // Both tasks are started before either is awaited, so downloads and uploads
                // interleave, each with its own progress callback.
                var uploadTask = SyncLocalToS3FromListAsync(filesToUpload, cancellationToken, uploadProgressCallback);

                // 等待两个任务都完成
                var downloadResult = await downloadTask;
                var uploadResult = await uploadTask;

                // 汇总结果
                result.FilesProcessed = downloadResult.FilesProcessed + uploadResult.FilesProcessed;
                result.Errors.AddRange(downloadResult.Errors);
                result.Errors.AddRange(uploadResult.Errors);
                // Success needs both sides. Because the children turn cancellation into a failed
                // result, cancelling makes this false, while FilesProcessed sums whatever each
                // side assigned.
                result.Success = downloadResult.Success && uploadResult.Success;
                result.Message = $"Bidirectional sync completed: {result.FilesProcessed} files processed";
                
                // 添加跳过文件统计信息
                if (result.Errors.Count > 0)
                {
                    // The suffix counts errors from both sides together, including entries skipped
                    // because their source no longer existed.
                    result.Message += $" ({result.Errors.Count} files skipped due to errors)";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during optimized bidirectional sync");
                result.Success = false;
                result.Message = $"Bidirectional sync failed: {ex.Message}";
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }

            return result;
        }
    }
}
