/*
 * A lightweight job entry for listings, holding its id, name, state, progress and creation time.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Jobs
{
    public class RenderJobSummary
    {
        public Guid JobId { get; set; }
        public string? Name { get; set; }
        public RenderJobState State { get; set; }
        public double Progress { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
