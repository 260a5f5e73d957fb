/*
 * Plain data holder for a queue's URL, ARN, bucket name and new-queue flag, mapped to camelCase
 * JSON property names by the attributes.
 */
using System.Text.Json.Serialization;

public class QueueInfo
{
    [JsonPropertyName("isNewQueue")]
    public bool IsNewQueue { get; set; }
    [JsonPropertyName("queueUrl")]
    public string QueueUrl { get; set; } = string.Empty;
    [JsonPropertyName("queueArn")]
    public string QueueArn { get; set; } = string.Empty;
    [JsonPropertyName("bucketName")]
    public string BucketName { get; set; } = string.Empty;
}
