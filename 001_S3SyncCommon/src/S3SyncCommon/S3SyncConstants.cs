/*
 * Registry key paths and value names for the sync client's settings and status; the first three
 * are compile-time constants, the other four are public static fields that code can reassign.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

public static class S3SyncConstants
{
    public const string S3SyncSettingsRegistryKey = @"SOFTWARE\zenbevo\S3Sync\Settings";
    public const string S3SyncStatusRegistryKey = @"SOFTWARE\zenbevo\S3Sync\Status";
    public const string SyncFolderRegistryKeyName = "SyncFolder";
    public static string ClientIdRegistryKeyName = @"Client";
    public static string ClientKeyRegistryKeyName = @"Key";
    public static string ClientLastSyncTimeRegistryKeyName = "LastSyncTime";
    public static string CustomerIdRegistryKeyName = @"CustomerId";
}
