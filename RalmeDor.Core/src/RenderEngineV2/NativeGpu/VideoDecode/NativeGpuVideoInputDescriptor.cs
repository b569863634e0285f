/*
 * Lists every video source used by a render job's slides as a descriptor with its timing and
 * planned frame count, so the native GPU stages can size their decode work. Describe is the single
 * entry point: it walks the slides in order, checks the primary and then the secondary source, and
 * fills in defaults for duration, speed and frame rate. The other public helpers derive counts, a
 * short text summary and file existence errors from that same list, so each call walks the job
 * again.
 */
using System.IO;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;

public sealed class NativeGpuVideoInputDescriptor
{
    public string SlideId { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string SourceRole { get; set; } = string.Empty;
    public string PhysicalPath { get; set; } = string.Empty;
    public double SourceStartOffsetSeconds { get; set; }
    public double DurationSeconds { get; set; }
    public double PlaybackSpeed { get; set; } = 1.0;
    public double FrameRate { get; set; }
    public int PlannedFrames { get; set; }
    public bool UseOriginalAudio { get; set; }

    public string BuildSummary()
    {
        return $"{SourceRole}:{SourceId} frames={PlannedFrames} duration={DurationSeconds:0.###}s fps={FrameRate:0.###} offset={SourceStartOffsetSeconds:0.###}s speed={PlaybackSpeed:0.###}";
    }
}

public static class NativeGpuVideoInputInspector
{
    public static IReadOnlyList<NativeGpuVideoInputDescriptor> Describe(RenderJob? job)
    {
        // No job, no slide list or an empty slide list gives an empty result, which the decode
        // validator treats as decode not required.
        if (job?.Slides == null || job.Slides.Count == 0) return Array.Empty<NativeGpuVideoInputDescriptor>();
        var result = new List<NativeGpuVideoInputDescriptor>();
        var fps = ResolveFps(job);
        foreach (var slide in job.Slides.Where(x => x != null))
        {
            AddIfVideo(result, job, slide, slide.PrimarySource, "primary", fps);
            AddIfVideo(result, job, slide, slide.SecondarySource, "secondary", fps);
        }
        return result;
    }

    public static bool HasVideoInputs(RenderJob? job) => Describe(job).Count > 0;

    public static int CountPlannedVideoFrames(RenderJob? job)
    {
        var descriptors = Describe(job);
        long total = 0;
        // Negative counts are ignored and the sum is kept in a long, then clamped to int.MaxValue
        // instead of wrapping.
        foreach (var item in descriptors) total += Math.Max(0, item.PlannedFrames);
        return total > int.MaxValue ? int.MaxValue : (int)total;
    }

    public static string BuildInputSummary(RenderJob? job, int maxItems = 4)
    {
        var descriptors = Describe(job);
        if (descriptors.Count == 0) return "no video inputs";
        // A maxItems below one still shows one input.
        return string.Join(" | ", descriptors.Take(Math.Max(1, maxItems)).Select(x => x.BuildSummary()));
    }

    private static void AddIfVideo(List<NativeGpuVideoInputDescriptor> result, RenderJob job, SlideRenderInfo slide, IMediaSource? source, string role, double fps)
    {
        if (source is not VideoMediaSource video) return;
        var duration = ResolveDuration(slide, video);
        // Speed is recorded for later stages but does not change the planned frame count.
        var speed = slide.PlaybackSpeed > 0 ? slide.PlaybackSpeed : 1.0;
        // Frames cover the duration at the output rate, rounded up and at least one: 2.5 s at 30
        // fps gives 75, and 0.01 s at 30 fps gives 1.
        var frames = Math.Max(1, (int)Math.Ceiling(duration * fps));
        result.Add(new NativeGpuVideoInputDescriptor
        {
            SlideId = slide.Id ?? string.Empty,
            SourceId = video.Id ?? string.Empty,
            SourceRole = role,
            PhysicalPath = video.PhysicalPath ?? string.Empty,
            SourceStartOffsetSeconds = Math.Max(0, video.StartOffsetSeconds),
            DurationSeconds = duration,
            PlaybackSpeed = speed,
            FrameRate = fps,
            PlannedFrames = frames,
            UseOriginalAudio = slide.UseOriginalAudio
        });
    }

    private static double ResolveDuration(SlideRenderInfo slide, VideoMediaSource video)
    {
        // Slide duration wins, then a positive hint from the video source, then 3 seconds, so the
        // result is always positive.
        if (slide.DurationSeconds > 0) return slide.DurationSeconds;
        if (video.DurationHintSeconds.HasValue && video.DurationHintSeconds.Value > 0) return video.DurationHintSeconds.Value;
        return 3.0;
    }

    private static double ResolveFps(RenderJob? job)
    {
        var fps = job?.OutputSettings?.FrameRate ?? 0;
        // A missing or non-positive output rate falls back to 30 fps.
        return fps > 0 ? fps : 30.0;
    }

    public static IReadOnlyList<string> ValidateFiles(IReadOnlyList<NativeGpuVideoInputDescriptor>? inputs)
    {
        // Returns one message for each input that has no path or whose file is absent at the time
        // of the call; an empty list means every file was found.
        if (inputs == null || inputs.Count == 0) return Array.Empty<string>();
        var errors = new List<string>();
        foreach (var input in inputs)
        {
            if (string.IsNullOrWhiteSpace(input.PhysicalPath)) errors.Add($"Video source '{input.SourceId}' has no physical path.");
            else if (!File.Exists(input.PhysicalPath)) errors.Add($"Video source '{input.SourceId}' does not exist: {input.PhysicalPath}");
        }
        return errors;
    }
}
