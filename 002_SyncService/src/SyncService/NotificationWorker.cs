/*
 * Runs a hosted worker that keeps a local sync folder in step with S3. It reads bucket event
 * notifications from an SQS queue and hands each message body to S3NotificationSynchronizer.
 * StartAsync does all setup in a fixed order: registry settings, authentication against the
 * external API, customer ID, the S3 client, a forced fetch of the server configuration, the file
 * watcher, the optional network-folder and full-scan schedulers, and the queue lookup.
 * ExecuteAsync then loops: it re-checks the server configuration on its refresh interval,
 * refreshes SQS credentials from Secrets Manager, long-polls the queue and deletes each message
 * only after it is handled. Each setting is taken from an environment variable first, then from
 * the validated server configuration, then from appsettings.json.
 */
using System.Text.Json;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Amazon.SQS;
using Amazon.Runtime;
using S3SyncCommon;

namespace SyncService;
/// <summary>
/// StartAsync fills in the worker's state before base.StartAsync launches ExecuteAsync, so fields
/// marked null! may only be read after startup has finished. StopAsync disposes the components that
/// StartAsync created.
/// </summary>
public class NotificationWorker : BackgroundService
{
    private readonly ILogger<NotificationWorker> _logger;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// ExecuteAsync rebuilds this client whenever GetOperationalCredentials returns a credentials
    /// object different from _sqsClientCredentials. It also rebuilds it after an
    /// AmazonServiceException forces a secret refresh. The old client is disposed before it is
    /// replaced.
    /// </summary>
    private IAmazonSQS _sqsClient = null!;
    /// <summary>
    /// Starts as a new empty instance and is replaced by the registry values in StartAsync.
    /// GetDynamicConfiguration sends its ClientId and ClientKey as request headers, so
    /// configuration fetches depend on StartAsync having loaded it first.
    /// </summary>
    private SyncSetting syncSetting = new SyncSetting();
    /// <summary>
    /// Receives every queue message body in ExecuteAsync. It is created late in StartAsync because
    /// it needs the file watcher, the bucket name from the queue service and the authentication
    /// response.
    /// </summary>
    private S3NotificationSynchronizer _synchronizer = null!;
    /// <summary>
    /// Created in StartAsync. GetDynamicConfiguration pushes new circular-event tracking durations
    /// to it when an accepted server config includes that section, and StopAsync disposes it.
    /// </summary>
    private ImprovedLocalFileWatcher? _fileWatcher;
    /// <summary>
    /// Started on a background task in StartAsync with the tracking window in seconds, then passed
    /// to the file watcher. It is disposed in StopAsync.
    /// </summary>
    private DownloadTrackingServer? _downloadTrackingServer;
    /// <summary>
    /// Assigned in StartAsync before base.StartAsync runs. ExecuteAsync reads it at once and ends
    /// the process when it is blank.
    /// </summary>
    private string _queueUrl = null!;
    /// <summary>
    /// Operational keys built from the Secrets Manager secret. GetOperationalCredentials returns
    /// this same object until the secret's VersionId changes.
    /// </summary>
    private AWSCredentials? _currentCredentials;
    /// <summary>
    /// The credentials the current _sqsClient was built with. ExecuteAsync compares them with the
    /// latest credentials to decide whether a new client is needed.
    /// </summary>
    private AWSCredentials? _sqsClientCredentials;
    /// <summary>
    /// Because _lastSecretCheck starts at DateTime.MinValue, the first call to
    /// GetOperationalCredentials always reads the secret. After that it re-reads at most once an
    /// hour unless a refresh is forced.
    /// </summary>
    private readonly TimeSpan _secretRefreshInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Updated after every secret read, whether or not the version changed, so an unchanged secret
    /// still restarts the one-hour wait.
    /// </summary>
    private DateTime _lastSecretCheck = DateTime.MinValue;
    /// <summary>
    /// The secret VersionId last applied. It starts empty, so the first version fetched is always
    /// treated as new and parsed.
    /// </summary>
    private string _currentSecretVersion = "";
    /// <summary>
    /// Read-only keys returned by the authentication call in StartAsync, used only to build the
    /// Secrets Manager client. GetOperationalCredentials therefore needs StartAsync to have set
    /// this first.
    /// </summary>
    private AWSCredentials? _secretReaderCredentials;

    // Configuration refresh properties
    private TimeSpan _configRefreshInterval;
    /// <summary>
    /// Starts at DateTime.MinValue, so when the refresh interval is positive the first unforced
    /// check finds the interval has already passed.
    /// </summary>
    private DateTime _lastConfigCheck = DateTime.MinValue;
    /// <summary>
    /// Version string of the last accepted server configuration. A fetched config whose Version
    /// equals this is ignored without being validated or applied.
    /// </summary>
    private string _currentConfigVersion = "";
    /// <summary>
    /// Null until a server configuration passes validation. While it is null, GetConfigValue skips
    /// the server tier and GetConfigurationSource reports environment variables or
    /// appsettings.json.
    /// </summary>
    private DynamicSyncConfig? _currentDynamicConfig;
    /// <summary>
    /// When false, unforced calls to GetDynamicConfiguration return the cached config without any
    /// HTTP request. Once it is false, only a forced fetch, such as the one in StartAsync, can set
    /// it back to true.
    /// </summary>
    private bool _enablePeriodicRefresh = true;
    /// <summary>
    /// Created in the constructor from the EnableDebugLogging setting and switched later by the
    /// authentication response in StartAsync. It is passed to the file watcher and the
    /// synchronizer.
    /// </summary>
    private DebugLoggingService _debugLoggingService;
    /// <summary>
    /// Created only when StartAsync resolves a non-empty FullScanSyncSchedule. Later server
    /// schedules update this scheduler but never create it.
    /// </summary>
    private FullSyncScheduler? _fullSyncScheduler;
    /// <summary>
    /// Follows the same rule as the full-scan scheduler. CheckNetworkSyncRegistrySettings also
    /// stops and clears it when the registry says network sync is off.
    /// </summary>
    private NetworkSyncScheduler? _networkSyncScheduler;
    
    // Network sync components
    private NetworkFolderSynchronizer? _networkSync;

    /// <summary>
    /// Get configuration value with environment variable > dynamic configuration > appsettings.json fallback priority
    /// </summary>
    private T GetConfigValue<T>(string key, T defaultValue)
    {
        // 1. Check environment variables first (highest priority) - for Windows Service runtime configuration
        var envKey = "S3SYNC_" + key.Replace(":", "__"); // Convert "ClientConfig:ConfigRefresh:IntervalMinutes" to "S3SYNC_ClientConfig__ConfigRefresh__IntervalMinutes"
        // Only bool, int and string are parsed from the environment. For any other T, or when
        // parsing throws, resolution falls through to the server and appsettings tiers. Example:
        // S3SYNC_EnhancedProcessing__MaxQueueSize=80000 yields 80000 for an int request, even if
        // the server sent 50000.
        var envValue = Environment.GetEnvironmentVariable(envKey);
        if (!string.IsNullOrEmpty(envValue))
        {
            try
            {
                // Try to parse the environment variable value to the correct type
                if (typeof(T) == typeof(bool))
                {
                    // bool.Parse accepts True or False in any letter case, with surrounding
                    // whitespace. Values such as 1 or yes throw, and the catch below falls through
                    // to the next tier.
                    return (T)(object)bool.Parse(envValue);
                }
                else if (typeof(T) == typeof(int))
                {
                    // int.Parse throws on text such as 12.5 or on a value beyond the Int32 range.
                    // Either way the catch logs a warning and resolution continues with the server
                    // tier.
                    return (T)(object)int.Parse(envValue);
                }
                else if (typeof(T) == typeof(string))
                {
                    return (T)(object)envValue;
                }
            }
            catch (Exception ex)
            {
                // The warning is the only record of a bad variable. Execution is not interrupted
                // and continues to the server tier below.
                _logger.LogWarning($"Failed to parse environment variable {key.Replace(":", "__")}={envValue}: {ex.Message}. Using dynamic configuration value.");
            }
        }
        
        // 2. Check dynamic configuration (second priority) - server-managed
        var dynamicValue = GetDynamicConfigValue<T>(key);
        // The server tier is used only while a validated server config is loaded. For reference
        // types such as string, a key that GetDynamicConfigValue cannot map comes back null and
        // falls through to appsettings.json.
        if (_currentDynamicConfig != null && dynamicValue != null)
        {
            _logger.LogDebug($"Using dynamic configuration value for {key}: {dynamicValue}");
            return dynamicValue;
        }
        
        // 3. Fallback to appsettings.json (lowest priority) - client defaults
        var appsettingsValue = _configuration.GetValue(key, defaultValue);
        // IConfiguration.GetValue returns defaultValue when the key is absent from configuration,
        // so defaultValue is the last resort for the whole three-tier chain.
        _logger.LogDebug($"Using appsettings.json value for {key}: {appsettingsValue} (default: {defaultValue})");
        return appsettingsValue;
    }

    /// <summary>
    /// Get configuration value from dynamic configuration using mapping-based approach
    /// </summary>
    private T? GetDynamicConfigValue<T>(string key)
    {
        // Uses the same colon-separated keys as GetConfigValue, but resolves only section:property
        // pairs, by reflection on the matching nested config class of the stored server config.
        if (_currentDynamicConfig == null)
            return default(T);

        try
        {
            // Map keys to dynamic configuration sections
            var keyParts = key.Split(':');
            // Keys with one part, such as EnableDebugLogging, or with three parts return
            // default(T). Only two-part keys reach the section lookup.
            if (keyParts.Length != 2)
                return default(T);

            // Example: EnhancedProcessing:MaxQueueSize splits into section EnhancedProcessing and
            // property MaxQueueSize. GetProperty then finds the int property on
            // EnhancedProcessingConfig, and its value is returned when T is int.
            var section = keyParts[0];
            var property = keyParts[1];

            // Get the appropriate section and property value
            if (section == "DelayedProcessing")
            {
                var config = _currentDynamicConfig.DelayedProcessing;
                // GetProperty matches names case-sensitively, so the property names in the nested
                // config classes must stay identical to the second part of the keys callers pass
                // in.
                var propInfo = typeof(DelayedProcessingConfig).GetProperty(property);
                if (propInfo != null)
                {
                    var value = propInfo.GetValue(config);
                    // The is T test needs the stored type to match. Asking for a long where the
                    // property is an int returns default(T) rather than converting the value.
                    if (value != null && value is T)
                    {
                        return (T)value;
                    }
                }
            }
            else if (section == "EnhancedProcessing")
            {
                var config = _currentDynamicConfig.EnhancedProcessing;
                var propInfo = typeof(EnhancedProcessingConfig).GetProperty(property);
                if (propInfo != null)
                {
                    var value = propInfo.GetValue(config);
                    if (value != null && value is T)
                    {
                        return (T)value;
                    }
                }
            }
            else if (section == "ConfigRefresh")
            {
                var config = _currentDynamicConfig.ConfigRefresh;
                var propInfo = typeof(ConfigRefreshConfig).GetProperty(property);
                if (propInfo != null)
                {
                    var value = propInfo.GetValue(config);
                    if (value != null && value is T)
                    {
                        return (T)value;
                    }
                }
            }
            else if (section == "CircularEventPrevention")
            {
                var config = _currentDynamicConfig.CircularEventPrevention;
                var propInfo = typeof(CircularEventPreventionConfig).GetProperty(property);
                if (propInfo != null)
                {
                    var value = propInfo.GetValue(config);
                    if (value != null && value is T)
                    {
                        return (T)value;
                    }
                }
            }
            else if (section == "NetworkSync")
            {
                var config = _currentDynamicConfig.NetworkSync;
                var propInfo = typeof(NetworkSyncConfig).GetProperty(property);
                if (propInfo != null)
                {
                    var value = propInfo.GetValue(config);
                    if (value != null && value is T)
                    {
                        return (T)value;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A reflection failure is logged and ends in default(T) below, the same result as a
            // key that maps to nothing.
            _logger.LogWarning($"Failed to get dynamic configuration value for {key}: {ex.Message}");
        }

        // A section name not handled above, such as ClientConfig, also ends here with default(T).
        return default(T);
    }

    private void ValidateConfiguration(string parameterName, int value, int minValue, int maxValue)
    {
        if (value < minValue || value > maxValue)
        {
            _logger.LogWarning($"Configuration validation failed for {parameterName}: {value} is outside valid range [{minValue}, {maxValue}]. Using default value.");
        }
    }

    /// <summary>
    /// Collects every out-of-range value instead of stopping at the first one, then gives an
    /// all-or-nothing answer: a single bad value makes GetDynamicConfiguration reject the whole
    /// server response.
    /// </summary>
    private bool ValidateEntireConfiguration(DynamicSyncConfig config)
    {
        var validationErrors = new List<string>();

        // Validate DelayedProcessing configuration
        if (config.DelayedProcessing != null)
        {
            // A section that is null is skipped rather than treated as invalid. In this section
            // only DefaultDelaySeconds is range-checked; FileStabilityCheckMs and the boolean
            // flags are accepted as sent.
            var delayedConfig = config.DelayedProcessing;
            
            // Both bounds are inclusive: 1 and 600 pass, while 0 and 601 fail.
            if (delayedConfig.DefaultDelaySeconds < 1 || delayedConfig.DefaultDelaySeconds > 600)
                validationErrors.Add($"DelayedProcessing.DefaultDelaySeconds: {delayedConfig.DefaultDelaySeconds} is outside valid range [1, 600]");
        }

        // Validate EnhancedProcessing configuration
        if (config.EnhancedProcessing != null)
        {
            var enhancedConfig = config.EnhancedProcessing;
            
            // Example: MaxQueueSize 999 together with MemoryPressureThreshold 250000 adds two
            // errors, so the method logs both and returns false.
            if (enhancedConfig.MaxQueueSize < 1000 || enhancedConfig.MaxQueueSize > 500000)
                validationErrors.Add($"EnhancedProcessing.MaxQueueSize: {enhancedConfig.MaxQueueSize} is outside valid range [1000, 500000]");
                
            if (enhancedConfig.MemoryPressureThreshold < 1000 || enhancedConfig.MemoryPressureThreshold > 200000)
                validationErrors.Add($"EnhancedProcessing.MemoryPressureThreshold: {enhancedConfig.MemoryPressureThreshold} is outside valid range [1000, 200000]");
                
            if (enhancedConfig.BulkOperationThreshold < 10 || enhancedConfig.BulkOperationThreshold > 50000)
                validationErrors.Add($"EnhancedProcessing.BulkOperationThreshold: {enhancedConfig.BulkOperationThreshold} is outside valid range [10, 50000]");
                
                
            if (enhancedConfig.EventDropRecoveryDelayMinutes < 1 || enhancedConfig.EventDropRecoveryDelayMinutes > 120)
                validationErrors.Add($"EnhancedProcessing.EventDropRecoveryDelayMinutes: {enhancedConfig.EventDropRecoveryDelayMinutes} is outside valid range [1, 120]");
            
            if (enhancedConfig.EventDropRecoveryQuietPeriodMinutes < 1 || enhancedConfig.EventDropRecoveryQuietPeriodMinutes > 120)
                validationErrors.Add($"EnhancedProcessing.EventDropRecoveryQuietPeriodMinutes: {enhancedConfig.EventDropRecoveryQuietPeriodMinutes} is outside valid range [1, 120]");

            if (enhancedConfig.FullScanCooldownPeriodMinutes < 1 || enhancedConfig.FullScanCooldownPeriodMinutes > 120)
                validationErrors.Add($"EnhancedProcessing.FullScanCooldownPeriodMinutes: {enhancedConfig.FullScanCooldownPeriodMinutes} is outside valid range [1, 120]");
        }

        // Validate ConfigRefresh configuration
        if (config.ConfigRefresh != null)
        {
            var configRefresh = config.ConfigRefresh;
            
            // Zero passes here. GetDynamicConfiguration fetches on a timer only when the interval
            // is above zero, so a zero interval leaves only forced fetches.
            if (configRefresh.IntervalMinutes < 0 || configRefresh.IntervalMinutes > 1440)
                validationErrors.Add($"ConfigRefresh.IntervalMinutes: {configRefresh.IntervalMinutes} is outside valid range [0, 1440] (0 = disabled, max 24 hours)");
        }

        // Validate CircularEventPrevention configuration
        if (config.CircularEventPrevention != null)
        {
            var circularConfig = config.CircularEventPrevention;
            
            // The tracking window is limited to 5 to 300 seconds, and the cleanup interval below
            // to 1 to 60 minutes.
            if (circularConfig.TrackingWindowSeconds < 5 || circularConfig.TrackingWindowSeconds > 300)
                validationErrors.Add($"CircularEventPrevention.TrackingWindowSeconds: {circularConfig.TrackingWindowSeconds} is outside valid range [5, 300] (5 seconds to 5 minutes)");
                
            if (circularConfig.CleanupIntervalMinutes < 1 || circularConfig.CleanupIntervalMinutes > 60)
                validationErrors.Add($"CircularEventPrevention.CleanupIntervalMinutes: {circularConfig.CleanupIntervalMinutes} is outside valid range [1, 60] (1 to 60 minutes)");
        }

        // Validate NetworkSync configuration
        if (config.NetworkSync != null)
        {
            var networkSync = config.NetworkSync;
            
            // Zero retry attempts is allowed, while the retry delay must be at least one second.
            if (networkSync.RetryAttempts < 0 || networkSync.RetryAttempts > 10)
                validationErrors.Add($"NetworkSync.RetryAttempts: {networkSync.RetryAttempts} is outside valid range [0, 10]");
                
            if (networkSync.RetryDelaySeconds < 1 || networkSync.RetryDelaySeconds > 300)
                validationErrors.Add($"NetworkSync.RetryDelaySeconds: {networkSync.RetryDelaySeconds} is outside valid range [1, 300] (1 to 300 seconds)");
        }

        // Every collected error is logged on its own line before the method returns false.
        if (validationErrors.Count > 0)
        {
            _logger.LogWarning($"❌ SERVER CONFIGURATION VALIDATION FAILED - {validationErrors.Count} invalid values detected:");
            foreach (var error in validationErrors)
            {
                _logger.LogWarning($"  • {error}");
            }
            return false;
        }

        _logger.LogInformation("✅ SERVER CONFIGURATION VALIDATION PASSED - All values are within valid ranges");
        return true;
    }

    /// <summary>
    /// Returns one source label for the logs, not the source of each key. A loaded server config
    /// wins the label even when environment variables override some of its values in
    /// GetConfigValue.
    /// </summary>
    private string GetConfigurationSource()
    {
        if (_currentDynamicConfig != null)
            return $"Dynamic Server (Version: {_currentDynamicConfig.Version})";
        
        // Check if any environment variables are set
        var envVars = new[]
        {
            "S3SYNC_DelayedProcessing__DefaultDelaySeconds",
            "S3SYNC_EnhancedProcessing__MaxQueueSize"
        };
        
        // Only these two variable names are checked. Any other S3SYNC_ variable leaves the label
        // as appsettings.json.
        if (envVars.Any(key => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(key))))
            return "Environment Variables";
        
        return "appsettings.json";
    }

    /// <summary>
    /// Logs the resolved values the caller passes in, so it shows what StartAsync is about to apply
    /// rather than re-reading configuration itself.
    /// </summary>
    private void LogConfigurationDetails(string context, int defaultDelaySeconds, int stabilityCheckMs, bool enableFileStabilityCheck, 
        int maxQueueSize, int memoryPressureThreshold, bool enableBulkOperationDetection, 
        bool enableMemoryManagement, bool enableEventRecovery, int bulkOperationThreshold, 
        string fullScanSyncSchedule, bool enableEventDropRecovery, int eventDropRecoveryDelayMinutes, int eventDropRecoveryQuietPeriodMinutes, int fullScanCooldownPeriodMinutes)
    {
        _logger.LogInformation($"=== {context} CONFIGURATION DETAILS ===");
        _logger.LogInformation($"Configuration Source: {GetConfigurationSource()}");
        // _configRefreshInterval is read at call time, so it already reflects an interval taken
        // from the server during the forced startup fetch.
        _logger.LogInformation($"Refresh Interval: {_configRefreshInterval.TotalMinutes} minutes");
        
        _logger.LogInformation("--- Delayed Processing Settings ---");
        _logger.LogInformation($"  DefaultDelaySeconds: {defaultDelaySeconds}");
        _logger.LogInformation($"  FileStabilityCheckMs: {stabilityCheckMs}");
        _logger.LogInformation($"  EnableFileStabilityCheck: {enableFileStabilityCheck}");
        
        _logger.LogInformation("--- Enhanced Processing Settings ---");
        // The N0 format adds group separators and drops decimals, so 50000 prints as 50,000 under
        // an English culture.
        _logger.LogInformation($"  MaxQueueSize: {maxQueueSize:N0}");
        _logger.LogInformation($"  MemoryPressureThreshold: {memoryPressureThreshold:N0}");
        _logger.LogInformation($"  EnableBulkOperationDetection: {enableBulkOperationDetection}");
        _logger.LogInformation($"  EnableMemoryManagement: {enableMemoryManagement}");
        _logger.LogInformation($"  EnableEventRecovery: {enableEventRecovery}");
        _logger.LogInformation($"  BulkOperationThreshold: {bulkOperationThreshold:N0}");
        _logger.LogInformation($"  FullScanSyncSchedule: {fullScanSyncSchedule}");
        _logger.LogInformation($"  EnableEventDropRecovery: {enableEventDropRecovery}");
        _logger.LogInformation($"  EventDropRecoveryDelayMinutes: {eventDropRecoveryDelayMinutes}");
        _logger.LogInformation($"  EventDropRecoveryQuietPeriodMinutes: {eventDropRecoveryQuietPeriodMinutes}");
        _logger.LogInformation($"  FullScanCooldownPeriodMinutes: {fullScanCooldownPeriodMinutes}");
        
        if (_currentDynamicConfig != null)
        {
            _logger.LogInformation("--- Dynamic Configuration Info ---");
            _logger.LogInformation($"  Version: {_currentDynamicConfig.Version}");
            _logger.LogInformation($"  LastUpdated: {_currentDynamicConfig.LastUpdated:yyyy-MM-dd HH:mm:ss} UTC");
        }
        
        _logger.LogInformation($"=== END {context} CONFIGURATION ===");
    }

    /// <summary>
    /// Called only after validation has passed and the new config has been stored. It prints every
    /// value of the new config rather than a difference against the old one.
    /// </summary>
    private void LogConfigurationChanges(string oldVersion, string newVersion, DynamicSyncConfig newConfig)
    {
        _logger.LogInformation("=== CONFIGURATION CHANGES DETECTED ===");
        _logger.LogInformation($"Version Change: {oldVersion} → {newVersion}");
        _logger.LogInformation($"Last Updated: {newConfig.LastUpdated:yyyy-MM-dd HH:mm:ss} UTC");
        
        // Log all new configuration values after the change
        _logger.LogInformation("--- New Delayed Processing Settings ---");
        // Reads each section of newConfig directly, so it relies on the sections being present in
        // the accepted config.
        _logger.LogInformation($"  DefaultDelaySeconds: {newConfig.DelayedProcessing.DefaultDelaySeconds}");
        _logger.LogInformation($"  FileStabilityCheckMs: {newConfig.DelayedProcessing.FileStabilityCheckMs}");
        _logger.LogInformation($"  EnableFileStabilityCheck: {newConfig.DelayedProcessing.EnableFileStabilityCheck}");
        
        _logger.LogInformation("--- New Enhanced Processing Settings ---");
        _logger.LogInformation($"  MaxQueueSize: {newConfig.EnhancedProcessing.MaxQueueSize:N0}");
        _logger.LogInformation($"  MemoryPressureThreshold: {newConfig.EnhancedProcessing.MemoryPressureThreshold:N0}");
        _logger.LogInformation($"  EnableBulkOperationDetection: {newConfig.EnhancedProcessing.EnableBulkOperationDetection}");
        _logger.LogInformation($"  EnableMemoryManagement: {newConfig.EnhancedProcessing.EnableMemoryManagement}");
        _logger.LogInformation($"  EnableEventRecovery: {newConfig.EnhancedProcessing.EnableEventRecovery}");
        _logger.LogInformation($"  BulkOperationThreshold: {newConfig.EnhancedProcessing.BulkOperationThreshold:N0}");
        _logger.LogInformation($"  FullScanSyncSchedule: {newConfig.EnhancedProcessing.FullScanSyncSchedule}");
        _logger.LogInformation($"  EnableEventDropRecovery: {newConfig.EnhancedProcessing.EnableEventDropRecovery}");
        _logger.LogInformation($"  EventDropRecoveryDelayMinutes: {newConfig.EnhancedProcessing.EventDropRecoveryDelayMinutes}");
        _logger.LogInformation($"  EventDropRecoveryQuietPeriodMinutes: {newConfig.EnhancedProcessing.EventDropRecoveryQuietPeriodMinutes}");
        _logger.LogInformation($"  FullScanCooldownPeriodMinutes: {newConfig.EnhancedProcessing.FullScanCooldownPeriodMinutes}");
        
        _logger.LogInformation("--- New Config Refresh Settings ---");
        _logger.LogInformation($"  IntervalMinutes: {newConfig.ConfigRefresh.IntervalMinutes}");
        _logger.LogInformation($"  EnablePeriodicRefresh: {newConfig.ConfigRefresh.EnablePeriodicRefresh}");
        
        _logger.LogInformation("--- New Circular Event Prevention Settings ---");
        _logger.LogInformation($"  TrackingWindowSeconds: {newConfig.CircularEventPrevention.TrackingWindowSeconds}");
        _logger.LogInformation($"  CleanupIntervalMinutes: {newConfig.CircularEventPrevention.CleanupIntervalMinutes}");
        _logger.LogInformation($"  EnableCircularEventPrevention: {newConfig.CircularEventPrevention.EnableCircularEventPrevention}");
        
        _logger.LogInformation("--- New Network Sync Settings ---");
        _logger.LogInformation($"  NetworkSyncSchedule: {newConfig.NetworkSync.NetworkSyncSchedule}");
        _logger.LogInformation($"  EnableRetry: {newConfig.NetworkSync.EnableRetry}");
        _logger.LogInformation($"  RetryAttempts: {newConfig.NetworkSync.RetryAttempts}");
        _logger.LogInformation($"  RetryDelaySeconds: {newConfig.NetworkSync.RetryDelaySeconds}");
        
        _logger.LogInformation("=== END CONFIGURATION CHANGES ===");
    }

    /// <summary>
    /// Runs before any server config exists, so each GetConfigValue call here can only use
    /// environment variables or appsettings.json.
    /// </summary>
    public NotificationWorker(ILogger<NotificationWorker> logger, IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _logger = logger;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        
        // Initialize internal debug logging service
        var debugOptions = new DebugLoggingOptions { EnableDebugLogging = GetConfigValue("EnableDebugLogging", false) };
        // The options object is wrapped once here, so the flag chosen now stays in effect until
        // UpdateDebugLoggingState changes it, as StartAsync does after authentication.
        _debugLoggingService = new DebugLoggingService(_loggerFactory.CreateLogger<DebugLoggingService>(), Microsoft.Extensions.Options.Options.Create(debugOptions));
        
        // Load configuration refresh interval with environment variable > dynamic configuration > appsettings.json fallback
        var configRefreshIntervalMinutes = GetConfigValue("ConfigRefresh:IntervalMinutes", 180);
        // Example: the default of 180 gives three hours between unforced fetches, while 0 means
        // the timed check in GetDynamicConfiguration never fires.
        _configRefreshInterval = TimeSpan.FromMinutes(configRefreshIntervalMinutes);
        
        // Load periodic refresh setting with environment variable > dynamic configuration > appsettings.json fallback
        _enablePeriodicRefresh = GetConfigValue("ConfigRefresh:EnablePeriodicRefresh", true);
        
        _logger.LogInformation($"Configuration refresh interval set to: {_configRefreshInterval.TotalMinutes} minutes");
        _logger.LogInformation($"Periodic configuration refresh: {(_enablePeriodicRefresh ? "ENABLED" : "DISABLED")}");
        
        // Enhanced debugging for configuration loading
        var directIntervalLoad = _configuration.GetValue<int>("ConfigRefresh:IntervalMinutes", -1);
        _logger.LogInformation($"Direct configuration test - ConfigRefresh:IntervalMinutes = {directIntervalLoad}");
        
        var testDefaultDelay = _configuration.GetValue<int>("DelayedProcessing:DefaultDelaySeconds", -1);
        _logger.LogInformation($"Direct configuration test - DelayedProcessing:DefaultDelaySeconds = {testDefaultDelay}");
        
        // Display initial configuration from appsettings.json
        _logger.LogInformation("=== INITIAL CONFIGURATION LOADED ===");
        // At this point GetConfigurationSource cannot report the server, because
        // _currentDynamicConfig is still null.
        _logger.LogInformation($"Configuration Source: {GetConfigurationSource()}");
        _logger.LogInformation($"Refresh Interval: {_configRefreshInterval.TotalMinutes} minutes");
        
        // Configuration will be loaded in StartAsync() after basic setup
    }

    /// <summary>
    /// Returns the cached operational credentials. It re-reads the secret only when forced or when
    /// an hour has passed since the last read, and it throws if no secret has ever been applied.
    /// </summary>
    private async Task<AWSCredentials> GetOperationalCredentials(bool forceRefresh = false)
    {
        if (forceRefresh || DateTime.UtcNow - _lastSecretCheck > _secretRefreshInterval)
        {
            // A missing AWS:SecretName throws. From ExecuteAsync, that exception reaches the outer
            // handler, which waits a minute before the next pass.
            var secretName = _configuration["AWS:SecretName"] ?? throw new InvalidOperationException("Secret name not configured");
            // Falls back to us-east-1 when AWS:Region is not set; ExecuteAsync uses the same
            // fallback for the SQS client.
            var region = RegionEndpoint.GetBySystemName(_configuration["AWS:Region"] ?? "us-east-1");
            
            // The Secrets Manager client is built from the reader keys obtained at authentication
            // and is disposed when the method returns.
            using var secretsManager = new AmazonSecretsManagerClient(_secretReaderCredentials, region);
            
            var request = new GetSecretValueRequest { SecretId = secretName };
            var response = await secretsManager.GetSecretValueAsync(request);

            // Comparing VersionId keeps the same credentials object while the secret is unchanged.
            // As a result, ExecuteAsync's comparison with _sqsClientCredentials does not rebuild
            // the SQS client after every hourly re-read.
            if (response.VersionId != _currentSecretVersion)
            {
                // Deserialize without options matches property names case-sensitively, so the
                // secret JSON must use the names AccessKey and SecretKey exactly as AwsSecrets
                // declares them.
                var secrets = JsonSerializer.Deserialize<AwsSecrets>(response.SecretString) 
                    ?? throw new InvalidOperationException("Failed to deserialize secrets");

                _currentCredentials = new BasicAWSCredentials(secrets.AccessKey, secrets.SecretKey);
                _currentSecretVersion = response.VersionId;
                _logger.LogInformation("Credentials refreshed from Secrets Manager");
            }
            
            _lastSecretCheck = DateTime.UtcNow;
        }

        // Throws only if no secret has been applied yet, for example when the first read ran but
        // returned no usable credentials.
        return _currentCredentials ?? throw new InvalidOperationException("Credentials not initialized");
    }

    /// <summary>
    /// Fetches the server configuration over HTTP when forced or when the refresh interval has
    /// passed. It validates the result, stores it if its Version is new, and pushes the settings
    /// that can change while running. It returns null when no configUrl is set and the cached
    /// config in every other case, including after a failed fetch.
    /// </summary>
    private async Task<DynamicSyncConfig?> GetDynamicConfiguration(bool forceRefresh = false)
    {
        // With periodic refresh off, only a forced call, such as the one in StartAsync, goes on to
        // fetch.
        if (!_enablePeriodicRefresh && !forceRefresh)
        {
            _logger.LogDebug("Periodic configuration refresh is disabled");
            return _currentDynamicConfig;
        }

        // Example: with a 180-minute interval and a last recorded check 200 minutes ago, the test
        // passes and a fetch runs. A zero interval never passes unless the call is forced.
        if (forceRefresh || (_configRefreshInterval > TimeSpan.Zero && DateTime.UtcNow - _lastConfigCheck > _configRefreshInterval))
        {
            try
            {
                var configUrl = _configuration["configUrl"] ?? "";
                
                if (string.IsNullOrWhiteSpace(configUrl))
                {
                    _logger.LogWarning("Configuration URL not found. Using static configuration.");
                    return null;
                }

                // TrimEnd removes every trailing slash, so a URL ending in two slashes loses both.
                if (configUrl.EndsWith('/')) configUrl = configUrl.TrimEnd('/');

                _logger.LogInformation($"Fetching dynamic configuration from: {configUrl}");

                // A new HttpClient is created for each fetch and disposed when the method returns.
                using var httpClient = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, configUrl);
                
                // Add authentication headers
                request.Headers.Add("X-Client-Id", syncSetting.ClientId);
                // The client identity from the registry settings is sent in these headers, which
                // is why StartAsync loads syncSetting before its first forced fetch.
                request.Headers.Add("X-Client-Secret", syncSetting.ClientKey);

                var response = await httpClient.SendAsync(request);
                
                if (response.IsSuccessStatusCode)
                {
                    var configJson = await response.Content.ReadAsStringAsync();
                    
                    // Add JSON deserialization options
                    var jsonOptions = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        AllowTrailingCommas = true
                    };
                    
                    // Case-insensitive matching lets the server send version or Version. Sections
                    // missing from the JSON keep the defaults declared in the nested config
                    // classes.
                    var dynamicConfig = JsonSerializer.Deserialize<DynamicSyncConfig>(configJson, jsonOptions);
                    
                    // A Version equal to the stored one skips validation and every update. A null
                    // result from Deserialize also goes to the else branch.
                    if (dynamicConfig != null && dynamicConfig.Version != _currentConfigVersion)
                    {
                        // Validate entire configuration first
                        if (ValidateEntireConfiguration(dynamicConfig))
                        {
                            // oldVersion is captured before the fields change, so the change log
                            // can show both versions. On the first accepted fetch it is the empty
                            // string.
                            var oldVersion = _currentConfigVersion;
                            _currentDynamicConfig = dynamicConfig;
                            _currentConfigVersion = dynamicConfig.Version;
                            _lastConfigCheck = DateTime.UtcNow;
                            
                            // Apply other configuration changes that don't require restart
                            if (dynamicConfig.ConfigRefresh != null)
                            {
                                // The new interval and enable flag take effect from the next
                                // unforced call. Setting the flag to false stops timed fetches
                                // until a forced call runs.
                                var newInterval = TimeSpan.FromMinutes(dynamicConfig.ConfigRefresh.IntervalMinutes);
                                var newEnablePeriodicRefresh = dynamicConfig.ConfigRefresh.EnablePeriodicRefresh;
                                
                                if (newInterval != _configRefreshInterval)
                                {
                                    _configRefreshInterval = newInterval;
                                    _logger.LogInformation($"Configuration refresh interval updated to: {_configRefreshInterval.TotalMinutes} minutes");
                                }
                                
                                if (newEnablePeriodicRefresh != _enablePeriodicRefresh)
                                {
                                    _enablePeriodicRefresh = newEnablePeriodicRefresh;
                                    _logger.LogInformation($"Periodic configuration refresh: {(_enablePeriodicRefresh ? "ENABLED" : "DISABLED")}");
                                }
                            }
                            
                            // Update file watcher duration settings if circular event prevention was updated
                            if (dynamicConfig.CircularEventPrevention != null)
                            {
                                // During the forced fetch in StartAsync the watcher does not exist
                                // yet, so the null-conditional call does nothing; StartAsync
                                // applies the durations itself once the watcher is created.
                                _fileWatcher?.UpdateTrackingDurations(
                                    dynamicConfig.CircularEventPrevention.TrackingWindowSeconds,
                                    dynamicConfig.CircularEventPrevention.CleanupIntervalMinutes);
                            }
                            
                            // Update network sync settings if available from server
                            if (dynamicConfig.NetworkSync != null)
                            {
                                _logger.LogInformation($"Network sync configuration updated from server: NetworkSyncSchedule={dynamicConfig.NetworkSync.NetworkSyncSchedule}");
                                
                                // Update network sync scheduler with new cron expression
                                if (_networkSyncScheduler != null)
                                {
                                    // Only a scheduler created at startup is updated. A schedule
                                    // sent later to a client that started with an empty one
                                    // creates nothing here.
                                    _networkSyncScheduler.UpdateSchedule(dynamicConfig.NetworkSync.NetworkSyncSchedule);
                                }
                            }
                            
                            // Check for network sync registry changes (user can enable/disable)
                            await CheckNetworkSyncRegistrySettings();
                            
                            // Update full scan sync settings if enhanced processing was updated
                            if (dynamicConfig.EnhancedProcessing != null)
                            {
                                // A null schedule from the server becomes the empty string before
                                // it is logged and passed to the scheduler.
                                var newFullScanSchedule = dynamicConfig.EnhancedProcessing.FullScanSyncSchedule ?? "";
                                _logger.LogInformation($"Full scan sync schedule updated from server: {newFullScanSchedule}");
                                
                                // Update full sync scheduler with new cron expression
                                if (_fullSyncScheduler != null)
                                {
                                    _fullSyncScheduler.UpdateSchedule(newFullScanSchedule);
                                }
                            }
                            
                            _logger.LogInformation($"🔄 CONFIGURATION VERSION CHANGED: {oldVersion} → {dynamicConfig.Version}");
                            _logger.LogInformation($"Dynamic configuration updated. Version: {dynamicConfig.Version}, LastUpdated: {dynamicConfig.LastUpdated:yyyy-MM-dd HH:mm:ss} UTC");
                            
                            // Show detailed changes
                            LogConfigurationChanges(oldVersion, dynamicConfig.Version, dynamicConfig);
                        }
                        else
                        {
                            // The rejected config is not stored and _currentConfigVersion stays as
                            // it was. The same version is therefore fetched and validated again at
                            // the next check.
                            _logger.LogWarning("❌ SERVER CONFIGURATION VALIDATION FAILED: Rejecting entire server response and using local defaults");
                            _logger.LogInformation($"Configuration Source: appsettings.json");
                        }
                    }
                    else
                    {
                        _logger.LogDebug($"Dynamic configuration unchanged (version: {dynamicConfig?.Version})");
                    }
                }
                else
                {
                    // A non-success status keeps whatever config was already stored and changes no
                    // timestamps.
                    _logger.LogWarning($"Failed to fetch dynamic configuration. Status: {response.StatusCode}");
                }
            }
            catch (HttpRequestException ex)
            {
                // Errors are logged and not rethrown, so a failed fetch never stops startup or the
                // queue loop; the cached config is returned below.
                _logger.LogError($"HTTP request failed while fetching dynamic configuration: {ex.Message}");
            }
            catch (JsonException ex)
            {
                _logger.LogError($"JSON deserialization failed for dynamic configuration: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Unexpected error while fetching dynamic configuration: {ex.Message}");
            }
        }

        // Returns the stored config, which after a rejected or failed fetch is still the
        // previously accepted one, or null if none was ever accepted.
        return _currentDynamicConfig;
    }

    /// <summary>
    /// Check network sync registry settings for changes (enable/disable)
    /// </summary>
    private async Task CheckNetworkSyncRegistrySettings()
    {
        // Compares the registry's network-mapping choice with whether _networkSync exists. Turning
        // sync off disposes the synchronizer and stops the scheduler, while turning it on only
        // logs, because the components are built only in StartAsync.
        try
        {
            var registrySettings = await SyncSettingHelper.LoadSavedSettingsFromRegistry();
            
            // Check if network sync was enabled or disabled
            bool networkSyncEnabled = registrySettings.NetworkMappingEnabled && !string.IsNullOrEmpty(registrySettings.NetworkFolder);
            // Example: the registry shows mapping enabled with a folder, but _networkSync is null
            // because it was off at startup. The values differ, so the enable branch runs and only
            // logs.
            bool currentlyEnabled = _networkSync != null;
            
            if (networkSyncEnabled != currentlyEnabled)
            {
                if (networkSyncEnabled)
                {
                    _logger.LogInformation($"Network sync enabled by user: {registrySettings.NetworkFolder}");
                }
                else
                {
                    _logger.LogInformation("Network sync disabled by user");
                    // Dispose network sync components
                    if (_networkSync != null)
                    {
                        _networkSync.Dispose();
                        _networkSync = null;
                    }
                    if (_networkSyncScheduler != null)
                    {
                        // The scheduler is stopped with CancellationToken.None before the field is
                        // cleared, so this stop is not cut short by a token.
                        await _networkSyncScheduler.StopAsync(CancellationToken.None);
                        _networkSyncScheduler = null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Registry read errors are logged and swallowed, so the surrounding configuration
            // update in GetDynamicConfiguration still completes.
            _logger.LogError(ex, "Error checking network sync registry settings");
        }
    }

    /// <summary>
    /// Returns the values for the delayed and enhanced processing settings taken from
    /// appsettings.json alone, using the same defaults as LoadFinalConfiguration.
    /// </summary>
    private (int defaultDelaySeconds, int stabilityCheckMs, bool enableFileStabilityCheck, 
             int maxQueueSize, int memoryPressureThreshold, bool enableBulkOperationDetection, 
             bool enableMemoryManagement, bool enableEventRecovery) LoadBaseConfiguration()
    {
        // Environment variables and server values are not consulted here; each read goes straight
        // to _configuration.
        _logger.LogInformation("Loading base configuration from appsettings.json");
        
        // Load delayed processing configuration from appsettings.json
        var defaultDelaySeconds = _configuration.GetValue("DelayedProcessing:DefaultDelaySeconds", 5);
        var stabilityCheckMs = _configuration.GetValue("DelayedProcessing:FileStabilityCheckMs", 200);
        var enableFileStabilityCheck = _configuration.GetValue("DelayedProcessing:EnableFileStabilityCheck", true);
        
        // Load base enhanced processing configuration from appsettings.json
        var maxQueueSize = _configuration.GetValue("EnhancedProcessing:MaxQueueSize", 50000);
        var memoryPressureThreshold = _configuration.GetValue("EnhancedProcessing:MemoryPressureThreshold", 30000);
        var enableBulkOperationDetection = _configuration.GetValue("EnhancedProcessing:EnableBulkOperationDetection", true);
        var enableMemoryManagement = _configuration.GetValue("EnhancedProcessing:EnableMemoryManagement", true);
        var enableEventRecovery = _configuration.GetValue("EnhancedProcessing:EnableEventRecovery", true);
        
        _logger.LogInformation($"Base configuration loaded: DefaultDelay={defaultDelaySeconds}s, MaxQueueSize={maxQueueSize}");
        
        return (defaultDelaySeconds, stabilityCheckMs, enableFileStabilityCheck, 
                maxQueueSize, memoryPressureThreshold, enableBulkOperationDetection, 
                enableMemoryManagement, enableEventRecovery);
    }

    /// <summary>
    /// Resolves each processing setting through GetConfigValue, so its result depends on StartAsync
    /// having already run the forced server fetch.
    /// </summary>
    private (int defaultDelaySeconds, int stabilityCheckMs, bool enableFileStabilityCheck, 
             int maxQueueSize, int memoryPressureThreshold, bool enableBulkOperationDetection, 
             bool enableMemoryManagement, bool enableEventRecovery, int bulkOperationThreshold, 
             string fullScanSyncSchedule, bool enableEventDropRecovery, int eventDropRecoveryDelayMinutes, 
             int eventDropRecoveryQuietPeriodMinutes, int fullScanCooldownPeriodMinutes) LoadFinalConfiguration()
    {
        _logger.LogInformation("Loading final configuration with fallback priority");
        
        // Load delayed processing configuration with fallback: environment > dynamic > appsettings
        var defaultDelaySeconds = GetConfigValue("DelayedProcessing:DefaultDelaySeconds", 5);
        var stabilityCheckMs = GetConfigValue("DelayedProcessing:FileStabilityCheckMs", 200);
        var enableFileStabilityCheck = GetConfigValue("DelayedProcessing:EnableFileStabilityCheck", true);
        
        // Load enhanced processing configuration with fallback: environment > dynamic > appsettings
        var maxQueueSize = GetConfigValue("EnhancedProcessing:MaxQueueSize", 50000);
        var memoryPressureThreshold = GetConfigValue("EnhancedProcessing:MemoryPressureThreshold", 30000);
        var enableBulkOperationDetection = GetConfigValue("EnhancedProcessing:EnableBulkOperationDetection", true);
        var enableMemoryManagement = GetConfigValue("EnhancedProcessing:EnableMemoryManagement", true);
        var enableEventRecovery = GetConfigValue("EnhancedProcessing:EnableEventRecovery", true);
        var bulkOperationThreshold = GetConfigValue("EnhancedProcessing:BulkOperationThreshold", 1000);
        // An empty schedule string here later means StartAsync creates no full-scan scheduler.
        var fullScanSyncSchedule = GetConfigValue("EnhancedProcessing:FullScanSyncSchedule", "");
        var enableEventDropRecovery = GetConfigValue("EnhancedProcessing:EnableEventDropRecovery", true);
        var eventDropRecoveryDelayMinutes = GetConfigValue("EnhancedProcessing:EventDropRecoveryDelayMinutes", 3);
        var eventDropRecoveryQuietPeriodMinutes = GetConfigValue("EnhancedProcessing:EventDropRecoveryQuietPeriodMinutes", 3);
        var fullScanCooldownPeriodMinutes = GetConfigValue("EnhancedProcessing:FullScanCooldownPeriodMinutes", 3);
        
        _logger.LogInformation($"Final configuration loaded: DefaultDelay={defaultDelaySeconds}s, MaxQueueSize={maxQueueSize}, BulkThreshold={bulkOperationThreshold}");
        
        return (defaultDelaySeconds, stabilityCheckMs, enableFileStabilityCheck, 
                maxQueueSize, memoryPressureThreshold, enableBulkOperationDetection, 
                enableMemoryManagement, enableEventRecovery, bulkOperationThreshold, 
                fullScanSyncSchedule, enableEventDropRecovery, eventDropRecoveryDelayMinutes, 
                eventDropRecoveryQuietPeriodMinutes, fullScanCooldownPeriodMinutes);
    }

    /// <summary>
    /// Overrides the host's start hook so that all setup finishes before base.StartAsync launches
    /// ExecuteAsync. An exception thrown here stops the service from starting.
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // STEP 1: Load base configuration from appsettings.json
        _logger.LogInformation("=== STARTING CONFIGURATION LOADING ===");
        _logger.LogInformation("Step 1: Loading base configuration from appsettings.json");
        LoadBaseConfiguration();
        
        // Load settings from registry
        _logger.LogInformation("Step 2: Loading sync settings from registry");
        // The registry copy replaces the empty SyncSetting. ClientId, ClientKey and SyncFolder
        // must all be present, or the process exits with code 0.
        syncSetting = await SyncSettingHelper.LoadSavedSettingsFromRegistry();
        if (string.IsNullOrWhiteSpace(syncSetting.ClientId) ||
            string.IsNullOrWhiteSpace(syncSetting.ClientKey) ||
            string.IsNullOrWhiteSpace(syncSetting.SyncFolder))
        {
            _logger.LogError("Invalid settings found. Please check the settings.");
            Environment.Exit(0);
        }

        // Get API URLs
        _logger.LogInformation("Step 3: Loading API URLs from configuration");
        // Trailing slashes are removed from each URL so that later code can append a path after a
        // single slash. authUrl and QueueManagementApiUrl are required, while auditUrl and
        // autoSyncAuthUrl may be empty.
        var apiUrl = _configuration["authUrl"] ?? "";
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            _logger.LogError("API URL not found. Please check the settings.");
            Environment.Exit(0);
        }

        if (apiUrl.EndsWith('/')) apiUrl = apiUrl.TrimEnd('/');

        var auditUrl = _configuration["auditUrl"] ?? "";
        if (auditUrl.EndsWith('/')) auditUrl = auditUrl.TrimEnd('/');

        var autoSyncAuthUrl = _configuration["autoSyncAuthUrl"] ?? "";
        if (autoSyncAuthUrl.EndsWith('/')) autoSyncAuthUrl = autoSyncAuthUrl.TrimEnd('/');

        var queueManagementApiUrl = _configuration["QueueManagementApiUrl"] ?? "";
        if (string.IsNullOrWhiteSpace(queueManagementApiUrl))
        {
            _logger.LogError("Queue Management API URL not found. Please check the settings.");
            Environment.Exit(0);
        }

        // GetOrCreateQueueAsync later appends a slash and the customer ID to this value.
        if (queueManagementApiUrl.EndsWith('/')) queueManagementApiUrl = queueManagementApiUrl.TrimEnd('/');

        // STEP 4: Authenticate with external API 
        _logger.LogInformation("Step 4: Authenticating with external API");
        SyncLoginResponse? response = null;
        try
        {
            _logger.LogInformation($"Calling external API to authenticate: {apiUrl}");
            // The response supplies the reader keys for Secrets Manager, the identity pool ID, the
            // bucket and prefix settings, and the debug-logging flag used below.
            response = await SyncSettingHelper.CallExternalApiAsync(apiUrl, syncSetting.ClientId, syncSetting.ClientKey);
            _secretReaderCredentials = new BasicAWSCredentials(response.SecretReaderAccessKey, response.SecretReaderAccessSecret);
        }
        catch (HttpRequestException httpEx)
        {
            // Each failure branch leaves response null. Startup continues until the identity-pool
            // check, which then throws.
            _logger.LogError($"HTTP request failed: {httpEx.Message}");
            response = null;
        }
        catch (TaskCanceledException tcEx)
        {
            _logger.LogError($"Request timed out: {tcEx.Message}");
            response = null;
        }
        catch (JsonException jsonEx)
        {
            _logger.LogError($"JSON serialization/deserialization error: {jsonEx.Message}");
            response = null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"An unexpected error occurred: {ex.Message}");
            response = null;
        }

        // STEP 5: Update debug logging from auth response after authentication
        _logger.LogInformation("Step 5: Updating debug logging from auth response");
        if (response != null)
        {
            // Only a successful authentication changes the debug-logging state chosen in the
            // constructor.
            _debugLoggingService?.UpdateDebugLoggingState(response.EnableDebugLogging);
            _logger.LogInformation($"Debug logging updated from auth response: {response.EnableDebugLogging}");
        }

        // STEP 6: Initialize customer ID
        _logger.LogInformation("Step 6: Initializing customer ID");
        // An ID already stored in the registry is reused. Otherwise one is built from the
        // sanitized machine name plus six random characters and saved, so later starts send the
        // same customer ID to the queue service.
        string customerId = syncSetting.CustomerId ?? "";
        if (string.IsNullOrWhiteSpace(customerId))
        {
            var sanitizedWorkstationName = StringUtils.SanitizeWorkstationName(Environment.MachineName);
            var randomToken = StringUtils.GenerateRandomString(6);
            customerId = $"{sanitizedWorkstationName}-{randomToken}";
            syncSetting.CustomerId = customerId;
            await SyncSettingHelper.SaveSettingsToRegistry(S3SyncConstants.CustomerIdRegistryKeyName, customerId);

        }

        _logger.LogInformation("Step 7: Creating AWS clients");
        // Region resolution uses the same us-east-1 fallback as the credential and SQS code.
        var region = RegionEndpoint.GetBySystemName(_configuration["AWS:Region"] ?? "us-east-1");

        // Ensure response is not null before using it
        if (response?.IdentityPoolId == null)
        {
            // An authentication failure surfaces here: StartAsync throws instead of building S3
            // clients without an identity pool.
            throw new InvalidOperationException("Identity Pool ID not received from authentication response");
        }

        // S3 access uses Cognito identity-pool credentials, separate from the Secrets Manager keys
        // that ExecuteAsync uses for SQS.
        var s3Client = new AmazonS3Client(
            new Amazon.CognitoIdentity.CognitoAWSCredentials(response.IdentityPoolId, region),
            region);

        var transferUtility = new TransferUtility(s3Client);
        var s3ServiceLogger = _loggerFactory.CreateLogger<S3Service>();
        // The S3 service is bound to the bucket named in the authentication response.
        var s3Service = new S3Service(s3Client, response.BucketName, s3ServiceLogger);

        // Fetch dynamic configuration from server
        _logger.LogInformation("Step 7: Attempting to fetch dynamic configuration from server");
        // Forced so that it runs even when periodic refresh is off or the interval is zero. It
        // must come before LoadFinalConfiguration so that server values take part in the
        // resolution.
        await GetDynamicConfiguration(true);

        // STEP 8: Load final configuration with proper fallback and log all values
        _logger.LogInformation("Step 8: Loading final configuration with proper fallback");
        var (defaultDelaySeconds, stabilityCheckMs, enableFileStabilityCheck, 
             maxQueueSize, memoryPressureThreshold, enableBulkOperationDetection, 
             enableMemoryManagement, enableEventRecovery, bulkOperationThreshold, 
             fullScanSyncSchedule, enableEventDropRecovery, eventDropRecoveryDelayMinutes, eventDropRecoveryQuietPeriodMinutes, fullScanCooldownPeriodMinutes) = LoadFinalConfiguration();
        
        LogConfigurationDetails("STARTUP", defaultDelaySeconds, stabilityCheckMs, enableFileStabilityCheck, 
            maxQueueSize, memoryPressureThreshold, enableBulkOperationDetection, 
            enableMemoryManagement, enableEventRecovery, bulkOperationThreshold, 
            fullScanSyncSchedule, enableEventDropRecovery, eventDropRecoveryDelayMinutes, eventDropRecoveryQuietPeriodMinutes, fullScanCooldownPeriodMinutes);

        // Configure enhanced event processing with final configuration
        var enhancedConfig = new S3SyncCommon.EnhancedDelayedFileEventProcessor.EnhancedProcessingConfig
        {
            DefaultVerificationDelay = TimeSpan.FromSeconds(defaultDelaySeconds),
            FileStabilityCheckDelay = TimeSpan.FromMilliseconds(stabilityCheckMs),
            EnableFileStabilityCheck = enableFileStabilityCheck,
            MaxQueueSize = maxQueueSize,
            EnableBulkOperationDetection = enableBulkOperationDetection,
            EnableMemoryManagement = enableMemoryManagement,
            BulkOperationThreshold = bulkOperationThreshold
        };

        _logger.LogInformation($"Enhanced processing configured: DefaultDelay={defaultDelaySeconds}s, StabilityCheck={enableFileStabilityCheck}, MaxQueueSize={enhancedConfig.MaxQueueSize}");

        // Create EventDropRecoveryConfig from event drop recovery configuration
        var eventRecoveryConfig = new S3SyncCommon.EventDropRecoveryConfig
        {
            EnableEventDropRecovery = enableEventDropRecovery,
            EventDropRecoveryDelay = TimeSpan.FromMinutes(eventDropRecoveryDelayMinutes),
            EventDropRecoveryQuietPeriod = TimeSpan.FromMinutes(eventDropRecoveryQuietPeriodMinutes),
            FullScanCooldown = TimeSpan.FromMinutes(fullScanCooldownPeriodMinutes)
        };
        
        // Initialize network sync if enabled
        _networkSync = null;
        // Network sync needs both the registry flag and a folder. Otherwise _networkSync stays
        // null, and the watcher, synchronizer and orchestrator receive null.
        if (syncSetting.NetworkMappingEnabled && !string.IsNullOrEmpty(syncSetting.NetworkFolder))
        {
            // Get network sync configuration (dynamic server > registry defaults)
            var networkSyncSchedule = GetConfigValue("NetworkSync:NetworkSyncSchedule", "");
            var networkSyncConfig = new S3SyncCommon.NetworkSyncConfig
            {
                NetworkFolder = syncSetting.NetworkFolder,
                LocalFolder = syncSetting.SyncFolder,
                NetworkSyncSchedule = networkSyncSchedule,
                EnableRetry = GetConfigValue("NetworkSync:EnableRetry", true),
                RetryAttempts = GetConfigValue("NetworkSync:RetryAttempts", 3),
                RetryDelaySeconds = GetConfigValue("NetworkSync:RetryDelaySeconds", 5),
                RemovePrefix = response.RemovePrefix
            };
            // The synchronizer copies between the network folder and the local sync folder, with
            // the retry settings resolved just above.
            _networkSync = new NetworkFolderSynchronizer(networkSyncConfig, _loggerFactory.CreateLogger<NetworkFolderSynchronizer>());
            _logger.LogInformation($"Network folder synchronizer initialized: {syncSetting.NetworkFolder}");
            
            // Initialize network sync scheduler if cron expression is provided
            if (!string.IsNullOrEmpty(networkSyncSchedule))
            {
                // The scheduler is started with CancellationToken.None on a separate task that is
                // not awaited, so StartAsync does not wait for it; StopAsync ends it by disposing
                // it.
                _networkSyncScheduler = new NetworkSyncScheduler(
                    _loggerFactory.CreateLogger<NetworkSyncScheduler>(),
                    _networkSync,
                    networkSyncSchedule);
                
                // Start network sync scheduler
                _ = Task.Run(async () => 
                {
                    await _networkSyncScheduler.StartAsync(CancellationToken.None);
                });
                _logger.LogInformation($"Network sync scheduler started with cron expression: {networkSyncSchedule}");
            }
            else
            {
                _logger.LogInformation("Network sync scheduler disabled (empty cron expression)");
            }
        }
        
        // Apply circular event prevention configuration (dynamic server > appsettings.json)
        var trackingWindowSeconds = GetConfigValue("CircularEventPrevention:TrackingWindowSeconds", 30);
        // Defaults of 30 seconds and 5 minutes apply when neither an environment variable, the
        // server nor appsettings.json sets these values.
        var cleanupIntervalMinutes = GetConfigValue("CircularEventPrevention:CleanupIntervalMinutes", 5);
        var enableCircularEventPrevention = GetConfigValue("CircularEventPrevention:EnableCircularEventPrevention", true);

        // Initialize download tracking server for inter-process communication
        _downloadTrackingServer = new DownloadTrackingServer(_loggerFactory.CreateLogger<DownloadTrackingServer>(), trackingWindowSeconds);
        // The tracking server is started without being awaited, so it may still be starting when
        // it is handed to the file watcher below.
        _ = Task.Run(async () => 
        {
            await _downloadTrackingServer.StartServer();
        });
        _logger.LogInformation("Download tracking server started for inter-process communication");

        // Initialize file watcher with enhanced configuration and network sync
        _fileWatcher = new S3SyncCommon.ImprovedLocalFileWatcher(syncSetting.SyncFolder, s3Service, _loggerFactory, response.RemovePrefix, response.BackupPrefix, response.MaxDownloadSize, response.ImageOnly, enhancedConfig, eventRecoveryConfig, _debugLoggingService, _networkSync, _downloadTrackingServer);
        
        // With prevention disabled, UpdateTrackingDurations is not called here.
        // GetDynamicConfiguration still calls it when a newly accepted server config includes this
        // section.
        if (enableCircularEventPrevention)
        {
            _fileWatcher.UpdateTrackingDurations(trackingWindowSeconds, cleanupIntervalMinutes);
            _logger.LogInformation($"Circular event prevention enabled: {trackingWindowSeconds}s tracking window, {cleanupIntervalMinutes}min cleanup");
        }
        else
        {
            _logger.LogInformation("Circular event prevention disabled");
        }

        // Get or create queue
        var (queueUrl, bucketName) = await GetOrCreateQueueAsync(
            queueManagementApiUrl,
            syncSetting.ClientId,
            syncSetting.ClientKey,
            customerId);

        // The synchronizer receives the bucket name from the queue service, not the one from the
        // authentication response used for s3Service.
        _synchronizer = new S3NotificationSynchronizer(
            transferUtility,
            syncSetting,
            response,
            queueManagementApiUrl,
            response.AuditDownload,
            auditUrl,
            autoSyncAuthUrl,
            _loggerFactory.CreateLogger<S3NotificationSynchronizer>(),
            _fileWatcher,
            bucketName,
            _debugLoggingService,
            _networkSync);

        _queueUrl = queueUrl;
        
        // The schedule is resolved again through GetConfigValue with the same key as in
        // LoadFinalConfiguration, so both reads give the same value.
        var fullScanSchedule = GetConfigValue("EnhancedProcessing:FullScanSyncSchedule", "");
        if (!string.IsNullOrEmpty(fullScanSchedule))
        {
            var orchestrator = new SyncOrchestrator(
                _loggerFactory.CreateLogger<SyncOrchestrator>(),
                _loggerFactory,
                s3Service,
                syncSetting.SyncFolder ?? "",
                bucketName,
                response.PathPrefix ?? "",
                response.RemovePrefix ?? "",
                response.MaxDownloadSize,
                response.ImageOnly,
                response.IgnoreSize,
                response.IgnoreTimestamp,
                _networkSync);
            
            _fullSyncScheduler = new FullSyncScheduler(
                _loggerFactory.CreateLogger<FullSyncScheduler>(),
                orchestrator,
                fullScanSchedule);
            
            _ = Task.Run(async () => 
            {
                await _fullSyncScheduler.StartAsync(CancellationToken.None);
            });
            _logger.LogInformation($"Full sync scheduler started with cron expression: {fullScanSchedule}");
        }
        else
        {
            _logger.LogInformation("Full sync scheduler disabled (empty FullScanSyncSchedule)");
        }
        
        // ExecuteAsync starts here, after _queueUrl and _synchronizer have been set.
        await base.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the queue management service for this customer's queue by POSTing the client ID and
    /// secret as JSON, and returns the queue URL and bucket name it sends back. Any failure is
    /// logged and rethrown, which aborts StartAsync.
    /// </summary>
    private async Task<(string queueUrl, string bucketName)> GetOrCreateQueueAsync(
        string queueManagementApiUrl, 
        string clientId, 
        string clientKey, 
        string customerId)
    {
        try
        {
            using var httpClient = new HttpClient();
            var requestBody = new SyncLoginRequest()
            {
                ClientId = clientId,
                ClientSecret = clientKey
            };

            var json = JsonSerializer.Serialize(requestBody);
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            // Example: a base URL ending in /queues and customer ID PC01-ab12cd produce a POST to
            // /queues/PC01-ab12cd.
            var request = new HttpRequestMessage(HttpMethod.Post, $"{queueManagementApiUrl}/{customerId}")
            {
                Content = content
            };

            var response = await httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                throw new Exception($"Queue management service returned {response.StatusCode}: {errorContent}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            _logger.LogInformation($"Received response from queue management service");
            
            // Add JSON deserialization options to match the server response format
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                AllowTrailingCommas = true
            };
            
            // Case-insensitive matching accepts bucketName or BucketName in the service's JSON.
            var queueInfo = JsonSerializer.Deserialize<QueueInfo>(responseContent, jsonOptions);
            
            if (queueInfo == null)
            {
                throw new Exception("Failed to deserialize queue info response");
            }
            
            _logger.LogInformation($"Deserialized QueueInfo: BucketName={queueInfo.BucketName}, QueueUrl={queueInfo.QueueUrl}");
            
            // Both values are required. A missing one throws, so startup never continues with only
            // half of the queue information.
            var bucketName = queueInfo.BucketName ?? throw new Exception("Bucket name not received from service");
            var queueUrl = queueInfo.QueueUrl ?? throw new Exception("Queue URL not received from service");
            return (queueUrl, bucketName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to get or create queue for customer {customerId}");
            // throw; rethrows the same exception with its original stack trace.
            throw;
        }
    }

    /// <summary>
    /// base.StopAsync runs first; it signals ExecuteAsync to stop and waits for it or for the
    /// host's stop token. The components are disposed only after that.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        _fileWatcher?.Dispose();
        _downloadTrackingServer?.Dispose();
        // The schedulers are disposed before _networkSync, which the network scheduler was given
        // at startup.
        _fullSyncScheduler?.Dispose();
        _networkSyncScheduler?.Dispose();
        _networkSync?.Dispose();
    }

    /// <summary>
    /// Polls the queue until the host stops. On each pass it keeps three things current: the server
    /// configuration, the operational credentials and the SQS client built from them.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation($"Queue URL: {_queueUrl}");
            
        // A blank queue URL ends the process with code 0 instead of polling.
        if (string.IsNullOrWhiteSpace(_queueUrl))
        {
            _logger.LogError("Queue URL not found. Please check the settings.");
            Environment.Exit(0);   
        }

        var regionName = _configuration["AWS:Region"] ?? "us-east-1";
        var region = RegionEndpoint.GetBySystemName(regionName);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Check for configuration updates at the beginning of each loop
                var currentDynamicConfig = await GetDynamicConfiguration(false);
                // Each pass asks for a refresh, but GetDynamicConfiguration fetches only when its
                // interval has passed. With the 20-second long poll, this check runs roughly every
                // 20 seconds while the queue is idle.
                if (currentDynamicConfig != null)
                {
                    _logger.LogDebug($"Configuration refresh check completed. Current version: {_currentConfigVersion}");
                }

                // Normally returns the cached credentials, because the secret is read at most
                // hourly.
                var credentials = await GetOperationalCredentials();
                
                // Create new SQS client if credentials changed
                if (_sqsClient == null || _sqsClientCredentials != credentials)
                {
                    // On the first pass _sqsClient is still null, so the null-conditional Dispose
                    // does nothing.
                    _sqsClient?.Dispose();
                    _sqsClient = new AmazonSQSClient(credentials, region);
                    _sqsClientCredentials = credentials;
                    _logger.LogInformation("Created new SQS client with updated credentials");
                }

                // Up to 10 messages per call, the most SQS returns at once, with a 20-second long
                // poll, the longest SQS allows, so an idle queue costs about one request every 20
                // seconds.
                var receiveRequest = new Amazon.SQS.Model.ReceiveMessageRequest
                {
                    QueueUrl = _queueUrl,
                    MaxNumberOfMessages = 10,
                    WaitTimeSeconds = 20
                };

                try
                {
                    // The stopping token is passed so that a stop request can end a long poll that
                    // is in progress.
                    var response = await _sqsClient.ReceiveMessageAsync(receiveRequest, stoppingToken);

                    foreach (var message in response.Messages)
                    {
                        try
                        {
                            // Messages are handled one at a time in the order received. A message
                            // that is not deleted becomes visible again after the queue's
                            // visibility timeout and is received again.
                            var success = await _synchronizer.HandleS3Event(message.Body);

                            // Delete message AFTER successful processing
                            if (success == true)
                            {
                                await _sqsClient.DeleteMessageAsync(_queueUrl, message.ReceiptHandle);
                            }
                        }
                        catch (AmazonServiceException)
                        {
                            // Refresh credentials and retry
                            _logger.LogInformation("Authentication failed, refreshing credentials and retrying...");
                            // Any AWS service error while handling or deleting a message is
                            // treated as expired credentials: the secret is read again, the SQS
                            // client is rebuilt and the message is handled once more. An error in
                            // this retry leaves the catch and ends the batch, so its remaining
                            // messages wait to be received again.
                            credentials = await GetOperationalCredentials(true);
                            _sqsClient.Dispose();
                            _sqsClient = new AmazonSQSClient(credentials, region);
                            _sqsClientCredentials = credentials;
                            
                            var retrySuccess = await _synchronizer.HandleS3Event(message.Body);
                                if (retrySuccess == true)
                                {
                                    await _sqsClient.DeleteMessageAsync(_queueUrl, message.ReceiptHandle);
                                }
                        }
                    }
                }
                catch (AmazonServiceException)
                {
                    // A failed receive, or an AWS error escaping the per-message retry, forces a
                    // secret re-read and a new client. The loop then polls again at once, without
                    // a delay.
                    _logger.LogInformation("SQS Authentication failed, refreshing credentials...");
                    credentials = await GetOperationalCredentials(true);
                    _sqsClient.Dispose();
                    _sqsClient = new AmazonSQSClient(credentials, region);
                    _sqsClientCredentials = credentials;
                }
            }
            catch (Exception ex)
            {
                // Any other error, including a failed secret read, pauses the loop for 60 seconds.
                // If the host is stopping, Task.Delay throws on the cancelled token and the method
                // ends.
                _logger.LogError(ex, "Error in notification worker");
                await Task.Delay(60000, stoppingToken);
            }
        }
    }

    /// <summary>
    /// AWS secrets model
    /// </summary>
    private class AwsSecrets
    {
        /// <summary>
        /// AWS access key
        /// </summary>
        public string AccessKey { get; set; } = "";

        /// <summary>
        /// AWS secret key
        /// </summary>
        public string SecretKey { get; set; } = "";
    }

    /// <summary>
    /// Dynamic configuration model for client-server configuration
    /// </summary>
    private class DynamicSyncConfig
    {
        /// <summary>
        /// Configuration version for tracking updates
        /// </summary>
        public string Version { get; set; } = "";
        
        /// <summary>
        /// Last updated timestamp
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Delayed processing configuration section
        /// </summary>
        public DelayedProcessingConfig DelayedProcessing { get; set; } = new();
        
        /// <summary>
        /// Enhanced processing configuration section
        /// </summary>
        public EnhancedProcessingConfig EnhancedProcessing { get; set; } = new();
        
        /// <summary>
        /// Configuration refresh settings (managed by server)
        /// </summary>
        public ConfigRefreshConfig ConfigRefresh { get; set; } = new();
        
        /// <summary>
        /// Circular event prevention configuration section
        /// </summary>
        public CircularEventPreventionConfig CircularEventPrevention { get; set; } = new();
        
        /// <summary>
        /// Network sync configuration section
        /// </summary>
        public NetworkSyncConfig NetworkSync { get; set; } = new();
    }

    /// <summary>
    /// Delayed processing configuration from server
    /// </summary>
    private class DelayedProcessingConfig
    {
        /// <summary>
        /// These initializers apply when a server response omits a field. They equal the fallback
        /// defaults that LoadFinalConfiguration passes to GetConfigValue, such as 5 seconds here.
        /// </summary>
        public int DefaultDelaySeconds { get; set; } = 5;
        /// <summary>
        /// ValidateEntireConfiguration does not range-check this value, unlike DefaultDelaySeconds.
        /// </summary>
        public int FileStabilityCheckMs { get; set; } = 200;
        public bool EnableFileStabilityCheck { get; set; } = true;
    }

    /// <summary>
    /// Enhanced processing configuration from server
    /// </summary>
    private class EnhancedProcessingConfig
    {
        /// <summary>
        /// Property names must match the second part of the EnhancedProcessing keys, because
        /// GetDynamicConfigValue finds them by reflection.
        /// </summary>
        public int MaxQueueSize { get; set; } = 50000;
        public int MemoryPressureThreshold { get; set; } = 30000;
        public bool EnableBulkOperationDetection { get; set; } = true;
        public bool EnableMemoryManagement { get; set; } = true;
        public bool EnableEventRecovery { get; set; } = true;
        public int BulkOperationThreshold { get; set; } = 1000;
        /// <summary>
        /// An empty value means no full-scan scheduler is created at startup. Otherwise the value
        /// is passed to FullSyncScheduler as its schedule and can be updated later by the server.
        /// </summary>
        public string FullScanSyncSchedule { get; set; } = "";
        public bool EnableEventDropRecovery { get; set; } = true;
        /// <summary>
        /// StartAsync turns these three minute values into TimeSpans for EventDropRecoveryConfig.
        /// Validation allows each of them 1 to 120 minutes.
        /// </summary>
        public int EventDropRecoveryDelayMinutes { get; set; } = 3;
        public int EventDropRecoveryQuietPeriodMinutes { get; set; } = 3;
        public int FullScanCooldownPeriodMinutes { get; set; } = 3;
    }

    /// <summary>
    /// Configuration refresh settings (managed by server)
    /// </summary>
    private class ConfigRefreshConfig
    {
        /// <summary>
        /// 180 minutes matches the constructor's fallback. Zero passes validation and stops timed
        /// refreshes.
        /// </summary>
        public int IntervalMinutes { get; set; } = 180;
        /// <summary>
        /// Copied to _enablePeriodicRefresh when a new version is accepted, and logged only when it
        /// differs from the current value.
        /// </summary>
        public bool EnablePeriodicRefresh { get; set; } = true;
    }

    /// <summary>
    /// Circular event prevention configuration from server
    /// </summary>
    private class CircularEventPreventionConfig
    {
        /// <summary>
        /// Also passed to DownloadTrackingServer at startup, but later server changes reach only
        /// the file watcher, through UpdateTrackingDurations.
        /// </summary>
        public int TrackingWindowSeconds { get; set; } = 30;
        public int CleanupIntervalMinutes { get; set; } = 5;
        /// <summary>
        /// Read only at startup. GetDynamicConfiguration forwards new durations to the watcher
        /// without looking at this flag.
        /// </summary>
        public bool EnableCircularEventPrevention { get; set; } = true;
    }
    
    /// <summary>
    /// Network sync configuration from server
    /// </summary>
    private class NetworkSyncConfig
    {
        /// <summary>
        /// An empty schedule at startup leaves the network scheduler uncreated. A later non-empty
        /// value updates only a scheduler that already exists.
        /// </summary>
        public string NetworkSyncSchedule { get; set; } = "";
        public bool EnableRetry { get; set; } = true;
        public int RetryAttempts { get; set; } = 3;
        public int RetryDelaySeconds { get; set; } = 5;
    }
}
