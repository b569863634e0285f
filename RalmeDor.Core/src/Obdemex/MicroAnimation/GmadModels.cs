using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.MicroAnimation.Input;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.MicroAnimation;

public sealed class GmadCardSettings
{
    public bool Enabled { get; set; } = true;
    public bool AllowSupportAction { get; set; } = true;
    public bool PreferUnderAnimation { get; set; } = true;
    public bool StrictTargetBinding { get; set; } = true;
    public bool StrictTimingLaw { get; set; } = true;
    public bool DiagnosticsVisible { get; set; } = true;
    public bool AllowAmbientCarry { get; set; } = true;

    /// <summary>
    /// Advanced user override for the visual motion intensity produced by GMAD cards.
    /// 1.00 keeps the built-in intensity. Values above 1.00 increase the strength of
    /// the card motion, while values below 1.00 make it calmer. This does not change
    /// the burned-in timing law; it only scales how noticeable the motion becomes.
    /// </summary>
    public double ManualIntensityScale { get; set; } = 1.0;

    /// <summary>
    /// User-declared aesthetic direction. Used when the cue source has no strong
    /// theme signal to commit.
    /// </summary>
    public GmadThemeProfile? ThemeHint { get; set; }

    /// <summary>
    /// Primary action family locked from the GMAD Tuning Panel.
    /// </summary>
    public GmadActionFamily ForcedFamily { get; set; }

    /// <summary>
    /// Target anchor locked from the GMAD Tuning Panel.
    /// FaceCenter -> the visual subject of the image
    /// DescriptorTarget -> the point around which the main visual element revolves
    /// PowerCore -> the primary visual focal point
    /// ActionZone -> the spatial center of the visual motion
    /// LocalDetailFallback -> a micro-detail is shown instead of the whole element
    /// </summary>
    public GmadTargetKind LockedTarget { get; set; }

    /// <summary>
    /// Tuning-panel-only: freeze one computed GMAD family/plan snapshot
    /// across every card during PNG export so a fast visual approval pass
    /// does not recompute a fresh per-card plan for every PNG.
    /// </summary>
    public bool FreezePlan { get; set; }

    /// <summary>
    /// Tuning-panel diagnostic: force this card to resolve as
    /// AmbientOnly so an artist can inspect the weak-evidence path even when
    /// the raw cues would otherwise promote to a direct family.
    /// </summary>
    public bool ForceAmbientOnly { get; set; }

    /// <summary>
    /// Tuning-panel diagnostic: prefer a weaker fallback over a
    /// direct-phase family when evidence is still semantically risky, so the
    /// artist can inspect where direct-phase scoring is containing drift.
    /// </summary>
    public bool PreferWeakerFallback { get; set; }

    public GmadCardSettings()
    {
    }

    public static GmadCardSettings CreateDefaults()
    {
        return new GmadCardSettings();
    }

    /// <summary>
    /// Families that the user temporarily removes from this card only.
    /// </summary>
    public List<GmadActionFamily> SuppressedFamilies { get; set; } = new();
}
public sealed class GmadCue
{
    public GmadActionFamily Family { get; set; }
    public GmadCueSource Source { get; set; }
    public GmadCueStrength Strength { get; set; } = GmadCueStrength.Medium;
    public GmadCueSemanticType SemanticType { get; set; }
    public GmadNarrativeZone Zone { get; set; }
    public string Token { get; set; } = string.Empty;
    public string SourceLineText { get; set; } = string.Empty;
    public double Score { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    /// <summary>
    /// -1 marks a cue that is not tied to any narration line.
    /// </summary>
    public int LineIndex { get; set; } = -1;
    public List<GmadTargetKind> TargetHints { get; set; } = new();
    public List<string> Notes { get; set; } = new();

    /// <summary>
    /// Midpoint of the cue's window, e.g. 2.0 to 3.0 seconds gives 2.5; if EndSeconds is below
    /// StartSeconds the result falls before StartSeconds.
    /// </summary>
    public double MidSeconds => StartSeconds + ((EndSeconds - StartSeconds) * 0.5d);
}

public sealed class GmadZoneWindow
{
    public GmadNarrativeZone Zone { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public sealed class GmadNarrativeTimeline
{
    public double TotalDurationSeconds { get; set; }
    public double? RevealStartSeconds { get; set; }
    public double? PayoffStartSeconds { get; set; }
    public double? CtaStartSeconds { get; set; }
    public List<GmadZoneWindow> Zones { get; set; } = new();

    public GmadZoneWindow? FindZone(GmadNarrativeZone zone)
    {
        // Zones are sorted by start first, so when a zone kind appears more than once the earliest
        // window is returned.
        return Zones.OrderBy(x => x.StartSeconds).FirstOrDefault(x => x.Zone == zone);
    }

    public GmadNarrativeZone ResolveZoneForTime(double seconds)
    {
        // Windows overlap at their edges and the AmbientCarry tail overlaps the end, so the
        // earliest-starting window that contains the time wins. A time exactly on a boundary
        // resolves to the earlier zone, and the 0.0001 slack absorbs rounding at EndSeconds.
        var match = Zones
            .OrderBy(x => x.StartSeconds)
            .FirstOrDefault(x => seconds >= x.StartSeconds && seconds <= (x.EndSeconds + 0.0001d));
        // Times outside every window, such as negative seconds, resolve to Unknown.
        return match?.Zone ?? GmadNarrativeZone.Unknown;
    }
}

public static class GmadTimelineFactory
{
    public static GmadNarrativeTimeline Create(VideoStoryCardData? story, double totalDurationSeconds)
    {
        // Durations of 0.25 seconds or less count as missing; the fallback is the narration length
        // with a floor of 6 seconds, so a null story yields 6.
        totalDurationSeconds = totalDurationSeconds > 0.25d
            ? totalDurationSeconds
            : Math.Max(6.0d, story?.NarrationDurationSeconds ?? 0d);

        // Hook ends near 24% of the duration, held between 1.6 seconds and the larger of 2.0 and
        // 32%. For 10 seconds: 2.4. For 6 seconds: 1.92.
        var hookEnd = Math.Clamp(totalDurationSeconds * 0.24d, 1.6d, Math.Max(2.0d, totalDurationSeconds * 0.32d));
        // Reveal starts near 62% but at least 1 second after the hook. For 10 seconds: 6.2; for 6
        // seconds: 3.72.
        var revealStart = Math.Clamp(totalDurationSeconds * 0.62d, hookEnd + 1.0d, Math.Max(hookEnd + 1.2d, totalDurationSeconds * 0.78d));
        // Payoff starts near 78% but at least 0.8 seconds after reveal. For 10 seconds: 7.8.
        var payoffStart = Math.Clamp(totalDurationSeconds * 0.78d, revealStart + 0.8d, Math.Max(revealStart + 1.0d, totalDurationSeconds - 0.8d));

        if (story != null)
        {
            if (story.BeatMarkersEnabled)
            {
                // Beat 2 overrides the reveal start only when it lands more than 0.2 seconds after
                // the hook.
                if (story.Beat2StartSeconds is > 0.2d and var beat2 && beat2 > hookEnd + 0.2d)
                {
                    revealStart = Math.Clamp(beat2, hookEnd + 0.2d, Math.Max(hookEnd + 0.35d, totalDurationSeconds - 0.6d));
                }

                // Beat 3 is checked against the reveal start that may already have moved to beat
                // 2, so this check must come after the beat 2 step.
                if (story.Beat3StartSeconds is > 0.2d and var beat3 && beat3 > revealStart + 0.2d)
                {
                    payoffStart = Math.Clamp(beat3, revealStart + 0.2d, Math.Max(revealStart + 0.35d, totalDurationSeconds - 0.2d));
                }
            }
        }

        double? ctaStart = null;
        if (story != null)
        {
            var lastLine = story.GetNarrationLines().LastOrDefault();
            if (lastLine != null)
            {
                var normalized = (lastLine.Text ?? string.Empty).Trim().ToLowerInvariant();
                // Substring match on the lowercased last line, so "following" also counts as a
                // call to action.
                if (normalized.Contains("follow") || normalized.Contains("subscribe") || normalized.Contains("part 2") || normalized.Contains("for more"))
                {
                    // The CTA covers the last line's duration measured back from the end; without
                    // a usable duration it starts at 86% of the total.
                    var ctaCandidate = lastLine.DurationSeconds > 0.01d
                        ? Math.Max(0d, totalDurationSeconds - lastLine.DurationSeconds)
                        : totalDurationSeconds * 0.86d;
                    // The CTA starts no earlier than the payoff, capped at the end.
                    ctaStart = Math.Clamp(ctaCandidate, Math.Min(payoffStart, totalDurationSeconds), totalDurationSeconds);
                }
            }
        }

        // The beat 3 override can put payoff within 0.2 seconds of the end; this pulls it back,
        // yet keeps it at least 0.4 seconds after reveal even if that passes the end.
        if (payoffStart > totalDurationSeconds - 0.2d)
        {
            payoffStart = Math.Max(revealStart + 0.4d, totalDurationSeconds - 0.2d);
        }

        // Keeps at least 0.3 seconds of reveal before payoff where the hook allows it; this runs
        // after the payoff step because it depends on the final payoff.
        if (revealStart > payoffStart - 0.3d)
        {
            revealStart = Math.Max(hookEnd + 0.3d, payoffStart - 0.3d);
        }

        var buildEnd = revealStart;
        // Payoff ends where the CTA begins, or at the end when there is no CTA.
        var range = ctaStart ?? totalDurationSeconds;
        // Tail length is 8% of the duration held to 0.25 to 0.65 seconds. For 10 seconds: 0.65, so
        // it starts at 9.35.
        var ambientStart = Math.Max(0d, totalDurationSeconds - Math.Min(0.65d, Math.Max(0.25d, totalDurationSeconds * 0.08d)));

        var timeline = new GmadNarrativeTimeline
        {
            TotalDurationSeconds = totalDurationSeconds,
            RevealStartSeconds = revealStart,
            PayoffStartSeconds = payoffStart,
            CtaStartSeconds = ctaStart,
            Zones = new List<GmadZoneWindow>
            {
                new() { Zone = GmadNarrativeZone.Hook, StartSeconds = 0d, EndSeconds = hookEnd, Summary = "Hook window" },
                new() { Zone = GmadNarrativeZone.Build, StartSeconds = hookEnd, EndSeconds = buildEnd, Summary = "Build window" },
                new() { Zone = GmadNarrativeZone.Reveal, StartSeconds = revealStart, EndSeconds = payoffStart, Summary = "Reveal window" },
                new() { Zone = GmadNarrativeZone.Payoff, StartSeconds = payoffStart, EndSeconds = range, Summary = "Payoff window" }
            }
        };

        // A CTA that starts within 0.01 seconds of the end gets no window of its own.
        if (ctaStart.HasValue && ctaStart.Value < totalDurationSeconds - 0.01d)
        {
            timeline.Zones.Add(new GmadZoneWindow
            {
                Zone = GmadNarrativeZone.Cta,
                StartSeconds = ctaStart.Value,
                EndSeconds = totalDurationSeconds,
                Summary = "CTA window"
            });
        }

        // The tail is always added and overlaps whichever zone ends the timeline;
        // ResolveZoneForTime picks the earlier-starting zone, so it reaches this tail only for
        // times past every other window.
        timeline.Zones.Add(new GmadZoneWindow
        {
            Zone = GmadNarrativeZone.AmbientCarry,
            StartSeconds = ambientStart,
            EndSeconds = totalDurationSeconds,
            Summary = "Ambient carry tail"
        });

        return timeline;
    }
}

public sealed class GmadExtractionResult
{
    public List<GmadCue> Cues { get; set; } = new();
    public GmadThemeProfile Theme { get; set; }
    public double ThemeConfidence { get; set; }
    public GmadNarrativeTimeline Timeline { get; set; } = new();
    public List<string> Diagnostics { get; set; } = new();

    /// <summary>
    /// Authored narration truth, captured once from the real burned caption lines at extract time.
    /// Empty when caption lines were not supplied.
    /// </summary>
    public List<GmadTruthLine> TruthLines { get; set; } = new();

    /// <summary>
    /// Compact authority-source summary used by Truth audit and operator diagnostics.
    /// </summary>
    public string TruthSourceSummary { get; set; } = string.Empty;

    /// <summary>
    /// Concatenated narration text used by consumers that need a single-string semantic coverage signal.
    /// </summary>
    public string FullNarrationText { get; set; } = string.Empty;

    /// <summary>
    /// True whenever any cue was extracted, whatever its strength.
    /// </summary>
    public bool HasDirectCue => Cues.Any();
}

public sealed class GmadActionCandidate
{
    public GmadActionFamily Family { get; set; }
    public double Score { get; set; }
    public GmadNarrativeZone Zone { get; set; }
    public GmadCue? AnchorCue { get; set; }
    public GmadTargetKind PreferredTarget { get; set; }
    public List<string> Reasons { get; set; } = new();
}

public sealed class GmadResolvedAction
{
    public GmadActionFamily PrimaryFamily { get; set; }
    public GmadActionFamily SupportFamily { get; set; }
    public double PrimaryScore { get; set; }
    public double SupportScore { get; set; }
    public GmadCue? PrimaryCue { get; set; }
    public GmadCue? SupportCue { get; set; }
    public GmadNarrativeZone Zone { get; set; }
    public GmadPlanStatus Status { get; set; } = GmadPlanStatus.NoCue;
    public string ResolutionReason { get; set; } = string.Empty;
    public List<string> BlockedReasons { get; set; } = new();
    /// <summary>
    /// AmbientOnly counts as a selected action here, while IsActionable accepts only Selected.
    /// </summary>
    public bool HasSelectedAction => Status == GmadPlanStatus.Selected || Status == GmadPlanStatus.AmbientOnly;

    /// <summary>
    /// Authority audit fields.
    /// HookAuthorityLocked / SelectedByAuthority indicate whether the locked
    /// hook consumed this action.
    /// AuthoritySummary is a human-readable one-liner.
    /// AuthorityExecutionState describes how the authority was executed.
    /// </summary>
    public bool HookAuthorityLocked { get; set; }
    public bool SelectedByAuthority { get; set; }
    public string AuthoritySummary { get; set; } = string.Empty;
    public string AuthorityExecutionState { get; set; } = string.Empty;
}

public sealed class GmadTargetBinding
{
    public GmadTargetKind PrimaryTarget { get; set; } = GmadTargetKind.None;
    public GmadTargetKind SecondaryTarget { get; set; } = GmadTargetKind.None;
    public GmadTargetConfidence Confidence { get; set; }
    public bool UsedFallback { get; set; }

    /// <summary>
    /// Execution anchor  normalized 0..1 coords where the hook motion
    /// pivots from. Defaults to image center (0.5, 0.5).
    /// </summary>
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;

    /// <summary>
    /// Normalized radius around (AnchorX, AnchorY) the hook motion treats as
    /// the active region. Defaults to 0.22.
    /// </summary>
    public double Radius { get; set; } = 0.22;

    public bool UsedVisualDetection { get; set; }
    public double DetectionConfidence { get; set; }
    public string DetectionSource { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Authority audit fields. HookAuthorityLocked mirrors the resolver
    /// decision; BoundByAuthority is true when targeting
    /// consumed a Hook Authority anchor directive.
    /// </summary>
    public bool HookAuthorityLocked { get; set; }
    public bool BoundByAuthority { get; set; }

    /// <summary>
    /// Human-readable target label. Mirrors PrimaryTarget.ToString() but
    /// returns "No target" when the enum is None.
    /// </summary>
    public string DisplayLabel => PrimaryTarget != GmadTargetKind.None ? PrimaryTarget.ToString() : "No target";
}

public sealed class GmadTimingPlan
{
    public bool IsApproved { get; set; }
    public GmadNarrativeZone Zone { get; set; }
    public double StartSeconds { get; set; }
    public double RiseEndSeconds { get; set; }
    public double PeakSeconds { get; set; }
    public double SettleEndSeconds { get; set; }
    public double EndSeconds { get; set; }
    public double HoldSeconds { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string VetoReason { get; set; } = string.Empty;

    /// <summary>
    /// Never negative, even when EndSeconds lies before StartSeconds.
    /// </summary>
    public double DurationSeconds => Math.Max(0d, EndSeconds - StartSeconds);
}

public sealed class GmadPlanSnapshot
{
    /// <summary>
    /// Every new snapshot gets a fresh 32-character hex id unless one is assigned.
    /// </summary>
    public string PlanId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public GmadCardSettings Settings { get; set; } = GmadCardSettings.CreateDefaults();
    public GmadExtractionResult Extraction { get; set; } = new();
    public GmadResolvedAction Resolution { get; set; } = new();
    public GmadTargetBinding TargetBinding { get; set; } = new();
    public GmadTimingPlan Timing { get; set; } = new();

    /// <summary>
    /// Hook Authority fields. Empty when authority is unavailable.
    /// </summary>
    public string HookStrategyFamily { get; set; } = string.Empty;
    public string HookActionSummary { get; set; } = string.Empty;
    public string HookRiskSummary { get; set; } = string.Empty;
    public string HookTargetSummary { get; set; } = string.Empty;
    public string HookForbiddenSummary { get; set; } = string.Empty;
    public double HookConfidenceScore { get; set; }
    public double HookDecisivenessScore { get; set; }
    public bool HookAuthorityLocked { get; set; }
    public bool ForbidDownstreamFallback { get; set; }
    public bool ForbidDownstreamReinterpretation { get; set; }
    public string HookAuthoritySummary { get; set; } = string.Empty;

    /// <summary>
    /// Authority snapshot consumed and translated into the current plan.
    /// </summary>
    public GmadAuthorityDirective? AuthorityDirective { get; set; }

    /// <summary>
    /// Needs both a Selected status and approved timing; AmbientOnly plans are never actionable.
    /// </summary>
    public bool IsActionable => Resolution.Status == GmadPlanStatus.Selected && Timing.IsApproved;

    /// <summary>
    /// Single-line debug summary.
    /// </summary>
    public string BuildSummary()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("Status=").Append(Resolution.Status);
        sb.Append(" | Family=").Append(Resolution.PrimaryFamily);
        sb.Append(" | Target=").Append(TargetBinding.DisplayLabel);
        // A veto reason is shown only when timing is not approved.
        if (Timing.IsApproved)
        {
            sb.Append(" | Peak=").Append(Timing.PeakSeconds.ToString("F2"));
            sb.Append(" | End=").Append(Timing.EndSeconds.ToString("F2"));
        }
        else if (!string.IsNullOrWhiteSpace(Timing.VetoReason))
        {
            sb.Append(" | Veto=").Append(Timing.VetoReason);
        }

        if (!string.IsNullOrWhiteSpace(HookStrategyFamily))
        {
            sb.Append(" | Hook=").Append(HookStrategyFamily);
            sb.Append(" | HookDecisiveness=").Append(HookDecisivenessScore.ToString("F2"));
        }

        if (HookAuthorityLocked)
        {
            sb.Append(" | Authority=Locked");
            if (!string.IsNullOrWhiteSpace(HookAuthoritySummary))
            {
                sb.Append(" | AuthoritySummary=").Append(HookAuthoritySummary);
            }
        }

        return sb.ToString();
    }
}
