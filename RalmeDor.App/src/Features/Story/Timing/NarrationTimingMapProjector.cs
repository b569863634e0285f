/*
 * Converts a hook-engine NarrationTimingMap into a StoryNarrationTimeline. Each timing event
 * becomes a NarrationCue with a mapped semantic type and a minimum length, and the cues are sorted
 * by start. Each valid suggested window becomes a NarrationZone through AddZone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.HookEngine;

namespace RalmeDor.App.Features.Story.Timing;

public sealed class NarrationCue
{
    public string Text { get; set; } = string.Empty;
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public CueSemanticType SemanticType { get; set; }
    public double ImportanceScore { get; set; }
    /// <summary>
    /// Half the span past the start, with a reversed span counted as zero: 2.0–3.0 gives 2.5, while
    /// 5.0–4.0 gives 5.0.
    /// </summary>
    public double MidpointSeconds => StartSeconds + Math.Max(0d, EndSeconds - StartSeconds) * 0.5d;
}

public static class NarrationTimingMapProjector
{
    public static StoryNarrationTimeline ToTimeline(NarrationTimingMap? map)
    {
        // A null map gives an empty timeline with zero duration, no cues or zones, and null
        // reveal, payoff and CTA starts.
        if (map is null)
        {
            return new StoryNarrationTimeline();
        }

        // Blank trigger text falls back to the event type's name. Each cue ends at least 0.05 s
        // after it starts, so an event spanning 4.0–4.0 becomes 4.0–4.05. Event types with no
        // mapping here become CuriosityGap.
        var cues = map.Events
            .Select(e => new NarrationCue
            {
                Text = string.IsNullOrWhiteSpace(e.TriggerText) ? e.Type.ToString() : e.TriggerText,
                StartSeconds = e.StartSeconds,
                EndSeconds = Math.Max(e.StartSeconds + 0.05d, e.EndSeconds),
                SemanticType = e.Type switch
                {
                    NarrationEventType.HookSubject => CueSemanticType.HookSubject,
                    NarrationEventType.RevealMarker => CueSemanticType.RevealMarker,
                    NarrationEventType.PayoffMarker => CueSemanticType.PayoffMarker,
                    NarrationEventType.CtaMarker => CueSemanticType.CtaMarker,
                    NarrationEventType.Escalation => CueSemanticType.Escalation,
                    _ => CueSemanticType.CuriosityGap
                },
                ImportanceScore = e.ImportanceScore
            })
            .OrderBy(x => x.StartSeconds)
            .ToList();

        // Hook and Payoff each get two candidate windows, so the result can hold two zones of
        // either type.
        var zones = new List<NarrationZone>();
        AddZone(zones, StoryZoneType.Hook, map.SuggestedWindows?.PreHookWindow, "Pre-hook window");
        AddZone(zones, StoryZoneType.Hook, map.SuggestedWindows?.Beat1Window, "Hook landing window");
        AddZone(zones, StoryZoneType.Build, map.SuggestedWindows?.Reveal12Window, "Reveal 1→2 window");
        AddZone(zones, StoryZoneType.Reveal, map.SuggestedWindows?.Beat2Window, "Reveal escalation window");
        AddZone(zones, StoryZoneType.Payoff, map.SuggestedWindows?.Beat3Window, "Payoff landing window");
        AddZone(zones, StoryZoneType.Payoff, map.SuggestedWindows?.PayoffLockWindow, "Payoff lock window");

        // Reveal and payoff starts read the beat windows without the IsValid check that AddZone
        // applies. Because cues are already sorted, the CTA start is the earliest CTA cue.
        return new StoryNarrationTimeline
        {
            TotalDurationSeconds = map.DurationSeconds,
            Cues = cues,
            Zones = zones.OrderBy(z => z.StartSeconds).ToList(),
            RevealStartSeconds = map.SuggestedWindows?.Beat2Window?.StartSeconds,
            PayoffStartSeconds = map.SuggestedWindows?.Beat3Window?.StartSeconds,
            CtaStartSeconds = cues.FirstOrDefault(x => x.SemanticType == CueSemanticType.CtaMarker)?.StartSeconds
        };
    }

    private static void AddZone(
        List<NarrationZone> zones,
        StoryZoneType zoneType,
        TimingWindow? window,
        string summary)
    {
        // A missing window and one whose IsValid is false both add nothing.
        if (window?.IsValid != true)
        {
            return;
        }

        zones.Add(new NarrationZone
        {
            ZoneType = zoneType,
            StartSeconds = window.StartSeconds,
            EndSeconds = window.EndSeconds,
            Summary = summary
        });
    }
}
