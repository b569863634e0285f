/*
 * Turns a card, its video story and an optional reveal session into a preview trust snapshot.
 * StoryCardPreviewTrustBuilder builds the freshness and repair texts from an execution row, and
 * both are tidied. The freshness text alone decides a Fresh, Stale or Mixed badge. That badge then
 * picks the accent colour and the single repair action attached to the snapshot, so the three stay
 * in step. A missing card or story short-circuits to the Empty snapshot.
 */
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using System;

namespace RalmeDor.App.Features.Story.Guidance
{
    public sealed class StoryCardPreviewFreshnessService
    {
        public StoryCardPreviewTrustSnapshot Build(ObdemexCardData? card, VideoStoryCardData? story, RalmeDor.App.Features.Story.Integration.StoryRevealSessionState? session)
        {
            if (card == null || story == null)
                return StoryCardPreviewTrustSnapshot.Empty;

            // The session may be null; then the preview plan is null too, and both the row and the
            // repair text are built without one.
            var preview = session?.PreviewPlan;
            var row = StoryExecutionRowBuilder.Build(card, story, preview, session);
            var freshness = Cleanup(StoryCardPreviewTrustBuilder.BuildFreshnessText(story));
            var repair = Cleanup(StoryCardPreviewTrustBuilder.BuildRepairText(row, preview));
            // Badge order matters. Text containing both "是最新" (up to date) and "重做" (redo) is
            // Fresh, because that check runs first. Text with neither, including empty text, is
            // Mixed.
            var badge = freshness.Contains("是最新", StringComparison.OrdinalIgnoreCase) ? "Fresh" : (freshness.Contains("重做", StringComparison.OrdinalIgnoreCase) ? "Stale" : "Mixed");
            var change = "这张卡现在整理出的顺序，会先显示风格、气氛、镜头、时长和 BGM；等它记住的安排有变化后，预览会提醒你重做。";
            // Green is for Fresh, amber for Stale and sky blue for Mixed; the summary panel parses
            // this hex into its border brush.
            var accent = badge == "Fresh" ? "#22C55E" : (badge == "Stale" ? "#F59E0B" : "#38BDF8");
            return new StoryCardPreviewTrustSnapshot("预览是最新", freshness, "影响画面的安排", CleanupTone(StoryExecutionRowBuilder.BuildTrustDisplayText(row)), "内容变化", change, badge, accent, repair, true)
            {
                Actions = new[] { BuildAction(card, story, badge) }
            };
        }

        /// <summary>
        /// A fresh preview is reviewed; otherwise a video-source card goes to Scene Director, a
        /// story with a locked hook plan rebuilds its preview and one without plans its hook first.
        /// </summary>
        private static StoryCardRepairAction BuildAction(ObdemexCardData card, VideoStoryCardData story, string badge)
        {
            if (badge == "Fresh")
                return new StoryCardRepairAction { Glyph = "▷", Title = "Review preview", Detail = "The preview matches the current opening.", ActionKey = "open_preview", IsPrimary = true };
            if (StoryCardGuidanceRules.HasVideoSource(card, story))
                return new StoryCardRepairAction { Glyph = "✦", Title = "Open Scene Director", Detail = "Refresh the Scene Director preview of the video.", ActionKey = "open_scene_director", IsPrimary = true };
            if (StoryCardGuidanceRules.HasHookPlan(story))
                return new StoryCardRepairAction { Glyph = "↺", Title = "Rebuild preview", Detail = "Render the preview again from the locked opening.", ActionKey = "rebuild_preview", IsPrimary = true };
            return new StoryCardRepairAction { Glyph = "✦", Title = "Plan the hook", Detail = "Lock an opening in Hook Engine before the preview can be built.", ActionKey = "open_hook", IsPrimary = true };
        }

        private static string Cleanup(string? value) => StoryExecutionRowFormatter.TidyUserFacingText(value);
        /// <summary>
        /// Runs the shared tidy first, then swaps three internal terms for the names the user sees;
        /// the replacements are ordinal and applied in this order.
        /// </summary>
        private static string CleanupTone(string? value)
        {
            var text = Cleanup(value);
            return text
                .Replace("导出前", "重新导出前")
                .Replace("播放卡", "播放界面")
                .Replace("执行窗", "实际使用的界面");
        }
    }
}
