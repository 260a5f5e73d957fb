namespace S3SyncCommon;

public static class FileUtils
{
    /// <summary>
    /// Common image file extensions that are typically safe to use as content types
    /// </summary>
    private static readonly string[] CommonImageExtensions = new[]
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".webp", ".svg", ".ico", ".heic", ".heif"
    };

    /// <summary>
    /// Checks if a file from S3 metadata or S3 key is likely an image file
    /// </summary>
    public static bool IsImageFile(Amazon.S3.Model.GetObjectMetadataResponse metadata, string? s3Key = null)
    {
        // First check content type from metadata
        if (metadata.Headers.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true)
            return true;

        // Fallback to file extension check from S3 key
        if (!string.IsNullOrEmpty(s3Key))
        {
            // A missing or non-image content type falls through to here. The extension keeps its
            // dot, so "photos/cat.JPG" gives ".jpg"; a key with no extension gives an empty string
            // and returns false.
            var extension = Path.GetExtension(s3Key).ToLowerInvariant();
            return !string.IsNullOrEmpty(extension) && CommonImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        // Without a key, only the content type can mark an image.
        return false;
    }

    /// <summary>
    /// Checks if a file path represents an image file
    /// </summary>
    public static bool IsImageFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return false;

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        return !string.IsNullOrEmpty(extension) && CommonImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
