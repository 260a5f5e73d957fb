/*
 * Data classes that System.Text.Json can fill from two S3 notification shapes. One is the
 * Records-array event, whose record, bucket, object and identity types mirror its JSON nesting.
 * The other is an SNS envelope whose Message string must be deserialized a second time into the
 * EventBridge event, giving detail type, time and object key. Every string defaults to empty and
 * every nested object is pre-created, so an absent field yields empty values rather than null.
 * Properties without an attribute are matched by their C# names, so lower-case JSON keys such as
 * "eventName" need case-insensitive serializer options.
 */
using Amazon.S3.Model;
using System.Text.Json;
using System.Text.Json.Serialization;

public class S3Event
{
    public List<S3EventRecord> Records { get; set; } = new();
}

public class S3EventRecord
{
    public string EventVersion { get; set; } = string.Empty;
    public string EventSource { get; set; } = string.Empty;
    public string AwsRegion { get; set; } = string.Empty;
    /// <summary>
    /// Kept as raw text, unlike EventBridgeS3Event.Time, so no date parsing or format check happens
    /// for this record type.
    /// </summary>
    public string EventTime { get; set; } = string.Empty;
    public string EventName { get; set; } = string.Empty;
    public UserIdentity UserIdentity { get; set; } = new();
    public RequestParameters RequestParameters { get; set; } = new();
    public ResponseElements ResponseElements { get; set; } = new();
    public S3EventData S3 { get; set; } = new();
}

public class UserIdentity
{
    public string PrincipalId { get; set; } = string.Empty;
}

public class RequestParameters
{
    public string SourceIPAddress { get; set; } = string.Empty;
}

public class ResponseElements
{
    /// <summary>
    /// These keys contain hyphens, which cannot appear in C# identifiers, so the attributes map
    /// them explicitly.
    /// </summary>
    [JsonPropertyName("x-amz-request-id")]
    public string RequestId { get; set; } = string.Empty;
    [JsonPropertyName("x-amz-id-2")]  
    public string Id2 { get; set; } = string.Empty;
}

public class S3EventData
{
    public string S3SchemaVersion { get; set; } = string.Empty;
    public string ConfigurationId { get; set; } = string.Empty;
    public S3Bucket Bucket { get; set; } = new();
    public S3Object Object { get; set; } = new();
}

public class S3Bucket
{
    public string Name { get; set; } = string.Empty;
    public OwnerIdentity OwnerIdentity { get; set; } = new();
    public string Arn { get; set; } = string.Empty;
}

public class OwnerIdentity
{
    public string PrincipalId { get; set; } = string.Empty;
}

/// <summary>
/// SNS notification envelope; Message holds the EventBridge event as a JSON string
/// </summary>
public class SNSMessage
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// EventBridge S3 event ("Object Created", "Object Deleted", ...)
/// </summary>
public class EventBridgeS3Event
{
    [JsonPropertyName("detail-type")]
    public string DetailType { get; set; } = string.Empty;
    /// <summary>
    /// Parsed by System.Text.Json from an ISO 8601 string; a value in any other format makes
    /// deserialization of the whole event throw.
    /// </summary>
    public DateTime Time { get; set; }
    public EventBridgeS3Detail Detail { get; set; } = new();
}

public class EventBridgeS3Detail
{
    public EventBridgeS3Object Object { get; set; } = new();
}

public class EventBridgeS3Object
{
    public string Key { get; set; } = string.Empty;
}
