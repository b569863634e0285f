using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class SceneDirectorPreviewCoordinatorTests
{
    [Fact]
    public async Task ToyAuditionPlansAHoverPreviewInsideTheTimelineAndRefusesABlankToy()
    {
        var session = new SceneDirectorSessionController();
        session.Open(new VideoStoryCardData(), "card-1", "unit-1", 10.0);
        // The playhead is 0.2 s before the end, so the audition window has to be clamped to stay
        // inside 10 s.
        session.SessionState.PlayheadSeconds = 9.8;
        var coordinator = new SceneDirectorPreviewCoordinator(new SceneDirectorPreviewCache(), new SceneDirectorPreviewInvalidationService());
        coordinator.Attach(session, new SceneDirectorAuditionService());
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.4, YNorm = 0.6, RadiusNorm = 0.12 };

        // A whitespace-only toy id is refused before any preview is planned.
        Assert.False(await coordinator.StartToyAuditionAsync(" ", target));
        Assert.True(await coordinator.StartToyAuditionAsync("RevealPulse", target));

        var preview = session.SessionState.Preview;
        Assert.True(preview.HasVisiblePreview);
        Assert.Equal("RevealPulse", preview.PreviewToyId);
        Assert.InRange(preview.PreviewStartTimeSeconds, 0.0, 10.0);
        Assert.InRange(preview.PreviewEndTimeSeconds, preview.PreviewStartTimeSeconds, 10.0);
        Assert.True(session.SessionState.Audition.IsActive);
    }
}
