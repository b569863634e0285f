using System.Diagnostics;
using System.Text.Json;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.App.RenderEngineV2;
using RalmeDor.Core.Helpers;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Core.Services;
using RalmeDor.Tests.AppRender;
using Xunit;

namespace RalmeDor.Tests.BeatMusic;

/// <summary>A variant tile's preview, rendered by the real FFmpeg through the connector.</summary>
[Collection("LocalAppData")]
public class BeatVariantPreviewTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();
    /// <summary>
    /// Only the rendering test sets this, so Dispose removes just that card's preview cache.
    /// </summary>
    private ObdemexCardData? _card;

    public BeatVariantPreviewTests()
    {
        // The program registers the pass-through every effect falls back to at start.
        GpuRenderStartup.Initialize();
        SettingsService.Current.FfmpegPath = "/usr/bin/ffmpeg";
        SettingsService.Current.FfprobePath = "/usr/bin/ffprobe";
        // The tool status is cached, and resetting it makes the next check use the paths set
        // above.
        FfmpegHelper.ResetCachedStatus();
    }

    public void Dispose()
    {
        if (_card != null) BeatApp.Call("BeatMusicVariantPreviewCacheManager", "DeleteCardCache", _card.Id);
        _host.Dispose();
    }

    private string WriteClip()
    {
        var clip = Path.Combine(_host.Root, "dance.mp4");
        // This makes a 10 s, 30 fps, 360x640 test pattern, longer than the 8 s target used below.
        using var ffmpeg = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg",
            $"-v error -y -f lavfi -i testsrc=size=360x640:rate=30 -t 10 -pix_fmt yuv420p \"{clip}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        return clip;
    }

    [Fact]
    public async Task A_preview_build_that_throws_at_once_does_not_block_the_next_one()
    {
        var cardId = Guid.NewGuid();
        // This delegate throws before it returns a task, rather than returning a faulted one.
        Func<CancellationToken, Task<string>> failing = _ => throw new InvalidOperationException("no source");
        Func<CancellationToken, Task<string>> working = _ => Task.FromResult("preview.mp4");

        await Assert.ThrowsAsync<InvalidOperationException>(() => (Task<string>)BeatApp.Call("BeatVariantPreviewInflightGate", "RunOrJoinAsync", cardId, "fp", "Variant A", failing, CancellationToken.None)!);

        // The same card, fingerprint and variant must start a fresh build, not rejoin the failed
        // one.
        Assert.Equal("preview.mp4", await (Task<string>)BeatApp.Call("BeatVariantPreviewInflightGate", "RunOrJoinAsync", cardId, "fp", "Variant A", working, CancellationToken.None)!);
    }

    [Fact]
    public async Task Variant_preview_leaves_its_auto_fx_manifest_and_beat_lab_keeps_the_tiles_effects()
    {
        var wav = BeatApp.WriteClickTrack(Path.Combine(_host.Root, "song.wav"), 120, 12);
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = wav;
        // The target is 8 s from a 12 s track, and the analysis covers the same 8 s.
        data.TargetShortDurationSeconds = 8;
        data.ClipPaths.Add(WriteClip());
        BeatApp.Call("BeatMusicComposerService", "ApplyAnalysis", data, BeatMusicBeatAnalyzer.Analyze(wav, 8));
        _card = new ObdemexCardData { Kind = ObdemexCardKind.BeatMusic, Title = "Beat", BeatMusic = data };
        // The fingerprint is taken from the same card state before rendering, so it must match the
        // key the render caches under.
        var fingerprint = (string)BeatApp.Call("BeatMusicVariantPreviewCacheManager", "BuildFingerprint", data, "Variant A")!;

        var preview = await AppRenderEngineConnector.Instance.RenderBeatMusicVariantPreviewAsync(_card, "Variant A", 360, 640);

        // The tile's cache lookup finds the preview with a usable manifest, and the card records it.
        Assert.Equal(BeatApp.Call("BeatMusicVariantPreviewCacheManager", "GetVariantPreviewPath", _card.Id, fingerprint, "Variant A"), preview);
        Assert.True((bool)BeatApp.Call("BeatMusicVariantAutoFxManifestStore", "HasUsableManifest", preview, "Variant A")!);
        var state = data.VariantPreviewStates.Single(x => x.Name == "Variant A");
        Assert.True(state.IsReady);
        Assert.Equal(preview, state.PreviewPath);
        // The manifest sits beside the preview, with the extension changed to ".auto_fx.json".
        using var manifest = JsonDocument.Parse(File.ReadAllText(Path.ChangeExtension(preview, ".auto_fx.json")));
        var manifestCount = manifest.RootElement.GetProperty("EffectCount").GetInt32();

        var entry = (BeatLabVariantEntryResult)BeatApp.Call("BeatMusicVariantAutoFxBeatLabHandoff", "Apply",
            data, "Variant A", preview, BeatLabVariantEntryMode.WithAutoFx)!;

        Assert.True(entry.ImportedAutoFxCount > 0);
        // The card started with no chips, so every chip here comes from the manifest.
        Assert.Equal(entry.ImportedAutoFxCount, data.EffectChips.Count);
        // The expected count follows the manifest's EffectCount, even when fewer effects are
        // imported.
        Assert.Equal(manifestCount, data.BeatLabSelectedVariantAutoFxExpectedCount);
    }
}
