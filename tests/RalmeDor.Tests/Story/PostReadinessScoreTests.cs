using RalmeDor.App.Features.Output.ResultReview;
using RalmeDor.App.Publishing.Models;
using Xunit;

namespace RalmeDor.Tests.Story;

public class PostReadinessScoreTests
{
    /// <summary>
    /// Every path except the pack folder points at a file written in the fixture folder. Only the
    /// fields a test changes afterwards can cost points.
    /// </summary>
    private static PublishDraft Draft(StoryCardFixture fx, string videoName)
    {
        var pack = Directory.CreateDirectory(Path.Combine(fx.Folder, "pack")).FullName;
        return new PublishDraft
        {
            DraftId = Guid.NewGuid(),
            OutputVideoPath = fx.Image(videoName),
            CaptionsPath = fx.Image("captions.srt"),
            ThumbnailPath = fx.Image("cover.jpg"),
            SelectedTitle = "The ship that answered a dead radio",
            SelectedDescription = "A short story about a ship that vanished at sea.",
            SuggestedTags = new List<string> { "mystery", "sea", "shorts" },
            LastPublishPackRoot = pack
        };
    }

    [Fact]
    public void Prepared_draft_scores_each_category_and_proof_completes_it()
    {
        using var fx = new StoryCardFixture();
        var draft = Draft(fx, "final.mp4");

        var withoutProof = PostReadinessScoreService.Evaluate(draft);
        var withProof = PostReadinessScoreService.Evaluate(draft, new PostReadinessScoreOptions { HasBeforeComparison = true });

        Assert.Equal(90, withoutProof.Score);
        Assert.Equal("Excellent", withoutProof.Grade);
        // There are six categories, and the last is 0 without a before comparison: 25 + 15 + 20 +
        // 15 + 15 + 0 = 90.
        Assert.Equal(new[] { 25, 15, 20, 15, 15, 0 }, withoutProof.Categories.Select(c => c.Score));
        // The before comparison lifts the total by 5 to 95, and the showcase-clip warning is still
        // raised.
        Assert.Equal(95, withProof.Score);
        Assert.Contains("Export a showcase clip if you want a shareable proof asset.", withProof.Warnings);
    }

    [Fact]
    public void Non_mp4_output_and_requested_captions_that_are_missing_cost_points()
    {
        using var fx = new StoryCardFixture();
        var draft = Draft(fx, "final.mov");
        draft.CaptionsPath = Path.Combine(fx.Folder, "gone.srt");
        draft.UploadCaptions = true;

        var result = PostReadinessScoreService.Evaluate(draft);

        var video = result.Categories.Single(c => c.Name == "Video");
        Assert.Equal(12, video.Score);
        Assert.Equal("MP4 missing", video.Label);
        Assert.Equal(0, result.Categories.Single(c => c.Name == "Captions").Score);
        // The .mov output and the missing requested captions together take 28 points off the 90 of
        // a prepared draft.
        Assert.Equal(62, result.Score);
        Assert.Equal("Needs polish", result.Grade);
    }

    [Fact]
    public void Null_draft_scores_zero()
    {
        // A null draft gives a zero score with no categories instead of throwing.
        var result = PostReadinessScoreService.Evaluate(null!);

        Assert.Equal(0, result.Score);
        Assert.Empty(result.Categories);
    }
}
