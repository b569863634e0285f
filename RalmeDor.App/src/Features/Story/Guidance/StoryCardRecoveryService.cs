using System.IO;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

public sealed class StoryCardRecoveryIssue
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public bool IsCritical { get; set; }
}

public sealed class StoryCardRecoverySnapshot
{
    public List<StoryCardRecoveryIssue> Issues { get; set; } = new();
    public bool HasIssues => Issues.Count > 0;
    /// <summary>
    /// The first critical issue, or the first issue when none is critical.
    /// </summary>
    public StoryCardRecoveryIssue? PrimaryIssue => Issues.FirstOrDefault(i => i.IsCritical) ?? Issues.FirstOrDefault();
    public string Headline { get; set; } = string.Empty;
}

/// <summary>
/// Finds what a saved card lost since it was built: media files that were moved or deleted, a
/// custom narration file that is gone, or a recorded export that no longer exists. Only references
/// the card actually holds are checked; an empty card has nothing to recover.
/// </summary>
public sealed class StoryCardRecoveryService
{
    public StoryCardRecoverySnapshot Build(ObdemexCardData? card, VideoStoryCardData? story)
    {
        var snapshot = new StoryCardRecoverySnapshot();
        if (card is null && story is null)
        {
            return snapshot;
        }

        var hasVideoSource = StoryCardGuidanceRules.HasVideoSource(card, story, false);
        if (hasVideoSource && !StoryCardGuidanceRules.HasVideoSource(card, story, true))
        {
            snapshot.Issues.Add(new StoryCardRecoveryIssue
            {
                Title = "Main video is missing",
                Detail = "The card points at a video file that no longer exists. Reconnect the MP4 before preview or render.",
                ActionKey = "open_video_source",
                IsCritical = true
            });
        }

        var listedVisuals = StoryCardGuidanceRules.GetAvailableVisualCount(card, story, requireExistingFiles: false);
        var existingVisuals = StoryCardGuidanceRules.GetAvailableVisualCount(card, story, requireExistingFiles: true);
        if (!hasVideoSource && existingVisuals < listedVisuals)
        {
            var missing = listedVisuals - existingVisuals;
            snapshot.Issues.Add(new StoryCardRecoveryIssue
            {
                Title = missing == 1 ? "1 story image is missing" : $"{missing} story images are missing",
                Detail = "Some images were moved or deleted after they were added. Replace them in Asset Commander.",
                ActionKey = "open_assets_images",
                IsCritical = true
            });
        }

        if (StoryCardGuidanceRules.HasCustomNarrationAudio(story, false)
            && !StoryCardGuidanceRules.HasCustomNarrationAudio(story, true))
        {
            snapshot.Issues.Add(new StoryCardRecoveryIssue
            {
                Title = "Narration audio is missing",
                Detail = "The custom narration file is gone. Pick it again or generate a new voice.",
                ActionKey = "open_narration",
                IsCritical = true
            });
        }

        if (!string.IsNullOrWhiteSpace(card?.OutputPath) && !File.Exists(card.OutputPath))
        {
            snapshot.Issues.Add(new StoryCardRecoveryIssue
            {
                Title = "Last export is missing",
                Detail = "The recorded MP4 export no longer exists. Render again when the card is ready.",
                ActionKey = "open_render",
                IsCritical = false
            });
        }

        snapshot.Headline = snapshot.Issues.Count switch
        {
            0 => string.Empty,
            1 => snapshot.Issues[0].Title,
            _ => $"{snapshot.PrimaryIssue!.Title} (+{snapshot.Issues.Count - 1} more)"
        };

        return snapshot;
    }
}
