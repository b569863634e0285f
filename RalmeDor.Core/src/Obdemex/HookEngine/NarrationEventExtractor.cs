using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Turns timed sentences, pauses and caller cues into the narration events that anchor the hook
/// beats (hook claim, disturbance, escalation, reveal, payoff, call to action).
/// </summary>
public sealed class NarrationEventExtractor
{
    /// <summary>
    /// Null input lists count as empty. The result is a new list sorted by start time; among events
    /// that start together, the higher confidence comes first.
    /// </summary>
    public IEnumerable<NarrationEvent> Extract(
        IReadOnlyList<NarrationSentenceTiming> sentences,
        IReadOnlyList<NarrationPauseSegment> pauses,
        IReadOnlyList<NarrationTimingCueInput> cues)
    {
        var events = new List<NarrationEvent>();

        foreach (var sentence in sentences ?? Array.Empty<NarrationSentenceTiming>())
        {
            // A sentence with zero or negative length is dropped. A cue of zero length is kept,
            // because its check below uses a strict less-than.
            if (sentence == null || sentence.EndSeconds <= sentence.StartSeconds)
                continue;

            var type = MapRole(sentence.Role);
            if (type == NarrationEventType.Unknown)
                continue;

            events.Add(new NarrationEvent
            {
                Type = type,
                StartSeconds = sentence.StartSeconds,
                EndSeconds = sentence.EndSeconds,
                Confidence = Clamp01(0.40 + ResolveSentenceStrength(type, sentence) * 0.5),
                ImportanceScore = Clamp01(ResolveSentenceStrength(type, sentence)),
                TriggerText = sentence.Text ?? string.Empty,
                Reason = $"Sentence role {sentence.Role}"
            });
        }

        foreach (var pause in pauses ?? Array.Empty<NarrationPauseSegment>())
        {
            // Only a dramatic gap is long enough to read as a held breath before an impact.
            if (pause == null || pause.PauseType != NarrationPauseType.DramaGap)
                continue;

            events.Add(new NarrationEvent
            {
                Type = NarrationEventType.PauseBeforeImpact,
                StartSeconds = pause.StartSeconds,
                EndSeconds = pause.EndSeconds,
                Confidence = 0.55,
                ImportanceScore = 0.45,
                Reason = $"Pause {pause.DurationSeconds:0.00}s"
            });
        }

        foreach (var cue in cues ?? Array.Empty<NarrationTimingCueInput>())
        {
            if (cue == null || cue.EndSeconds < cue.StartSeconds)
                continue;

            var type = MapCueType(cue.CueType);
            if (type == NarrationEventType.Unknown)
                continue;

            // A cue placed by the caller is trusted more than a sentence heuristic.
            var importance = Clamp01(cue.ImportanceScore);
            events.Add(new NarrationEvent
            {
                Type = type,
                StartSeconds = Math.Max(0, cue.StartSeconds),
                EndSeconds = Math.Max(0, cue.EndSeconds),
                Confidence = Clamp01(0.55 + importance * 0.4),
                ImportanceScore = importance,
                TriggerText = cue.Text ?? string.Empty,
                Reason = $"Cue {cue.CueType}"
            });
        }

        return events
            .OrderBy(x => x.StartSeconds)
            .ThenByDescending(x => x.Confidence)
            .ToList();
    }

    private static NarrationEventType MapRole(NarrationSentenceRole role)
    {
        return role switch
        {
            NarrationSentenceRole.Hook => NarrationEventType.HookClaim,
            NarrationSentenceRole.Build => NarrationEventType.Disturbance,
            NarrationSentenceRole.Escalation => NarrationEventType.Escalation,
            NarrationSentenceRole.Reveal => NarrationEventType.Reveal,
            NarrationSentenceRole.Payoff => NarrationEventType.Payoff,
            NarrationSentenceRole.CTA => NarrationEventType.CallToAction,
            _ => NarrationEventType.Unknown
        };
    }

    private static NarrationEventType MapCueType(string? cueType)
    {
        var value = (cueType ?? string.Empty).Trim();
        if (value.Length == 0)
            return NarrationEventType.Unknown;

        // Cue types arrive as cue-ledger names (HookSubject, RevealMarker, TwistLanguage...) or as
        // event type names; both map onto the event types the beat windows read.
        var s = value.ToLowerInvariant();
        if (s.Contains("cta") || s.Contains("calltoaction"))
            return NarrationEventType.CallToAction;
        if (s.Contains("payoff"))
            return NarrationEventType.Payoff;
        if (s.Contains("reveal"))
            return NarrationEventType.Reveal;
        if (s.Contains("escalat"))
            return NarrationEventType.Escalation;
        if (s.Contains("twist") || s.Contains("disturb"))
            return NarrationEventType.Disturbance;
        if (s.Contains("hook") || s.Contains("curiosity"))
            return NarrationEventType.HookClaim;
        if (s.Contains("pause"))
            return NarrationEventType.PauseBeforeImpact;

        return NarrationEventType.Unknown;
    }

    private static double ResolveSentenceStrength(NarrationEventType type, NarrationSentenceTiming sentence)
    {
        // A weak reveal or payoff sentence borrows 60% of a related score. For example,
        // RevealScore 0.2 with TensionScore 0.9 gives 0.54. Every other role gets a floor of 0.30.
        return type switch
        {
            NarrationEventType.Reveal => Math.Max(sentence.RevealScore, sentence.TensionScore * 0.6),
            NarrationEventType.Payoff => Math.Max(sentence.PayoffScore, sentence.RevealScore * 0.6),
            NarrationEventType.CallToAction => 0.35,
            _ => Math.Max(sentence.TensionScore, 0.30)
        };
    }

    private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
}
