using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using Xunit;

namespace RalmeDor.Tests.AppRender;

[Collection("LocalAppData")]
public class BeatRenderJobTests : IDisposable
{
    private readonly ConnectorTestHost _host = new();

    public void Dispose() => _host.Dispose();

    // A beat card renders through the video-story path: the projection writes the card's video
    // story from the beat plan, and the job is relabelled as a video story over the song.
    [Fact]
    public void JobForABeatCard_RendersItsProjectedVideoStory()
    {
        var data = BeatMusicCardData.CreateDefault();
        data.MusicAudioPath = RalmeDor.Tests.BeatMusic.BeatApp.WriteClickTrack(Path.Combine(_host.Root, "song.wav"), 120, 20);
        data.ClipPaths.Add(_host.Touch("dance.mp4"));
        var card = new ObdemexCardData { Kind = ObdemexCardKind.BeatMusic, Title = "Beat", BeatMusic = data };

        var job = ConnectorTestHost.BuildJob(card);

        Assert.Equal((ObdemexCardKind.VideoStory, ObdemexCardKind.BeatMusic), (job.CardKind, card.Kind));
        Assert.True(card.VideoStory.BeatMarkersEnabled);
        Assert.Equal(card.VideoStory.StoryEndSeconds, job.Slides.Sum(s => s.DurationSeconds), 3);
        Assert.All(job.Slides, s => Assert.Equal(data.ClipPaths[0], s.PrimarySource!.PhysicalPath));
        Assert.True(job.EnableAmbient);
        Assert.Equal(card.VideoStory.Audio.AmbientAudioPath, job.AmbientAudioPath);
    }
}
