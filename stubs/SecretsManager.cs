// Stand-in for the AWSSDK.SecretsManager package (not served here): only what NotificationWorker calls.
// GetSecretValueAsync asks the real Secrets Manager API (JSON protocol, SigV4-signed) at AWS_ENDPOINT_URL (moto here).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Amazon.Runtime;
using Amazon.SecretsManager.Model;

namespace Amazon.SecretsManager
{
    public class AmazonSecretsManagerException : AmazonServiceException
    {
        public AmazonSecretsManagerException(string message, string errorCode, HttpStatusCode status)
            : base(message, null, ErrorType.Sender, errorCode, null, status) { }
    }

    public class AmazonSecretsManagerClient : IDisposable
    {
        private static readonly HttpClient Http = new();
        private readonly AWSCredentials _credentials;
        private readonly RegionEndpoint _region;

        public AmazonSecretsManagerClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _credentials = credentials;
            _region = region;
        }

        public async Task<GetSecretValueResponse> GetSecretValueAsync(GetSecretValueRequest request, CancellationToken cancellationToken = default)
        {
            var endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_SECRETS_MANAGER") is { Length: > 0 } e1 ? e1
                : Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL") is { Length: > 0 } e2 ? e2
                : $"https://secretsmanager.{_region.SystemName}.amazonaws.com";
            var uri = new Uri(endpoint.TrimEnd('/') + "/");
            var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["SecretId"] = request.SecretId });
            var creds = await _credentials.GetCredentialsAsync();
            var now = DateTime.UtcNow;
            string amzDate = now.ToString("yyyyMMdd'T'HHmmss'Z'"), day = now.ToString("yyyyMMdd");
            string scope = $"{day}/{_region.SystemName}/secretsmanager/aws4_request";

            // SigV4 over host and x-amz-date
            var canonical = $"POST\n/\n\nhost:{uri.Authority}\nx-amz-date:{amzDate}\n\nhost;x-amz-date\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(body)))}";
            var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";
            var key = Encoding.UTF8.GetBytes("AWS4" + creds.SecretKey);
            foreach (var part in new[] { day, _region.SystemName, "secretsmanager", "aws4_request" }) key = Hmac(key, part);

            using var msg = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/x-amz-json-1.1")
            };
            msg.Content.Headers.ContentType!.CharSet = null;
            msg.Headers.Add("X-Amz-Target", "secretsmanager.GetSecretValue");
            msg.Headers.Add("X-Amz-Date", amzDate);
            if (!string.IsNullOrEmpty(creds.Token)) msg.Headers.Add("X-Amz-Security-Token", creds.Token);
            msg.Headers.TryAddWithoutValidation("Authorization",
                $"AWS4-HMAC-SHA256 Credential={creds.AccessKey}/{scope}, SignedHeaders=host;x-amz-date, Signature={Hex(Hmac(key, toSign))}");

            // The request is sent once and any failure surfaces straight away, unlike the SDK
            // client, which retries throttling and transient errors by default.
            using var response = await Http.SendAsync(msg, cancellationToken);
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            JsonElement json;
            try { json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { json = default; }
            string? Str(string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var v) ? v.GetString() : null;
            // Every service error becomes this one exception type, with the code taken from
            // "__type". The SDK instead throws specific subclasses such as
            // ResourceNotFoundException.
            if (!response.IsSuccessStatusCode)
                throw new AmazonSecretsManagerException(Str("message") ?? Str("Message") ?? text,
                    Str("__type")?.Split('#').Last() ?? response.StatusCode.ToString(), response.StatusCode);
            return new GetSecretValueResponse { SecretString = Str("SecretString"), VersionId = Str("VersionId") };
        }

        public void Dispose() { } // the HttpClient is shared

        private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));
        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

namespace Amazon.SecretsManager.Model
{
    public class GetSecretValueRequest
    {
        public string SecretId { get; set; } = "";
    }

    /// <summary>
    /// Only SecretString and VersionId exist here. The SDK response also carries fields such as
    /// ARN, Name and SecretBinary.
    /// </summary>
    public class GetSecretValueResponse
    {
        public string? SecretString { get; set; }
        public string? VersionId { get; set; }
    }
}
