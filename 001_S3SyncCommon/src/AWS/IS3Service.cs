/*
 * Declares a disposable contract for asynchronous storage operations on single keys and on key
 * prefixes; the existence checks return whether the item exists together with an optional
 * last-modified time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public interface IS3Service : IDisposable
{
    Task<(bool Exists, DateTime? LastModified)> CheckFileAsync(string key);
    Task DeleteObjectAsync(string key);
    Task PutObjectAsync(string localFilePath, string key);
    Task MoveObjectAsync(string sourceKey, string destinationKey);
    Task<(bool Exists, DateTime? LastModified)> CheckDirectoryExistsAsync(string prefix);
    Task DeleteDirectoryAsync(string prefix);
    Task MoveDirectoryAsync(string sourcePrefix, string destinationPrefix);
    Task DownloadFileAsync(string s3Key, string localFilePath);
    Task CreateFolderMarkerAsync(string key);
    /// <summary>
    /// Checks a prefix move before it runs, returning a flag plus the list of keys that conflict.
    /// </summary>
    Task<(bool hasConflicts, List<string> conflictingKeys)> CheckForMoveConflictsAsync(string sourcePrefix, string destinationPrefix);
} 
