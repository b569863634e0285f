using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics
{
    /// <summary>
    /// What a job is expected to produce, worked out before rendering: duration from its valid
    /// slides, frame count at the output rate (30 FPS when unset) and the raw RGBA memory the
    /// buffered pipeline would need.
    /// </summary>
    public sealed class RenderTimelineContract
    {
        private const double DefaultFrameRate = 30.0;
        private const long OneGiB = 1024L * 1024L * 1024L;

        public double ExpectedDurationSeconds { get; set; }
        public int ExpectedFrameCount { get; set; }
        public long EstimatedRawFrameBytes { get; set; }
        public double EstimatedRawFrameMegabytes => EstimatedRawFrameBytes / 1024.0 / 1024.0;
        public double EstimatedStreamingBufferMegabytes { get; set; }
        public string MemoryRiskLevel { get; set; } = "Unknown";

        public static RenderTimelineContract BuildPreflight(RenderJob job)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));

            var output = job.OutputSettings;
            int width = Math.Max(0, output?.Width ?? 0);
            int height = Math.Max(0, output?.Height ?? 0);
            double fps = output?.FrameRate > 0 ? output.FrameRate : DefaultFrameRate;
            var slides = job.EnumerateValidSlides().ToList();
            double duration = slides.Sum(s => s.DurationSeconds);
            int frames = (int)Math.Ceiling(Math.Round(duration * fps, 6));
            long frameBytes = (long)width * height * 4L;
            long rawBytes = frameBytes * frames;
            int capacity = Math.Clamp(output?.StreamingFrameBufferCapacity ?? 24, 4, 240);

            return new RenderTimelineContract
            {
                ExpectedDurationSeconds = duration,
                ExpectedFrameCount = frames,
                EstimatedRawFrameBytes = rawBytes,
                EstimatedStreamingBufferMegabytes = frameBytes * (double)capacity / 1024.0 / 1024.0,
                MemoryRiskLevel = rawBytes >= 4L * OneGiB ? "High" : rawBytes >= OneGiB ? "Medium" : "Low"
            };
        }
    }
}
