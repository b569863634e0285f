/*
 * Breaks a hook line and its story into ordered segments, each tagged with a shot role, a
 * preferred visual anchor and a consecutive slice of a 0..1 timeline. Build takes the hook first,
 * then either the supplied story lines (dropping leading ones that repeat the hook) or sentences
 * split from the full text. Each line then gets a role from its position, an anchor from the first
 * matching keyword group and a weight from its length and cue words. The weights are normalized
 * into StartRatio and EndRatio. The anchor and placement classes are data holders that Build does
 * not fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookNarrativeSegment
{
    public int Index { get; set; }
    public HookShotRole ShotRole { get; set; }
    public string Text { get; set; } = string.Empty;
    public string NormalizedText { get; set; } = string.Empty;
    public HookAnchorSemantic PreferredAnchor { get; set; }
    /// <summary>
    /// Build sets RelativeWeight, StartRatio and EndRatio on every segment it returns, so these
    /// defaults apply only to instances not produced by Build.
    /// </summary>
    public double RelativeWeight { get; set; } = 0.25d;
    public double StartRatio { get; set; }
    public double EndRatio { get; set; }
}

public sealed class HookVisualAnchor
{
    public HookAnchorSemantic Semantic { get; set; }
    public double X { get; set; } = 0.5d;
    public double Y { get; set; } = 0.5d;
    public double Radius { get; set; } = 0.22d;
    public double Confidence { get; set; }
}

public sealed class HookPlacementContract
{
    /// <summary>
    /// Each anchor starts as a new instance, so none is null on a fresh contract.
    /// </summary>
    public HookVisualAnchor MotionAnchor { get; set; } = new();
    public HookVisualAnchor RevealAnchor12 { get; set; } = new();
    public HookVisualAnchor RevealAnchor23 { get; set; } = new();
    public HookVisualAnchor AccentAnchor { get; set; } = new();
    public double SuggestedTransition12DurationSeconds { get; set; } = 1.55d;
    public double SuggestedTransition23DurationSeconds { get; set; } = 1.7d;
    public double SuggestedRevealFadeSeconds { get; set; } = 0.52d;
    public double SuggestedTransitionFadeSeconds { get; set; } = 0.32d;
    public string PlacementSummary { get; set; } = string.Empty;
}

public sealed class HookNarrativeSegmenter
{
    /// <summary>
    /// Splits at line breaks and at whitespace that follows '.', '!' or '?', so the punctuation
    /// stays with its sentence.
    /// </summary>
    private static readonly Regex SplitRegex = new(@"[\r\n]+|(?<=[\.\!\?])\s+", RegexOptions.Compiled);

    public IReadOnlyList<HookNarrativeSegment> Build(
        string hookLine,
        string fullStoryText,
        IReadOnlyList<string>? orderedStoryLines)
    {
        var lines = new List<string>();
        var orderedClean = orderedStoryLines?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

        if (!string.IsNullOrWhiteSpace(hookLine))
        {
            lines.Add(hookLine.Trim());
        }

        if (orderedClean is not null && orderedClean.Count > 0)
        {
            foreach (var line in orderedClean)
            {
                // This check runs only while exactly one line has been collected. It drops each
                // leading story line that resembles that line and stops comparing once another
                // line is kept. With a blank hook, the first story line becomes the reference.
                if (lines.Count == 1 && ShouldSkipAsDuplicateHook(lines[0], line))
                {
                    continue;
                }

                lines.Add(line);
            }
        }
        else if (!string.IsNullOrWhiteSpace(fullStoryText))
        {
            // The full text is used only when no non-blank ordered line was given, and its
            // sentences are not compared with the hook.
            lines.AddRange(
                SplitRegex.Split(fullStoryText)
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        if (lines.Count == 0)
        {
            return Array.Empty<HookNarrativeSegment>();
        }

        var segments = new List<HookNarrativeSegment>(lines.Count);
        var totalWeight = 0d;
        // Take "The door opened." then "She smiled." The first weighs 1 + 3/18 + 0.55 + 0.18 +
        // 0.12 = 2.017, and the second weighs 1 + 2/18 + 0.26 = 1.371. The hook therefore spans 0
        // to 0.595 and the payoff spans 0.595 to 1.
        for (var i = 0; i < lines.Count; i++)
        {
            var text = lines[i];
            var segment = new HookNarrativeSegment
            {
                Index = i,
                ShotRole = ResolveRole(i, lines.Count),
                Text = text,
                NormalizedText = text.ToLowerInvariant(),
                PreferredAnchor = ResolveAnchor(text),
                RelativeWeight = ResolveWeight(i, lines.Count, text)
            };

            totalWeight += segment.RelativeWeight;
            segments.Add(segment);
        }

        if (totalWeight <= 0.001d)
        {
            totalWeight = segments.Count;
        }

        var running = 0d;
        foreach (var segment in segments)
        {
            // Each segment starts where the previous one ended, so slices neither overlap nor
            // leave gaps.
            var fraction = segment.RelativeWeight / totalWeight;
            segment.StartRatio = running;
            segment.EndRatio = Math.Min(1d, running + fraction);
            running = segment.EndRatio;
        }

        if (segments.Count > 0)
        {
            // Pinning the last end to 1 absorbs the rounding shortfall from summing the fractions.
            segments[^1].EndRatio = 1d;
        }

        return segments;
    }

    private static bool ShouldSkipAsDuplicateHook(string hookLine, string candidate)
    {
        if (string.IsNullOrWhiteSpace(hookLine) || string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        var left = NormalizeForComparison(hookLine);
        var right = NormalizeForComparison(candidate);

        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        // Containment is tested on characters, not word boundaries, so a short candidate such as
        // "the" found inside the hook is skipped too.
        if (left.Contains(right, StringComparison.Ordinal) || right.Contains(left, StringComparison.Ordinal))
        {
            return true;
        }

        var leftTokens = left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rightTokens = right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (leftTokens.Length == 0 || rightTokens.Length == 0)
        {
            return false;
        }

        // Intersect counts distinct shared tokens, while the lengths include repeats. With seven
        // tokens on each side, six shared gives 0.857 and skips the line, while five gives 0.714
        // and keeps it.
        var shared = leftTokens.Intersect(rightTokens, StringComparer.Ordinal).Count();
        var leftCoverage = (double)shared / leftTokens.Length;
        var rightCoverage = (double)shared / rightTokens.Length;

        return leftCoverage >= 0.85d && rightCoverage >= 0.85d;
    }

    private static string NormalizeForComparison(string value)
    {
        var compact = value.Trim().ToLowerInvariant();
        var spaceSafe = Regex.Replace(compact, @"[^\p{L}\p{N}\s]", " ");
        // The result is not trimmed again, so "Door opened." ends in a space. Equality with "door
        // opened" then fails, but containment still pairs them.
        return Regex.Replace(spaceSafe, @"\s+", " ");
    }

    private static HookShotRole ResolveRole(int index, int count)
    {
        if (index == 0)
        {
            return HookShotRole.Hook;
        }

        // The first line is always Hook, even when it is the only line. With two or more lines,
        // the last is Payoff and any lines between are Escalation.
        if (index >= Math.Max(1, count - 1))
        {
            return HookShotRole.Payoff;
        }

        return HookShotRole.Escalation;
    }

    private static double ResolveWeight(int index, int count, string text)
    {
        var normalized = text.ToLowerInvariant();
        // This term raises the weight by 1/18 per space-separated word, capped at 0.65 from twelve
        // words on. A single line gets both the first-line and the last-line bonus.
        var wordPenalty = Math.Min(0.65d, normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length / 18d);
        var weight = 1d + wordPenalty;

        if (index == 0)
        {
            weight += 0.55d;
        }

        if (ContainsAny(normalized, "then", "suddenly", "when", "opened", "looked", "revealed", "began", "glowed", "lit"))
        {
            weight += 0.18d;
        }

        if (ContainsAny(normalized, "door", "light", "eye", "face", "wall", "shadow", "water", "button", "rune", "poster", "portal"))
        {
            weight += 0.12d;
        }

        if (index == count - 1)
        {
            weight += 0.26d;
        }

        return weight;
    }

    /// <summary>
    /// Groups are tested in order and the first substring hit wins. "the door glowed" maps to
    /// Light, and "glass pane" maps to Reflection before the Window group is reached. Text with no
    /// hit falls back to Subject.
    /// </summary>
    private static HookAnchorSemantic ResolveAnchor(string text)
    {
        var normalized = text.ToLowerInvariant();

        if (ContainsAny(normalized, "light", "glow", "glowing", "bright", "golden", "shining"))
        {
            return HookAnchorSemantic.Light;
        }

        if (ContainsAny(normalized, "door", "gate", "handle", "entry"))
        {
            return HookAnchorSemantic.Door;
        }

        if (ContainsAny(normalized, "portal", "threshold", "inside", "corridor"))
        {
            return HookAnchorSemantic.Portal;
        }

        if (ContainsAny(normalized, "eye", "eyes"))
        {
            return HookAnchorSemantic.Eye;
        }

        if (ContainsAny(normalized, "face", "mouth", "head"))
        {
            return HookAnchorSemantic.Face;
        }

        if (ContainsAny(normalized, "crack", "tear", "split", "opening"))
        {
            return HookAnchorSemantic.Crack;
        }

        if (ContainsAny(normalized, "mirror", "reflection", "glass"))
        {
            return HookAnchorSemantic.Reflection;
        }

        if (ContainsAny(normalized, "shadow", "dark", "silhouette"))
        {
            return HookAnchorSemantic.Shadow;
        }

        if (ContainsAny(normalized, "ocean", "water", "sea", "underwater"))
        {
            return HookAnchorSemantic.Water;
        }

        if (ContainsAny(normalized, "button", "buttons", "panel", "screen"))
        {
            return HookAnchorSemantic.Button;
        }

        if (ContainsAny(normalized, "rune", "runes", "symbol", "symbols", "glyph"))
        {
            return HookAnchorSemantic.Rune;
        }

        if (ContainsAny(normalized, "window", "glass pane"))
        {
            return HookAnchorSemantic.Window;
        }

        if (ContainsAny(normalized, "poster", "portrait", "painting", "picture"))
        {
            return HookAnchorSemantic.Poster;
        }

        return HookAnchorSemantic.Subject;
    }

    private static bool ContainsAny(string text, params string[] words)
    {
        foreach (var word in words)
        {
            if (text.Contains(word, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
