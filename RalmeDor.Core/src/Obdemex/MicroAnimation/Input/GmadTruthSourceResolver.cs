/*
 * Collects a story card's text into weighted truth lines for GMAD. Authored story lines come
 * first, then narration lines that do not repeat them, then the hook plan's explanation as a weak
 * hint. Resolve drops blank lines and orders authoritative lines first, then by order index; only
 * story lines are marked authoritative, so they lead. BuildSummary reports counts per source and
 * whether any line is authoritative or timed.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Input;

public sealed class GmadTruthSourceResolver
{
    public IReadOnlyList<GmadTruthLine> Resolve(VideoStoryCardData story)
    {
        if (story == null)
        {
            return Array.Empty<GmadTruthLine>();
        }

        var lines = new List<GmadTruthLine>(capacity: 12);

        AddStoryLines(lines, story);
        AddNarrationCarry(lines, story);
        AddHookHint(lines, story);

        return lines
            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
            .OrderByDescending(x => x.IsAuthoritative)
            .ThenBy(x => x.OrderIndex)
            .ToList();
    }

    /// <summary>
    /// Example output: "Truth sources: StoryLines=4, GeneratedNarration=2; Authoritative=True;
    /// TimingAware=False", with the most frequent source listed first.
    /// </summary>
    public string BuildSummary(IReadOnlyList<GmadTruthLine> lines)
    {
        if (lines == null || lines.Count == 0)
        {
            return "No script or narration truth lines were resolved.";
        }

        var grouped = lines
            .GroupBy(x => x.SourceKind)
            .OrderByDescending(x => x.Count())
            .Select(x => $"{x.Key}={x.Count()}")
            .ToArray();

        var hasAuthoritative = lines.Any(x => x.IsAuthoritative);
        var hasTiming = lines.Any(x => x.CarriesTiming);
        return $"Truth sources: {string.Join(", ", grouped)}; Authoritative={hasAuthoritative}; TimingAware={hasTiming}";
    }

    private static void AddStoryLines(List<GmadTruthLine> output, VideoStoryCardData story)
    {
        // Null entries and blank texts are dropped, and a missing StoryLines collection adds
        // nothing.
        var storyLines = story.StoryLines?
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Text))
            .OrderBy(x => x.OrderIndex)
            .ToList();

        if (storyLines == null || storyLines.Count == 0)
        {
            return;
        }

        foreach (var line in storyLines)
        {
            // Hook lines weigh 1.15 against 1.0 for other lines. A line carries timing only when
            // its duration exceeds 0.01 s.
            output.Add(new GmadTruthLine
            {
                SourceKind = GmadTruthSourceKind.StoryLines,
                Role = line.Role,
                OrderIndex = line.OrderIndex,
                Text = line.Text?.Trim() ?? string.Empty,
                Weight = line.Role == Enums.VideoStoryLineRole.Hook ? 1.15 : 1.0,
                IsAuthoritative = true,
                CarriesTiming = line.DurationSeconds > 0.01,
                Notes =
                {
                    "Story card lines are the primary authoring truth.",
                    line.DurationSeconds > 0.01
                        ? $"Line duration {line.DurationSeconds:0.00}s."
                        : "Line duration missing."
                }
            });
        }
    }

    private static void AddNarrationCarry(List<GmadTruthLine> output, VideoStoryCardData story)
    {
        var audio = story.Audio;
        // Narration lines are added only when a custom narration audio path is set.
        if (audio == null || !audio.HasNarrationTrack())
        {
            return;
        }

        var narrationLines = story.GetNarrationLines();
        if (narrationLines.Count == 0)
        {
            return;
        }

        foreach (var line in narrationLines)
        {
            // A narration line is skipped when a story line has the same order index and the same
            // trimmed text, ignoring case, so spoken copies of authored lines are not counted
            // twice.
            var exists = output.Any(x =>
                x.SourceKind == GmadTruthSourceKind.StoryLines &&
                x.OrderIndex == line.OrderIndex &&
                string.Equals(x.Text, line.Text?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (exists)
            {
                continue;
            }

            output.Add(new GmadTruthLine
            {
                SourceKind = GmadTruthSourceKind.GeneratedNarration,
                Role = line.Role,
                OrderIndex = line.OrderIndex,
                Text = line.Text?.Trim() ?? string.Empty,
                Weight = 0.82,
                IsAuthoritative = false,
                CarriesTiming = line.DurationSeconds > 0.01,
                Notes =
                {
                    "Narration is supportive truth, not stronger than story lines.",
                }
            });
        }
    }

    private static void AddHookHint(List<GmadTruthLine> output, VideoStoryCardData story)
    {
        var plan = story.HookEngine?.AppliedPlan;
        if (plan is null)
        {
            return;
        }

        var text = plan.Explanation?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Order index 10,000 sorts the hint after lines with lower indexes, and its 0.38 weight
        // with no timing makes it the weakest line.
        output.Add(new GmadTruthLine
        {
            SourceKind = GmadTruthSourceKind.HookPlanHint,
            Role = Enums.VideoStoryLineRole.Line,
            OrderIndex = 10_000,
            Text = text,
            Weight = 0.38,
            IsAuthoritative = false,
            CarriesTiming = false,
            Notes =
            {
                $"Hook plan hint from {plan.HookType}."
            }
        });
    }
}

internal static class GmadAudioTruthExtensions
{
    /// <summary>
    /// Returns false for null settings, so callers may pass the audio settings unchecked.
    /// </summary>
    public static bool HasNarrationTrack(this VideoStoryAudioSettings audio)
    {
        return audio != null && !string.IsNullOrWhiteSpace(audio.CustomNarrationAudioPath);
    }
}
