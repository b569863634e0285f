/*
 * Scores free text for whether it describes a threat at sea, on a 0 to 1 scale. It counts which
 * keyword groups occur, adds bonuses for phrases that appear together, subtracts for indoor and
 * fiery words, and then clamps the score. The text is lowercased and each keyword is tested as a
 * case-insensitive substring. A keyword therefore counts once however often it appears, and it can
 * also match inside a longer word. Text counts as an ocean threat only when a maritime anchor word
 * is present and the score reaches 0.56. Every entry point joins its pieces with Append, then
 * calls AnalyzeText. The context variant also folds in image and scene measurements before
 * checking the same 0.56 threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.HookEngine;

public static class HookOceanThreatAnalyzer
{
    /// <summary>
    /// Any match sets the maritime anchor, which the final decision requires. Each match adds 0.12,
    /// capped at 0.54, so five matches already give the full share.
    /// </summary>
    private static readonly string[] MaritimeAnchorTokens = new[]
    {
        "ocean", "sea", "storm", "ship", "boat", "vessel", "hull",
        "underwater", "water", "waves"
    };

    /// <summary>
    /// These add 0.04 each, capped at 0.16, only when the support requirement holds. Two or more of
    /// them plus a surface word can meet that requirement without any maritime anchor.
    /// </summary>
    private static readonly string[] AquaticSupportTokens = new[]
    {
        "surface", "deep", "abyss", "beneath", "below", "under", "fins", "spines",
        "teeth", "jaw", "creature", "monster", "leviathan", "surfaced", "rose"
    };

    private static readonly string[] ImpactTokens = new[]
    {
        "hit", "impact", "slammed", "struck", "flinched", "shuddered", "split"
    };

    /// <summary>
    /// Several of these words also appear in AquaticSupportTokens. One word can therefore add to
    /// more than one sum.
    /// </summary>
    private static readonly string[] EscalationTokens = new[]
    {
        "fins", "spines", "eyes", "teeth", "jaw", "then"
    };

    /// <summary>
    /// Multi-word entries such as "broke through" match only as that exact substring. "surface",
    /// "surfaced" and "rose" are also counted as aquatic support.
    /// </summary>
    private static readonly string[] SurfaceTokens = new[]
    {
        "surface", "surfaced", "rose", "rose up", "broke through", "came up"
    };

    /// <summary>
    /// Each match subtracts 0.05, up to 0.18, whether or not a maritime anchor was found.
    /// </summary>
    private static readonly string[] NegativeLocalTokens = new[]
    {
        "mirror", "reflection", "hallway", "corridor", "door", "blinked", "smile"
    };

    /// <summary>
    /// These subtract 0.07 each, up to 0.34, and only when no maritime anchor exists. Fire imagery
    /// therefore cannot pull down a story that names the sea.
    /// </summary>
    private static readonly string[] InfernalNegativeTokens = new[]
    {
        "fire", "flame", "ember", "embers", "inferno", "hell", "burn", "burned",
        "burning", "ignite", "ignited", "molten", "steel", "armor", "battlefield",
        "demon", "horn", "devil"
    };

    /// <summary>
    /// Joins the hook line, the full story and each story line with single spaces, skipping blank
    /// pieces. A null context gives an empty string.
    /// </summary>
    public static string BuildCombinedText(HookEngineContext context)
    {
        if (context == null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        Append(sb, context.HookLineText);
        Append(sb, context.FullStoryText);

        if (context.StoryLineTexts is not null)
        {
            foreach (var line in context.StoryLineTexts)
            {
                Append(sb, line);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Concatenates the Text of each narration line, skipping null lines and blank text. A null
    /// story gives an empty string.
    /// </summary>
    public static string BuildStoryText(VideoStoryCardData? story)
    {
        if (story is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var line in story.GetNarrationLines())
        {
            Append(sb, line?.Text);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null text is treated as empty. Every count is then zero and the score is 0.
    /// </summary>
    public static HookOceanThreatAnalysis AnalyzeText(string? text)
    {
        var lower = text?.ToLowerInvariant() ?? string.Empty;
        var result = new HookOceanThreatAnalysis();

        var maritimeMatches = MaritimeAnchorTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var aquaticMatches = AquaticSupportTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var impactMatches = ImpactTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var escalationMatches = EscalationTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var surfaceMatches = SurfaceTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var negativeMatches = NegativeLocalTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));
        var infernalNegativeMatches = InfernalNegativeTokens.Count(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase));

        // Each listed phrase contains "ship", "ocean" or "sea", so in practice the anchor depends
        // on maritimeMatches.
        var hasMaritimeAnchor = maritimeMatches > 0 || ContainsAny(
            lower,
            "beneath the ship",
            "under the ship",
            "below the ship",
            "ocean floor",
            "sea floor");

        // This gate controls the aquatic weighting, the fins/eyes/teeth bonus and two of the
        // language flags.
        var hasSupportRequirement = hasMaritimeAnchor ||
                                    (surfaceMatches > 0 && aquaticMatches >= 2);

        // For example, "Something hit the hull of the ship." scores 0.24 for ship and hull, 0.08
        // for hit and 0.18 for the hit+hull bonus, 0.50 in total, which misses the threshold.
        // Adding "in the sea" adds 0.12, giving 0.62, which passes.
        var score = 0.0;
        score += Math.Min(0.54, maritimeMatches * 0.12);
        score += Math.Min(0.18, impactMatches * 0.08);
        score += Math.Min(0.16, escalationMatches * 0.05);
        score += Math.Min(0.12, surfaceMatches * 0.06);
        if (hasSupportRequirement)
        {
            score += Math.Min(0.16, aquaticMatches * 0.04);
        }

        if (ContainsAll(lower, "hit", "hull") || ContainsAll(lower, "something", "hit", "hull"))
        {
            score += 0.18;
        }

        if (ContainsAll(lower, "ocean", "flinched") || ContainsAll(lower, "sea", "flinched"))
        {
            score += 0.12;
        }

        if (hasSupportRequirement)
        {
            if (ContainsAll(lower, "fins", "eyes") ||
                ContainsAll(lower, "eyes", "teeth") ||
                ContainsAll(lower, "fins", "teeth"))
            {
                score += 0.12;
            }
        }

        // This fixed bonus is separate from the counted tokens. "under the ship" therefore also
        // scores through "ship" and "under".
        if (ContainsAny(lower, "beneath the ship", "under the ship", "below the ship", "shadow under the ship"))
        {
            score += 0.12;
        }

        score -= Math.Min(0.18, negativeMatches * 0.05);
        if (!hasMaritimeAnchor)
        {
            score -= Math.Min(0.34, infernalNegativeMatches * 0.07);
        }
        // Clamping makes the score comparable to the 0.56 threshold, even when bonuses push the
        // raw sum past 1.
        score = Clamp01(score);

        // A high score alone is not enough, because the anchor is also required. RouteId is set
        // only for a positive result.
        result.IsOceanThreat = hasMaritimeAnchor && score >= 0.56;
        result.Score = score;
        result.RouteId = result.IsOceanThreat ? "OceanThreatSequenceNarrativeRoute" : string.Empty;
        // These flags use their own tests rather than the score. For example, the surface flag is
        // true whenever any surface keyword matches.
        result.HasHullImpactLanguage = impactMatches > 0 || ContainsAll(lower, "hit", "hull");
        result.HasShadowMassLanguage = hasSupportRequirement && ContainsAny(lower, "beneath", "below", "under", "shadow", "mass", "deep", "abyss");
        result.HasEscalationLadderLanguage = hasSupportRequirement && (escalationMatches >= 2 || ContainsAll(lower, "fins", "eyes") || ContainsAll(lower, "eyes", "teeth"));
        result.HasSurfacePayoffLanguage = surfaceMatches > 0 || ContainsAny(lower, "rose", "surfaced");

        // Signals are added in array order, not in the order they appear in the text. Each group
        // has its own cap: 8 maritime, 5 aquatic and 3 impact tokens.
        foreach (var token in MaritimeAnchorTokens
                     .Where(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase))
                     .Take(8))
        {
            result.MatchedSignals.Add(token);
        }

        foreach (var token in AquaticSupportTokens
                     .Where(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase))
                     .Take(5))
        {
            // This guard skips a token that an earlier group already added.
            if (!result.MatchedSignals.Contains(token))
            {
                result.MatchedSignals.Add(token);
            }
        }

        foreach (var token in ImpactTokens
                     .Where(t => lower.Contains(t, StringComparison.OrdinalIgnoreCase))
                     .Take(3))
        {
            if (!result.MatchedSignals.Contains(token))
            {
                result.MatchedSignals.Add(token);
            }
        }

        return result;
    }

    /// <summary>
    /// Thin wrapper that exposes only the score and the decision from AnalyzeText.
    /// </summary>
    public static bool IsOceanThreatText(string? text, out double score)
    {
        var analysis = AnalyzeText(text);
        score = analysis.Score;
        return analysis.IsOceanThreat;
    }

    /// <summary>
    /// Scores the story's narration lines as one text. A null story scores 0 and returns false.
    /// </summary>
    public static bool IsOceanThreatStory(VideoStoryCardData? story, out double score)
    {
        var analysis = AnalyzeText(BuildStoryText(story));
        score = analysis.Score;
        return analysis.IsOceanThreat;
    }

    /// <summary>
    /// Null context, narrative and segments are tolerated and contribute no text. The text score is
    /// then adjusted by scene and image measures, each clamped to 0..1. Missing measures count as
    /// 0.
    /// </summary>
    public static bool IsOceanThreatContext(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookSceneFocusProfile focus,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        HookSceneHeuristicSet heuristics1,
        HookSceneHeuristicSet heuristics2,
        HookSceneHeuristicSet heuristics3,
        out double score)
    {
        var sb = new StringBuilder();
        Append(sb, BuildCombinedText(context));
        Append(sb, narrative?.FullStoryText);
        foreach (var segment in segments ?? Array.Empty<HookNarrativeSegment>())
        {
            Append(sb, segment?.Text);
        }

        var analysis = AnalyzeText(sb.ToString());
        score = analysis.Score;

        // The positive visual terms add at most 0.70 in total. Face and threshold cues subtract.
        score += Clamp01(heuristics1?.LowerDriftScore ?? 0.0) * 0.16;
        score += Clamp01(heuristics1?.ReflectionBandScore ?? 0.0) * 0.04;
        score += Clamp01(heuristics2?.LowerDriftScore ?? 0.0) * 0.10;
        score += Clamp01(heuristics3?.LowerDriftScore ?? 0.0) * 0.06;

        if (focus is not null)
        {
            score += Clamp01(focus.DepthPriority) * 0.12;
            score -= Clamp01(focus.FacePriority) * 0.10;
            score -= Clamp01(focus.ThresholdPriority) * 0.08;
        }

        if (image1 is not null)
        {
            score += Clamp01(image1.DepthOpportunity) * 0.08;
            score -= Clamp01(image1.FacePresenceProxy) * 0.06;
            score -= Clamp01(image1.EyeFocusProxy) * 0.04;
        }

        if (image2 is not null)
        {
            score += Clamp01(image2.DepthOpportunity) * 0.08;
            score -= Clamp01(image2.FacePresenceProxy) * 0.04;
        }

        if (image3 is not null)
        {
            score += Clamp01(image3.DepthOpportunity) * 0.06;
        }

        score = Clamp01(score);
        // A maritime match is still required. Visual evidence can lift a text score below 0.56
        // over the threshold, but cannot create the anchor.
        return (analysis.IsOceanThreat || analysis.MatchedSignals.Any(x => MaritimeAnchorTokens.Contains(x, StringComparer.OrdinalIgnoreCase)))
               && score >= 0.56;
    }

    /// <summary>
    /// Returns false for blank text or an empty token list. Otherwise every token must occur as a
    /// case-insensitive substring.
    /// </summary>
    private static bool ContainsAll(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text) || tokens is null || tokens.Length == 0)
        {
            return false;
        }

        foreach (var token in tokens)
        {
            if (!text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false for blank text or an empty token list, then true on the first token found.
    /// </summary>
    private static bool ContainsAny(string text, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(text) || tokens is null || tokens.Length == 0)
        {
            return false;
        }

        foreach (var token in tokens)
        {
            if (text.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Skips blank text and trims the rest. The single space keeps adjacent pieces from fusing into
    /// new substrings across the join.
    /// </summary>
    private static void Append(StringBuilder sb, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (sb.Length > 0)
        {
            sb.Append(' ');
        }

        sb.Append(text.Trim());
    }

    /// <summary>
    /// A value such as 1.3 becomes 1, and -0.2 becomes 0.
    /// </summary>
    private static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 1)
        {
            return 1;
        }

        return value;
    }
}
