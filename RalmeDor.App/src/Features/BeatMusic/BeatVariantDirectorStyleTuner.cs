/*
 * Reshapes a beat-variant director style profile to suit the track's tempo and returns a copy made
 * with `with` expressions. Tune picks one of four tuners by the profile's variant name, and any
 * other name comes back unchanged. Each tuner sets event bounds, beat stride, coverage seconds,
 * base intensity and the effect rotation lists from the tempo's slow and fast flags. An explicit
 * fresh reroll scales intensity by 4% in three variants, always under a per-branch ceiling.
 */
using System;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatVariantDirectorStyleTuner
{
    public static BeatVariantDirectorStyleProfile Tune(BeatVariantDirectorStyleProfile profile, BeatVariantTempoContext tempo, BeatMusicCardData data)
    {
        // A null profile or tempo returns the profile as it came, so a null profile comes back
        // null; the `!` only silences the nullable warning.
        if (profile is null || tempo is null)
        {
            return profile!;
        }

        // The punch factor is only ever 1.0 or 1.04, so a cap is hit only if the floored intensity
        // is already near it.
        var freshPunch = BeatVariantRerollFreshness.IsExplicitFreshReroll(data) ? 1.04d : 1.0d;

        // Names are matched exactly and case-sensitively; Variant B takes no punch, so a reroll
        // never raises its intensity.
        return profile.VariantName switch
        {
            "Variant A" => TuneHype(profile, tempo, freshPunch),
            "Variant B" => TuneClean(profile, tempo),
            "Variant C" => TuneGroove(profile, tempo, freshPunch),
            "Variant D" => TuneDark(profile, tempo, freshPunch),
            _ => profile
        };
    }

    private static BeatVariantDirectorStyleProfile TuneHype(BeatVariantDirectorStyleProfile p, BeatVariantTempoContext t, double punch)
    {
        // Slow hype halves MinEvents with a floor of 24, so 40 becomes 24 and 60 becomes 30, while
        // MaxEvents is capped at 105.
        if (t.IsSlow)
        {
            return p with
            {
                MinEvents = Math.Max(24, p.MinEvents / 2),
                MaxEvents = Math.Min(105, p.MaxEvents),
                BeatStride = 2,
                CoverageSeconds = 1.18,
                BaseIntensity = Math.Min(1.72, Math.Max(p.BaseIntensity, 1.48) * punch),
                BeatRotation = new[] { "Bass Warp", "Lens Push", "Drop Slam", "Vignette Slam", "Chromatic Split", "Directional Smear" },
                DropCombo = new[] { "Drop Slam", "Bass Warp", "Lens Push", "Vignette Slam", "Chromatic Split", "Directional Smear" },
                CoverageRotation = new[] { "Bass Warp", "Lens Push", "Vignette Slam", "Directional Smear" },
            };
        }

        // Fast hype lifts MinEvents to at least 54 and adds 12 to MaxEvents up to 190, so 170
        // becomes 182 and 185 becomes 190.
        if (t.IsFast)
        {
            return p with
            {
                MinEvents = Math.Max(54, p.MinEvents),
                MaxEvents = Math.Min(190, p.MaxEvents + 12),
                BeatStride = 1,
                CoverageSeconds = 0.58,
                BaseIntensity = Math.Min(1.58, Math.Max(p.BaseIntensity, 1.38) * punch),
                BeatRotation = new[] { "Beat Zoom", "Directional Smear", "Chromatic Split", "Lens Push", "Bass Warp", "Vignette Slam" },
                DropCombo = new[] { "Bass Warp", "Lens Push", "Chromatic Split", "Directional Smear", "Vignette Slam" },
                CoverageRotation = new[] { "Beat Zoom", "Directional Smear", "Chromatic Split", "Lens Push" },
            };
        }

        // At a normal tempo only intensity and the drop combo change; a BaseIntensity of 1.5 with
        // a fresh reroll gives 1.5 × 1.04 = 1.56, under the 1.62 cap.
        return p with
        {
            BaseIntensity = Math.Min(1.62, Math.Max(p.BaseIntensity, 1.42) * punch),
            DropCombo = new[] { "Bass Warp", "Lens Push", "Drop Slam", "Vignette Slam", "Chromatic Split", "Directional Smear" },
        };
    }

    /// <summary>
    /// Clean replaces every listed field outright, keeping nothing from the incoming profile, and
    /// only IsFast is tested, so slow and normal tempos get the same values.
    /// </summary>
    private static BeatVariantDirectorStyleProfile TuneClean(BeatVariantDirectorStyleProfile p, BeatVariantTempoContext t)
    {
        return p with
        {
            MinEvents = t.IsFast ? 18 : 12,
            MaxEvents = t.IsFast ? 62 : 54,
            BeatStride = t.IsFast ? 5 : 4,
            CoverageSeconds = t.IsFast ? 2.05 : 2.45,
            BaseIntensity = t.IsFast ? 0.84 : 0.88,
            BeatRotation = new[] { "Core Orbit Glow", "Color Pulse", "Clean Pose Glow", "Lens Push", "Neon Trace" },
            DropCombo = new[] { "Lens Push", "Color Pulse", "Core Orbit Glow" },
            CoverageRotation = new[] { "Core Orbit Glow", "Color Pulse", "Clean Pose Glow" },
        };
    }

    private static BeatVariantDirectorStyleProfile TuneGroove(BeatVariantDirectorStyleProfile p, BeatVariantTempoContext t, double punch)
    {
        // IsSlow is tested before IsFast, so a tempo with both flags set takes the slow branch.
        if (t.IsSlow)
        {
            return p with
            {
                MinEvents = 18,
                MaxEvents = 82,
                BeatStride = 2,
                CoverageSeconds = 1.55,
                BaseIntensity = Math.Min(1.34, 1.14 * punch),
                BeatRotation = new[] { "Body Bounce Slam", "Core Orbit Glow", "Hip Color Trail", "Directional Smear", "Color Pulse" },
                DropCombo = new[] { "Body Bounce Slam", "Core Orbit Glow", "Beat Zoom", "Hip Color Trail" },
                CoverageRotation = new[] { "Core Orbit Glow", "Body Bounce Slam", "Hip Color Trail" },
            };
        }

        return p with
        {
            MinEvents = t.IsFast ? 28 : 22,
            MaxEvents = t.IsFast ? 118 : 100,
            BeatStride = t.IsFast ? 1 : 2,
            CoverageSeconds = t.IsFast ? 1.08 : 1.28,
            BaseIntensity = Math.Min(1.42, (t.IsFast ? 1.20 : 1.14) * punch),
            BeatRotation = new[] { "Body Bounce Slam", "Foot Step Spark", "Directional Smear", "Core Orbit Glow", "Hip Color Trail", "Beat Zoom" },
            DropCombo = new[] { "Body Bounce Slam", "Foot Step Spark", "Beat Zoom", "Core Orbit Glow" },
            CoverageRotation = new[] { "Body Bounce Slam", "Core Orbit Glow", "Foot Step Spark", "Directional Smear" },
        };
    }

    /// <summary>
    /// MinEvents and CoverageSeconds follow IsSlow while MaxEvents and BeatStride follow IsFast, so
    /// a normal tempo gets 22, 92, 3 and 1.48; intensity peaks at 1.34 × 1.04 = 1.3936.
    /// </summary>
    private static BeatVariantDirectorStyleProfile TuneDark(BeatVariantDirectorStyleProfile p, BeatVariantTempoContext t, double punch)
    {
        return p with
        {
            MinEvents = t.IsSlow ? 16 : 22,
            MaxEvents = t.IsFast ? 105 : 92,
            BeatStride = t.IsFast ? 2 : 3,
            CoverageSeconds = t.IsSlow ? 1.95 : 1.48,
            BaseIntensity = Math.Min(1.66, (t.IsSlow ? 1.34 : 1.26) * punch),
            BeatRotation = new[] { "Shadow Pop", "Bass Warp", "Drop Slam", "Vignette Slam", "Chromatic Split", "Bass Blur" },
            DropCombo = new[] { "Drop Slam", "Bass Warp", "Shadow Pop", "Vignette Slam", "Chromatic Split" },
            CoverageRotation = new[] { "Shadow Pop", "Vignette Slam", "Bass Warp", "Bass Blur" },
        };
    }
}
