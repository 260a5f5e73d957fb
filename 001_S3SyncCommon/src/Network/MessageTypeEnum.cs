namespace S3SyncCommon
{
    /// <summary>
    /// These values are exchanged with the server, so both sides must agree. Keep the explicit
    /// numbers when adding members.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Sent to the server to mark a file as downloaded.
        /// </summary>
        MarkDownloaded = 0,
        
        /// <summary>
        /// Sent to the server to check if a file is downloaded.
        /// </summary>
        CheckDownloaded = 1,
        
        /// <summary>
        /// Server response to both MarkDownloaded and CheckDownloaded messages.
        /// </summary>
        Response = 2
    }
    
    /// <summary>
    /// Defines the direction of data synchronization
    /// </summary>
    public enum SyncDirection
    {
        /// <summary>
        /// Download changed files from S3 to local computer only
        /// </summary>
        S3ToLocal = 0,
        
        /// <summary>
        /// Upload changed files from local computer to S3 only
        /// </summary>
        LocalToS3 = 1,
        
        /// <summary>
        /// Perform two-way synchronization
        /// </summary>
        Bidirectional = 2
    }
}
