using System;
using System.Globalization;
using System.IO;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// The arrangement a story card currently hands to preview and export, in the order the trust
/// text lists it: style, mood, camera, duration and BGM. A blank value means not chosen yet.
/// </summary>
public sealed class StoryExecutionRow
{
    public string Style { get; init; } = string.Empty;
    public string Mood { get; init; } = string.Empty;
    public string Camera { get; init; } = string.Empty;
    public double DurationSeconds { get; init; }
    public string Bgm { get; init; } = string.Empty;
}

/// <summary>
/// Reads the card's current arrangement into one execution row and words it for the preview
/// trust panels.
/// </summary>
public static class StoryExecutionRowBuilder
{
    /// <summary>
    /// Style is the applied creator recipe, else the last template; mood is the locked hook's
    /// type; duration is the reveal session's resolved length, else the narration length. The
    /// preview plan is not read: the row describes the card as it is now.
    /// </summary>
    public static StoryExecutionRow Build(ObdemexCardData card, VideoStoryCardData story, VideoStoryEffectPlan? preview, StoryRevealSessionState? session)
    {
        var style = card.Metadata != null && card.Metadata.TryGetValue("creatorRecipeTitle", out var recipeTitle) && !string.IsNullOrWhiteSpace(recipeTitle)
            ? recipeTitle
            : story.LastTemplateApplied?.TemplateName ?? string.Empty;
        var hookPlan = story.HookEngine?.AppliedPlan;
        var duration = session?.ResolvedDurationSeconds > 0
            ? session.ResolvedDurationSeconds
            : story.NarrationDurationSeconds > 0 ? story.NarrationDurationSeconds : story.GetEstimatedVoiceDurationSeconds();
        var bgm = story.Audio?.EnableAmbient == true && !string.IsNullOrWhiteSpace(story.Audio.AmbientAudioPath)
            ? Path.GetFileName(story.Audio.AmbientAudioPath)
            : string.Empty;

        return new StoryExecutionRow
        {
            Style = style.Trim(),
            Mood = hookPlan?.HookAuthorityLocked == true ? hookPlan.HookType.ToString() : string.Empty,
            Camera = story.SceneDirectorBaseMotionMode == SceneDirectorBaseMotionMode.Off ? string.Empty : story.SceneDirectorBaseMotionMode.ToString(),
            DurationSeconds = duration,
            Bgm = bgm
        };
    }

    public static string BuildTrustDisplayText(StoryExecutionRow row)
    {
        var duration = row.DurationSeconds > 0
            ? row.DurationSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " 秒"
            : "未定";
        return $"播放卡按这个顺序执行：风格 {Or(row.Style, "未选")}，气氛 {Or(row.Mood, "未定")}，镜头 {Or(row.Camera, "不动")}，时长 {duration}，BGM {Or(row.Bgm, "无")}。导出前执行窗用的是同一套安排。";
    }

    private static string Or(string value, string missing) => string.IsNullOrWhiteSpace(value) ? missing : value;
}
