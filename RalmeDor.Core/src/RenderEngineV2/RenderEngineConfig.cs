namespace RalmeDor.Core.RenderEngineV2
{
    /// <summary>
    /// Configuration for the render engine with TTS concurrency control.
    /// </summary>
    public class RenderEngineConfig
    {
        /// <summary>
        /// Maximum number of concurrent TTS jobs.
        /// Default: 4 (reasonable balance between throughput and API rate limits).
        /// </summary>
        public int MaxConcurrentTtsJobs { get; set; } = 4;
        
        /// <summary>
        /// Maximum number of concurrent GPU jobs.
        /// Default: 1 (exclusive GPU access to avoid contention).
        /// </summary>
        public int MaxConcurrentGpuJobs { get; set; } = 1;
        
        /// <summary>
        /// Maximum number of concurrent CPU-intensive jobs.
        /// Default: 2 (for non-TTS CPU tasks).
        /// </summary>
        public int MaxConcurrentCpuJobs { get; set; } = 2;
        
        /// <summary>
        /// Maximum number of jobs that can be queued without being dispatched.
        /// Default: 100.
        /// </summary>
        public int MaxQueuedJobs { get; set; } = 100;
    }
}
