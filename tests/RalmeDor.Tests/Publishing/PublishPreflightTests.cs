using RalmeDor.App.Publishing.Models;
using RalmeDor.App.Publishing.Services;
using Xunit;

namespace RalmeDor.Tests.Publishing;

public class PublishPreflightTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the temp path, so tests running side by side never
    /// share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "preflight-" + Guid.NewGuid().ToString("N"));

    public PublishPreflightTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    private PublishDraft ReadyDraft()
    {
        var video = Path.Combine(_root, "final.mp4");
        File.WriteAllBytes(video, new byte[16]);
        return new PublishDraft
        {
            OutputVideoPath = video,
            SelectedTitle = "Cats purr for a reason",
            SelectedDescription = "Why cats purr.",
            SuggestedTags = new List<string> { "cats" },
        };
    }

    private static readonly PublishPreflightOptions ConnectedYouTube = new()
    {
        WantsYouTube = true,
        HasConnectedYouTubeChannel = true,
    };

    [Fact]
    public void Ready_draft_for_a_connected_channel_can_upload()
    {
        var result = PublishPreflightService.Validate(ReadyDraft(), ConnectedYouTube);

        Assert.True(result.CanUpload);
        Assert.Equal(string.Empty, result.FirstBlockingMessage);
        // "Cats purr for a reason" is 22 characters, which the checklist shows as 22/100.
        Assert.Contains("✅ Title ready (22/100)", result.Issues.Select(x => x.ToChecklistLine()));
        // The draft has no thumbnail. That issue is only informational, so CanUpload above stays
        // true.
        Assert.Contains("ⓘ Cover missing. You can still post, but picking one is strongly recommended.", result.Issues.Select(x => x.ToChecklistLine()));
    }

    [Fact]
    public void Empty_title_blocks_the_upload_with_its_fix()
    {
        var draft = ReadyDraft();
        draft.SelectedTitle = "   ";

        var result = PublishPreflightService.Validate(draft, ConnectedYouTube);

        Assert.False(result.CanUpload);
        var blocker = Assert.Single(result.BlockingIssues);
        Assert.Equal("Title is missing.", result.FirstBlockingMessage);
        Assert.Equal("Enter a clear title before upload.", result.FirstFix);
        Assert.Equal("⚠ Title is missing.", blocker.ToChecklistLine());
    }

    [Fact]
    public void Blockers_from_video_title_and_targets_are_all_listed_in_order()
    {
        var draft = ReadyDraft();
        draft.OutputVideoPath = Path.Combine(_root, "final.mov");
        File.WriteAllBytes(draft.OutputVideoPath, new byte[16]);
        // 101 characters is one past the 100-character limit.
        draft.SelectedTitle = new string('x', 101);
        draft.SelectedCategoryId = "";

        var result = PublishPreflightService.Validate(draft, new PublishPreflightOptions
        {
            WantsYouTube = true,
            WantsTikTok = true,
            HasConnectedTikTokAccount = true,
            ScheduleMode = true,
        });

        // Preflight does not stop at the first blocker. Video, title, targets, scheduling and
        // category blockers come in this order. Here YouTube is wanted but not connected, TikTok
        // is scheduled, and the category is empty.
        Assert.Equal(new[]
        {
            "Final video is not an MP4 file.",
            "Title is longer than 100 characters.",
            "YouTube is selected but not connected.",
            "TikTok scheduling is not available in this flow.",
            "YouTube category is missing.",
        }, result.BlockingIssues.Select(x => x.Message));
    }

    [Fact]
    public void Null_draft_gives_a_single_blocker()
    {
        // A null draft yields exactly one issue, with no further checks after it.
        var result = PublishPreflightService.Validate(null, ConnectedYouTube);

        Assert.Equal("Post details are missing.", Assert.Single(result.Issues).Message);
        Assert.False(result.CanUpload);
    }
}
