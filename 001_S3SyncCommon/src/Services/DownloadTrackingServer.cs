/*
 * Keeps an in-memory map from normalized file paths to the UTC time each was marked, filled and
 * queried by other processes over a named pipe and queried in-process through
 * WasRecentlyDownloaded. StartServer creates one pipe instance per connection and hands each
 * connected pipe to HandleClient without awaiting it, so clients are served concurrently.
 * HandleMessage parses each JSON line a client sends and answers with one JSON line. Entries older
 * than the tracking window count as absent, and stale ones are removed only when a new mark
 * arrives. Dispose cancels the shared token, which ends the accept loop and pending reads.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace S3SyncCommon;

/// <summary>
/// Named Pipe server for DownloadTrackingClient: records files other processes downloaded so they are not uploaded back
/// </summary>
public class DownloadTrackingServer : IDisposable
{
    private const string PipeName = "S3SyncDownloadTracking";
    private readonly ILogger<DownloadTrackingServer> _logger;
    private readonly TimeSpan _trackingWindow;
    /// <summary>
    /// On Windows keys compare case-insensitively, so C:\Data\A.txt and c:\data\a.txt are one
    /// entry; elsewhere they are two.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _downloadedFiles =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Shared by the accept loop and every client read; only Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Initialize the download tracking server
    /// </summary>
    public DownloadTrackingServer(ILogger<DownloadTrackingServer> logger, int trackingWindowSeconds)
    {
        _logger = logger;
        // With 30 seconds, a file marked 30 s ago still counts as downloaded (the checks use <=
        // and >), one marked 31 s ago does not.
        _trackingWindow = TimeSpan.FromSeconds(trackingWindowSeconds);
    }

    /// <summary>
    /// Accept clients until disposed; each connection is served on its own task for as many messages as it sends
    /// </summary>
    public async Task StartServer()
    {
        _logger.LogInformation("Download tracking server listening on Named Pipe: {PipeName}", PipeName);
        while (!_cts.IsCancellationRequested)
        {
            // Declared outside the try so that both catches can close an instance created before
            // the wait failed.
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Dispose cancelled the wait: the unconnected instance is closed and the loop ends
                // as a normal stop.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // Any other failure, such as being unable to create the pipe, ends the server for
                // good; the returned task still completes without an exception.
                pipe?.Dispose();
                _logger.LogError(ex, "Download tracking server stopped: cannot accept clients");
                return;
            }

            // Not awaited, so the loop creates the next instance at once; from here HandleClient
            // owns the pipe.
            _ = HandleClient(pipe);
        }
        _logger.LogInformation("Download tracking server stopped");
    }

    /// <summary>
    /// Check whether a file was marked as downloaded within the tracking window
    /// </summary>
    public bool WasRecentlyDownloaded(string filePath)
    {
        // The path is normalized as it is when marked, so relative or trailing-separator forms
        // match; an expired entry gives false even before it is purged.
        return !string.IsNullOrEmpty(filePath)
            && _downloadedFiles.TryGetValue(Normalize(filePath), out var markedAt)
            && DateTime.UtcNow - markedAt <= _trackingWindow;
    }

    private async Task HandleClient(NamedPipeServerStream pipe)
    {
        try
        {
            // Disposing the reader and writer closes the pipe, so each connection is released when
            // this handler ends.
            using var reader = new StreamReader(pipe);
            // AutoFlush sends each reply at once; without it the reply could stay buffered while
            // the client waits for it.
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            string? line;
            // ReadLineAsync returns null once the client closes its end, which ends the
            // connection.
            while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
            {
                await writer.WriteLineAsync(HandleMessage(line).ToJson());
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            _logger.LogDebug("Download tracking client disconnected: {Message}", ex.Message);
        }
    }

    private DownloadTrackingMessage HandleMessage(string line)
    {
        var message = DownloadTrackingMessage.FromJson(line);
        try
        {
            // A null message falls to the default case and gets the "Invalid message" reply.
            switch (message?.Type)
            {
                case MessageType.MarkDownloaded:
                    var now = DateTime.UtcNow;
                    // Stale entries are purged only here, on each mark; enumerating a
                    // ConcurrentDictionary while removing from it does not throw.
                    foreach (var entry in _downloadedFiles)
                    {
                        if (now - entry.Value > _trackingWindow)
                            _downloadedFiles.TryRemove(entry.Key, out _);
                    }
                    // A null or empty FilePath makes Path.GetFullPath throw; the catch below turns
                    // that into a failure reply.
                    _downloadedFiles[Normalize(message.FilePath)] = now;
                    _logger.LogDebug("Marked file as downloaded by another process: {FilePath}", message.FilePath);
                    return DownloadTrackingMessage.CreateResponse(true);
                case MessageType.CheckDownloaded:
                    // WasRecentlyDownloaded returns false for a null or empty path instead of
                    // throwing.
                    return DownloadTrackingMessage.CreateResponse(WasRecentlyDownloaded(message.FilePath));
                default:
                    return DownloadTrackingMessage.CreateResponse(false, "Invalid message");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Invalid download tracking request {FilePath}: {Message}", message?.FilePath, ex.Message);
            return DownloadTrackingMessage.CreateResponse(false, ex.Message);
        }
    }

    private static string Normalize(string filePath)
    {
        // Relative paths resolve against this process's working directory: "dir/f.txt" in /home/u
        // gives "/home/u/dir/f.txt", and "/a/b/" gives "/a/b".
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(filePath));
    }

    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            // The service runs as LocalSystem: let signed-in users' processes connect
            var security = new PipeSecurity();
            // The account running the server keeps full control of the pipe.
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            // Any authenticated user gets read and write access, enough to connect and exchange
            // messages.
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // MaxAllowedServerInstances lets a new instance wait for a client while earlier
            // connections are still served; zero buffer sizes leave the system defaults.
            return NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }
        // Off Windows the pipe is created without an access list.
        return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    /// <summary>
    /// Stop accepting clients and close open connections
    /// </summary>
    public void Dispose()
    {
        // Cancelling ends both WaitForConnectionAsync in StartServer and every pending
        // ReadLineAsync in HandleClient.
        _cts.Cancel();
    }
}
