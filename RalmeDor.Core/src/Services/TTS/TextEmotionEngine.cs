/*
 * Scores how emotionally charged a line of text is so TTS delivery can follow it. Process removes
 * an optional story-beat prefix such as HOOK:, strips every bracketed tag, scores the remaining
 * text against three keyword lists, and maps that 0–100 score to a stepped style strength from 0.0
 * to 0.40. The beat, cleaned text, intensity and style are returned together in one EmotionResult.
 */
using System.Text.RegularExpressions;

namespace RalmeDor.Core.Services.TTS;

public static class TextEmotionEngine
{
    private static readonly string[] Excitement = { "amazing", "incredible", "unbelievable", "astonishing", "shocking", "extreme" };
    private static readonly string[] Danger = { "deadly", "dangerous", "fatal", "hazardous", "toxic", "risk" };
    private static readonly string[] Mystery = { "mysterious", "secret", "unknown", "hidden", "forbidden", "ancient" };

    public static EmotionResult Process(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new EmotionResult("", 0.0, 0.0);
        }

        StoryBeat? beat = null;

        // Only one prefix is recognised, and only at the start. Each Substring length equals the
        // length of its prefix, colon included.
        var working = text.TrimStart();
        if (working.StartsWith("HOOK:", StringComparison.OrdinalIgnoreCase))
        {
            beat = StoryBeat.Hook;
            working = working.Substring(5).TrimStart();
        }
        else if (working.StartsWith("CONTEXT:", StringComparison.OrdinalIgnoreCase))
        {
            beat = StoryBeat.Context;
            working = working.Substring(8).TrimStart();
        }
        else if (working.StartsWith("ESCALATION:", StringComparison.OrdinalIgnoreCase))
        {
            beat = StoryBeat.Escalation;
            working = working.Substring(11).TrimStart();
        }
        else if (working.StartsWith("REVEAL:", StringComparison.OrdinalIgnoreCase))
        {
            beat = StoryBeat.Reveal;
            working = working.Substring(7).TrimStart();
        }
        else if (working.StartsWith("OPENLOOP:", StringComparison.OrdinalIgnoreCase))
        {
            beat = StoryBeat.OpenLoop;
            working = working.Substring(9).TrimStart();
        }

        var clean = StripEmotionTags(working);

        var intensity = ComputeIntensity(clean);
        var styleStrength = MapIntensityToStyle(intensity);

        return new EmotionResult(clean, intensity, styleStrength)
        {
            StoryBeat = beat
        };
    }

    public static string StripEmotionTags(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Removes any bracketed span, not only emotion tags, so pause and voice directives are
        // dropped too.
        return Regex.Replace(text, @"\[[^\]]+\]", "").Trim();
    }

    private static double ComputeIntensity(string clean)
    {
        var lower = clean.ToLowerInvariant();

        var score = 0;
        // Example: "a deadly secret" scores 25 + 15 = 40, which MapIntensityToStyle turns into
        // 0.25.
        score += Count(lower, Excitement) * 20;
        score += Count(lower, Danger) * 25;
        score += Count(lower, Mystery) * 15;

        return Math.Clamp(score, 0, 100);
    }

    private static int Count(string text, string[] words)
    {
        // Each word counts at most once, however often it appears, and matching is by substring,
        // so "risky" also hits "risk".
        return words.Count(w => text.Contains(w));
    }

    public static double MapIntensityToStyle(double intensity)
    {
        // Each threshold is exclusive on the upper side, so an intensity of exactly 20 already
        // yields 0.1.
        if (intensity < 20) return 0.0;
        if (intensity < 40) return 0.1;
        if (intensity < 60) return 0.25;
        return 0.40;
    }
}
