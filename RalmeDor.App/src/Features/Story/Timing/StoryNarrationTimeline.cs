/*
 * Defines the zone type and the timeline container, and builds timelines either from a hook-engine
 * timing map through NarrationTimingMapProjector or from story length and cues. Extract first
 * places the hook end, reveal start and payoff start as fractions of the duration. It then pulls
 * reveal, payoff and CTA to the earliest cue of the matching type, clamped so the beats stay
 * ordered with gaps between them. Finally it lays four adjoining zones over those boundaries, plus
 * a CTA zone when the CTA falls before the end. Lookups on the finished timeline return the first
 * zone of a type or a caller's fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Timing;

public sealed class NarrationZone
{
    public StoryZoneType ZoneType { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    /// <summary>
    /// Negative spans count as zero length.
    /// </summary>
    public double DurationSeconds => Math.Max(0d, EndSeconds - StartSeconds);
    public string Summary { get; set; } = string.Empty;

    public bool Contains(double seconds)
    {
        // Half-open: a second equal to EndSeconds belongs to a zone starting there, not to this
        // one, so adjoining zones do not both claim their shared boundary.
        return seconds >= StartSeconds && seconds < EndSeconds;
    }
}

public sealed class NarrationZoneExtractor
{
    public StoryNarrationTimeline ExtractFromTimingMap(
        RalmeDor.Core.Obdemex.HookEngine.NarrationTimingMap? map)
    {
        return NarrationTimingMapProjector.ToTimeline(map);
    }

    public StoryNarrationTimeline Extract(
        VideoStoryCardData story,
        double totalDurationSeconds,
        IReadOnlyList<NarrationCue> cues)
    {
        if (story is null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        // Durations of 0.25 s or less are replaced by 6 s, and a null cue list is treated as
        // empty.
        totalDurationSeconds = totalDurationSeconds > 0.25d ? totalDurationSeconds : 6.0d;
        cues ??= Array.Empty<NarrationCue>();

        // Each upper bound is built with Math.Max so it is never below its lower bound, because
        // Math.Clamp throws when min exceeds max. For 10 s the hook ends at clamp(2.4, 1.6, 3.2) =
        // 2.4, the reveal starts at clamp(6.2, 3.4, 7.8) = 6.2, and the payoff at clamp(7.8, 7.0,
        // 9.2) = 7.8.
        var hookEndSeconds = Math.Clamp(totalDurationSeconds * 0.24d, 1.6d, Math.Max(2.0d, totalDurationSeconds * 0.32d));
        var revealStartSeconds = Math.Clamp(totalDurationSeconds * 0.62d, hookEndSeconds + 1.0d, Math.Max(hookEndSeconds + 1.2d, totalDurationSeconds * 0.78d));
        var payoffStartSeconds = Math.Clamp(totalDurationSeconds * 0.78d, revealStartSeconds + 0.8d, Math.Max(revealStartSeconds + 1.0d, totalDurationSeconds - 0.8d));
        double? ctaStartSeconds = null;

        // TwistLanguage cues count as reveals too. The earliest one moves the reveal start, but
        // never to less than 0.6 s after the hook end, so with 10 s a cue at 1.0 s gives 3.0 s.
        var revealCue = cues
            .Where(c => c.SemanticType == CueSemanticType.RevealMarker || c.SemanticType == CueSemanticType.TwistLanguage)
            .OrderBy(c => c.StartSeconds)
            .FirstOrDefault();
        if (revealCue is not null)
        {
            revealStartSeconds = Math.Clamp(revealCue.StartSeconds, hookEndSeconds + 0.6d, Math.Max(hookEndSeconds + 1.0d, totalDurationSeconds * 0.82d));
        }

        // The earliest payoff cue moves the payoff start to no earlier than 0.6 s after the reveal
        // start and, where room allows, no later than 0.4 s before the end.
        var payoffCue = cues
            .Where(c => c.SemanticType == CueSemanticType.PayoffMarker)
            .OrderBy(c => c.StartSeconds)
            .FirstOrDefault();
        if (payoffCue is not null)
        {
            payoffStartSeconds = Math.Clamp(payoffCue.StartSeconds, revealStartSeconds + 0.6d, Math.Max(revealStartSeconds + 0.8d, totalDurationSeconds - 0.4d));
        }

        var ctaCue = cues
            .Where(c => c.SemanticType == CueSemanticType.CtaMarker)
            .OrderBy(c => c.StartSeconds)
            .FirstOrDefault();
        if (ctaCue is not null)
        {
            // The CTA is held between the payoff start and the end of the story, or at the payoff start if that is later.
            ctaStartSeconds = Math.Clamp(ctaCue.StartSeconds, payoffStartSeconds, Math.Max(payoffStartSeconds, totalDurationSeconds));
        }

        if (ctaStartSeconds.HasValue && ctaStartSeconds.Value < payoffStartSeconds)
        {
            ctaStartSeconds = payoffStartSeconds;
        }

        // Runs after the CTA is placed. A payoff within the last 0.2 s is pulled back to 0.2 s
        // before the end, or to 0.4 s after the reveal if that is later.
        if (payoffStartSeconds > totalDurationSeconds - 0.2d)
        {
            payoffStartSeconds = Math.Max(revealStartSeconds + 0.4d, totalDurationSeconds - 0.2d);
        }

        // The reveal is then kept at least 0.3 s before the payoff, but not earlier than 0.6 s
        // after the hook end.
        if (revealStartSeconds > payoffStartSeconds - 0.3d)
        {
            revealStartSeconds = Math.Max(hookEndSeconds + 0.6d, payoffStartSeconds - 0.3d);
        }

        // Build ends where the reveal begins. The payoff zone runs to the CTA start, or to the end
        // of the story when no CTA cue exists.
        var buildZoneEnd = revealStartSeconds;
        var payoffZoneTargetEnd = ctaStartSeconds ?? totalDurationSeconds;

        var zones = new List<NarrationZone>
        {
            new()
            {
                ZoneType = StoryZoneType.Hook,
                StartSeconds = 0d,
                EndSeconds = hookEndSeconds,
                Summary = "Hook window"
            },
            new()
            {
                ZoneType = StoryZoneType.Build,
                StartSeconds = hookEndSeconds,
                EndSeconds = buildZoneEnd,
                Summary = "Escalation / build window"
            },
            new()
            {
                ZoneType = StoryZoneType.Reveal,
                StartSeconds = revealStartSeconds,
                EndSeconds = payoffStartSeconds,
                Summary = "Reveal preparation window"
            },
            new()
            {
                ZoneType = StoryZoneType.Payoff,
                StartSeconds = payoffStartSeconds,
                EndSeconds = payoffZoneTargetEnd,
                Summary = "Payoff window"
            }
        };

        // A CTA within 0.01 s of the end gets no zone of its own, and the payoff zone stops at the
        // CTA start.
        if (ctaStartSeconds is not null && ctaStartSeconds.Value < totalDurationSeconds - 0.01d)
        {
            zones.Add(new NarrationZone
            {
                ZoneType = StoryZoneType.Cta,
                StartSeconds = ctaStartSeconds.Value,
                EndSeconds = totalDurationSeconds,
                Summary = "CTA window"
            });
        }

        return new StoryNarrationTimeline
        {
            TotalDurationSeconds = totalDurationSeconds,
            Cues = cues.OrderBy(c => c.StartSeconds).ToList(),
            Zones = zones.OrderBy(z => z.StartSeconds).ToList(),
            RevealStartSeconds = revealStartSeconds,
            PayoffStartSeconds = payoffStartSeconds,
            CtaStartSeconds = ctaStartSeconds
        };
    }
}

/// <summary>
/// Narration cues and story zones laid over the resolved story length. The reveal, payoff and CTA
/// starts are null until a zone extractor or a timing map sets them.
/// </summary>
public sealed class StoryNarrationTimeline
{
    public double TotalDurationSeconds { get; set; }
    public List<NarrationCue> Cues { get; set; } = new();
    public List<NarrationZone> Zones { get; set; } = new();
    public double? RevealStartSeconds { get; set; }
    public double? PayoffStartSeconds { get; set; }
    public double? CtaStartSeconds { get; set; }

    /// <summary>
    /// Returns the first zone of the type in list order, or null when none exists. Both builders
    /// sort zones by start, so when a timing map yields duplicate types this is the earliest one.
    /// </summary>
    public NarrationZone? FindZone(StoryZoneType zoneType)
    {
        return Zones.FirstOrDefault(z => z.ZoneType == zoneType);
    }

    /// <summary>
    /// The fallback is used only when no zone of that type exists.
    /// </summary>
    public double ResolveZoneStart(StoryZoneType zoneType, double fallbackSeconds)
    {
        return FindZone(zoneType)?.StartSeconds ?? fallbackSeconds;
    }

    public double ResolveZoneEnd(StoryZoneType zoneType, double fallbackSeconds)
    {
        return FindZone(zoneType)?.EndSeconds ?? fallbackSeconds;
    }
}
