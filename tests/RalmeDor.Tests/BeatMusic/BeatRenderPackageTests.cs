using System.Globalization;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using RalmeDor.Tests.AppRender;
using Xunit;

namespace RalmeDor.Tests.BeatMusic;

/// <summary>
/// Tests in this collection share local app data and do not run in parallel with each other.
/// </summary>
[Collection("LocalAppData")]
public class BeatRenderPackageTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    private JsonElement Materialize(string still)
    {
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = BeatApp.WriteClickTrack(Path.Combine(_host.Root, "song.wav"), 120, 10);
        data.MediaSlots.Add(new BeatMusicMediaSlot("Shot 1", "Image", still, 0, 2.51, false));
        // The package is serialized so its fields can be read by property name.
        return JsonSerializer.SerializeToElement(BeatApp.Call("RenderSafety.BeatMusicRenderMaterializer", "Materialize", Guid.NewGuid(), data));
    }

    // A still is looped into a video one frame longer than its slot; a still that no decoder
    // reads (FFmpeg gives up on it rather than reading it for ever), or an FFmpeg that writes
    // nothing, leaves it a still, with a warning.
    [Fact]
    public async Task A_still_slot_becomes_a_video_segment_or_stays_a_still_when_ffmpeg_cannot_make_it()
    {
        var still = _host.MakeMedia("red.png", "color=c=red:size=360x640:d=0.04");

        var slot = Materialize(still).GetProperty("MediaSlots")[0];
        Assert.Equal(("Video", "PreparedVideoSegment", still), (slot.GetProperty("RenderKind").GetString(), slot.GetProperty("VideoBindingKind").GetString(), slot.GetProperty("StructureCarrierPath").GetString()));
        var duration = double.Parse(ConnectorTestHost.Probe(slot.GetProperty("PreparedPath").GetString()!, "format=duration")[0]["duration=".Length..], CultureInfo.InvariantCulture);
        // One frame at 30 fps is 1/30 s, so the segment lasts at least 2.51 + 0.0333 = 2.5433 s,
        // less 1 ms of tolerance.
        Assert.True(duration >= 2.51 + 1.0 / 30 - 0.001, $"{duration}");

        // The one-minute limit turns a hanging decoder into a failure instead of a stuck run.
        AssertStaysAStill(await Task.Run(() => Materialize(_host.Touch("unreadable.png"))).WaitAsync(TimeSpan.FromMinutes(1)));
        // A host with scripted tools covers the case of an FFmpeg that writes nothing.
        using var broken = new ConnectorTestHost(scriptedTools: true);
        AssertStaysAStill(Materialize(still));
    }

    private static void AssertStaysAStill(JsonElement package)
    {
        var slot = package.GetProperty("MediaSlots")[0];
        Assert.Equal(("Image", false, ""), (slot.GetProperty("RenderKind").GetString(), slot.GetProperty("PreparedAsVideo").GetBoolean(), slot.GetProperty("PreparedPath").GetString()));
        Assert.Contains(package.GetProperty("Warnings").EnumerateArray(), w => w.GetProperty("Code").GetString() == "StillVideoFallback");
    }
}
