using System.Globalization;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Media.Evidence;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Obdemex.Storage;
using RalmeDor.Tests.BeatMusic;
using Xunit;

namespace RalmeDor.Tests.AppRender;

/// <summary>The Beat card's Render button, through the connector and the installed FFmpeg.</summary>
[Collection("LocalAppData")]
public class BeatCardRenderTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    // The analysis the card view runs before a render: the shared audio evidence of the song.
    private static BeatMusicAnalysisResult Analyze(string song)
    {
        var app = typeof(BeatMusicBeatAnalyzer).Assembly;
        var resolver = app.GetType("RalmeDor.App.Features.MediaEvidence.SharedMediaEvidenceResolver", true)!;
        var map = (MediaEvidenceMap)resolver.GetMethod("AnalyzeMedia")!.Invoke(resolver.GetProperty("Shared")!.GetValue(null), new object?[] { song, 0, null, false })!;
        return map.Audio is null
            ? BeatMusicBeatAnalyzer.Analyze(song, 20)
            : (BeatMusicAnalysisResult)app.GetType("RalmeDor.App.Features.MediaEvidence.MediaEvidenceAudioAnalyzerBridge", true)!.GetMethod("ToBeatMusicAnalysis")!.Invoke(null, new object?[] { map.Audio })!;
    }

    // A 20 s song and two 10 s clips, added and rendered with the steps the Beat card view model
    // takes (its own methods need the WPF dispatcher): SetMusic, AddClips, the view's analysis,
    // CreateVariants, then the Render button's projection, registration and render request. A
    // 30 s target over a 20 s song leaves the segment SetMusic sets.
    [Fact]
    public Task BeatCardWithTwoClips_RendersTheShortWithItsSong()
        => RenderAndCheckAsync(data =>
        {
            data.ClipPaths.Add(_host.MakeMedia("one.mp4", "testsrc=duration=10:size=360x640:rate=30,format=yuv420p"));
            data.ClipPaths.Add(_host.MakeMedia("two.mp4", "testsrc2=duration=10:size=360x640:rate=30,format=yuv420p"));
            return "ClipImportCommitted";
        });

    // One clip, then four coloured stills (AddClips, then AddImages): the stills reach the short as
    // video segments beside the clip.
    [Fact]
    public Task BeatCardWithAClipAndStills_RendersTheShortWithItsSong()
        => RenderAndCheckAsync(data =>
        {
            data.ClipPaths.Add(_host.MakeMedia("one.mp4", "testsrc=duration=10:size=360x640:rate=30,format=yuv420p"));
            foreach (var colour in new[] { "red", "green", "blue", "yellow" })
                data.ImagePaths.Add(_host.MakeMedia(colour + ".png", $"color=c={colour}:size=1080x1920:d=0.04"));
            return "ImageImportCommitted";
        });

    private async Task RenderAndCheckAsync(Func<BeatMusicCardData, string> addMedia)
    {
        GpuRenderStartup.Initialize();
        var data = BeatMusicCardData.CreateDefault();
        var card = new ObdemexCardData { Kind = ObdemexCardKind.BeatMusic, Title = "Beat", BeatMusic = data };
        var song = BeatApp.WriteClickTrack(Path.Combine(_host.Root, "song.wav"), 120, 20);
        (data.MusicAudioPath, data.AudioDurationSeconds, data.MusicSegmentEndSeconds) = (song, 20, 20);
        data.MarkExplicitMusicAudio();
        var import = addMedia(data);
        BeatApp.Call("BeatMusicFlowModeService", "NormalizeForCurrentInputs", data);
        data.SealBeatVisualSourceIdentity(import);
        BeatApp.Call("BeatMusicComposerService", "ApplyAnalysis", data, Analyze(song));
        BeatApp.Call("Brain.BeatMusicMediaEvidenceStore", "Refresh", data, false);
        BeatApp.Call("BeatMusicComposerService", "RebuildPlan", data);
        data.ClearBeatLabCarrierLock();
        BeatApp.Call("BeatMusicComposerService", "CreateVariants", data);
        BeatApp.Call("BeatMusicVariantRerollPlanner", "ApplyToData", data, data.SelectedVariant);
        Assert.True(data.IsAnalyzed && data.VariantsCreated);
        BeatApp.Call("BeatMusicVideoStoryProjection", "ApplyToCard", card);
        GlobalCardStorage.Register(card);

        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<Guid, Guid, string> onReady = (id, _, output) => { if (id == card.Id) done.TrySetResult(output); };
        Action<Guid> onFailed = id => { if (id == card.Id) done.TrySetResult(null); };
        EngineEventBus.CardRenderFinalOutputReady += onReady;
        EngineEventBus.CardRenderFailed += onFailed;
        try
        {
            // The connector takes render requests from its creation on.
            _ = AppRenderEngineConnector.Instance;
            EngineEventBus.RaiseRenderRequested(card.Id);
            await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromMinutes(2)));
        }
        finally
        {
            EngineEventBus.CardRenderFinalOutputReady -= onReady;
            EngineEventBus.CardRenderFailed -= onFailed;
            GlobalCardStorage.Unregister(card.Id);
        }

        // A job that cannot be built raises no event; the connector keeps the reason it showed.
        var output = done.Task.IsCompleted ? await done.Task : null;
        Assert.True(output is not null, AppRenderEngineConnector.Instance.LastRenderFailureUserMessage ?? "No final output.");
        var streams = ConnectorTestHost.Probe(output, "stream=codec_type");
        Assert.Contains("codec_type=video", streams);
        Assert.Contains("codec_type=audio", streams);
        var duration = double.Parse(ConnectorTestHost.Probe(output, "format=duration")[0]["duration=".Length..], CultureInfo.InvariantCulture);
        Assert.InRange(duration, data.EffectiveShortDurationSeconds() - 0.5, data.EffectiveShortDurationSeconds() + 0.5);
    }
}
