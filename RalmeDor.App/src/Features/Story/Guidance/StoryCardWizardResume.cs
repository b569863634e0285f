/*
 * Reads how far a video story has got from its trimmed background video path, transition image
 * path, lyric texts and last template name. It turns that into a resume message and a wizard step.
 * Both methods use the same presence checks, where null or whitespace-only values count as absent.
 * DescribeEntry appends the template name only when it is non-blank.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance
{
    public static class StoryCardWizardResume
    {
        public static string DescribeEntry(VideoStoryCardData? story)
        {
            if (story == null)
                return "先从头开始：导入图片或先看示例。";

            var lastName = Clean(story.LastTemplateApplied?.TemplateName);
            var hasClip = Clean(story.BackgroundVideoPath).Length > 0;
            var hasImage = Clean(story.TransportCapsule?.TransitionPlan?.TransitionImagePath).Length > 0;
            // A lyric list counts only when at least one line has non-blank text; an empty list or
            // all-blank lines are treated as no lyrics.
            var hasLyrics = story.LyricLines != null && story.LyricLines.Any(l => Clean(l.Text).Length > 0);

            // The image is consulted only when there is no clip, so a story with a clip and an
            // image but no lyrics gets the clip message.
            if (hasClip && hasLyrics)
                return lastName.Length > 0 ? $"接着刚才的进度，继续看画面或整理顺序。当前模板：{lastName}" : "接着刚才的进度，继续看画面或整理顺序。";

            if (hasClip)
                return lastName.Length > 0 ? $"视频已经有了，下一步先看画面，再决定要不要补歌词。当前模板：{lastName}" : "视频已经有了，下一步先看画面，再决定要不要补歌词。";

            if (hasImage)
                return lastName.Length > 0 ? $"图片已经有了，下一步先导入视频，变成主角色的持续舞台。当前模板：{lastName}" : "图片已经有了，下一步先导入视频，变成主角色的持续舞台。";

            return lastName.Length > 0 ? $"这张天赋卡还没整理过，先按推荐顺序开始。当前模板：{lastName}" : "这张天赋卡还没整理过，先按推荐顺序开始。";
        }

        public static StoryCardWizardStep ResolveStep(VideoStoryCardData? story)
        {
            if (story == null)
                return StoryCardWizardStep.Start;

            var hasImage = Clean(story.TransportCapsule?.TransitionPlan?.TransitionImagePath).Length > 0;
            var hasClip = Clean(story.BackgroundVideoPath).Length > 0;
            var hasLyrics = story.LyricLines != null && story.LyricLines.Any(l => Clean(l.Text).Length > 0);

            // Checked before the Finished case: a clip with no lyrics resolves to Preview.
            // Finished is reached with a clip and lyrics. The Features branch cannot be reached,
            // because a clip always matches one of the two earlier conditions.
            if (hasClip && !hasLyrics)
                return StoryCardWizardStep.Preview;

            if (hasClip && hasLyrics)
                return StoryCardWizardStep.Finished;

            if (hasClip)
                return StoryCardWizardStep.Features;

            // Example: a story with an image path and a whitespace-only video path resolves to
            // Clip, since the trimmed video path is empty.
            if (hasImage)
                return StoryCardWizardStep.Clip;

            return StoryCardWizardStep.Start;
        }

        private static string Clean(string? value)
        {
            return (value ?? string.Empty).Trim();
        }
    }
}
