using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Timing;

/// <summary>
/// Reads the story's narration lines in order, lays them over the story length and tags each line
/// with the cue it most likely carries (hook subject, escalation, reveal, twist, payoff, CTA).
/// Lines with a measured duration keep their share; the others split what is left evenly, and
/// the whole sequence is scaled to fit the story length.
/// </summary>
public sealed class StoryCueExtractor
{
    private static readonly string[] CtaWords = { "follow", "subscribe", "like and", "comment", "share this", "link in", "part 2", "part two" };
    private static readonly string[] PayoffWords = { "finally", "in the end", "that's why", "that is why", "turned out", "turns out", "the answer", "the truth" };
    private static readonly string[] TwistWords = { "but then", "actually", "plot twist", "wasn't", "was not", "instead", "except" };
    private static readonly string[] RevealWords = { "suddenly", "until", "then", "revealed", "realized", "saw", "noticed", "appeared" };
    private static readonly string[] EscalationWords = { "worse", "more", "again", "kept", "started", "louder", "closer", "faster" };

    public IReadOnlyList<NarrationCue> Extract(VideoStoryCardData story, double totalDurationSeconds)
    {
        if (story is null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        var lines = story.GetNarrationLines();
        if (lines.Count == 0 || totalDurationSeconds <= 0d)
        {
            return Array.Empty<NarrationCue>();
        }

        var measured = lines.Sum(l => Math.Max(0d, l.DurationSeconds));
        var unmeasuredCount = lines.Count(l => l.DurationSeconds <= 0d);
        var share = unmeasuredCount == 0 ? 0d : Math.Max(0d, totalDurationSeconds - measured) / unmeasuredCount;
        if (unmeasuredCount > 0 && share <= 0d)
        {
            share = totalDurationSeconds / lines.Count;
        }

        var rawDurations = lines.Select(l => l.DurationSeconds > 0d ? l.DurationSeconds : share).ToList();
        var rawTotal = rawDurations.Sum();
        var scale = rawTotal > 0d ? totalDurationSeconds / rawTotal : 1d;

        var cues = new List<NarrationCue>(lines.Count);
        var cursor = 0d;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var duration = rawDurations[i] * scale;
            var type = Classify(line.Text, line.Role, i, lines.Count);
            cues.Add(new NarrationCue
            {
                Text = line.Text ?? string.Empty,
                StartSeconds = cursor,
                EndSeconds = Math.Min(totalDurationSeconds, cursor + duration),
                SemanticType = type,
                ImportanceScore = Importance(type)
            });
            cursor += duration;
        }

        return cues;
    }

    private static CueSemanticType Classify(string? text, VideoStoryLineRole role, int index, int count)
    {
        var t = (text ?? string.Empty).ToLowerInvariant();
        var isLast = index == count - 1;

        if (ContainsAny(t, CtaWords))
        {
            return CueSemanticType.CtaMarker;
        }

        if (role == VideoStoryLineRole.Reveal)
        {
            return isLast ? CueSemanticType.PayoffMarker : CueSemanticType.RevealMarker;
        }

        if (role is VideoStoryLineRole.Hook or VideoStoryLineRole.FactHook || (index == 0 && role == VideoStoryLineRole.Line))
        {
            return CueSemanticType.HookSubject;
        }

        if (ContainsAny(t, TwistWords))
        {
            return CueSemanticType.TwistLanguage;
        }

        if (ContainsAny(t, PayoffWords) || (isLast && count >= 3))
        {
            return CueSemanticType.PayoffMarker;
        }

        if (ContainsAny(t, RevealWords))
        {
            return CueSemanticType.RevealMarker;
        }

        if (role is VideoStoryLineRole.Escalation or VideoStoryLineRole.Danger or VideoStoryLineRole.Risk || ContainsAny(t, EscalationWords))
        {
            return CueSemanticType.Escalation;
        }

        if (role == VideoStoryLineRole.OpenLoop || t.Contains('?'))
        {
            return CueSemanticType.CuriosityGap;
        }

        return CueSemanticType.Unknown;
    }

    private static double Importance(CueSemanticType type) => type switch
    {
        CueSemanticType.PayoffMarker => 0.95d,
        CueSemanticType.RevealMarker => 0.85d,
        CueSemanticType.TwistLanguage => 0.8d,
        CueSemanticType.HookSubject => 0.75d,
        CueSemanticType.Escalation => 0.6d,
        CueSemanticType.CuriosityGap => 0.55d,
        CueSemanticType.CtaMarker => 0.35d,
        _ => 0.3d
    };

    private static bool ContainsAny(string text, IEnumerable<string> words)
    {
        foreach (var word in words)
        {
            var at = text.IndexOf(word, StringComparison.Ordinal);
            while (at >= 0)
            {
                var startOk = at == 0 || !char.IsLetter(text[at - 1]);
                var end = at + word.Length;
                var endOk = end >= text.Length || !char.IsLetter(text[end]);
                if (startOk && endOk)
                {
                    return true;
                }

                at = text.IndexOf(word, at + 1, StringComparison.Ordinal);
            }
        }

        return false;
    }
}
