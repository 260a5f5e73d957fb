using System;
using System.Collections.Generic;

namespace S3SyncCommon
{
    public class SafeSyncResult
    {
        public bool Success { get; set; }
        public SyncDirection Direction { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Message { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Derived on every read; if only StartTime is set, EndTime is still DateTime.MinValue and
        /// the span comes out negative.
        /// </summary>
        public TimeSpan Duration => EndTime - StartTime;

        /// <summary>
        /// Number of files that would be affected by the sync operation (preview mode)
        /// </summary>
        public int FilesToProcess { get; set; }

        /// <summary>
        /// Number of files that were actually processed during the sync operation
        /// </summary>
        public int FilesProcessed { get; set; }

        /// <summary>
        /// Whether this sync operation is purely additive (no deletion of extra files)
        /// </summary>
        public bool IsAdditiveOnly { get; set; } = true;
    }
}
