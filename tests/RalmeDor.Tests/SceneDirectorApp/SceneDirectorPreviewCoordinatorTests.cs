/*
 * Tests of the Scene Director preview path. Each test works on a session opened on an empty story
 * with a 10-second timeline. The first test attaches a preview coordinator and an audition service
 * to that session, then reads back the preview and audition state that a toy audition leaves on
 * it. The second test builds look-tile cache keys without any session and checks that the picked
 * target area is part of the key.
 */
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.LookAudition;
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
        // Putting the playhead 0.2 s before the 10 s end tests whether the planned preview window
        // stays inside the timeline even when there is almost no room left after the playhead.
        session.SessionState.PlayheadSeconds = 9.8;
        var coordinator = new SceneDirectorPreviewCoordinator(new SceneDirectorPreviewCache(), new SceneDirectorPreviewInvalidationService());
        // The coordinator is attached to the opened session before any audition call, and every
        // assertion below reads the results from that session's state.
        coordinator.Attach(session, new SceneDirectorAuditionService());
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.4, YNorm = 0.6, RadiusNorm = 0.12 };

        // A toy id made only of whitespace is refused with false rather than an exception, and the
        // valid call right after it still succeeds.
        Assert.False(await coordinator.StartToyAuditionAsync(" ", target));
        Assert.True(await coordinator.StartToyAuditionAsync("RevealPulse", target));

        var preview = session.SessionState.Preview;
        Assert.True(preview.HasVisiblePreview);
        Assert.Equal("RevealPulse", preview.PreviewToyId);
        // Together these two checks require an ordered window, 0 ≤ start ≤ end ≤ 10, that lies
        // entirely within the total duration given to Open.
        Assert.InRange(preview.PreviewStartTimeSeconds, 0.0, 10.0);
        Assert.InRange(preview.PreviewEndTimeSeconds, preview.PreviewStartTimeSeconds, 10.0);
        Assert.True(session.SessionState.Audition.IsActive);
    }

    [Fact]
    public void LookTileKeyChangesWhenAnotherAreaOfTheSameSourceIsPicked()
    {
        var item = new SceneDirectorLookAuditionItem("glow", "Glow", "", "", "#47DEFF", "", "", "glow");
        var left = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.2, YNorm = 0.3, RadiusNorm = 0.1 };
        var right = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.8, YNorm = 0.7, RadiusNorm = 0.1 };
        var mode = SceneDirectorLookPreviewMode.SelectedTarget;

        // The two snapshots share the image path, label, flags and item, and differ only in the
        // circle centre (0.2, 0.3 versus 0.8, 0.7 with radius 0.1), so unequal keys can only come
        // from the target geometry.
        var leftKey = SceneDirectorLookAuditionPreviewRenderer.BuildCacheKey(new SceneDirectorLookAuditionSnapshot("shot.png", "Shot", false, false, left, true), item, mode);
        var rightKey = SceneDirectorLookAuditionPreviewRenderer.BuildCacheKey(new SceneDirectorLookAuditionSnapshot("shot.png", "Shot", false, false, right, true), item, mode);

        Assert.NotEqual(leftKey, rightKey);
    }
}
