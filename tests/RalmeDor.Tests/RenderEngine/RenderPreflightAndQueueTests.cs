using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Scheduler;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

/// <summary>
/// Tests in this collection run one at a time, which this class needs because it changes a
/// process-wide environment variable.
/// </summary>
[Collection("LocalAppData")]
public class RenderPreflightAndQueueTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "preflight-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overwrites it, so Dispose can put back the outer value.
    /// Setting it back to null removes the variable.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public RenderPreflightAndQueueTests()
    {
        Directory.CreateDirectory(_root);
        // Every instance gets its own directory, so anything resolved from XDG_DATA_HOME stays
        // apart from other runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Cleanup is best effort. A locked or missing folder must not fail an otherwise passing
        // test.
        try { Directory.Delete(_root, true); } catch { }
    }

    [Fact]
    public async Task Job_without_slides_is_only_a_preflight_warning()
    {
        var job = new RenderJob
        {
            OutputSettings = new RenderOutputSettings { Width = 1080, Height = 1920, FrameRate = 30, OutputPath = Path.Combine(_root, "v.mp4") }
        };

        // Without FFmpeg on this machine the gate still blocks on the toolchain; the slide check
        // itself never does.
        try { await RenderPreflightGate.RunAsync(job, CancellationToken.None); }
        catch (InvalidOperationException) { }

        var report = job.PreflightReport!;
        var noSlides = Assert.Single(report.Issues, x => x.Code == "NO_SLIDES_ON_JOB");
        Assert.Equal(RenderPreflightSeverity.Warning, noSlides.Severity);
        // Only the two toolchain codes may be errors. Any other error would mean the missing
        // slides blocked the job.
        Assert.DoesNotContain(report.Issues, x => x.Severity == RenderPreflightSeverity.Error && x.Code != "FFMPEG_UNAVAILABLE" && x.Code != "FFMPEG_ENSURE_FAILED");
        Assert.True(report.OutputDirectoryWritable);
        // With no slides, the timeline contract still exists and expects zero frames.
        Assert.Equal(0, job.TimelineContract!.ExpectedFrameCount);
    }

    [Fact]
    public void Queue_hands_out_the_best_startable_job_and_keeps_the_rest()
    {
        var queue = new RenderJobQueue();
        var rules = new PriorityRules();
        var draft = Job(RenderJobSchedulerClass.DraftPreview);
        var final = Job(RenderJobSchedulerClass.FinalRender);
        var preview = Job(RenderJobSchedulerClass.InteractivePreview);
        var analysis = Job(RenderJobSchedulerClass.Analysis);
        analysis.Priority = PriorityRules.RenderJobPriority.Critical;
        foreach (var j in new[] { draft, final, preview, analysis }) queue.Enqueue(j);

        // The critical analysis job is never startable here. The other three come out in class
        // order: interactive preview, final render, draft preview.
        Assert.True(queue.TryDequeueBest(j => j != analysis, rules, out var first));
        Assert.Same(preview, first);
        Assert.True(queue.TryDequeueBest(j => j != analysis, rules, out var second));
        Assert.Same(final, second);
        Assert.True(queue.TryDequeueBest(j => j != analysis, rules, out var third));
        Assert.Same(draft, third);
        // When only unstartable jobs remain, it reports false instead of handing one out, and the
        // job stays queued.
        Assert.False(queue.TryDequeueBest(j => j != analysis, rules, out _));
        Assert.Same(analysis, Assert.Single(queue.Snapshot()));
    }

    private static RenderJob Job(RenderJobSchedulerClass schedulerClass)
    {
        var job = new RenderJob { SchedulerClass = schedulerClass };
        job.ApplySchedulerDefaults();
        return job;
    }
}
