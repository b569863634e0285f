/*
 * Splits a story's narration into timed script beat zones and reports the zone under the playhead
 * as a title, a short detail and an action hint. Build resolves a total duration, lays narration
 * lines end to end as zones with inferred roles, or uses four fixed percentage zones when no
 * usable lines exist. It then picks the zone containing the playhead, or else the zone whose start
 * is nearest. Each zone clamps its own bounds in its constructor, so every zone ends at least
 * 0.05s after it starts.
 */
using System.Globalization;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed class SceneDirectorScriptBeatBuilder
{
    public SceneDirectorScriptBeatSummary Build(
        VideoStoryCardData story,
        double totalDurationSeconds,
        double playheadSeconds)
    {
        var total = ResolveDuration(story, totalDurationSeconds);
        // A resolved duration of 0.05s or less returns the empty summary before any zones are
        // built.
        if (total <= 0.05)
            return SceneDirectorScriptBeatSummary.Empty;

        var zones = BuildZones(story, total);
        if (zones.Count == 0)
            zones = BuildFallbackZones(total);

        // Contains includes both ends, so a playhead on a shared boundary matches the earlier
        // zone. A playhead outside every zone, such as one past the end, falls back to the zone
        // with the nearest start.
        var currentZone = zones.FirstOrDefault(x => x.Contains(playheadSeconds))
            ?? zones.OrderBy(x => Math.Abs(x.StartSeconds - playheadSeconds)).FirstOrDefault();

        var title = currentZone == null
            ? "Script beat: none"
            : "Script beat: " + currentZone.RoleLabel + " " + FormatSeconds(currentZone.StartSeconds);

        var detail = currentZone == null
            ? "Move the playhead to a hook, reveal or payoff zone before placing a strong look."
            : currentZone.ShortText;

        var hint = currentZone == null
            ? "Use the beat chips to jump."
            : BuildActionHint(currentZone);

        return new SceneDirectorScriptBeatSummary(title, detail, hint, currentZone, zones);
    }

    private static List<SceneDirectorScriptBeatZone> BuildZones(VideoStoryCardData? story, double totalDuration)
    {
        var lines = (story?.GetNarrationLines() ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Text))
            .OrderBy(x => x.OrderIndex)
            .ToList();

        if (lines.Count == 0)
            return [];

        // When the line durations add up to 0.05s or less, time is split evenly instead; for
        // example, four lines over 10s get 2.5s each.
        var hasDurations = lines.Sum(x => Math.Max(0.0, x.DurationSeconds)) > 0.05;
        var cursor = 0.0;
        var zones = new List<SceneDirectorScriptBeatZone>();
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            var duration = hasDurations ? Math.Max(0.2, line.DurationSeconds) : totalDuration / Math.Max(1, lines.Count);
            var start = cursor;
            // The last zone is stretched or cut to end exactly at the total. Earlier zones are
            // capped at the total, so lines that overrun the total collapse onto its end.
            var end = index == lines.Count - 1 ? totalDuration : Math.Min(totalDuration, cursor + duration);
            var role = InferRole(line, index, lines.Count);
            zones.Add(new SceneDirectorScriptBeatZone(index, role, line.Text, start, end, IsCritical(role)));
            // Moving the cursor to the previous end keeps the zones back to back with no gaps.
            cursor = end;
        }

        // Keeps at most the first eight zones, in narration order.
        return zones.Where(x => x.DurationSeconds > 0.04).Take(8).ToList();
    }

    /// <summary>
    /// Splits the total at 22%, 58% and 82%; for 10s this gives 0–2.2, 2.2–5.8, 5.8–8.2 and 8.2–10
    /// seconds.
    /// </summary>
    private static List<SceneDirectorScriptBeatZone> BuildFallbackZones(double duration)
    {
        return
        [
            new SceneDirectorScriptBeatZone(0, SceneDirectorScriptBeatRole.Hook, "Opening hook zone", 0.0, Math.Min(duration, duration * 0.22), true),
            new SceneDirectorScriptBeatZone(1, SceneDirectorScriptBeatRole.Build, "Build pressure zone", duration * 0.22, duration * 0.58, false),
            new SceneDirectorScriptBeatZone(2, SceneDirectorScriptBeatRole.Reveal, "Reveal / twist zone", duration * 0.58, duration * 0.82, true),
            new SceneDirectorScriptBeatZone(3, SceneDirectorScriptBeatRole.Payoff, "Payoff zone", duration * 0.82, duration, true)
        ];
    }

    /// <summary>
    /// The checks run in a fixed order, and the first match wins: an explicit Hook role or the
    /// first line, Reveal, Danger or Risk, the last line, then keyword groups. For example, a third
    /// line containing "suddenly" becomes Reveal, while a plain second line becomes Setup.
    /// </summary>
    private static SceneDirectorScriptBeatRole InferRole(VideoStoryLineData line, int index, int count)
    {
        if (line.Role == VideoStoryLineRole.Hook || index == 0)
            return SceneDirectorScriptBeatRole.Hook;
        if (line.Role == VideoStoryLineRole.Reveal)
            return SceneDirectorScriptBeatRole.Reveal;
        if (line.Role is VideoStoryLineRole.Danger or VideoStoryLineRole.Risk)
            return SceneDirectorScriptBeatRole.Escalation;
        if (index == count - 1)
            return SceneDirectorScriptBeatRole.Payoff;

        var text = (line.Text ?? string.Empty).ToLowerInvariant();
        // The keywords are plain substring tests on lower-cased text, so "then " also matches the
        // end of a word such as "strengthen ".
        if (ContainsAny(text, "but ", "however", "then ", "suddenly", "until ", "twist"))
            return SceneDirectorScriptBeatRole.Reveal;
        if (ContainsAny(text, "because", "danger", "risk", "secret", "hidden"))
            return SceneDirectorScriptBeatRole.Escalation;
        if (ContainsAny(text, "follow", "subscribe", "comment", "download", "try it"))
            return SceneDirectorScriptBeatRole.Cta;
        return index > 1 ? SceneDirectorScriptBeatRole.Build : SceneDirectorScriptBeatRole.Setup;
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(value.Contains);
    }

    private static bool IsCritical(SceneDirectorScriptBeatRole role)
    {
        return role is SceneDirectorScriptBeatRole.Hook or SceneDirectorScriptBeatRole.Reveal or SceneDirectorScriptBeatRole.Payoff;
    }

    /// <summary>
    /// Tries the caller's duration first, then the story's narration duration, story end and UI
    /// timeline. It uses the first value above 0.05s, or returns 0 when none qualify.
    /// </summary>
    private static double ResolveDuration(VideoStoryCardData? story, double totalDurationSeconds)
    {
        if (totalDurationSeconds > 0.05)
            return totalDurationSeconds;
        if (story != null && story.NarrationDurationSeconds > 0.05)
            return story.NarrationDurationSeconds;
        if (story != null && story.StoryEndSeconds > 0.05)
            return story.StoryEndSeconds;
        if (story != null && story.UiVideoTimelineSeconds > 0.05)
            return story.UiVideoTimelineSeconds;
        return 0.0;
    }

    private static string BuildActionHint(SceneDirectorScriptBeatZone zone)
    {
        return zone.Role switch
        {
            SceneDirectorScriptBeatRole.Hook => "Use a fast, readable focus move. Do not bury captions.",
            SceneDirectorScriptBeatRole.Reveal => "Place the strongest reveal look here, then preview one second.",
            SceneDirectorScriptBeatRole.Payoff => "Let the image land. Strong variant is okay if captions stay clear.",
            SceneDirectorScriptBeatRole.Cta => "Keep it clean. Avoid noisy effects over the CTA.",
            _ => "Use supporting motion. Save the heavy hit for reveal/payoff."
        };
    }

    private static string FormatSeconds(double seconds)
    {
        return seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
    }
}

/// <summary>
/// One immutable time span of the script, with its role and text, used both for lookup and for
/// display.
/// </summary>
public sealed class SceneDirectorScriptBeatZone
{
    public SceneDirectorScriptBeatZone(
        int index,
        SceneDirectorScriptBeatRole role,
        string text,
        double startSeconds,
        double endSeconds,
        bool isCritical)
    {
        Index = index;
        Role = role;
        Text = string.IsNullOrWhiteSpace(text) ? "Untitled beat" : text.Trim();
        StartSeconds = Math.Max(0.0, startSeconds);
        // Forces the end at least 0.05s past the start, even when the given end is earlier.
        EndSeconds = Math.Max(StartSeconds + 0.05, endSeconds);
        IsCritical = isCritical;
    }

    public int Index { get; }
    public SceneDirectorScriptBeatRole Role { get; }
    public string Text { get; }
    public double StartSeconds { get; }
    public double EndSeconds { get; }
    public bool IsCritical { get; }
    public double DurationSeconds => Math.Max(0.0, EndSeconds - StartSeconds);
    /// <summary>
    /// Every role uses its enum name as its label except Cta, which is shown upper-cased as "CTA".
    /// </summary>
    public string RoleLabel => Role == SceneDirectorScriptBeatRole.Cta ? "CTA" : Role.ToString();
    /// <summary>
    /// Longer text is cut to 55 characters plus "...", so the result never exceeds 58 characters.
    /// </summary>
    public string ShortText => Text.Length <= 58 ? Text : Text.Substring(0, 55) + "...";

    public bool Contains(double seconds)
    {
        return seconds >= StartSeconds && seconds <= EndSeconds;
    }
}
