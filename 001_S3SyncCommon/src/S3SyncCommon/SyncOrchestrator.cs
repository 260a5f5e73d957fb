/*
 * Runs additive file synchronisation between a local sync folder and an S3 bucket in three
 * directions, and can estimate the work beforehand without transferring anything. Each Perform
 * method builds a SafeManualSync from the per-call filters. It then either hands the whole job to
 * that object or, when a single path is selected, lists, filters and transfers the files itself
 * through IS3Service. Listings use the raw IAmazonS3 client, read from the service by reflection,
 * and S3 keys and local paths are mapped to each other through _removePrefix, _prefix and
 * PathUtils. The Perform methods report failures in the returned result, while CalculateSyncAsync
 * logs them and rethrows.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO;

namespace S3SyncCommon
{
    /// <summary>
    /// High-level orchestrator for all sync operations.
    /// Handles operation selection, file counting, and result formatting.
    /// </summary>
    public class SyncOrchestrator
    {
        private readonly ILogger<SyncOrchestrator> _logger;
        /// <summary>
        /// Source of a fresh SafeManualSync logger on every Perform call.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// Performs downloads and uploads. GetS3FilesAsync and GetS3FilesForSelectedLocalFilesAsync
        /// also read its private _s3Client field by reflection, so listings only work when the
        /// concrete service has an IAmazonS3 field with that exact name.
        /// </summary>
        private readonly IS3Service _s3Service;
        /// <summary>
        /// Root directory for all local paths: S3 keys are mapped to paths under it, and
        /// whole-folder listings scan it recursively.
        /// </summary>
        private readonly string _syncFolder;
        /// <summary>
        /// Used only in direct client calls for metadata and listing; transfers through _s3Service
        /// take keys alone.
        /// </summary>
        private readonly string _bucketName;
        /// <summary>
        /// Key prefix for S3 listings. The whole-bucket listing starts from it, and a folder
        /// selection becomes this prefix plus the folder's relative path plus a slash.
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// Stripped, ignoring case, from S3 keys when local paths are built, and passed to
        /// PathUtils when keys are built from local paths.
        /// </summary>
        private readonly string _removePrefix;
        /// <summary>
        /// Size limit in megabytes, since every byte check multiplies it by 1024 * 1024; the checks
        /// require it to be above zero, so zero or less disables the limit.
        /// </summary>
        private readonly int _maxFileSize;
        /// <summary>
        /// Image-only flag from construction. Only the local listing for a selected cloud item
        /// reads it; the other paths use the per-call includeNonImageFiles choice.
        /// </summary>
        private readonly bool _imageOnly;
        /// <summary>
        /// When true, ShouldDownloadFile and ShouldUploadFile skip the size limit; it is also
        /// forwarded to every SafeManualSync.
        /// </summary>
        private readonly bool _ignoreSize;
        /// <summary>
        /// Forwarded to TimestampComparator for files that exist on both sides, and to every
        /// SafeManualSync.
        /// </summary>
        private readonly bool _ignoreTimestamp;
        /// <summary>
        /// Optional. When set, each file downloaded for a selected cloud item is also copied here,
        /// and a failed copy is only logged.
        /// </summary>
        private readonly NetworkFolderSynchronizer? _networkSync;
        
        /// <summary>
        /// Stores the settings without checking them; nothing is loaded or contacted until a
        /// Perform or Calculate method runs. The trailing flags default to false, and a null
        /// networkSync turns network copying off.
        /// </summary>
        public SyncOrchestrator(
            ILogger<SyncOrchestrator> logger,
            ILoggerFactory loggerFactory,
            IS3Service s3Service,
            string syncFolder,
            string bucketName,
            string prefix,
            string removePrefix,
            int maxFileSize,
            bool imageOnly,
            bool ignoreSize = false,
            bool ignoreTimestamp = false,
            NetworkFolderSynchronizer? networkSync = null)
        {
            _logger = logger;
            _loggerFactory = loggerFactory;
            _s3Service = s3Service;
            _syncFolder = syncFolder;
            _bucketName = bucketName;
            _prefix = prefix;
            _removePrefix = removePrefix;
            _maxFileSize = maxFileSize;
            _imageOnly = imageOnly;
            _ignoreSize = ignoreSize;
            _ignoreTimestamp = ignoreTimestamp;
            _networkSync = networkSync;
        }
        
        /// <summary>
        /// Performs S3-to-Local sync (additive only)
        /// </summary>
        /// <param name="forceSync">Force sync even if timestamps are newer</param>
        /// <param name="includeLargeFiles">Include files larger than the configured maximum size</param>
        /// <param name="includeNonImageFiles">Include non-image files</param>
        /// <param name="selectedS3Path">Optional: selected S3 path to sync</param>
        /// <param name="selectedLocalPath">Optional: selected local path to sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="progressCallback">Progress callback (total, completed)</param>
        /// <returns>Sync result</returns>
        public async Task<SyncResult> PerformS3ToLocalSyncAsync(
            bool forceSync,
            bool includeLargeFiles,
            bool includeNonImageFiles,
            string? selectedS3Path = null,
            string? selectedLocalPath = null,
            CancellationToken cancellationToken = default,
            Action<int, int>? progressCallback = null)
        {
            _logger.LogInformation("Starting S3-to-Local sync (additive only)");
            
            // Created before the try block so the finally block can stamp EndTime and a result is
            // returned on every path, cancellation included.
            var result = new SyncResult 
            { 
                Direction = SyncDirection.S3ToLocal, 
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true // Default to true
            };
            
            try
            {
                // Create a SafeManualSync instance to use proven sync logic
                var effectiveMaxFileSize = includeLargeFiles ? 0 : _maxFileSize;
                // A zero limit means no limit in every size check, so including large files is
                // expressed by passing 0. For example, includeLargeFiles false with _maxFileSize
                // 50 keeps the 50 MB cap.
                var effectiveImageOnly = !includeNonImageFiles;
                
                // A new instance per call carries the effective filters. The whole-folder branch
                // delegates to it, while the selected-path helpers receive it as an argument and
                // transfer files through _s3Service directly.
                var safeSync = new SafeManualSync(
                    _loggerFactory.CreateLogger<SafeManualSync>(),
                    _s3Service,
                    _syncFolder,
                    _removePrefix,
                    effectiveMaxFileSize,
                    effectiveImageOnly,
                    _ignoreSize,
                    _ignoreTimestamp);
                
                // Handle selected files/folders
                SafeSyncResult safeResult;
                // Only selectedS3Path decides the branch in this direction; a null or empty path
                // means everything under the configured prefix.
                if (!string.IsNullOrEmpty(selectedS3Path))
                {
                    // User selected specific S3 path - sync only that path
                    safeResult = await SyncSelectedCloudItemAsync(safeSync, selectedS3Path, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                }
                else
                {
                    // User selected entire bucket/prefix - sync everything
                    safeResult = await safeSync.SyncS3ToLocalAsync(forceSync, cancellationToken, progressCallback);
                }
                
                // Convert SafeSyncResult to SyncResult
                result.Success = safeResult.Success;
                result.Message = safeResult.Message;
                result.FilesProcessed = safeResult.FilesProcessed;
                result.Errors = safeResult.Errors;
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException from SafeManualSync, or from the helpers whose
                // exception filters let it through, lands here. Only Success and Message are set,
                // and no error entry is added.
                _logger.LogInformation("S3-to-Local sync was cancelled");
                result.Success = false;
                result.Message = "Sync was cancelled by user";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during S3-to-Local sync");
                result.Success = false;
                // The exception text goes into both Message and Errors, so a caller checking
                // either one sees the cause.
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                // Runs after either catch as well, so the span from StartTime to EndTime covers
                // failed and cancelled runs too.
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Performs Local-to-S3 sync (additive only)
        /// </summary>
        /// <param name="forceSync">Force sync even if timestamps are newer</param>
        /// <param name="includeLargeFiles">Include files larger than the configured maximum size</param>
        /// <param name="includeNonImageFiles">Include non-image files</param>
        /// <param name="selectedS3Path">Optional: selected S3 path to sync</param>
        /// <param name="selectedLocalPath">Optional: selected local path to sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="progressCallback">Progress callback (total, completed)</param>
        /// <returns>Sync result</returns>
        public async Task<SyncResult> PerformLocalToS3SyncAsync(
            bool forceSync,
            bool includeLargeFiles,
            bool includeNonImageFiles,
            string? selectedS3Path = null,
            string? selectedLocalPath = null,
            CancellationToken cancellationToken = default,
            Action<int, int>? progressCallback = null)
        {
            // Mirrors PerformS3ToLocalSyncAsync for uploads, with the same filters, result shape
            // and error handling.
            _logger.LogInformation("Starting Local-to-S3 sync (additive only)");
            
            var result = new SyncResult 
            { 
                Direction = SyncDirection.LocalToS3, 
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true // Default to true
            };
            
            try
            {
                // Create a SafeManualSync instance to use proven sync logic
                var effectiveMaxFileSize = includeLargeFiles ? 0 : _maxFileSize;
                var effectiveImageOnly = !includeNonImageFiles;
                
                var safeSync = new SafeManualSync(
                    _loggerFactory.CreateLogger<SafeManualSync>(),
                    _s3Service,
                    _syncFolder,
                    _removePrefix,
                    effectiveMaxFileSize,
                    effectiveImageOnly,
                    _ignoreSize,
                    _ignoreTimestamp);
                
                // Handle selected files/folders
                SafeSyncResult safeResult;
                // Only selectedLocalPath decides the branch here; selectedS3Path is not consulted
                // in this direction.
                if (!string.IsNullOrEmpty(selectedLocalPath))
                {
                    // User selected specific local path - sync only that path
                    safeResult = await SyncSelectedLocalItemAsync(safeSync, selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                }
                else
                {
                    // User selected entire local folder - sync everything
                    safeResult = await safeSync.SyncLocalToS3Async(forceSync, cancellationToken, progressCallback);
                }
                
                // Convert SafeSyncResult to SyncResult
                result.Success = safeResult.Success;
                result.Message = safeResult.Message;
                result.FilesProcessed = safeResult.FilesProcessed;
                result.Errors = safeResult.Errors;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Local-to-S3 sync was cancelled");
                result.Success = false;
                result.Message = "Sync was cancelled by user";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Local-to-S3 sync");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Performs Bidirectional sync (additive only)
        /// </summary>
        /// <param name="forceSync">Force sync even if timestamps are newer</param>
        /// <param name="includeLargeFiles">Include files larger than the configured maximum size</param>
        /// <param name="includeNonImageFiles">Include non-image files</param>
        /// <param name="selectedS3Path">Optional: selected S3 path to sync</param>
        /// <param name="selectedLocalPath">Optional: selected local path to sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="progressCallback">Progress callback (total, completed)</param>
        /// <returns>Sync result</returns>
        public async Task<SyncResult> PerformBidirectionalSyncAsync(
            bool forceSync,
            bool includeLargeFiles,
            bool includeNonImageFiles,
            string? selectedS3Path = null,
            string? selectedLocalPath = null,
            CancellationToken cancellationToken = default,
            Action<int, int>? progressCallback = null)
        {
            // Same structure as the one-way methods, but either selection can drive it.
            _logger.LogInformation("Starting Bidirectional sync (additive only)");
            
            var result = new SyncResult 
            { 
                Direction = SyncDirection.Bidirectional, 
                StartTime = DateTime.UtcNow,
                IsAdditiveOnly = true // Default to true
            };
            
            try
            {
                // Create a SafeManualSync instance to use proven sync logic
                var effectiveMaxFileSize = includeLargeFiles ? 0 : _maxFileSize;
                var effectiveImageOnly = !includeNonImageFiles;
                
                var safeSync = new SafeManualSync(
                    _loggerFactory.CreateLogger<SafeManualSync>(),
                    _s3Service,
                    _syncFolder,
                    _removePrefix,
                    effectiveMaxFileSize,
                    effectiveImageOnly,
                    _ignoreSize,
                    _ignoreTimestamp);
                
                // Handle selected files/folders
                SafeSyncResult safeResult;
                // A cloud selection wins when both paths are given. Each selection helper runs
                // both directions one after the other on the same selection. The whole-folder
                // branch passes the single progress callback for both progress parameters of
                // SyncBidirectionalAsync.
                if (!string.IsNullOrEmpty(selectedS3Path))
                {
                    // User selected specific S3 path - sync selected cloud item + corresponding local path
                    safeResult = await PerformBidirectionalSyncForCloudSelection(safeSync, selectedS3Path, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                }
                else if (!string.IsNullOrEmpty(selectedLocalPath))
                {
                    // User selected specific local path - sync selected local item + corresponding cloud path
                    safeResult = await PerformBidirectionalSyncForLocalSelection(safeSync, selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                }
                else
                {
                    // User selected entire bucket/prefix - sync everything
                    safeResult = await safeSync.SyncBidirectionalAsync(forceSync, cancellationToken, progressCallback, progressCallback);
                }
                
                // Convert SafeSyncResult to SyncResult
                result.Success = safeResult.Success;
                result.Message = safeResult.Message;
                result.FilesProcessed = safeResult.FilesProcessed;
                result.Errors = safeResult.Errors;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Bidirectional sync was cancelled");
                result.Success = false;
                result.Message = "Sync was cancelled by user";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Bidirectional sync");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Calculates sync operations without actually performing them
        /// </summary>
        /// <param name="direction">Sync direction</param>
        /// <param name="forceSync">Force sync even if timestamps are newer</param>
        /// <param name="includeLargeFiles">Include files larger than the configured maximum size</param>
        /// <param name="includeNonImageFiles">Include non-image files</param>
        /// <param name="selectedS3Path">Optional: selected S3 path to sync</param>
        /// <param name="selectedLocalPath">Optional: selected local path to sync</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Sync calculation result</returns>
        public async Task<SyncCalculation> CalculateSyncAsync(
            SyncDirection direction,
            bool forceSync,
            bool includeLargeFiles,
            bool includeNonImageFiles,
            string? selectedS3Path = null,
            string? selectedLocalPath = null,
            CancellationToken cancellationToken = default)
        {
            // Counts, per direction, the files that the ShouldDownloadFile and ShouldUploadFile
            // tests accept, together with their size, without transferring anything.
            _logger.LogInformation($"Calculating {direction} sync operations");
            
            var calculation = new SyncCalculation();
            
            try
            {
                // The effective filters are derived exactly as in the Perform methods, so an
                // estimate and a run with the same flags use the same limits.
                var effectiveMaxFileSize = includeLargeFiles ? 0 : _maxFileSize;
                var effectiveImageOnly = !includeNonImageFiles;
                
                // A direction outside the three handled cases leaves the calculation at its
                // defaults.
                switch (direction)
                {
                    case SyncDirection.S3ToLocal:
                        var s3ToLocalCounts = await GetS3ToLocalFileCountsAsync(
                            selectedS3Path, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken);
                        
                        // A one-way calculation fills only its own direction's fields; the upload
                        // fields keep their defaults here.
                        calculation.FilesToDownload = s3ToLocalCounts.FilesToDownload;
                        calculation.DownloadSizeMB = s3ToLocalCounts.TotalSizeMB;
                        calculation.SkippedLargeFiles = s3ToLocalCounts.SkippedLargeFiles;
                        calculation.SkippedNonImageFiles = s3ToLocalCounts.SkippedNonImageFiles;
                        break;
                        
                    case SyncDirection.LocalToS3:
                        var localToS3Counts = await GetLocalToS3FileCountsAsync(
                            selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken);
                        
                        calculation.FilesToUpload = localToS3Counts.FilesToUpload;
                        calculation.UploadSizeMB = localToS3Counts.TotalSizeMB;
                        calculation.SkippedLargeFiles = localToS3Counts.SkippedLargeFiles;
                        calculation.SkippedNonImageFiles = localToS3Counts.SkippedNonImageFiles;
                        break;
                        
                    case SyncDirection.Bidirectional:
                        // The download count uses selectedS3Path and the upload count uses
                        // selectedLocalPath. With only one selection given, the other direction
                        // counts its whole side: the full prefix or the full sync folder.
                        var bidirectionalCounts = await GetBidirectionalFileCountsAsync(
                            selectedS3Path, selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken);
                        
                        calculation.FilesToDownload = bidirectionalCounts.FilesToDownload;
                        calculation.FilesToUpload = bidirectionalCounts.FilesToUpload;
                        calculation.DownloadSizeMB = bidirectionalCounts.DownloadSizeMB;
                        calculation.UploadSizeMB = bidirectionalCounts.UploadSizeMB;
                        calculation.SkippedLargeFiles = bidirectionalCounts.SkippedLargeFiles;
                        calculation.SkippedNonImageFiles = bidirectionalCounts.SkippedNonImageFiles;
                        break;
                }
                
                // The totals are read back from the filled calculation only for this log line.
                _logger.LogInformation($"Calculation complete: {calculation.TotalFilesToProcess} files, {calculation.TotalSizeMB:F1} MB");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during sync calculation");
                // Unlike the Perform methods, any failure here, cancellation included, reaches the
                // caller after being logged.
                throw;
            }
            
            return calculation;
        }
        
        // Helper methods
        
        private async Task<SafeSyncResult> SyncSelectedCloudItemAsync(SafeManualSync safeSync, string selectedS3Path, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken, Action<int, int>? progressCallback)
        {
            // Downloads the files under one selected S3 key or prefix. It lists them, maps each
            // key to a local path, keeps those ShouldDownloadFile accepts, and then downloads them
            // one at a time. A failed file adds an error and the loop continues. A listing failure
            // ends the method with a failed result, and cancellation is rethrown.
            _logger.LogInformation($"Syncing selected cloud item: {selectedS3Path}");
            
            // Direction is set to S3ToLocal even when a bidirectional helper calls this method;
            // those callers only read FilesProcessed and Errors.
            var result = new SafeSyncResult { Direction = SyncDirection.S3ToLocal, StartTime = DateTime.UtcNow, IsAdditiveOnly = true };
            
            try
            {
                // Get S3 files for the selected path
                var s3Files = await GetS3FilesAsync(selectedS3Path, cancellationToken);
                _logger.LogInformation($"Found {s3Files.Count} S3 files in selected path");
                
                // Get corresponding local files
                var localFiles = await GetLocalFilesForSelectedCloudItemAsync(selectedS3Path);
                _logger.LogInformation($"Found {localFiles.Count} corresponding local files");
                
                // Determine files to download
                var filesToDownload = new List<FileToSync>();
                foreach (var s3File in s3Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // A key whose path would fall outside the sync folder comes back null and is
                    // skipped with a warning; it counts neither as an error nor as a planned file.
                    var localPath = GetLocalPathWithinSyncFolder(s3File.Key);
                    if (localPath == null)
                        continue;
                    // The per-call size and image filters apply here, while ignoreSize and
                    // ignoreTimestamp come from construction.
                    if (ShouldDownloadFile(s3File, localPath, localFiles, forceSync, effectiveMaxFileSize, effectiveImageOnly, _ignoreSize, _ignoreTimestamp))
                    {
                        filesToDownload.Add(new FileToSync
                        {
                            S3Key = s3File.Key,
                            LocalPath = localPath,
                            Size = s3File.Size,
                            LastModified = s3File.LastModified
                        });
                    }
                }
                
                // FilesToProcess holds the planned count, while FilesProcessed counts only
                // successful downloads, so the two differ by the number of failed files.
                result.FilesToProcess = filesToDownload.Count;
                _logger.LogInformation($"Will download {filesToDownload.Count} files");
                
                // Download files
                progressCallback?.Invoke(filesToDownload.Count, 0);
                
                // Progress is reported as (total, done): once with done 0 before the loop, then
                // after every file whether it succeeded or failed. For 3 files the callback sees
                // (3,0), (3,1), (3,2), (3,3).
                for (int i = 0; i < filesToDownload.Count; i++)
                {
                    // Only this check sits outside the per-file try, so it is what stops the loop
                    // between files. An exception of any kind inside the try is recorded as that
                    // file's failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var file = filesToDownload[i];
                    try
                    {
                        // Parent folders are created first because the download writes straight to
                        // LocalPath. A null or empty directory name skips creation.
                        var directory = Path.GetDirectoryName(file.LocalPath);
                        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                        {
                            Directory.CreateDirectory(directory);
                        }
                        
                        // No cancellation token is passed, so a download already in progress runs
                        // to completion.
                        await _s3Service.DownloadFileAsync(file.S3Key, file.LocalPath);
                        result.FilesProcessed++;
                        _logger.LogInformation($"Downloaded: {file.S3Key}");
                        
                        // Copy to network folder if configured
                        if (_networkSync != null)
                        {
                            // The network copy has its own try, so a false return or an exception
                            // is only logged. The file still counts as downloaded and adds no
                            // error.
                            try
                            {
                                if (await _networkSync.CopyFileToNetwork(file.LocalPath, file.S3Key))
                                {
                                    _logger.LogDebug($"📁 COPIED TO NETWORK: {file.LocalPath} -> {file.S3Key}");
                                }
                                else
                                {
                                    _logger.LogWarning($"Failed to copy file to network: {file.LocalPath}");
                                }
                            }
                            catch (Exception networkEx)
                            {
                                _logger.LogError(networkEx, $"Error copying file to network: {file.LocalPath}");
                            }
                        }
                        
                        // Update progress
                        progressCallback?.Invoke(filesToDownload.Count, i + 1);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Failed to download: {file.S3Key}");
                        // Each error names the direction and the key, so errors merged from a
                        // bidirectional run can be told apart.
                        result.Errors.Add($"Failed to download {file.S3Key}: {ex.Message}");
                        
                        // Update progress even for failed files
                        progressCallback?.Invoke(filesToDownload.Count, i + 1);
                    }
                }
                
                // Success means there were no per-file errors. Nothing to download is also a
                // success, with the message "Downloaded 0 files".
                result.Success = result.Errors.Count == 0;
                result.Message = $"Downloaded {result.FilesProcessed} files";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Reached for listing or mapping failures before the loop. The exception filter
                // leaves OperationCanceledException to the caller, so a cancelled run never
                // produces this failure result.
                _logger.LogError(ex, "Error during selected cloud item sync");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Uploads the files of one selected local file or folder. It lists them with the image
        /// filter already applied, fetches the matching S3 objects for comparison, keeps those
        /// ShouldUploadFile accepts and uploads them one by one. Progress and failure handling
        /// match SyncSelectedCloudItemAsync, but no network copy is made.
        /// </summary>
        private async Task<SafeSyncResult> SyncSelectedLocalItemAsync(SafeManualSync safeSync, string selectedLocalPath, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken, Action<int, int>? progressCallback)
        {
            _logger.LogInformation($"Syncing selected local item: {selectedLocalPath}");
            
            var result = new SafeSyncResult { Direction = SyncDirection.LocalToS3, StartTime = DateTime.UtcNow, IsAdditiveOnly = true };
            
            try
            {
                // Get local files from selected path
                var localFiles = await GetLocalFilesFromSelectedItemAsync(selectedLocalPath, effectiveImageOnly);
                _logger.LogInformation($"Found {localFiles.Count} local files in selected path");
                
                // Get corresponding S3 files - for local selection, we need to check S3 files that match local files
                List<S3FileInfo> s3Files;
                // A file selection asks S3 for exactly the listed keys, with one metadata request
                // each, while a folder selection lists the folder's prefix. A path that is neither
                // a file nor a folder gives no local files, yet still goes through the folder
                // branch.
                if (File.Exists(selectedLocalPath))
                {
                    // If selected path is a file, check S3 for that specific file
                    s3Files = await GetS3FilesForSelectedLocalFilesAsync(localFiles, cancellationToken);
                }
                else
                {
                    // If selected path is a folder, check S3 for that folder's contents
                    s3Files = await GetS3FilesForSelectedFolderAsync(selectedLocalPath, cancellationToken);
                }
                _logger.LogInformation($"Found {s3Files.Count} corresponding S3 files");
                
                // Determine files to upload
                var filesToUpload = new List<FileToSync>();
                foreach (var localFilePath in localFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // ShouldUploadFile matches this key exactly against the fetched list, so a key
                    // missing from that list is treated as a new upload.
                    var s3Key = GetS3Key(localFilePath);
                    // ShouldUploadFile reads the file's length, so a file removed after listing
                    // throws there, and the outer catch turns the whole selection into a failed
                    // result.
                    if (ShouldUploadFile(localFilePath, s3Key, s3Files, forceSync, effectiveMaxFileSize, effectiveImageOnly, _ignoreSize, _ignoreTimestamp))
                    {
                        var fileInfo = new System.IO.FileInfo(localFilePath);
                        filesToUpload.Add(new FileToSync
                        {
                            S3Key = s3Key,
                            LocalPath = localFilePath,
                            Size = fileInfo.Length,
                            LastModified = fileInfo.LastWriteTimeUtc
                        });
                    }
                }
                
                result.FilesToProcess = filesToUpload.Count;
                _logger.LogInformation($"Will upload {filesToUpload.Count} files");
                
                // Upload files
                progressCallback?.Invoke(filesToUpload.Count, 0);
                
                // Same progress pattern as downloads: (total, 0) first, then one call per file,
                // failures included.
                for (int i = 0; i < filesToUpload.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var file = filesToUpload[i];
                    try
                    {
                        // PutObjectAsync gets the local path and the target key but no token, so
                        // cancellation is only noticed between uploads.
                        await _s3Service.PutObjectAsync(file.LocalPath, file.S3Key);
                        result.FilesProcessed++;
                        _logger.LogInformation($"Uploaded: {file.S3Key}");
                        
                        // Update progress
                        progressCallback?.Invoke(filesToUpload.Count, i + 1);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Failed to upload: {file.S3Key}");
                        result.Errors.Add($"Failed to upload {file.S3Key}: {ex.Message}");
                        
                        // Update progress even for failed files
                        progressCallback?.Invoke(filesToUpload.Count, i + 1);
                    }
                }
                
                result.Success = result.Errors.Count == 0;
                result.Message = $"Uploaded {result.FilesProcessed} files";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Error during selected local item sync");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Runs the selected-cloud download first, then uploads from the local path that the same
        /// key maps to. FilesProcessed is summed and both error lists are joined. Success is
        /// computed from the joined errors rather than from the two inner Success flags.
        /// Cancellation in the first phase escapes before the second phase starts.
        /// </summary>
        private async Task<SafeSyncResult> PerformBidirectionalSyncForCloudSelection(SafeManualSync safeSync, string selectedS3Path, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken, Action<int, int>? progressCallback)
        {
            _logger.LogInformation($"Performing bidirectional sync for cloud selection: {selectedS3Path}");
            
            var result = new SafeSyncResult { Direction = SyncDirection.Bidirectional, StartTime = DateTime.UtcNow, IsAdditiveOnly = true };
            
            try
            {
                // First, sync the selected cloud item (S3 to Local)
                var cloudResult = await SyncSelectedCloudItemAsync(safeSync, selectedS3Path, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                // Both phases share progressCallback, so the reported total restarts: 2 downloads
                // followed by 4 uploads report (2,0) to (2,2), then (4,0) to (4,4).
                result.FilesProcessed += cloudResult.FilesProcessed;
                // Errors are appended in phase order, with download errors first.
                result.Errors.AddRange(cloudResult.Errors);
                
                // Then, sync the corresponding local path (Local to S3)
                var localPath = GetLocalPath(selectedS3Path.TrimEnd('/'));
                // The trailing slash is trimmed before mapping, so a folder key such as
                // "Photos/2021/" becomes the folder path itself. An exception from GetLocalPath
                // here is not turned into a skip, so the catch reports it as a failed sync.
                var localResult = await SyncSelectedLocalItemAsync(safeSync, localPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                result.FilesProcessed += localResult.FilesProcessed;
                result.Errors.AddRange(localResult.Errors);
                
                result.Success = result.Errors.Count == 0;
                result.Message = $"Bidirectional sync completed: {result.FilesProcessed} files processed";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Error during bidirectional sync for cloud selection");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        /// <summary>
        /// Runs the local upload first, then downloads from the cloud path matching the same
        /// selection, combining the counts and errors as the cloud-selection variant does.
        /// </summary>
        private async Task<SafeSyncResult> PerformBidirectionalSyncForLocalSelection(SafeManualSync safeSync, string selectedLocalPath, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken, Action<int, int>? progressCallback)
        {
            _logger.LogInformation($"Performing bidirectional sync for local selection: {selectedLocalPath}");
            
            var result = new SafeSyncResult { Direction = SyncDirection.Bidirectional, StartTime = DateTime.UtcNow, IsAdditiveOnly = true };
            
            try
            {
                // First, sync the selected local item (Local to S3)
                var localResult = await SyncSelectedLocalItemAsync(safeSync, selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                result.FilesProcessed += localResult.FilesProcessed;
                result.Errors.AddRange(localResult.Errors);
                
                // Then, sync the corresponding cloud path (S3 to Local)
                var cloudPath = File.Exists(selectedLocalPath) 
                    ? GetS3Key(selectedLocalPath)
                    : _prefix + Path.GetRelativePath(_syncFolder, selectedLocalPath.TrimEnd(Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '/') + "/";
                // A file selection maps to its exact key, which GetS3FilesAsync fetches as a
                // single object because it has no trailing slash. A folder maps to _prefix plus
                // its relative path plus "/", which is listed as a prefix. For example, on Windows
                // with _prefix "backup/" and folder Photos\2021\ under the sync folder, the cloud
                // path is "backup/Photos/2021/".
                var cloudResult = await SyncSelectedCloudItemAsync(safeSync, cloudPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken, progressCallback);
                result.FilesProcessed += cloudResult.FilesProcessed;
                result.Errors.AddRange(cloudResult.Errors);
                
                result.Success = result.Errors.Count == 0;
                result.Message = $"Bidirectional sync completed: {result.FilesProcessed} files processed";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Error during bidirectional sync for local selection");
                result.Success = false;
                result.Message = "Sync failed: " + ex.Message;
                result.Errors.Add(ex.Message);
            }
            finally
            {
                result.EndTime = DateTime.UtcNow;
            }
            
            return result;
        }
        
        // Helper methods for file counting
        private async Task<S3ToLocalFileCounts> GetS3ToLocalFileCountsAsync(string selectedS3Path, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken)
        {
            // Tallies the files ShouldDownloadFile accepts, from the selected path or, when none
            // is given, from everything under _prefix compared against the whole sync folder.
            var counts = new S3ToLocalFileCounts();
            
            try
            {
                // Get S3 files
                var s3Files = !string.IsNullOrEmpty(selectedS3Path)
                    ? await GetS3FilesAsync(selectedS3Path, cancellationToken)
                    : await GetAllS3FilesAsync(cancellationToken);
                
                // Get local files
                var localFiles = !string.IsNullOrEmpty(selectedS3Path)
                    ? await GetLocalFilesForSelectedCloudItemAsync(selectedS3Path)
                    : await GetAllLocalFilesAsync(effectiveImageOnly);
                
                _logger.LogInformation($"Found {s3Files.Count} S3 files and {localFiles.Count} local files");
                
                // Determine files to download
                foreach (var s3File in s3Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // Keys that map outside the sync folder are skipped here as well and add to no
                    // counter.
                    var localPath = GetLocalPathWithinSyncFolder(s3File.Key);
                    if (localPath == null)
                        continue;
                    if (ShouldDownloadFile(s3File, localPath, localFiles, forceSync, effectiveMaxFileSize, effectiveImageOnly, _ignoreSize, _ignoreTimestamp))
                    {
                        counts.FilesToDownload++;
                        // Sizes are summed as decimal megabytes: a 3,145,728-byte object adds
                        // 3,145,728 / 1024 / 1024 = 3.0 MB.
                        counts.TotalSizeMB += s3File.Size / 1024m / 1024m;
                    }
                    else
                    {
                        // Track why file was skipped
                        if (effectiveMaxFileSize > 0 && s3File.Size > effectiveMaxFileSize * 1024L * 1024)
                            counts.SkippedLargeFiles++;
                        // A rejected file is tested against each filter separately. An oversized
                        // non-image file raises both counters, and a file rejected only because
                        // its local copy is current raises neither.
                        if (effectiveImageOnly && !IsImageFile(s3File))
                            counts.SkippedNonImageFiles++;
                    }
                }
                
                _logger.LogInformation($"S3-to-Local calculation: {counts.FilesToDownload} files to download, {counts.TotalSizeMB:F1} MB");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calculating S3-to-Local file counts");
                throw;
            }
            
            return counts;
        }
        
       
        /// <summary>
        /// Tallies the uploads ShouldUploadFile accepts. Local files come from the selection or the
        /// whole sync folder, and S3 objects are fetched the way SyncSelectedLocalItemAsync fetches
        /// them, or from everything under _prefix when nothing is selected.
        /// </summary>
        private async Task<LocalToS3FileCounts> GetLocalToS3FileCountsAsync(string selectedLocalPath, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken)
        {
            var counts = new LocalToS3FileCounts();
            
            try
            {
                // Get local files
                var localFiles = !string.IsNullOrEmpty(selectedLocalPath)
                    ? await GetLocalFilesFromSelectedItemAsync(selectedLocalPath, effectiveImageOnly)
                    : await GetAllLocalFilesAsync(effectiveImageOnly);
                
                // Get S3 files
                List<S3FileInfo> s3Files;
                // A selected file is checked key by key with metadata requests, a selected folder
                // is listed by prefix, and no selection lists the whole prefix.
                if (!string.IsNullOrEmpty(selectedLocalPath))
                {
                    if (File.Exists(selectedLocalPath))
                    {
                        s3Files = await GetS3FilesForSelectedLocalFilesAsync(localFiles, cancellationToken);
                    }
                    else
                    {
                        s3Files = await GetS3FilesForSelectedFolderAsync(selectedLocalPath, cancellationToken);
                    }
                }
                else
                {
                    s3Files = await GetAllS3FilesAsync(cancellationToken);
                }
                
                _logger.LogInformation($"Found {localFiles.Count} local files and {s3Files.Count} S3 files");
                
                // Determine files to upload
                foreach (var localFilePath in localFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    var s3Key = GetS3Key(localFilePath);
                    if (ShouldUploadFile(localFilePath, s3Key, s3Files, forceSync, effectiveMaxFileSize, effectiveImageOnly, _ignoreSize, _ignoreTimestamp))
                    {
                        // Each file is read again here after ShouldUploadFile, so a file removed
                        // mid-count throws and the calculation fails.
                        var fileInfo = new System.IO.FileInfo(localFilePath);
                        counts.FilesToUpload++;
                        counts.TotalSizeMB += fileInfo.Length / 1024m / 1024m;
                    }
                    else
                    {
                        // Track why file was skipped
                        var fileInfo = new System.IO.FileInfo(localFilePath);
                        var fileSizeMB = fileInfo.Length / 1024m / 1024m;
                        
                        // The limit is compared in megabytes here rather than bytes, with the same
                        // outcome: with a limit of 10, a 10,485,761-byte file is about 10.000001
                        // MB and counts as large.
                        if (effectiveMaxFileSize > 0 && fileSizeMB > effectiveMaxFileSize)
                            counts.SkippedLargeFiles++;
                        if (effectiveImageOnly && !IsImageFile(localFilePath))
                            counts.SkippedNonImageFiles++;
                    }
                }
                
                _logger.LogInformation($"Local-to-S3 calculation: {counts.FilesToUpload} files to upload, {counts.TotalSizeMB:F1} MB");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calculating Local-to-S3 file counts");
                throw;
            }
            
            return counts;
        }
        
        /// <summary>
        /// Runs the two one-way counts one after the other and combines them. The skipped counters
        /// are summed, so a large file present on both sides counts twice.
        /// </summary>
        private async Task<BidirectionalFileCounts> GetBidirectionalFileCountsAsync(string selectedS3Path, string selectedLocalPath, bool forceSync, int effectiveMaxFileSize, bool effectiveImageOnly, CancellationToken cancellationToken)
        {
            var counts = new BidirectionalFileCounts();
            
            try
            {
                // Get counts for both directions
                var s3ToLocalCounts = await GetS3ToLocalFileCountsAsync(selectedS3Path, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken);
                var localToS3Counts = await GetLocalToS3FileCountsAsync(selectedLocalPath, forceSync, effectiveMaxFileSize, effectiveImageOnly, cancellationToken);
                
                counts.FilesToDownload = s3ToLocalCounts.FilesToDownload;
                counts.FilesToUpload = localToS3Counts.FilesToUpload;
                counts.DownloadSizeMB = s3ToLocalCounts.TotalSizeMB;
                counts.UploadSizeMB = localToS3Counts.TotalSizeMB;
                counts.SkippedLargeFiles = s3ToLocalCounts.SkippedLargeFiles + localToS3Counts.SkippedLargeFiles;
                counts.SkippedNonImageFiles = s3ToLocalCounts.SkippedNonImageFiles + localToS3Counts.SkippedNonImageFiles;
                
                _logger.LogInformation($"Bidirectional calculation: {counts.FilesToDownload} to download, {counts.FilesToUpload} to upload");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error calculating bidirectional file counts");
                throw;
            }
            
            return counts;
        }
        
        // File listing methods
        private async Task<List<S3FileInfo>> GetS3FilesAsync(string s3Path, CancellationToken cancellationToken)
        {
            // Returns S3 objects with full metadata for a key or a prefix. A non-empty path
            // without a trailing slash is fetched as one object, while an empty path or one ending
            // in "/" is listed page by page. Each listed object costs an extra metadata request,
            // because the listing itself carries no user metadata for original timestamps or
            // content types.
            var files = new List<S3FileInfo>();
            
            try
            {
                // Access the underlying S3 client through reflection
                var s3ServiceType = _s3Service.GetType();
                // Reads the private "_s3Client" instance field of whatever concrete type
                // _s3Service has. The lookup is by exact name, so a service without that field
                // yields null and leads to the "S3 client not available" exception below.
                var s3ClientField = s3ServiceType.GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var s3Client = s3ClientField?.GetValue(_s3Service) as IAmazonS3;
                
                if (s3Client != null)
                {
                    // If the path doesn't end with /, treat it as a single file
                    if (s3Path.Length > 0 && !s3Path.EndsWith("/"))
                    {
                        try
                        {
                            // A missing object gives an empty list rather than an error; other
                            // client exceptions reach the outer catch, which logs and rethrows
                            // them.
                            var metadata = await s3Client.GetObjectMetadataAsync(_bucketName, s3Path);
                            files.Add(CreateS3FileInfo(s3Path, metadata));
                        }
                        catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            _logger.LogWarning($"S3 file not found: {s3Path}");
                        }
                        
                        return files;
                    }
                    
                    // List objects with the prefix
                    var listRequest = new ListObjectsV2Request
                    {
                        BucketName = _bucketName,
                        Prefix = s3Path,
                        MaxKeys = 1000
                    };
                    
                    // Pages of up to 1000 keys are followed with the continuation token until S3
                    // returns none.
                    do
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        var response = await s3Client.ListObjectsV2Async(listRequest);
                        
                        // Keys ending in "/" are skipped as folder placeholders, so an empty
                        // folder contributes nothing.
                        foreach (var obj in response.S3Objects.Where(o => !o.Key.EndsWith("/")))
                        {
                            // Get metadata for the object
                            try
                            {
                                // A metadata failure for one object drops only that object, with a
                                // warning, and the listing continues.
                                var metadata = await s3Client.GetObjectMetadataAsync(_bucketName, obj.Key);
                                files.Add(CreateS3FileInfo(obj.Key, metadata));
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, $"Failed to get metadata for {obj.Key}");
                            }
                        }
                        
                        listRequest.ContinuationToken = response.NextContinuationToken;
                    }
                    while (!string.IsNullOrEmpty(listRequest.ContinuationToken));
                }
                else
                {
                    // Thrown inside the try so the catch below logs it before it reaches the
                    // caller.
                    throw new InvalidOperationException("S3 client not available");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting S3 files from {s3Path}");
                throw;
            }
            
            return files;
        }
        
        /// <summary>
        /// Lists from _prefix. An empty _prefix lists the whole bucket, and a _prefix without a
        /// trailing slash is looked up by GetS3FilesAsync as a single object key.
        /// </summary>
        private async Task<List<S3FileInfo>> GetAllS3FilesAsync(CancellationToken cancellationToken = default)
        {
            return await GetS3FilesAsync(_prefix, cancellationToken);
        }
        
        /// <summary>
        /// Looks up the S3 object for each listed local file with one metadata request per file,
        /// instead of listing a prefix. Missing objects are left out, so ShouldUploadFile treats
        /// them as new; any other error stops the whole lookup.
        /// </summary>
        private async Task<List<S3FileInfo>> GetS3FilesForSelectedLocalFilesAsync(List<string> localFiles, CancellationToken cancellationToken)
        {
            var s3Files = new List<S3FileInfo>();
            
            try
            {
                var s3ServiceType = _s3Service.GetType();
                var s3ClientField = s3ServiceType.GetField("_s3Client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var s3Client = s3ClientField?.GetValue(_s3Service) as IAmazonS3;
                
                if (s3Client != null)
                {
                    foreach (var localFilePath in localFiles)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        
                        var s3Key = GetS3Key(localFilePath);
                        try
                        {
                            var metadata = await s3Client.GetObjectMetadataAsync(_bucketName, s3Key);
                            s3Files.Add(CreateS3FileInfo(s3Key, metadata));
                        }
                        catch (Amazon.S3.AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            // File doesn't exist in S3, continue
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, $"Error checking S3 file: {s3Key}");
                            // Rethrowing here makes a non-404 error abort the lookup instead of
                            // leaving that file out of the list, where it would be uploaded as
                            // new.
                            throw;
                        }
                    }
                }
                else
                {
                    throw new InvalidOperationException("S3 client not available");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting S3 files for selected local files");
                throw;
            }
            
            return s3Files;
        }
        
        /// <summary>
        /// Maps a local folder to an S3 prefix: its path relative to _syncFolder, with separators
        /// turned into "/", placed between _prefix and a trailing slash so that GetS3FilesAsync
        /// lists it as a prefix.
        /// </summary>
        private async Task<List<S3FileInfo>> GetS3FilesForSelectedFolderAsync(string selectedLocalPath, CancellationToken cancellationToken)
        {
            // Convert local path to S3 path prefix
            var relativePath = Path.GetRelativePath(_syncFolder, selectedLocalPath.TrimEnd(Path.DirectorySeparatorChar)).Replace(Path.DirectorySeparatorChar, '/');
            // With _prefix "data/" and folder C:\Sync\A\B under sync folder C:\Sync, the relative
            // path is "A/B" and the prefix is "data/A/B/".
            var s3Prefix = _prefix + relativePath + "/";
            
            return await GetS3FilesAsync(s3Prefix, cancellationToken);
        }
        
        /// <summary>
        /// Returns the selected file, or every file at any depth under the selected folder, keeping
        /// only image extensions when imageOnly is set. A path that is neither gives an empty list.
        /// There is no await, so the directory scan runs synchronously before the task is returned.
        /// </summary>
        private async Task<List<string>> GetLocalFilesFromSelectedItemAsync(string selectedLocalPath, bool imageOnly)
        {
            var localFiles = new List<string>();
            
            try
            {
                if (File.Exists(selectedLocalPath))
                {
                    // Single file
                    if (!imageOnly || IsImageFile(selectedLocalPath))
                    {
                        localFiles.Add(selectedLocalPath);
                    }
                }
                else if (Directory.Exists(selectedLocalPath))
                {
                    // Directory - get all files recursively
                    var allFiles = Directory.GetFiles(selectedLocalPath, "*", SearchOption.AllDirectories);
                    foreach (var file in allFiles)
                    {
                        if (!imageOnly || IsImageFile(file))
                        {
                            localFiles.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting local files from {selectedLocalPath}");
                throw;
            }
            
            return localFiles;
        }
        
        /// <summary>
        /// Finds the local files already present for a selected S3 key or prefix by mapping it with
        /// GetLocalPath and reading that file or folder. The image filter here is the constructor's
        /// _imageOnly rather than the per-call choice. A mapping exception is logged and rethrown.
        /// </summary>
        private async Task<List<string>> GetLocalFilesForSelectedCloudItemAsync(string selectedS3Path)
        {
            var localFiles = new List<string>();
            
            try
            {
                // Convert S3 path to local path
                var localPath = GetLocalPath(selectedS3Path);
                
                if (File.Exists(localPath))
                {
                    // Single file
                    if (!_imageOnly || IsImageFile(localPath))
                    {
                        localFiles.Add(localPath);
                    }
                }
                else if (Directory.Exists(localPath))
                {
                    // Directory - get all files recursively
                    var allFiles = Directory.GetFiles(localPath, "*", SearchOption.AllDirectories);
                    foreach (var file in allFiles)
                    {
                        if (!_imageOnly || IsImageFile(file))
                        {
                            localFiles.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting local files for cloud item {selectedS3Path}");
                throw;
            }
            
            return localFiles;
        }
        
        /// <summary>
        /// Lists every file at any depth under _syncFolder, image-filtered on request. A missing
        /// sync folder yields an empty list rather than an error.
        /// </summary>
        private async Task<List<string>> GetAllLocalFilesAsync(bool imageOnly)
        {
            var localFiles = new List<string>();
            
            try
            {
                if (Directory.Exists(_syncFolder))
                {
                    var allFiles = Directory.GetFiles(_syncFolder, "*", SearchOption.AllDirectories);
                    foreach (var file in allFiles)
                    {
                        if (!imageOnly || IsImageFile(file))
                        {
                            localFiles.Add(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all local files");
                throw;
            }
            
            return localFiles;
        }
        
        /// <summary>
        /// Decides one download. The filters come first, so forceSync cannot bring in an oversized
        /// or non-image file. Then forceSync or a missing local file means download, and timestamps
        /// are compared only when both copies exist.
        /// </summary>
        private bool ShouldDownloadFile(S3FileInfo s3File, string localPath, List<string> localFiles, bool forceSync, int maxFileSize, bool imageOnly, bool ignoreSize = false, bool ignoreTimestamp = false)
        {
            // Check max file size
            if (!ignoreSize && maxFileSize > 0 && s3File.Size > maxFileSize * 1024L * 1024)
                return false;
            
            // Check image-only filter
            if (imageOnly && !IsImageFile(s3File))
                return false;
            
            // If force sync, always download
            if (forceSync)
                return true;
            
            // Check if local file exists
            if (!File.Exists(localPath))
                return true;
            
            // Compare timestamps
            var localFile = new System.IO.FileInfo(localPath);
            // forceSync is false by this point, because true returned earlier; for files on both
            // sides, the decision rests with TimestampComparator together with ignoreTimestamp.
            return TimestampComparator.ShouldDownload(s3File.LastModified, localFile.LastWriteTimeUtc, forceSync, ignoreTimestamp);
        }
        
        /// <summary>
        /// Decides one upload in the same order as ShouldDownloadFile. The limit is in megabytes
        /// with long arithmetic: 10 gives 10,485,760 bytes, so a file one byte larger is rejected
        /// and one of exactly that size passes. The 1024L keeps a value such as 4096 MB
        /// (4,294,967,296 bytes) from overflowing int.
        /// </summary>
        private bool ShouldUploadFile(string localFilePath, string s3Key, List<S3FileInfo> s3Files, bool forceSync, int maxFileSize, bool imageOnly, bool ignoreSize = false, bool ignoreTimestamp = false)
        {
            // Length throws FileNotFoundException if the file has gone, and no caller catches that
            // per file.
            var fileInfo = new System.IO.FileInfo(localFilePath);
            
            // Check max file size
            if (!ignoreSize && maxFileSize > 0 && fileInfo.Length > maxFileSize * 1024L * 1024)
                return false;
            
            // Check image-only filter
            if (imageOnly && !IsImageFile(localFilePath))
                return false;
            
            // If force sync, always upload
            if (forceSync)
                return true;
            
            // Check if S3 file exists
            var s3File = s3Files.FirstOrDefault(f => f.Key == s3Key);
            // The lookup is an exact, case-sensitive key match by linear scan, so n local files
            // against m S3 entries cost up to n times m comparisons.
            if (s3File == null)
                return true; // File doesn't exist in S3, upload it
            
            // Compare timestamps
            return TimestampComparator.ShouldUpload(fileInfo.LastWriteTimeUtc, s3File.LastModified, forceSync, ignoreTimestamp);
        }
        
        /// <summary>
        /// Builds the S3FileInfo used by the decisions. Size comes from ContentLength. LastModified
        /// comes from the stored original-timestamp metadata entry when it parses, otherwise from
        /// the object's LastModified in UTC. All user metadata is copied as well.
        /// </summary>
        private S3FileInfo CreateS3FileInfo(string key, Amazon.S3.Model.GetObjectMetadataResponse metadata)
        {
            // Prefer original timestamp from metadata, fall back to S3 LastModified
            var lastModified = metadata.LastModified;
            var originalTimestamp = metadata.Metadata.Keys.Contains("x-amz-meta-original-lastmodified") 
                ? metadata.Metadata["x-amz-meta-original-lastmodified"] : null;
            
            // RoundtripKind keeps the kind the string states: a value ending in "Z" parses as UTC,
            // one with an offset becomes local time, and one without a zone stays Unspecified; the
            // result is used without further conversion.
            if (originalTimestamp != null && DateTime.TryParse(originalTimestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out var originalDate))
            {
                lastModified = originalDate;
            }
            else
            {
                // Also taken when the entry exists but does not parse, so a malformed stored
                // timestamp falls back to the object's own time.
                lastModified = metadata.LastModified.ToUniversalTime(); // Convert S3 timestamp to UTC
            }
            
            var s3File = new S3FileInfo
            {
                Key = key,
                Size = metadata.ContentLength,
                LastModified = lastModified,
                Metadata = new Dictionary<string, string>()
            };
            
            // Copy all metadata from S3
            foreach (var metadataKey in metadata.Metadata.Keys)
            {
                // Copied into a new dictionary so that IsImageFile(S3FileInfo) can look for
                // content-type entries among them.
                s3File.Metadata[metadataKey] = metadata.Metadata[metadataKey];
            }
            
            return s3File;
        }
        
        /// <summary>
        /// Turns an S3 key into a path under _syncFolder. A matching _removePrefix, compared
        /// ignoring case, is cut off together with leading slashes. Then "/" becomes the platform
        /// separator, and PathUtils.CombineWithinBase joins the result to the sync folder, with the
        /// original key passed along. Example: _removePrefix "photos" and key "Photos/2021/a.jpg"
        /// give "2021/a.jpg", which becomes 2021\a.jpg on Windows.
        /// </summary>
        private string GetLocalPath(string s3Key)
        {
            var localPath = s3Key;
            
            // Remove prefix if specified
            if (!string.IsNullOrEmpty(_removePrefix) && s3Key.StartsWith(_removePrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A key equal to _removePrefix leaves an empty relative path.
                localPath = s3Key.Substring(_removePrefix.Length).TrimStart('/');
            }
            
            // Convert forward slashes to backslashes for Windows
            localPath = localPath.Replace('/', Path.DirectorySeparatorChar);
            
            return PathUtils.CombineWithinBase(_syncFolder, localPath, s3Key);
        }
        
        /// <summary>
        /// Local path of an S3 key, or null (logged) for a key that would resolve outside the sync folder
        /// </summary>
        private string? GetLocalPathWithinSyncFolder(string s3Key)
        {
            // Only an InvalidOperationException becomes null; any other exception from
            // GetLocalPath propagates to the caller.
            try
            {
                return GetLocalPath(s3Key);
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning($"Skipping {s3Key}: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Delegates to PathUtils.ToS3Path with the sync folder and _removePrefix. The resulting
        /// key is both the upload target and the key ShouldUploadFile matches.
        /// </summary>
        private string GetS3Key(string localFilePath)
        {
            return PathUtils.ToS3Path(localFilePath, _syncFolder, _removePrefix);
        }
        
        /// <summary>
        /// An extension-only test: the extension is lowercased and matched against seven image
        /// types, so "A.JPG" qualifies, while ".tif" and names without an extension do not.
        /// </summary>
        private bool IsImageFile(string filePath)
        {
            var extension = Path.GetExtension(filePath).ToLower();
            return new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" }.Contains(extension);
        }
        
        /// <summary>
        /// Applies the same extension test to the key first. Otherwise it accepts a "Content-Type"
        /// or "x-amz-meta-content-type" entry that starts with "image/" in any case, so a key
        /// without an extension can still count as an image. Null metadata skips this fallback.
        /// </summary>
        private bool IsImageFile(S3FileInfo s3File)
        {
            var extension = Path.GetExtension(s3File.Key).ToLower();
            if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp" }.Contains(extension))
                return true;
            
            if (s3File.Metadata != null)
            {
                if (s3File.Metadata.ContainsKey("Content-Type") && s3File.Metadata["Content-Type"].ToLower().StartsWith("image/"))
                    return true;
                
                if (s3File.Metadata.ContainsKey("x-amz-meta-content-type") && s3File.Metadata["x-amz-meta-content-type"].ToLower().StartsWith("image/"))
                    return true;
            }
            
            return false;
        }
    }
}
