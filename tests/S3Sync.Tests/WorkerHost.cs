/*
 * Runs the service's NotificationWorker inside the test process and gives tests what they need
 * around it: shared S3 and SQS clients, the worker's queue URL, S3 event messages, queue depth and
 * captured log lines. The constructor points S3SYNC_REGISTRY_DIR at a new temp folder and writes
 * each setting there as a file. It then builds configuration from appsettings.json plus test
 * overrides. The variable is process-wide, so hosts must not overlap; DisposeAsync restores it.
 * JsonServer is a loopback HTTP server that returns one fixed JSON body to every request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Amazon;
using Amazon.S3;
using Amazon.SQS;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyncService;

namespace S3Sync.Tests;

/// <summary>
/// The service's NotificationWorker run in-process as the host runs it (StartAsync, then ExecuteAsync in the background)
/// against the stand-ins: demo-client of the backend, bucket s3sync-demo, its own registry folder, sync folder and CustomerId (so its own queue)
/// </summary>
public sealed class WorkerHost : IAsyncDisposable
{
    public const string Bucket = "s3sync-demo";
    /// <summary>
    /// These static clients for us-east-1 are shared by every host and test.
    /// </summary>
    public static readonly AmazonSQSClient Sqs = new(RegionEndpoint.USEast1);
    public static readonly AmazonS3Client S3 = new(RegionEndpoint.USEast1);

    private readonly string _registry = Directory.CreateTempSubdirectory("s3sync-reg-").FullName;
    /// <summary>
    /// This is captured before the constructor overwrites it, so DisposeAsync can put back the
    /// earlier value, null included.
    /// </summary>
    private readonly string? _previousRegistry = Environment.GetEnvironmentVariable("S3SYNC_REGISTRY_DIR");
    public string Folder { get; } = Directory.CreateTempSubdirectory("s3sync-worker-").FullName;
    /// <summary>
    /// The id is t plus 12 hex digits of a new GUID, which gives each host its own queue named
    /// s3sync-&lt;id&gt;. StartAsync replaces it when the worker saves its own.
    /// </summary>
    public string CustomerId { get; private set; } = "t" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// This is a concurrent queue because the worker logs from background threads while tests read
    /// it.
    /// </summary>
    public ConcurrentQueue<string> Logs { get; } = new();
    public NotificationWorker Worker { get; }

    public WorkerHost(IDictionary<string, string?>? settings = null, bool saveCustomerId = true, string key = "demo-secret", string? networkFolder = null)
    {
        // The variable is set before the worker is built, so it finds its settings in this host's
        // folder.
        Environment.SetEnvironmentVariable("S3SYNC_REGISTRY_DIR", _registry);
        SetRegistry("Client", "demo-client");
        SetRegistry("Key", key);
        SetRegistry("SyncFolder", Folder);
        // When this is left out, the worker creates and saves a CustomerId, which StartAsync reads
        // back.
        if (saveCustomerId) SetRegistry("CustomerId", CustomerId);
        if (networkFolder != null)
        {
            SetRegistry("NetworkMappingEnabled", "True");
            SetRegistry("NetworkFolder", networkFolder);
        }
        // Later sources win, so in-memory settings override the same keys from appsettings.json.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")) // the service's own appsettings.json
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();
        var loggerFactory = LoggerFactory.Create(b => b.AddProvider(new CapturingProvider(Logs)));
        Worker = new NotificationWorker(loggerFactory.CreateLogger<NotificationWorker>(), configuration, loggerFactory);
    }

    /// <summary>
    /// Each setting is a file whose path mirrors a registry key under the temp folder.
    /// </summary>
    private string RegistryValue(string name) =>
        Path.Combine(_registry, "SOFTWARE", "zenbevo", "S3Sync", "Settings", name);

    private void SetRegistry(string name, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryValue(name))!);
        File.WriteAllText(RegistryValue(name), value);
    }

    public static async Task<WorkerHost> StartAsync(IDictionary<string, string?>? settings = null, bool saveCustomerId = true, string? networkFolder = null)
    {
        var host = new WorkerHost(settings, saveCustomerId, networkFolder: networkFolder);
        // On a failed start the host is disposed before rethrowing, so the variable is restored
        // and the temp folders are removed.
        try { await host.Worker.StartAsync(CancellationToken.None); }
        catch { await host.DisposeAsync(); throw; }
        // This can only be read after StartAsync, which writes the file. Trim drops any
        // surrounding whitespace.
        if (!saveCustomerId) host.CustomerId = File.ReadAllText(host.RegistryValue("CustomerId")).Trim();
        return host;
    }

    /// <summary>
    /// This is a substring match over every captured line so far.
    /// </summary>
    public bool Logged(string text) => Logs.Any(l => l.Contains(text));

    public async Task<string> QueueUrlAsync() => (await Sqs.GetQueueUrlAsync("s3sync-" + CustomerId)).QueueUrl;

    /// <summary>
    /// What AWS delivers for an S3 change: an SNS envelope whose Message is the EventBridge event as a JSON string
    /// </summary>
    public static string S3EventMessage(string bucket, string key, bool created = true)
    {
        // The detail-type picks created or deleted. The object carries the key and a size of 1.
        var detail = new Dictionary<string, object>
        {
            ["detail-type"] = created ? "Object Created" : "Object Deleted",
            ["source"] = "aws.s3",
            ["time"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["detail"] = new { bucket = new { name = bucket }, @object = new { key, size = 1 } },
        };
        // The message is serialized twice, so Message holds the event as a JSON string inside the
        // envelope.
        return JsonSerializer.Serialize(new { Type = "Notification", Message = JsonSerializer.Serialize(detail) });
    }

    public async Task SendS3EventAsync(string key, bool created = true) =>
        await Sqs.SendMessageAsync(await QueueUrlAsync(), S3EventMessage(Bucket, key, created));

    /// <summary>
    /// Messages still in the queue, visible or received but not deleted
    /// </summary>
    public async Task<int> MessagesLeftAsync()
    {
        var attributes = await Sqs.GetQueueAttributesAsync(await QueueUrlAsync(),
            new List<string> { "ApproximateNumberOfMessages", "ApproximateNumberOfMessagesNotVisible" });
        // Both counts are approximate, so callers poll with Eventually rather than reading once.
        return attributes.ApproximateNumberOfMessages + attributes.ApproximateNumberOfMessagesNotVisible;
    }

    public async ValueTask DisposeAsync()
    {
        await ((IHostedService)Worker).StopAsync(CancellationToken.None); // as the host stops it: cancels ExecuteAsync, disposes the watcher and the pipe server
        Environment.SetEnvironmentVariable("S3SYNC_REGISTRY_DIR", _previousRegistry);
        Directory.Delete(_registry, true);
        // The sync folder may already be gone, so it is only deleted if it exists.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>
    /// One object acts as the provider and as the logger for every category.
    /// </summary>
    private sealed class CapturingProvider(ConcurrentQueue<string> logs) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Debug and Trace messages are not kept.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) logs.Enqueue(formatter(state, exception));
        }
        public void Dispose() { }
    }
}

/// <summary>
/// A tiny HTTP server on loopback answering every request with the same JSON (a backend that answers otherwise than the stand-in)
/// </summary>
public sealed class JsonServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public JsonServer(object answer)
    {
        // Binding port 0 lets the system pick a free port. The probe is stopped so that
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The body is serialized once and reused for every answer.
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
        // This detached loop answers requests until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                // Every request gets the same body, whatever its method or path.
                var context = await _listener.GetContextAsync();
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
