/*
 * Holds the result of one scan: the root folder, every loaded definition whether valid or not, and
 * timestamps. Touch marks a refresh while CreatedAt keeps its first value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.AutoScan
{
    /// <summary>
    /// Container for all scanned Shorts.
    /// </summary>
    public class ShortBatchDefinition
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string RootFolder { get; set; } = string.Empty;

        public List<ShortDefinition> Shorts { get; set; } = new();

        /// <summary>
        /// Optional metadata (for debugging).
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new();

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastUpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Recounted on every read, since Shorts can change after construction.
        /// </summary>
        public int ValidCount => Shorts.Count(s => s.IsValid);

        public bool HasAnyValidShorts => Shorts.Any(s => s.IsValid);

        public void Touch() => LastUpdatedAt = DateTime.UtcNow;
    }
}
