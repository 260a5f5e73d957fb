/*
 * Tells a local tracking service, over one persistent named pipe, which files were downloaded.
 * Connect opens the pipe with a timeout and wraps it in a line reader and an auto-flushing writer.
 * MarkFileAsDownloaded then writes one JSON request line and waits for one JSON reply line. A
 * single semaphore serializes connecting and sending, so only one request-reply exchange is on the
 * pipe at a time. A lost connection only clears _isConnected, and the next Connect disposes the
 * stale streams before dialing again.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;
using System.Text.Json;

namespace S3SyncCommon;

/// <summary>
/// Client for notifying the download tracking service about downloads
/// </summary>
public class DownloadTrackingClient : IDisposable
{
    private readonly ILogger<DownloadTrackingClient>? _logger;
    private readonly string _pipeName;
    /// <summary>
    /// Guards the connection fields and the pipe; each reply is read under the same lock as its
    /// request, so replies cannot be paired with the wrong caller.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    private bool _isDisposed;
    /// <summary>
    /// Set only after a successful ConnectAsync; cleared on an empty reply, an IOException or
    /// Disconnect, while the streams may stay open until CleanupConnection runs.
    /// </summary>
    private bool _isConnected;
    private NamedPipeClientStream? _pipeClient;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    
    public bool IsConnected => _isConnected;

    /// <summary>
    /// Initialize the download tracking client
    /// </summary>
    public DownloadTrackingClient(ILogger<DownloadTrackingClient>? logger = null, string pipeName = "S3SyncDownloadTracking")
    {
        _logger = logger;
        _pipeName = pipeName;
    }

    /// <summary>
    /// Connect to the tracking service
    /// </summary>
    public async Task<bool> Connect(int timeoutMs = 5000)
    {
        // A disposed client returns before touching the semaphore, which Dispose has already
        // disposed.
        if (_isDisposed)
            return false;

        await _connectionLock.WaitAsync();
        try
        {
            // Checked again under the lock so two callers racing to connect produce one
            // connection.
            if (_isConnected)
                return true;

            _logger?.LogDebug($"Attempting to connect to Named Pipe: {_pipeName}");

            // The token cancels ConnectAsync after timeoutMs, 5000 ms by default.
            using var cts = new CancellationTokenSource(timeoutMs);
            CleanupConnection(); // a pipe left by a lost connection
            // The "." server name targets the local machine, and the Asynchronous option lets the
            // connect, read and write calls run without blocking a thread.
            _pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            
            try
            {
                await _pipeClient.ConnectAsync(cts.Token);
                
                _reader = new StreamReader(_pipeClient);
                // AutoFlush pushes each written line to the pipe at once; without it a request
                // could sit in the buffer while ReadLineAsync waits for a reply.
                _writer = new StreamWriter(_pipeClient) { AutoFlush = true };
                _isConnected = true;

                _logger?.LogInformation("Successfully connected to download tracking service");
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the token is reported as a timeout, and the half-built streams
                // are disposed so the next attempt starts clean.
                _logger?.LogWarning($"Connection timeout after {timeoutMs}ms");
                CleanupConnection();
                return false;
            }
            catch (Exception ex)
            {
                _logger?.LogWarning($"Failed to connect to download tracking service: {ex.Message}");
                CleanupConnection();
                return false;
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Mark a file as downloaded to prevent reverse sync
    /// </summary>
    public async Task<bool> MarkFileAsDownloaded(string filePath)
    {
        // Null or empty paths are rejected before the lock is taken.
        if (_isDisposed || string.IsNullOrEmpty(filePath))
            return false;

        await _connectionLock.WaitAsync();
        try
        {
            // No reconnect is tried here; callers must call Connect first, and again after the
            // connection is lost.
            if (!_isConnected || _writer == null || _reader == null)
            {
                _logger?.LogDebug("Not connected to service, skipping download notification");
                return false;
            }

            var message = new DownloadTrackingMessage(MessageType.MarkDownloaded, filePath);
            return await SendMessagePersistent(message);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, $"Error marking file as downloaded: {filePath}");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Send a message through the persistent connection
    /// </summary>
    private async Task<bool> SendMessagePersistent(DownloadTrackingMessage message)
    {
        if (!_isConnected || _writer == null || _reader == null)
        {
            return false;
        }

        try
        {
            // Send the message
            var json = message.ToJson();
            // The protocol is one JSON object per line: a single request line followed by a single
            // reply line.
            await _writer.WriteLineAsync(json);
            
            // Read the response
            var responseLine = await _reader.ReadLineAsync();
            
            // ReadLineAsync returns null at the end of the stream, and that is handled the same as
            // an empty line.
            if (string.IsNullOrEmpty(responseLine))
            {
                _logger?.LogWarning("Received empty response from service");
                _isConnected = false; // the service closed the pipe
                return false;
            }

            var response = DownloadTrackingMessage.FromJson(responseLine);
            // Success needs both the Response type and Result true; an unparseable reply gives
            // null and falls to the error branch as "Unknown error".
            if (response?.Type == MessageType.Response && response.Result)
            {
                _logger?.LogDebug($"Successfully notified service: {message.FilePath}");
                return true;
            }
            else
            {
                _logger?.LogWarning($"Service returned error: {response?.ErrorMessage ?? "Unknown error"}");
                return false;
            }
        }
        catch (IOException ex)
        {
            // The connection is marked lost but the streams are kept; the next Connect or
            // Disconnect disposes them.
            _logger?.LogDebug("Connection lost: {Message}", ex.Message);
            _isConnected = false;
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, $"Error sending message to service: {message.FilePath}");
            return false;
        }
    }

    /// <summary>
    /// Disconnect from the service
    /// </summary>
    public void Disconnect()
    {
        if (_isDisposed)
            return;

        _logger?.LogDebug("Disconnecting from download tracking service");
        _isConnected = false;
        CleanupConnection();
    }

    /// <summary>
    /// Cleanup connection resources
    /// </summary>
    private void CleanupConnection()
    {
        try
        {
            // Writer, then reader, then pipe are disposed, and each field is nulled so a repeated
            // cleanup does nothing.
            _writer?.Dispose();
            _writer = null;
            _reader?.Dispose();
            _reader = null;
            _pipeClient?.Dispose();
            _pipeClient = null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("Error during connection cleanup: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Dispose resources
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
            return;

        _logger?.LogDebug("Disposing DownloadTrackingClient");

        // Disconnect runs before the flag is set because Disconnect returns immediately once the
        // client is disposed.
        Disconnect();
        _isDisposed = true;
        _connectionLock?.Dispose();
    }
}

/// <summary>
/// Message structure for Named Pipe communication
/// </summary>
public class DownloadTrackingMessage
{
    /// <summary>
    /// Message type identifier
    /// </summary>
    public MessageType Type { get; set; }
    
    /// <summary>
    /// File path for download tracking
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    
    /// <summary>
    /// Timestamp of the message
    /// </summary>
    public DateTime Timestamp { get; set; }
    
    /// <summary>
    /// Response result (for response messages)
    /// </summary>
    public bool Result { get; set; }
    
    /// <summary>
    /// Error message (for error responses)
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// JsonSerializer creates instances through this parameterless constructor when reading; a
    /// timestamp present in the JSON then replaces the current time set here.
    /// </summary>
    public DownloadTrackingMessage()
    {
        Timestamp = DateTime.UtcNow;
    }

    public DownloadTrackingMessage(MessageType type, string filePath)
    {
        Type = type;
        FilePath = filePath;
        Timestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Serialize message to JSON
    /// </summary>
    public string ToJson()
    {
        // Camel-case naming on both sides means FilePath travels as "filePath", and FromJson reads
        // it with the same policy.
        return JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        });
    }

    /// <summary>
    /// Deserialize message from JSON
    /// </summary>
    public static DownloadTrackingMessage? FromJson(string json)
    {
        try
        {
            // Malformed JSON yields null instead of throwing, and SendMessagePersistent treats
            // that null as an error reply.
            return JsonSerializer.Deserialize<DownloadTrackingMessage>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Create a response message
    /// </summary>
    public static DownloadTrackingMessage CreateResponse(bool result, string? errorMessage = null)
    {
        // Used to build replies; an error reply carries Result false together with its text in
        // ErrorMessage.
        return new DownloadTrackingMessage
        {
            Type = MessageType.Response,
            Result = result,
            ErrorMessage = errorMessage,
            Timestamp = DateTime.UtcNow
        };
    }
}
