/*
 * Checks the download-tracking pipe end to end. A client marks a file, and the server is queried
 * both directly and over a second raw pipe connection that sends one JSON line per request, then
 * again after the short tracking window has passed. A second test uses a pipe name with no
 * listener, and a bare NamedPipeServerStream that closes and is reopened. It shows that the client
 * returns false instead of throwing, connects again, and closes its pipe on Dispose.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging.Abstractions;
using S3SyncCommon;
using Xunit;

namespace S3Sync.Tests;

/// <summary>
/// The first test uses the fixed pipe name "S3SyncDownloadTracking", so these tests are kept in the
/// Serial collection.
/// </summary>
[Collection("Serial")]
public class DownloadTrackingTests
{
    [Fact] // W7 + L7
    public async Task ClientMarksDownloaded_ServerRemembersItWithinTheWindow()
    {
        var dir = Directory.CreateTempSubdirectory("dltrack-").FullName;
        var file = Path.Combine(dir, "a.jpg");
        using var server = new DownloadTrackingServer(NullLogger<DownloadTrackingServer>.Instance, 1);
        // StartServer is not awaited; the server keeps listening in the background for the rest of
        // the test.
        _ = server.StartServer();

        using var client = new DownloadTrackingClient();
        Assert.True(await client.Connect());
        Assert.True(await client.MarkFileAsDownloaded(file));
        // The "." segment still matches, so the server compares normalized paths.
        Assert.True(server.WasRecentlyDownloaded(Path.Combine(dir, ".", "a.jpg")));
        Assert.False(server.WasRecentlyDownloaded(Path.Combine(dir, "b.jpg")));

        // A second connection, open at the same time, asks over the protocol (CheckDownloaded)
        using var pipe = new NamedPipeClientStream(".", "S3SyncDownloadTracking", PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        // Each request is one JSON line and gets exactly one line back, of type Response.
        async Task<bool> Check(string path)
        {
            await writer.WriteLineAsync(new DownloadTrackingMessage(MessageType.CheckDownloaded, path).ToJson());
            var response = DownloadTrackingMessage.FromJson((await reader.ReadLineAsync())!);
            Assert.Equal(MessageType.Response, response!.Type);
            return response.Result;
        }
        Assert.True(await Check(file));
        Assert.False(await Check(Path.Combine(dir, "b.jpg")));

        // The wait is past the window given to the server above, so the same file now reads as not
        // downloaded.
        await Task.Delay(1200); // past the tracking window
        Assert.False(await Check(file));
        Directory.Delete(dir, true);
    }

    [Fact] // L7: no service running, or one that closed the pipe: false, not a throw, and Connect connects anew; Dispose closes the pipe
    public async Task ClientWithoutServer_ConnectReturnsFalseWithoutThrowing()
    {
        // A fresh GUID name means no server can be listening.
        using var client = new DownloadTrackingClient(pipeName: $"S3SyncDownloadTracking-absent-{Guid.NewGuid():N}");

        Assert.False(await client.Connect(300));
        Assert.False(await client.MarkFileAsDownloaded("/tmp/a.jpg"));

        var name = $"S3SyncDownloadTracking-closing-{Guid.NewGuid():N}";
        // Every stream made here serves the same name with a limit of one instance, so the service
        // can be restarted under that name.
        NamedPipeServerStream Service() => new(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var closing = new DownloadTrackingClient(pipeName: name);
        using (var service = Service())
        {
            var accepted = service.WaitForConnectionAsync();
            Assert.True(await closing.Connect());
            await accepted.WaitAsync(TimeSpan.FromSeconds(5));
        }
        // The service was disposed under the connected client, so the write fails and the client
        // reports itself disconnected.
        Assert.False(await closing.MarkFileAsDownloaded("/tmp/a.jpg"));
        Assert.False(closing.IsConnected);

        using var restarted = Service();
        var acceptedAgain = restarted.WaitForConnectionAsync();
        Assert.True(await closing.Connect());
        await acceptedAgain.WaitAsync(TimeSpan.FromSeconds(5));
        closing.Dispose();
        // A null line means the service side reached end of stream, which shows Dispose closed the
        // client's pipe.
        Assert.Null(await new StreamReader(restarted).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
