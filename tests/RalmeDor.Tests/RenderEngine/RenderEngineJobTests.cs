/*
 * Drives RenderEngine jobs and checks the states they reach: a preflight failure, cancellation
 * while held by preview playback, and cancellation while waiting for a GPU slot. Media probes of a
 * damaged stream and of Matroska files are checked too. Each job test builds its own engine over a
 * RenderScheduler and WorkerLimiter, enqueues a job, then polls GetJobStatusAsync until the
 * expected state shows. The constructor points XDG_DATA_HOME at a fresh folder, and Dispose
 * restores the earlier value, so the redirect lasts for one test.
 */
using RalmeDor.Core.Helpers;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Scheduler;
using RalmeDor.Core.Services;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

/// <summary>
/// Jobs go through the engine as the program wires it: RenderEngine -> RenderScheduler ->
/// RenderPreflightGate. Diagnostic files land in a temporary data folder.
/// </summary>
[Collection("LocalAppData")]
public class RenderEngineJobTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance, holding both the output path and the redirected data
    /// folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "render-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the value from before
    /// the redirect, ready for Dispose to put back.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public RenderEngineJobTests()
    {
        Directory.CreateDirectory(_root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        // Cleanup failures are swallowed so they cannot fail the test.
        try { Directory.Delete(_root, true); } catch { }
    }

    private static RalmeDor.Core.RenderEngineV2.RenderEngine NewEngine()
    {
        // There is only one GPU worker, so holding that single slot is enough to make a GPU job
        // wait.
        var quota = new WorkerQuota { MaxCpuWorkers = 2, MaxGpuWorkers = 1, MaxTtsWorkers = 4 };
        var scheduler = new RenderScheduler(new WorkerLimiter(quota), new PriorityRules());
        return new RalmeDor.Core.RenderEngineV2.RenderEngine(scheduler, new ConfigProvider());
    }

    /// <summary>
    /// A FinalRender job with one 2 s slide at 30 fps, writing into a subfolder of _root.
    /// </summary>
    private RenderJob NewJob(int width, int height) => new()
    {
        Name = "test",
        SchedulerClass = RenderJobSchedulerClass.FinalRender,
        OutputSettings = new RenderOutputSettings
        {
            Width = width,
            Height = height,
            FrameRate = 30,
            OutputPath = Path.Combine(_root, "out", "video.mp4")
        },
        Slides = new[] { new SlideRenderInfo { DurationSeconds = 2.0, EffectId = "VS|Test" } }
    };

    private static async Task<RenderJobStatus> WaitForAsync(RalmeDor.Core.RenderEngineV2.RenderEngine engine, Guid id, Func<RenderJobStatus, bool> done)
    {
        // Polls up to 200 times, 25 ms apart, which is about 5 s plus call time, before throwing
        // TimeoutException. A null status just keeps polling.
        for (int i = 0; i < 200; i++)
        {
            var status = await engine.GetJobStatusAsync(id);
            if (status != null && done(status)) return status;
            await Task.Delay(25);
        }
        throw new TimeoutException("Job did not reach the expected state.");
    }

    [Fact]
    public async Task Enqueued_job_with_odd_output_size_fails_at_preflight()
    {
        var engine = NewEngine();
        // A width of 1081 is odd, which preflight treats as an error.
        var job = NewJob(1081, 1920);

        var id = await engine.EnqueueJobAsync(job);
        var status = await WaitForAsync(engine, id, s => s.State is RenderJobState.Failed or RenderJobState.Completed);

        Assert.Equal(job.JobId, id);
        Assert.Equal(RenderJobState.Failed, status.State);
        Assert.StartsWith("Preflight blocked render", status.Message);
        // 2.0 s at 30 fps gives 60 expected frames, reported even though nothing is rendered.
        Assert.Equal(60, status.ExpectedFrameCount);
        Assert.Contains(job.PreflightReport!.Issues, x => x.Code == "OUTPUT_SIZE_ODD" && x.Severity == RenderPreflightSeverity.Error);
    }

    [Fact]
    public async Task Queued_job_held_by_preview_playback_can_be_cancelled()
    {
        var engine = NewEngine();
        // While interactive playback is active, the DraftPreview job must stay Pending instead of
        // starting.
        engine.BeginInteractivePreviewPlayback("test");
        var job = NewJob(1080, 1920);
        job.SchedulerClass = RenderJobSchedulerClass.DraftPreview;

        var id = await engine.EnqueueJobAsync(job);
        await Task.Delay(150);
        Assert.Equal(RenderJobState.Pending, (await engine.GetJobStatusAsync(id))!.State);

        // Cancel while the job is still held, then end playback and wait past the job's release
        // delay, so any start after the release would show up.
        await engine.CancelJobAsync(id);
        engine.EndInteractivePreviewPlayback("test");
        await Task.Delay(job.InteractivePlaybackHoldReleaseDelayMilliseconds + 300);

        var status = await engine.GetJobStatusAsync(id);
        Assert.Equal(RenderJobState.Cancelled, status!.State);
        // StartedUtc stays null, confirming the job never ran.
        Assert.Null(job.StartedUtc);
        // An unknown id yields null rather than throwing.
        Assert.Null(await engine.GetJobStatusAsync(Guid.Empty));
    }

    [Fact]
    public async Task Job_waiting_for_a_gpu_slot_can_be_cancelled()
    {
        var limiter = new WorkerLimiter(new WorkerQuota { MaxCpuWorkers = 2, MaxGpuWorkers = 1, MaxTtsWorkers = 4 });
        var engine = new RalmeDor.Core.RenderEngineV2.RenderEngine(new RenderScheduler(limiter, new PriorityRules()), new ConfigProvider());
        // Take the only GPU slot first so the enqueued job has to wait for it.
        Assert.True(limiter.TryAcquireWorker("GPU"));
        var previous = SettingsService.Current.FfmpegPath;
        // The FFmpeg path and its cached status are set before the job runs and restored in
        // finally, because SettingsService.Current is shared with other tests.
        SettingsService.Current.FfmpegPath = "/usr/bin/ffmpeg";
        FfmpegHelper.ResetCachedStatus();
        try
        {
            var id = await engine.EnqueueJobAsync(NewJob(1080, 1920));
            await WaitForAsync(engine, id, s => s.Message == "Waiting for GPU slot");
            // Cancel while the job is waiting, then free the slot. The pauses give the scheduler
            // time to react.
            await engine.CancelJobAsync(id);
            await Task.Delay(200);
            limiter.ReleaseWorker("GPU");
            await Task.Delay(500);

            Assert.Equal(RenderJobState.Cancelled, (await engine.GetJobStatusAsync(id))!.State);
            // The cancelled job must not have kept the freed slot, so the slot can be taken again
            // here.
            Assert.True(limiter.TryAcquireWorker("GPU"));
        }
        finally
        {
            SettingsService.Current.FfmpegPath = previous;
            FfmpegHelper.ResetCachedStatus();
        }
    }

    // A stream whose parameter sets are lost makes ffprobe write far more error text than a pipe
    // holds; the probe still finishes.
    [Fact]
    public async Task Video_probe_of_a_damaged_file_finishes()
    {
        var path = Path.Combine(_root, "damaged.ts");
        // testsrc is encoded with 15 slices per frame, and the filter drops NAL unit types 7 and 8
        // (the H.264 sequence and picture parameter sets) before writing MPEG-TS.
        Story.CaptionReburnTests.Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=30:duration=3 -c:v libx264 -x264-params slices=15 -bsf:v filter_units=remove_types=7|8 -f mpegts " + path);

        var probe = new MediaLoader().ProbeVideoAsync(new VideoMediaSource("v", path));

        // Only completion within 20 s is checked, not the probe's result.
        Assert.Same(probe, await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(20))));
    }

    // Matroska keeps no duration on its streams, so the probe reads the container's.
    [Fact]
    public async Task Matroska_video_and_audio_are_probed_with_their_length()
    {
        var (video, audio) = (Path.Combine(_root, "clip.mkv"), Path.Combine(_root, "voice.mka"));
        Story.CaptionReburnTests.Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=30:duration=2 -c:v libx264 " + video);
        Story.CaptionReburnTests.Ffmpeg("-f lavfi -i sine=duration=2 -c:a libopus " + audio);

        var clip = await new RalmeDor.Core.Media.Sources.SourceMediaProber().ProbeAsync(video, CancellationToken.None);
        var voice = await new RalmeDor.Core.Media.Sources.SourceMediaProber().ProbeAsync(audio, CancellationToken.None);

        Assert.True(clip!.HasVideo);
        // Durations are compared to one decimal place.
        Assert.Equal(2.0, clip.DurationSeconds, 1);
        Assert.True(voice!.HasAudio);
        Assert.Equal(2.0, voice.DurationSeconds, 1);
    }

    /// <summary>
    /// Supplies each engine with a default RenderEngineConfig.
    /// </summary>
    private sealed class ConfigProvider : IRenderEngineConfigProvider
    {
        public RenderEngineConfig Configuration { get; } = new();
    }
}
