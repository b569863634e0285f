using System;
using System.Globalization;
using System.IO;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// Words the preview freshness and the repair advice. The freshness text carries the badge:
/// "是最新" for a fresh preview, "重做" for a stale one, neither when no preview exists yet.
/// </summary>
public static class StoryCardPreviewTrustBuilder
{
    /// <summary>
    /// A preview is fresh when the Scene Director base preview is marked fresh and on disk, or the
    /// hook preview is marked fresh, on disk and, under a locked hook plan, made from that plan's
    /// hash. Any other recorded preview is stale.
    /// </summary>
    public static string BuildFreshnessText(VideoStoryCardData? story)
    {
        if (story is null)
            return string.Empty;

        var hook = story.HookEngine;
        var hasHookPreview = hook is not null && !string.IsNullOrWhiteSpace(hook.LastPreviewPath);
        var hookFresh = hasHookPreview &&
                        hook!.LastPreviewFresh &&
                        File.Exists(hook.LastPreviewPath) &&
                        (hook.AppliedPlan?.HookAuthorityLocked != true ||
                         (!string.IsNullOrWhiteSpace(hook.LastPreviewPlanHash) &&
                          string.Equals(hook.LastPreviewPlanHash, hook.AppliedPlan.PlanHash, StringComparison.OrdinalIgnoreCase)));

        if (hookFresh || StoryCardGuidanceRules.HasSceneDirectorPreview(story, requireExistingFiles: true))
            return "预览是最新的，和现在的开场安排一致。";

        if (hasHookPreview || !string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewPath))
            return "预览已经跟不上现在的内容：故事、图片或安排改过之后，需要重做一次预览。";

        return "还没有预览：生成一次之后，这里会告诉你它是否跟得上现在的内容。";
    }

    /// <summary>
    /// Compares the row (the card now) with the preview plan (what the preview played): no plan,
    /// no style, or a length that differs by more than 0.25 s each ask for a new preview.
    /// </summary>
    public static string BuildRepairText(StoryExecutionRow row, VideoStoryEffectPlan? preview)
    {
        if (preview is null)
            return "还没有预览安排：先生成一次预览，再核对风格、镜头和时长。";

        if (string.IsNullOrWhiteSpace(row.Style))
            return "还没选风格：先选一个风格，再重做预览。";

        if (row.DurationSeconds > 0 && preview.TotalDurationSeconds > 0 &&
            Math.Abs(row.DurationSeconds - preview.TotalDurationSeconds) > 0.25)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "预览时长 {0:0.0} 秒，和现在的 {1:0.0} 秒不一致：重做一次预览。",
                preview.TotalDurationSeconds,
                row.DurationSeconds);
        }

        return "预览用的安排和现在一致，不需要修复。";
    }
}
