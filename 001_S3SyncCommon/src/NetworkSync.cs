/*
 * Copies files from a local folder tree to a network folder by passing each file, with its path
 * relative to the local root, to NetworkFolderSynchronizer.CopyFileToNetwork. SyncLocalToNetwork
 * gathers files itself through GetLocalFiles, while SyncLocalToNetworkFromListAsync works from a
 * caller-supplied list and creates each target directory first. Both loops report progress as
 * (processed, total, message) tuples and log per-file failures without stopping the run.
 * NetworkSyncConfig holds folder, schedule and retry settings with defaults.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace S3SyncCommon
{
    public class ManualNetworkSync
    {
        private readonly NetworkFolderSynchronizer _networkSync;
        private readonly ILogger<ManualNetworkSync> _logger;
        private readonly string _localFolder;
        private readonly string _networkFolder;

        public ManualNetworkSync(NetworkFolderSynchronizer networkSync, string localFolder, string networkFolder, ILogger<ManualNetworkSync> logger)
        {
            _networkSync = networkSync;
            _localFolder = localFolder;
            _networkFolder = networkFolder;
            _logger = logger;
        }

        /// <summary>
        /// A null selectedPath falls back to the configured local root. Cancellation is checked
        /// between files and ends the method quietly rather than throwing. A failed or throwing
        /// copy is logged and still counted, so processedFiles counts attempts, not successes.
        /// Errors outside the per-file try, such as from GetLocalFiles, are logged and rethrown.
        /// </summary>
        public async Task SyncLocalToNetwork(string selectedPath, bool forceSync, IProgress<(int processed, int total, string currentFile)> progress, CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Starting Local-to-Network sync");
                string folderToSync = selectedPath ?? _localFolder;
                string networkPath = Path.Combine(_networkFolder, GetRelativePath(folderToSync, _localFolder));
                List<string> files = await GetLocalFiles(folderToSync);
                int totalFiles = files.Count;
                int processedFiles = 0;

                progress?.Report((0, totalFiles, "Starting Local-to-Network sync..."));

                foreach (var file in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _logger.LogInformation("Local-to-Network sync cancelled");
                        return;
                    }

                    try
                    {
                        string relativePath = GetRelativePath(file, _localFolder);
                        bool success = await _networkSync.CopyFileToNetwork(file, relativePath);
                        if (success)
                        {
                            _logger.LogDebug("Successfully copied file to network: {FilePath}", file);
                        }
                        else
                        {
                            _logger.LogWarning("Failed to copy file to network: {FilePath}", file);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error copying file to network: {FilePath}", file);
                    }

                    // Incremented after both success and failure, so the last report always reads
                    // total/total.
                    processedFiles++;
                    progress?.Report((processedFiles, totalFiles, $"Copied {processedFiles}/{totalFiles} files"));
                }

                _logger.LogInformation("Local-to-Network sync completed. Processed {ProcessedFiles}/{TotalFiles} files",
                    processedFiles, totalFiles);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Local-to-Network sync");
                throw;
            }
        }

        /// <summary>
        /// A path naming a file yields a one-item list, and a directory yields every file beneath
        /// it at any depth. A path that does not exist is logged and gives an empty list rather
        /// than an error.
        /// </summary>
        public async Task<List<string>> GetLocalFiles(string? selectedPath)
        {
            string folderToSync = selectedPath ?? _localFolder;
            var files = new List<string>();
            try
            {
                if (File.Exists(folderToSync))
                {
                    files.Add(folderToSync);
                }
                else if (Directory.Exists(folderToSync))
                {
                    // SearchOption.AllDirectories makes the listing recursive, and the "*" pattern
                    // keeps every file.
                    files.AddRange(Directory.GetFiles(folderToSync, "*", SearchOption.AllDirectories));
                }
                else
                {
                    _logger.LogWarning("Path does not exist: {Path}", folderToSync);
                }
            }
            catch (Exception ex)
            {
                // Enumeration errors, such as access denied inside a subfolder, are logged and
                // rethrown, so callers get no partial list.
                _logger.LogError(ex, "Error enumerating local files from path: {Path}", folderToSync);
                throw;
            }

            return files;
        }

        /// <summary>
        /// Returns an empty string if either argument is null or empty. For base C:\data and file
        /// C:\data\a\b.txt, the normalized prefix is cut off and the leading separator trimmed,
        /// giving a\b.txt.
        /// </summary>
        private string GetRelativePath(string fullPath, string basePath)
        {
            if (string.IsNullOrEmpty(fullPath) || string.IsNullOrEmpty(basePath))
                return string.Empty;

            var fullPathNorm = System.IO.Path.GetFullPath(fullPath);
            var basePathNorm = System.IO.Path.GetFullPath(basePath);

            // GetFullPath resolves relative segments before comparing, and the comparison ignores
            // case.
            if (fullPathNorm.StartsWith(basePathNorm, StringComparison.OrdinalIgnoreCase))
            {
                return fullPathNorm.Substring(basePathNorm.Length).TrimStart(
                    System.IO.Path.DirectorySeparatorChar, 
                    System.IO.Path.AltDirectorySeparatorChar);
            }

            // A file outside the base folder loses its folders and maps to its bare file name, so
            // it lands at the network root.
            return System.IO.Path.GetFileName(fullPath);
        }

        /// <summary>
        /// Unlike SyncLocalToNetwork, cancellation here throws OperationCanceledException to the
        /// caller. Missing files, failed copies and exceptions each add to errorCount, and only
        /// successful copies advance processedFiles.
        /// </summary>
        public async Task SyncLocalToNetworkFromListAsync(List<string> filesToUpload, bool forceSync, IProgress<(int processed, int total, string currentFile)>? progress, CancellationToken cancellationToken)
        {
            int totalFiles = filesToUpload.Count;
            int processedFiles = 0;
            int errorCount = 0;
            
            _logger.LogInformation("Starting optimized Local-to-Network sync with {Count} files", totalFiles);
            
            foreach (var localFile in filesToUpload)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // The file may have been removed after the list was built, so it is counted as
                    // an error and skipped.
                    if (!File.Exists(localFile)) {
                        _logger.LogWarning("Local file no longer exists, skipping: {File}", localFile);
                        errorCount++;
                        continue;
                    }

                    // Get relative path for network location
                    var relativePath = GetRelativePath(localFile, _localFolder);
                    
                    // Ensure network directory exists
                    var networkDir = Path.GetDirectoryName(Path.Combine(_networkFolder, relativePath));
                    // The target directory is created up front so the copy does not fail on a
                    // missing folder.
                    if (!string.IsNullOrEmpty(networkDir) && !Directory.Exists(networkDir))
                    {
                        Directory.CreateDirectory(networkDir);
                    }

                    // Copy file to network
                    if (!await _networkSync.CopyFileToNetwork(localFile, relativePath))
                    {
                        _logger.LogWarning("Failed to copy file to network: {File}", localFile);
                        errorCount++;
                        continue;
                    }
                    
                    processedFiles++;
                    progress?.Report((processedFiles, totalFiles, 
                        $"Copied {Path.GetFileName(localFile)} ({processedFiles}/{totalFiles})"));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogError(ex, "Error copying file to network: {File}", localFile);
                    errorCount++;
                }
            }
            
            // Reports totalFiles as processed even when some files failed, so progress always
            // reaches its end; the message carries the real success count.
            progress?.Report((totalFiles, totalFiles, 
                $"Completed: {processedFiles}/{totalFiles} files copied"));
                
            _logger.LogInformation("Local-to-Network sync completed: {Processed} files processed, {Errors} errors", 
                processedFiles, errorCount);
        }
        
        /// <summary>
        /// The network location is derived from localPath's position under the local root; the
        /// s3Key argument plays no part in it. Any exception is logged and turned into false.
        /// </summary>
        public async Task<bool> CopyFileToNetwork(string localPath, string s3Key)
        {
            try 
            {
                // Calculate the path relative to the sync root
                var relativePath = GetRelativePath(localPath, _localFolder);
                
                // Use the existing copy method with the correct relative path
                return await _networkSync.CopyFileToNetwork(localPath, relativePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error copying file to network: {FilePath}", localPath);
                return false;
            }
        }
    }

    public class NetworkSyncConfig
    {
        public string NetworkFolder { get; set; } = string.Empty;
        public string LocalFolder { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it stays null unless set, unlike the other string settings.
        /// </summary>
        public string RemovePrefix { get; set; }
        public string NetworkSyncSchedule { get; set; } = "";
        public bool EnableRetry { get; set; } = true;
        /// <summary>
        /// Defaults to 3 attempts, each set 5 seconds apart by RetryDelaySeconds.
        /// </summary>
        public int RetryAttempts { get; set; } = 3;
        public int RetryDelaySeconds { get; set; } = 5;
    }
} 
