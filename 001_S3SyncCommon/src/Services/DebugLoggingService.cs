using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace S3SyncCommon;

/// <summary>
/// Service for controlling debug logging based on server configuration
/// </summary>
public class DebugLoggingService
{
    private readonly ILogger<DebugLoggingService> _logger;
    private bool _enableDebugLogging;

    public DebugLoggingService(ILogger<DebugLoggingService> logger, IOptions<DebugLoggingOptions> options)
    {
        _logger = logger;
        // Starts from the configured value; later server responses can override it through
        // UpdateDebugLoggingState.
        _enableDebugLogging = options.Value.EnableDebugLogging;
    }

    /// <summary>
    /// Update debug logging state from server response
    /// </summary>
    public void UpdateDebugLoggingState(bool enableDebugLogging)
    {
        // Logs only on a real change, so repeated server responses carrying the same value add no
        // log lines.
        if (_enableDebugLogging != enableDebugLogging)
        {
            _enableDebugLogging = enableDebugLogging;
            _logger.LogInformation($"Debug logging {(enableDebugLogging ? "enabled" : "disabled")} by server configuration");
        }
    }

    /// <summary>
    /// Check if debug logging is enabled
    /// </summary>
    public bool IsDebugLoggingEnabled => _enableDebugLogging;

    /// <summary>
    /// Log debug message if debug logging is enabled
    /// </summary>
    public void LogDebug(ILogger logger, string message, params object[] args)
    {
        if (_enableDebugLogging)
        {
            // Written at Information level, so whether the text appears depends on this flag and
            // not on the logger's Debug filter.
            logger.LogInformation(message, args);
        }
    }

    /// <summary>
    /// Log debug message if debug logging is enabled (simple string overload)
    /// </summary>
    public void LogDebug(ILogger logger, string message)
    {
        if (_enableDebugLogging)
        {
            logger.LogInformation(message);
        }
    }
}

/// <summary>
/// Configuration options for debug logging
/// </summary>
public class DebugLoggingOptions
{
    /// <summary>
    /// Enable debug logging (default: false)
    /// </summary>
    public bool EnableDebugLogging { get; set; } = false;
}
