using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace S3SyncCommon
{
    /// <summary>
    /// These initializers are the values used when a deserialized payload leaves a property out,
    /// and every derived response inherits them.
    /// </summary>
    public class SyncCore
    {
        public int MaxDownloadSize { get; set; } = 1000;
        public bool ImageOnly { get; set; } = false;
        public bool IgnoreSize { get; set; } = false;
        public bool IgnoreTimestamp { get; set; } = false;
        public bool ManualSyncEnabled { get; set; } = true;
        public bool NetworkRetryEnabled { get; set; } = true;
        /// <summary>
        /// NetworkRetryAttempts and NetworkRetryDelaySeconds only describe retry settings; they are
        /// carried as data here, not acted on.
        /// </summary>
        public int NetworkRetryAttempts { get; set; } = 3;
        public int NetworkRetryDelaySeconds { get; set; } = 5;
    }

    public class SyncLoginRequest
    {
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? Workstation { get; set; }
        public int SyncSize { get; set; }
    }

    /// <summary>
    /// Inherits SyncCore, so the core sync settings arrive in the same object as the login data.
    /// </summary>
    public class SyncLoginResponse : SyncCore
    {
        public string? ClientId { get; set; }
        public string? BucketName { get; set; }
        public string? IdentityPoolId { get; set; }
        public int StorageSize { get; set; }
        /// <summary>
        /// Like the SyncCore values, these defaults stay in place whenever the payload omits the
        /// fields.
        /// </summary>
        public int AutoSyncDownloadAttempt { get; set; } = 10;
        public int AutoSyncSettingsRefreshInterval { get; set; } = 60;
        public string? SecretReaderAccessKey { get; set; }
        public string? SecretReaderAccessSecret { get; set; }
        public bool AuditDownload { get; set; }
        public string? PathPrefix { get; set; }
        public string? BackupPrefix { get; set; }
        public string? RemovePrefix { get; set; }
        public bool EnableDebugLogging { get; set; }
    }

    public class AutoSyncAuthResponse : SyncCore
    {
        public bool Enabled { get; set; }
        public int DownloadAttempt { get; set; }
        public int IntervalMinutes { get; set; }
    }

    public class ManualSyncAuthResponse : SyncCore
    {
        public bool Enabled { get; set; }
    }

    public class SyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new List<string>();
        public int FilesProcessed { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Derived on every read, so it is negative while EndTime is still unset.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;
        public SyncDirection Direction { get; set; }

        /// <summary>
        /// Whether this sync operation is purely additive (no deletion of extra files)
        /// </summary>
        public bool IsAdditiveOnly { get; set; } = true;
    }

    public class SyncCalculation
    {
        public int FilesToDownload { get; set; }
        public int FilesToUpload { get; set; }
        public decimal DownloadSizeMB { get; set; }
        public decimal UploadSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
        /// <summary>
        /// Derived on every read. Example: 3 downloads and 2 uploads give 5.
        /// </summary>
        public int TotalFilesToProcess => FilesToDownload + FilesToUpload;
        /// <summary>
        /// Example: 12.5 MB down and 4.25 MB up give 16.75 MB. Decimal keeps these sums exact.
        /// </summary>
        public decimal TotalSizeMB => DownloadSizeMB + UploadSizeMB;
    }

    public class SyncOptions
    {
        public SyncDirection SyncDirection { get; set; }
        public bool ForceSync { get; set; } = false;
        public bool IncludeLargeFiles { get; set; } = false;
        public bool IncludeNonImageFiles { get; set; } = false;
        public string? SelectedLocalPath { get; set; }
        public string? SelectedCloudPath { get; set; }
    }

    public class S3ToLocalFileCounts
    {
        public int FilesToDownload { get; set; }
        public decimal TotalSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
    }

    public class LocalToS3FileCounts
    {
        public int FilesToUpload { get; set; }
        public decimal TotalSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
    }

    public class BidirectionalFileCounts
    {
        public int FilesToDownload { get; set; }
        public int FilesToUpload { get; set; }
        /// <summary>
        /// Derived on every read in the same way as SyncCalculation, so it cannot drift from the
        /// two counts.
        /// </summary>
        public int TotalFilesToProcess => FilesToDownload + FilesToUpload;
        public decimal TotalSizeMB => DownloadSizeMB + UploadSizeMB;
        public decimal DownloadSizeMB { get; set; }
        public decimal UploadSizeMB { get; set; }
        public int SkippedLargeFiles { get; set; }
        public int SkippedNonImageFiles { get; set; }
    }
}
