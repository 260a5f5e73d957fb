using Microsoft.Win32;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace S3SyncCommon
{

    /// <summary>
    /// Holds all sync-related configuration settings.
    /// </summary>
    public class SyncSetting
    {
        /// <summary>
        /// Client ID used for authentication
        /// </summary>
        public string? ClientId { get; set; }

        /// <summary>
        /// Client key/secret used for authentication
        /// </summary>
        public string? ClientKey { get; set; }

        /// <summary>
        /// Local folder path that needs to be synchronized
        /// </summary>
        public string? SyncFolder { get; set; }

        /// <summary>
        /// Timestamp of last successful sync
        /// </summary>
        public DateTime? LastSyncTime { get; set; }

        /// <summary>
        /// Customer ID associated with this sync setup
        /// </summary>
        public string? CustomerId { get; set; }

        /// <summary>
        /// Flag to enable or disable network folder mapping
        /// </summary>
        public bool NetworkMappingEnabled { get; set; }

        /// <summary>
        /// Network (UNC) folder path used when NetworkMappingEnabled is true
        /// </summary>
        public string? NetworkFolder { get; set; }
    }

    /// <summary>
    /// Static helpers that read and write settings under HKLM and call the authentication
    /// endpoints.
    /// </summary>
    public static class SyncSettingHelper
    {

        /// <summary>
        /// Built once for the type, so every helper call logs through the same console and debug
        /// providers.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory
            .Create(builder => builder.AddConsole().AddDebug()) 
            .CreateLogger(typeof(SyncSettingHelper));

        /// <summary>
        /// Loads previously saved settings from the Windows Registry.
        /// </summary>
        /// <returns>A <see cref="SyncSetting"/> object populated with saved values, or default settings if not found.</returns>
        public static async Task<SyncSetting> LoadSavedSettingsFromRegistry()
        {
            // Starts from defaults, so a missing key or a failure part-way through still returns
            // an object with whatever was read so far.
            var settings = new SyncSetting();

            // Any exception is logged and swallowed. That includes access errors on HKLM and an
            // InvalidCastException when a value is stored as a non-string type. The fields not yet
            // read keep their defaults.
            try
            {
                // Load settings
                using var key = Registry.LocalMachine.OpenSubKey(S3SyncConstants.S3SyncSettingsRegistryKey);
                if (key != null)
                {
                    // Missing values become an empty string rather than null, and whitespace is
                    // trimmed.
                    settings.ClientId = ((string)(key.GetValue(S3SyncConstants.ClientIdRegistryKeyName) ?? "")).Trim();
                    settings.ClientKey = ((string)(key.GetValue(S3SyncConstants.ClientKeyRegistryKeyName) ?? "")).Trim();
                    settings.SyncFolder = ((string)(key.GetValue(S3SyncConstants.SyncFolderRegistryKeyName) ?? "")).Trim();
                    settings.CustomerId = ((string)(key.GetValue(S3SyncConstants.CustomerIdRegistryKeyName) ?? "")).Trim();

                    // Read NetworkMappingEnabled if present
                    string networkMappingStr = (string)(key.GetValue("NetworkMappingEnabled") ?? "False");
                    // bool.TryParse accepts "True" or "false" in any case; any other text or a
                    // missing value gives false.
                    settings.NetworkMappingEnabled = bool.TryParse(networkMappingStr, out bool netEnabled) && netEnabled;

                    // Read NetworkFolder if present
                    settings.NetworkFolder = ((string)(key.GetValue("NetworkFolder") ?? "")).Trim();
                    // An empty folder is turned into null, so callers only need a null check to
                    // know no network folder is set.
                    if (string.IsNullOrEmpty(settings.NetworkFolder))
                    {
                        settings.NetworkFolder = null;
                    }
                }

                // Load status
                using var statusKey = Registry.LocalMachine.OpenSubKey(S3SyncConstants.S3SyncStatusRegistryKey);
                // The status is stored under a separate key. If that key is absent, LastSyncTime
                // stays null.
                if (statusKey != null)
                {
                    string savedTimeString = (string)(statusKey.GetValue(S3SyncConstants.ClientLastSyncTimeRegistryKeyName) ?? "");
                    // TryParse uses the current culture, so the stored text must be readable under
                    // this machine's culture or it is ignored.
                    if (!string.IsNullOrWhiteSpace(savedTimeString) &&
                        DateTime.TryParse(savedTimeString, out DateTime lastSyncTime))
                    {
                        settings.LastSyncTime = lastSyncTime;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, without the stack trace.
                _logger.LogError($"Failed to load settings from registry: {ex.Message}");
            }

            return settings;
        }

        /// <summary>
        /// Makes a call to the external API for authentication.
        /// </summary>
        /// <param name="apiUrl">The API endpoint URL.</param>
        /// <param name="clientId">Client ID</param>
        /// <param name="clientSecret">Client secret</param>
        /// <returns>A <see cref="SyncLoginResponse"/> object with authentication token.</returns>
        public static async Task<SyncLoginResponse?> CallExternalApiAsync(string apiUrl, string clientId, string clientSecret)
        {
            using var client = new HttpClient();

            // Prepare payload
            var payload = new SyncLoginRequest
            {
                ClientId = clientId,
                ClientSecret = clientSecret
            };

            var jsonPayload = JsonSerializer.Serialize(payload);
            var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            // Make API call
            var response = await client.PostAsync(apiUrl, content);
            // Any non-2xx status throws HttpRequestException to the caller. Unlike
            // CallManualSyncAuthAsync, nothing here is caught.
            response.EnsureSuccessStatusCode();

            // Parse response
            var responseBody = await response.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON fields bind to the PascalCase
            // properties.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A body of JSON null yields null, which the return type allows.
            return JsonSerializer.Deserialize<SyncLoginResponse>(responseBody, options);
        }


        /// <summary>
        /// Makes a call to the external API for manual sync authentication.
        /// </summary>
        /// <param name="apiUrl">The API endpoint URL.</param>
        /// <param name="clientId">Client ID</param>
        /// <param name="clientSecret">Client secret</param>
        /// <param name="workstation">Machine name making the request</param>
        /// <param name="size">Requested sync size</param>
        /// <returns>A tuple indicating success status, error message, size limit, and image-only flag.</returns>
        public static async Task<(bool success, string message, int sizeLimit, bool imageOnly)> CallManualSyncAuthAsync(
            string apiUrl, string clientId, string clientSecret, string workstation, int size)
        {
            using var client = new HttpClient();
            // Every failure, network errors included, is returned as a tuple and never thrown.
            try
            {
                // Prepare payload
                var payload = new SyncLoginRequest
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    Workstation = workstation,
                    SyncSize = size
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                // Make API call
                var response = await client.PostAsync(apiUrl, content);

                // Only 200 counts as success; other 2xx codes such as 204 take the error path.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    if (response.StatusCode == System.Net.HttpStatusCode.NotAcceptable)
                    {
                        // Failure tuples always carry sizeLimit -1 and imageOnly true.
                        return (false, "Not Authorized", -1, true);
                    }
                    else
                    {
                        try
                        {
                            // With default options, matching is case-sensitive, so only a property
                            // named exactly Message binds. Otherwise the raw body is used as the
                            // message.
                            var errorObj = JsonSerializer.Deserialize<ErrorResponse>(errorBody);
                            return (false, errorObj?.Message ?? errorBody, -1, true);
                        }
                        catch
                        {
                            // A body that is not JSON is returned as-is, or as "Unknown Error"
                            // when it is empty.
                            return (false, string.IsNullOrEmpty(errorBody) ? "Unknown Error" : errorBody, -1, true);
                        }
                    }
                }

                // Parse successful response
                var responseBody = await response.Content.ReadAsStringAsync();
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true };
                var authResponse = JsonSerializer.Deserialize<ManualSyncAuthResponse>(responseBody, options);

                if (authResponse == null)
                {
                    return (false, "Failed to parse auth response", -1, true);
                }

                // A 200 response with Enabled false is still a refusal.
                if (!authResponse.Enabled)
                {
                    return (false, "Sync not authorized", -1, true);
                }

                // On success the message is empty and the size limit comes straight from
                // MaxDownloadSize.
                return (true, "", authResponse.MaxDownloadSize, authResponse.ImageOnly);
            }
            catch (Exception ex)
            {
                return (false, $"Request failed: {ex.Message}", -1, true);
            }
        }

        /// <summary>
        /// Saves a single key/value pair into the Windows Registry.
        /// </summary>
        /// <param name="key">Registry key name.</param>
        /// <param name="value">Value to save.</param>
        public static async Task SaveSettingsToRegistry(string key, string value)
        {
            // Opens the key writable and creates it if absent. Writing under HKLM needs
            // administrative rights, and any failure propagates to the caller.
            using var registryKey = Registry.LocalMachine.OpenSubKey(S3SyncConstants.S3SyncSettingsRegistryKey, true)
                ?? Registry.LocalMachine.CreateSubKey(S3SyncConstants.S3SyncSettingsRegistryKey);
            // Stored as a string value, which matches the string casts used when loading.
            registryKey.SetValue(key, value);
        }
    }
    /// <summary>
    /// Represents an error response returned by the API.
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Error message describing what went wrong
        /// </summary>
        public string? Message { get; set; }
    }
}
