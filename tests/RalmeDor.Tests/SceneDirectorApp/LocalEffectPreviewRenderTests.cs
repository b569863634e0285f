using System.Diagnostics;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Services;
using RalmeDor.Tests.AppRender;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

/// <summary>
/// A placed effect's stage preview: the coordinator asks the local effect renderer, which takes
/// its window from the clean base preview and renders it through the connector's preview job
/// with the real FFmpeg.
/// </summary>
[Collection("LocalAppData")]
public class LocalEffectPreviewRenderTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task PlacedBeatEffectPreviewIsRenderedFromTheBasePreviewWindow()
    {
        // Needs FFmpeg at these absolute paths.
        SettingsService.Current.FfmpegPath = "/usr/bin/ffmpeg";
        SettingsService.Current.FfprobePath = "/usr/bin/ffprobe";
        // Clears any earlier probe result so the paths just set are used.
        FfmpegHelper.ResetCachedStatus();
        GpuRenderStartup.Initialize();

        var basePreview = Path.Combine(_host.Root, "base.mp4");
        // Renders a 4 s, 180×320, 12 fps test clip to serve as the clean base preview.
        using (var ffmpeg = Process.Start("/usr/bin/ffmpeg", $"-y -v error -f lavfi -i testsrc=size=180x320:rate=12 -t 4 -pix_fmt yuv420p \"{basePreview}\"")!)
            await ffmpeg.WaitForExitAsync();
        // Marked fresh, so the renderer may take its window from this file.
        var story = new VideoStoryCardData { SceneDirectorBasePreviewPath = basePreview, SceneDirectorBasePreviewFresh = true };

        var (session, _, operations) = SceneDirectorEventOperationsTests.Open(story, 4.0);
        var coordinator = new SceneDirectorPreviewCoordinator(new SceneDirectorPreviewCache(), new SceneDirectorPreviewInvalidationService());
        coordinator.Attach(session, new SceneDirectorAuditionService());

        // The effect is placed at the playhead, 1 s into the 4 s clip.
        session.SessionState.PlayheadSeconds = 1.0;
        Assert.True(operations.ApplyBeatEffectToScene("BeatPunch"));
        var beat = Assert.Single(session.ActiveTimeline!.Events.OfType<SceneDirectorLocalEffectEvent>());

        Assert.True(await coordinator.StartEventAuditionAsync(beat));

        var preview = session.SessionState.Preview;
        // The render status is passed as the failure message.
        Assert.True(preview.HasRenderedPreview, preview.RenderedPreviewRenderStatus);
        Assert.True(coordinator.TryGetRenderedLocalEffectPreview(preview, out var rendered));
        var profile = SceneDirectorPreviewQualityProfile.Fast;
        Assert.Equal((profile.Width, profile.Height), (rendered!.Width, rendered.Height));
        // The window spans at least 3 frames and at most the profile's duration × frame rate, plus
        // one.
        Assert.InRange(rendered.FrameCount, 3, (int)(profile.MaxDurationSeconds * profile.FrameRate) + 1);
        // Each frame holds 4 bytes per pixel, so a 180×320 frame would be 230,400 bytes.
        Assert.Equal(profile.Width * profile.Height * 4, rendered.Frames[0].Frame.Data.Length);
    }
}
