/*
 * Plans the start, rise, peak, settle and end times of one selected micro-animation action within
 * a narration timeline. Plan replaces null inputs and picks a timeline and a target zone. It
 * returns a vetoed plan at the first rule that fails: no selected action, a zone conflict, a
 * failed strict binding, a heavy family in the CTA zone, a cue too near its window end, or a
 * window too short. Otherwise it takes the per-family values from ResolveProfile and builds the
 * phrase either around the whole cue span or around a single peak. ResolveZonePeak supplies that
 * peak when there is no cue.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Resolution;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Timing;

public sealed class GmadActionTimingPlanner
{
    /// <summary>
    /// Used only to check whether the primary family may run in the target zone.
    /// </summary>
    private readonly GmadConflictMatrix _conflicts = new();

    public GmadTimingPlan Plan(
        VideoStoryCardData story,
        GmadExtractionResult extraction,
        GmadResolvedAction resolution,
        GmadTargetBinding binding,
        double totalDurationSeconds,
        GmadCardSettings? settings = null)
    {
        if (story is null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        // Only story must be non-null; null extraction, resolution and binding become fresh
        // instances so the member reads below do not throw.
        settings ??= GmadCardSettings.CreateDefaults();
        extraction ??= new GmadExtractionResult();
        resolution ??= new GmadResolvedAction();
        binding ??= new GmadTargetBinding();

        if (!resolution.HasSelectedAction)
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                VetoReason = "No selected GMAD action exists, so timing cannot be planned."
            };
        }

        // A null timeline or zone list makes the left side null, and null > 0 is false, so the
        // factory builds a timeline from the story and total duration unless at least one zone
        // exists.
        var timeline = extraction.Timeline?.Zones?.Count > 0
            ? extraction.Timeline
            : GmadTimelineFactory.Create(story, totalDurationSeconds);

        var targetZone = resolution.Zone;
        if (targetZone == GmadNarrativeZone.Unknown)
        {
            // An Unknown zone falls back to the primary cue's zone, then to Reveal; every later
            // veto reports this resolved zone.
            targetZone = resolution.PrimaryCue?.Zone ?? GmadNarrativeZone.Reveal;
        }

        if (!_conflicts.CanRunInZone(resolution.PrimaryFamily, targetZone))
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                Zone = targetZone,
                VetoReason = $"Family '{resolution.PrimaryFamily}' is blocked in zone '{targetZone}'."
            };
        }

        // If neither the target nor the Reveal zone is in the timeline, a synthetic window spans 0
        // to the total duration, at least 0.5 seconds long.
        var window = timeline.FindZone(targetZone)
                     ?? timeline.FindZone(GmadNarrativeZone.Reveal)
                     ?? new GmadZoneWindow
                     {
                         Zone = targetZone,
                         StartSeconds = 0.0,
                         EndSeconds = Math.Max(0.5, totalDurationSeconds),
                         Summary = "Fallback window"
                     };

        if (settings.StrictTargetBinding && binding.Confidence == GmadTargetConfidence.None)
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                Zone = targetZone,
                VetoReason = "Target binding failed, so timing law will not permit the action."
            };
        }

        // These four heavy families are refused in the CTA zone even when the conflict matrix
        // allowed them.
        if (targetZone == GmadNarrativeZone.Cta
            && resolution.PrimaryFamily is GmadActionFamily.HairIgnite
                or GmadActionFamily.HornGrowth
                or GmadActionFamily.VeinSpread
                or GmadActionFamily.BurstEvent)
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                Zone = targetZone,
                VetoReason = "CTA zone must not introduce a new heavy payoff animation."
            };
        }

        var profile = ResolveProfile(resolution.PrimaryFamily);
        // Without a cue, the phrase is anchored to the window bounds, and its mid point comes from
        // the family's zone peak ratio.
        var cueStart = resolution.PrimaryCue?.StartSeconds ?? window.StartSeconds;
        var cueEnd = resolution.PrimaryCue?.EndSeconds ?? window.EndSeconds;
        var cueMid = resolution.PrimaryCue?.MidSeconds ?? ResolveZonePeak(window, resolution.PrimaryFamily);

        cueStart = Math.Clamp(cueStart, window.StartSeconds, window.EndSeconds);
        // This 0.05 s margin also keeps the clamp below valid, since Math.Clamp throws when its
        // minimum exceeds its maximum.
        if (cueStart + 0.05 > window.EndSeconds)
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                Zone = targetZone,
                VetoReason = "Narration cue starts too close to the end of its window for a readable GMAD action."
            };
        }
        cueEnd = Math.Clamp(cueEnd, cueStart + 0.05, window.EndSeconds);

        // These families treat the whole cue span as the phrase; the others build the phrase
        // outward from a single peak.
        var requiresSustainedPhrase = resolution.PrimaryFamily
            is GmadActionFamily.StepOrLean
            or GmadActionFamily.AuraPulse
            or GmadActionFamily.LightFlicker
            or GmadActionFamily.SmokeFogDrift
            or GmadActionFamily.DoorWindowOpen
            or GmadActionFamily.WaterRippleWave;

        double start;
        double peak;
        double end;
        if (requiresSustainedPhrase)
        {
            // The cue span is widened by lead and tail and clipped to the window; because of the
            // clipping, it can stay shorter than the minimum.
            start = Math.Max(window.StartSeconds, cueStart - profile.LeadSeconds);
            end = Math.Min(window.EndSeconds, cueEnd + profile.TailSeconds);
            if (end - start < profile.MinimumDurationSeconds)
            {
                // Example for StepOrLean (lead 0.16, tail 0.26, min 1.18), cue 2.0–2.4 in window
                // 0–10: span 1.84–2.66 is 0.82, deficit 0.36, so start 1.696 and end 2.876,
                // exactly 1.18.
                var deficit = profile.MinimumDurationSeconds - (end - start);
                start = Math.Max(window.StartSeconds, start - deficit * 0.4);
                end = Math.Min(window.EndSeconds, end + deficit * 0.6);
            }

            // The peak is 52% through the phrase, or the cue mid if that is later, kept 0.05 s
            // inside both ends; in the example above it is 1.696 + 1.18 × 0.52 = 2.3096 unless the
            // cue mid is later. The Math.Max stops the clamp from throwing when the phrase is
            // under 0.1 s.
            peak = Math.Clamp(Math.Max(cueMid, start + (end - start) * 0.52), start + 0.05, Math.Max(start + 0.05, end - 0.05));
        }
        else
        {
            // Example for EyeBlink (lead 0.08, rise 0.14, settle 0.18, tail 0.16) with the peak at
            // 5.0: start 4.78 and end 5.34, a span of 0.56 that meets the minimum.
            peak = Math.Clamp(cueMid, window.StartSeconds + 0.05, Math.Max(window.StartSeconds + 0.05, window.EndSeconds - 0.05));
            start = peak - profile.LeadSeconds - profile.RiseSeconds;
            end = peak + profile.SettleSeconds + profile.TailSeconds;
            start = Math.Max(window.StartSeconds, start);
            end = Math.Min(window.EndSeconds, end);

            var minimumDuration = profile.MinimumDurationSeconds;
            if (end - start < minimumDuration)
            {
                var deficit = minimumDuration - (end - start);
                // The deficit is split 45% before and 55% after, still clipped to the window.
                start = Math.Max(window.StartSeconds, start - deficit * 0.45);
                end = Math.Min(window.EndSeconds, end + deficit * 0.55);
            }
        }

        // Every profile's minimum is at least 0.56, so 75% of it is at least 0.42 and this floor
        // is 0.18 s for every family.
        if (end - start < Math.Min(0.18, profile.MinimumDurationSeconds * 0.75))
        {
            return new GmadTimingPlan
            {
                IsApproved = false,
                Zone = targetZone,
                VetoReason = "Narration window is too small for a readable GMAD action."
            };
        }

        // Sustained phrases rise over at least 32% of the span, capped at the end; peak phrases
        // rise for the profile's rise time, capped at the peak.
        var riseEnd = requiresSustainedPhrase
            ? Math.Min(end, start + Math.Max(profile.RiseSeconds, (end - start) * 0.32))
            : Math.Min(peak, start + profile.RiseSeconds);
        // Settle ends after the profile's settle time, or after 40% of the peak-to-end time if
        // longer for sustained phrases, and never past the end.
        var settleEnd = requiresSustainedPhrase
            ? Math.Min(end, peak + Math.Max(profile.SettleSeconds, (end - peak) * 0.4))
            : Math.Min(end, peak + profile.SettleSeconds);
        // The hold is whatever remains between settle end and phrase end, never negative.
        var holdSeconds = Math.Max(0.0, end - settleEnd);

        // All times are rounded to milliseconds; the reason names the cue token, or "zone anchor"
        // when there is no cue.
        return new GmadTimingPlan
        {
            IsApproved = true,
            Zone = targetZone,
            StartSeconds = Math.Round(start, 3),
            RiseEndSeconds = Math.Round(riseEnd, 3),
            PeakSeconds = Math.Round(peak, 3),
            SettleEndSeconds = Math.Round(settleEnd, 3),
            EndSeconds = Math.Round(end, 3),
            HoldSeconds = Math.Round(holdSeconds, 3),
            Reason = $"Peak aligned to narration zone '{targetZone}' and cue '{resolution.PrimaryCue?.Token ?? "zone anchor"}'."
        };
    }

    /// <summary>
    /// Places the peak at a family-specific fraction of the window; for example, HairIgnite in a
    /// 2–6 window gives 2 + 4 × 0.68 = 4.72, and unlisted families use the midpoint.
    /// </summary>
    private static double ResolveZonePeak(GmadZoneWindow window, GmadActionFamily family)
    {
        var ratio = family switch
        {
            GmadActionFamily.EyeBlink => 0.38,
            GmadActionFamily.GazeShift => 0.38,
            GmadActionFamily.HairIgnite => 0.68,
            GmadActionFamily.HornGrowth => 0.68,
            GmadActionFamily.VeinSpread => 0.68,
            GmadActionFamily.AuraPulse => 0.52,
            GmadActionFamily.LightFlicker => 0.38,
            GmadActionFamily.FlameEmberBurst => 0.68,
            GmadActionFamily.SmokeFogDrift => 0.52,
            GmadActionFamily.WaterRippleWave => 0.52,
            GmadActionFamily.DustDebrisDrift => 0.52,
            GmadActionFamily.BurstEvent => 0.68,
            _ => 0.5
        };

        return window.StartSeconds + ((window.EndSeconds - window.StartSeconds) * ratio);
    }

    /// <summary>
    /// The arguments are lead, rise, settle, tail and minimum duration in seconds; families not
    /// listed get the default profile at the end.
    /// </summary>
    private static GmadFamilyTimingProfile ResolveProfile(GmadActionFamily family)
        => family switch
        {
            GmadActionFamily.EyeBlink => new GmadFamilyTimingProfile(0.08, 0.14, 0.18, 0.16, 0.56),
            GmadActionFamily.GazeShift => new GmadFamilyTimingProfile(0.10, 0.22, 0.24, 0.18, 0.74),
            GmadActionFamily.MouthOpenAttempt => new GmadFamilyTimingProfile(0.12, 0.28, 0.32, 0.24, 0.96),
            GmadActionFamily.SmileEmerge => new GmadFamilyTimingProfile(0.14, 0.34, 0.36, 0.28, 1.12),
            GmadActionFamily.HeadTiltTurn => new GmadFamilyTimingProfile(0.14, 0.34, 0.30, 0.24, 1.10),
            GmadActionFamily.BreathingPulse => new GmadFamilyTimingProfile(0.18, 0.34, 0.36, 0.30, 1.24),
            GmadActionFamily.BodySwayShift => new GmadFamilyTimingProfile(0.18, 0.36, 0.34, 0.30, 1.28),
            GmadActionFamily.HandTwitchReach => new GmadFamilyTimingProfile(0.12, 0.28, 0.26, 0.20, 0.86),
            GmadActionFamily.StepOrLean => new GmadFamilyTimingProfile(0.16, 0.34, 0.32, 0.26, 1.18),
            GmadActionFamily.HairSway => new GmadFamilyTimingProfile(0.14, 0.30, 0.34, 0.28, 1.10),
            GmadActionFamily.HairIgnite => new GmadFamilyTimingProfile(0.20, 0.50, 0.42, 0.40, 1.68),
            GmadActionFamily.ClothFlutter => new GmadFamilyTimingProfile(0.14, 0.30, 0.34, 0.28, 1.12),
            GmadActionFamily.CrackSpread => new GmadFamilyTimingProfile(0.18, 0.42, 0.40, 0.34, 1.44),
            GmadActionFamily.UnderSkinGlow => new GmadFamilyTimingProfile(0.16, 0.40, 0.38, 0.32, 1.32),
            GmadActionFamily.HornGrowth => new GmadFamilyTimingProfile(0.22, 0.54, 0.46, 0.44, 1.86),
            GmadActionFamily.VeinSpread => new GmadFamilyTimingProfile(0.20, 0.46, 0.42, 0.38, 1.62),
            GmadActionFamily.EyeGlowIgnite => new GmadFamilyTimingProfile(0.10, 0.24, 0.28, 0.22, 0.84),
            GmadActionFamily.AuraPulse => new GmadFamilyTimingProfile(0.16, 0.34, 0.38, 0.36, 1.32),
            GmadActionFamily.LightFlicker => new GmadFamilyTimingProfile(0.28, 0.58, 0.64, 0.74, 2.80),
            GmadActionFamily.FlameEmberBurst => new GmadFamilyTimingProfile(0.14, 0.32, 0.32, 0.28, 1.14),
            GmadActionFamily.SmokeFogDrift => new GmadFamilyTimingProfile(0.24, 0.46, 0.54, 0.62, 1.90),
            GmadActionFamily.ElectricMagicPulse => new GmadFamilyTimingProfile(0.12, 0.26, 0.30, 0.28, 1.02),
            GmadActionFamily.DoorWindowOpen => new GmadFamilyTimingProfile(0.26, 0.56, 0.62, 0.68, 2.60),
            GmadActionFamily.ScreenSymbolWake => new GmadFamilyTimingProfile(0.12, 0.26, 0.30, 0.28, 1.04),
            GmadActionFamily.WaterRippleWave => new GmadFamilyTimingProfile(0.16, 0.34, 0.38, 0.40, 1.28),
            GmadActionFamily.DustDebrisDrift => new GmadFamilyTimingProfile(0.16, 0.32, 0.36, 0.40, 1.22),
            GmadActionFamily.BurstEvent => new GmadFamilyTimingProfile(0.10, 0.22, 0.26, 0.22, 0.88),
            GmadActionFamily.CreatureAppendageMotion => new GmadFamilyTimingProfile(0.12, 0.26, 0.30, 0.26, 0.98),
            _ => new GmadFamilyTimingProfile(0.12, 0.26, 0.28, 0.24, 0.92)
        };

    /// <summary>
    /// Per-family spacing in seconds; the lead and rise come before the peak, and the settle and
    /// tail come after it.
    /// </summary>
    private readonly record struct GmadFamilyTimingProfile(
        double LeadSeconds,
        double RiseSeconds,
        double SettleSeconds,
        double TailSeconds,
        double MinimumDurationSeconds);
}
