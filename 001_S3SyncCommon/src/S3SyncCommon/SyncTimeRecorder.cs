/*
 * Records and reads back the last sync time as a string value under a key in the local machine
 * registry. The time is written in round-trip ("o") format, and reading returns null when the key
 * or value is missing or cannot be parsed.
 */
using Microsoft.Win32;

public class SyncTimeRecorder
{
    public static void RecordLastSyncTime(DateTime lastSyncTime)
    {
        using var key = Registry.LocalMachine.CreateSubKey(S3SyncConstants.S3SyncStatusRegistryKey);
        // CreateSubKey can return null, for example when access is denied, and in that case
        // nothing is recorded.
        if (key is null) return;
        
        // Store timestamp in ISO 8601 format for better readability and compatibility
        key.SetValue(S3SyncConstants.ClientLastSyncTimeRegistryKeyName, lastSyncTime.ToString("o"), RegistryValueKind.String);
    }

    public static DateTime? GetLastSyncTime()
    {
        using var key = Registry.LocalMachine.OpenSubKey(S3SyncConstants.S3SyncStatusRegistryKey);
        if (key is not null)
        {
            var value = key.GetValue(S3SyncConstants.ClientLastSyncTimeRegistryKeyName);
            // TryParse is called with default styles, so a stored string ending in "Z" or an
            // offset is converted to local time.
            if (value?.ToString() is string strValue && DateTime.TryParse(strValue, out var dateValue))
                return dateValue;
        }
        return null;
    }
}
