/*
 * Turns a story card's truth lines into timed GMAD cues. Extract resolves and summarizes the lines
 * and builds the timeline, and stops with diagnostics if there are no lines. Otherwise it joins
 * the text to resolve a theme, gives each line a time span through BuildLineSpans, and checks
 * every line against every lexicon family. Each match becomes a cue placed inside its line's span
 * and scored by ResolveBaseScore, with a source from MapSource. Cues are returned ordered by start
 * time, with the higher score first on ties.
 */
using RalmeDor.Core.Obdemex.MicroAnimation.Input;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;

public sealed class GmadCueExtractor
{
    private static readonly GmadTruthSourceResolver TruthResolver = new();

    public GmadExtractionResult Extract(VideoStoryCardData story, double totalDurationSeconds)
    {
        if (story == null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        var result = new GmadExtractionResult();

        // Truth always first.
        var truthLines = TruthResolver.Resolve(story).ToList();
        result.TruthLines = truthLines;
        result.TruthSourceSummary = TruthResolver.BuildSummary(truthLines);
        // The timeline is built before the empty check, so a result with no truth lines still
        // carries one.
        result.Timeline = GmadTimelineFactory.Create(story, totalDurationSeconds);

        if (truthLines.Count == 0)
        {
            result.Diagnostics.Add("No story/script/narration truth exists, so GMAD cannot extract actionable cues.");
            result.Diagnostics.Add(result.TruthSourceSummary);
            return result;
        }

        result.FullNarrationText = string.Join(
            " ",
            truthLines.Select(x => x.Text.Trim()));

        var (theme, themeConfidence) = GmadCueLexicon.ResolveTheme(
            result.FullNarrationText,
            story.Gmad?.ThemeHint ?? GmadThemeProfile.Unknown);

        result.Theme = theme;
        result.ThemeConfidence = themeConfidence;

        // Spans use the timeline's total rather than the raw argument, so spans[i] lines up with
        // truthLines[i] and the zone lookup works on the same duration.
        var spans = BuildLineSpans(truthLines, result.Timeline.TotalDurationSeconds);
        var cues = new List<GmadCue>(capacity: 32);

        for (var lineIndex = 0; lineIndex < truthLines.Count; lineIndex++)
        {
            var truth = truthLines[lineIndex];
            var loweredText = truth.Text.Trim();
            var loweredLower = loweredText.ToLowerInvariant();
            var targetHints = GmadCueLexicon.ResolveTargetHints(loweredText).ToList();

            // Each family gives at most one cue per line, so a line that matches three families
            // gives three cues.
            foreach (var family in GmadCueLexicon.AllFamilies)
            {
                var triggers = GmadCueLexicon.GetTriggers(family);
                // Matching is ordinal against the lower-cased text, so only lower-case triggers
                // can match. Trying longer triggers first lets a phrase win over a shorter trigger
                // inside it.
                var bestToken = triggers.OrderByDescending(x => x.Length).FirstOrDefault(token => loweredLower.Contains(token, StringComparison.Ordinal));

                if (string.IsNullOrWhiteSpace(bestToken))
                {
                    continue;
                }

                var span = spans[lineIndex];
                var tokenIndex = loweredLower.IndexOf(bestToken, StringComparison.Ordinal);
                // Example: a token at character 20 of a 40-character line gives ratio 0.5. On a
                // span starting at 2 s and lasting 4 s, the cue starts at 4 s and lasts max(0.18,
                // 0.72) = 0.72 s, ending at 4.72 s, capped at the span end.
                var ratio = loweredLower.Length == 0 ? 0.35 : Math.Clamp(tokenIndex / (double)loweredLower.Length, 0.05, 0.9);
                var duration = Math.Max(0.18, span.Duration * 0.18);
                var cueStart = span.Start + (span.Duration * ratio);
                var cueEnd = Math.Min(span.End, cueStart + duration);
                var cueZone = result.Timeline.ResolveZoneForTime(cueStart);

                var cueScore = ResolveBaseScore(bestToken, truth, cueZone);

                // A score of 1.05 or more is Major, 0.70 up to 1.05 is Medium, and lower is Minor.
                // LineIndex takes the line's order index, not its position in truthLines.
                var cue = new GmadCue
                {
                    Family = family,
                    Source = MapSource(truth.SourceKind),
                    SemanticType = GmadCueLexicon.GetSemanticType(family),
                    Strength = cueScore >= 1.05 ? GmadCueStrength.Major : cueScore >= 0.70 ? GmadCueStrength.Medium : GmadCueStrength.Minor,
                    Zone = cueZone,
                    Token = bestToken,
                    SourceLineText = loweredText,
                    LineIndex = truth.OrderIndex,
                    Score = cueScore,
                    StartSeconds = cueStart,
                    EndSeconds = cueEnd,
                    TargetHints = targetHints.Count > 0 ? targetHints : GmadCueLexicon.GetDefaultTargets(family).ToList()
                };

                cue.Notes.Add($"Matched token '{bestToken}'.");
                cue.Notes.Add($"Resolved zone '{cueZone}'.");
                cue.Notes.Add($"Truth source '{truth.SourceKind}' with weight {truth.Weight:0.00}.");

                cues.Add(cue);
            }
        }

        result.Cues = cues
            .OrderBy(x => x.StartSeconds)
            .ThenByDescending(x => x.Score)
            .ToList();

        result.Diagnostics.Add(result.TruthSourceSummary);
        if (result.Cues.Count == 0)
        {
            result.Diagnostics.Add("Truth exists, but no GMAD family trigger was found. System should stay conservative.");
        }
        else
        {
            result.Diagnostics.Add($"Extracted {result.Cues.Count} GMAD cue(s) across {truthLines.Count} truth line(s).");
        }

        if (result.Theme != GmadThemeProfile.Unknown)
        {
            result.Diagnostics.Add($"Resolved theme '{result.Theme}' with confidence {result.ThemeConfidence:F2}.");
        }

        return result;
    }

    /// <summary>
    /// Hook plan hints, and any kind not listed, fall through to ThemeHint; generated narration and
    /// transcripts both map to NarrationToken.
    /// </summary>
    private static GmadCueSource MapSource(GmadTruthSourceKind source)
    {
        return source switch
        {
            GmadTruthSourceKind.StoryLines => GmadCueSource.ScriptTruth,
            GmadTruthSourceKind.ImportedScript => GmadCueSource.ImportedScript,
            GmadTruthSourceKind.GeneratedNarration => GmadCueSource.NarrationToken,
            GmadTruthSourceKind.Transcript => GmadCueSource.NarrationToken,
            GmadTruthSourceKind.ManualOverride => GmadCueSource.ManualOverride,
            _ => GmadCueSource.ThemeHint
        };
    }

    /// <summary>
    /// Example: a single-word token (0.74) on a hook story line of weight 1.15 gives 0.851. Adding
    /// 0.08 for the hook and 0.08 for authority makes 1.011, and a Reveal zone lifts it to 1.091,
    /// which the caller rates Major.
    /// </summary>
    private static double ResolveBaseScore(string matchedToken, GmadTruthLine truth, GmadNarrativeZone zone)
    {
        var score = matchedToken.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 1 ? 0.92d : 0.74d;
        score *= Math.Clamp(truth.Weight, 0.30, 1.30);

        if (truth.Role == Enums.VideoStoryLineRole.Hook)
        {
            score += 0.08;
        }

        if (zone == GmadNarrativeZone.Reveal || zone == GmadNarrativeZone.Payoff)
        {
            score += 0.08;
        }

        // Adds the bonus when the text contains an exclamation mark anywhere or ends with a
        // question mark.
        if (System.Text.RegularExpressions.Regex.IsMatch(truth.Text, "!|\\?$"))
        {
            score += 0.05;
        }

        if (truth.IsAuthoritative)
        {
            score += 0.08;
        }

        return Math.Clamp(score, 0.35, 1.30);
    }

    /// <summary>
    /// Returns one span per line, in the order of lines, starting at 0, with the last span reset to
    /// end at the total duration.
    /// </summary>
    private static IReadOnlyList<(double Start, double End, double Duration)> BuildLineSpans(
        IReadOnlyList<GmadTruthLine> lines,
        double totalDurationSeconds)
    {
        // Durations of 0.25 s or less fall back to 6 s.
        totalDurationSeconds = totalDurationSeconds > 0.25 ? totalDurationSeconds : 6.0d;

        // Every timed line adds at least 0.3, so the timed branch runs whenever any line carries
        // timing. Only weights are read here, not the lines' own durations.
        var sharedTimedWeight = lines.Sum(x => x.CarriesTiming ? Math.Max(0.3, x.Weight) : 0d);
        var spans = new List<(double Start, double End, double Duration)>(lines.Count);

        if (sharedTimedWeight > 0.25)
        {
            var adjusted = totalDurationSeconds / sharedTimedWeight;
            var timedCursor = 0.0;

            foreach (var line in lines)
            {
                // Example: timed lines weighted 1.15 and 0.82 over 6 s share 1.97, giving spans of
                // about 3.50 s and 2.50 s. Untimed lines still take a 0.3 share each.
                var timedDuration = Math.Max(0.2, (line.CarriesTiming ? Math.Max(0.3, line.Weight) : 0.3) * adjusted);
                spans.Add((timedCursor, timedCursor + timedDuration, timedDuration));
                timedCursor += timedDuration;
            }

            if (spans.Count > 0)
            {
                var lastTimed = spans[^1];
                spans[^1] = (lastTimed.Start, totalDurationSeconds, Math.Max(0.12, totalDurationSeconds - lastTimed.Start));
            }

            return spans;
        }

        var weightedLines = lines
            .Select(x =>
            {
                var wordCount = string.IsNullOrWhiteSpace(x.Text)
                    ? 1
                    : System.Text.RegularExpressions.Regex.Matches(x.Text, "\\S+").Count;
                // Word count times the weight (at least 0.6), never below 1. Example: over 6 s,
                // lines of 4 and 8 words at weight 1.0 get 2 s and 4 s.
                return Math.Max(1.0, wordCount * Math.Max(0.6, x.Weight));
            })
            .ToList();

        var totalWeight = weightedLines.Sum();
        var cursor = 0.0;

        for (var i = 0; i < lines.Count; i++)
        {
            var weightedDuration = Math.Max(0.35, totalDurationSeconds * (weightedLines[i] / totalWeight));

            spans.Add((cursor, cursor + weightedDuration, weightedDuration));
            cursor += weightedDuration;
        }

        if (spans.Count > 0)
        {
            var last = spans[^1];
            spans[^1] = (last.Start, totalDurationSeconds, Math.Max(0.35, totalDurationSeconds - last.Start));
        }

        return spans;
    }
}
