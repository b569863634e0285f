/*
 * Maps a beat-music variant name to a fixed style profile holding display text, event limits,
 * timing values and effect-name lists, and formats a one-line UI summary from that profile.
 * Resolve picks the profile after passing the name through BeatMusicVariantStrategy.Normalize, and
 * BuildUiSummary reads only PublicName and UiPromise from the resolved instance.
 */
namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Each instance carries three effect-name lists (BeatRotation, DropCombo and CoverageRotation),
/// typed as read-only lists and backed by the arrays built in Resolve.
/// </summary>
internal sealed record BeatVariantDirectorStyleProfile(
    string VariantName,
    string PublicName,
    string UiPromise,
    string RhythmRule,
    int MinEvents,
    int MaxEvents,
    int BeatStride,
    double CoverageSeconds,
    double BaseIntensity,
    IReadOnlyList<string> BeatRotation,
    IReadOnlyList<string> DropCombo,
    IReadOnlyList<string> CoverageRotation)
{
    /// <summary>
    /// Never returns null. Any name that normalizes to something other than "Variant A", "Variant
    /// B" or "Variant C" gets the fallback profile, whose VariantName is the literal "Variant D"
    /// rather than the normalized input.
    /// </summary>
    public static BeatVariantDirectorStyleProfile Resolve(string variantName)
    {
        var normalized = BeatMusicVariantStrategy.Normalize(variantName);
        // "Variant A" has the widest event range (48 to 180), BeatStride 1 and the shortest
        // CoverageSeconds (0.72). "Variant B" has the narrowest range (14 to 70), BeatStride 4 and
        // the longest CoverageSeconds (2.30). C and D fall between them on all three.
        return normalized switch
        {
            "Variant A" => new BeatVariantDirectorStyleProfile(
                normalized,
                "HYPE",
                "big drops, bass hits and party FX when the clip needs to punch",
                "Big hits · bass accents · dense party energy",
                48,
                180,
                1,
                0.72,
                1.34,
                new[] { "Beat Zoom", "Bass Warp", "Lens Push", "Vignette Slam", "Chromatic Split", "Directional Smear" },
                new[] { "Bass Warp", "Lens Push", "Vignette Slam", "Chromatic Split", "Directional Smear" },
                new[] { "Beat Zoom", "Bass Warp", "Vignette Slam", "Directional Smear", "Chromatic Split" }),
            "Variant B" => new BeatVariantDirectorStyleProfile(
                normalized,
                "CLEAN",
                "smooth polish, clear subject focus and fewer flashes",
                "Smooth polish · clear subject · fewer flashes",
                14,
                70,
                4,
                2.30,
                0.94,
                new[] { "Color Pulse", "Core Orbit Glow", "Lens Push", "Neon Trace", "Vignette Slam", "Clean Pose Glow" },
                new[] { "Vignette Slam", "Lens Push", "Color Pulse" },
                new[] { "Color Pulse", "Vignette Slam", "Core Orbit Glow" }),
            "Variant C" => new BeatVariantDirectorStyleProfile(
                normalized,
                "GROOVE",
                "body bounce, step sparks and movement-led hits",
                "Body bounce · step sparks · movement hits",
                22,
                100,
                2,
                1.35,
                1.12,
                new[] { "Body Bounce Slam", "Beat Zoom", "Directional Smear", "Core Orbit Glow", "Foot Step Spark", "Color Pulse", "Impact Flash", "Hip Color Trail" },
                new[] { "Body Bounce Slam", "Beat Zoom", "Impact Flash", "Core Orbit Glow" },
                new[] { "Beat Zoom", "Core Orbit Glow", "Directional Smear" }),
            _ => new BeatVariantDirectorStyleProfile(
                "Variant D",
                "DARK",
                "cinematic shadows, heavy drops and night energy",
                "Cinematic shadows · heavy drops · night energy",
                18,
                90,
                3,
                1.75,
                1.20,
                new[] { "Shadow Pop", "Bass Warp", "Vignette Slam", "Chromatic Split", "Lens Push", "Bass Blur", "Drop Slam" },
                new[] { "Drop Slam", "Bass Warp", "Shadow Pop", "Chromatic Split", "Vignette Slam" },
                new[] { "Vignette Slam", "Shadow Pop", "Bass Blur" })
        };
    }

    /// <summary>
    /// The mix text is appended unchanged, with no trailing period. For example, the CLEAN profile
    /// with effectCount 5 and mix "Mix 2" gives "CLEAN: smooth polish, clear subject focus and
    /// fewer flashes. FX ×5. Mix 2".
    /// </summary>
    public string BuildUiSummary(int effectCount, string mix)
        => $"{PublicName}: {UiPromise}. FX ×{effectCount}. {mix}";
}
