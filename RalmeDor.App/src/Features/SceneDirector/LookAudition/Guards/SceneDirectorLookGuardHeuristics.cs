/*
 * Maps a toy id to a look family and a numeric weight, and answers two risk checks built on them.
 * The family lookup tries exact ids first, then substring rules in the fixed order Glow, Pulse,
 * Light, and finally falls back to the trimmed id itself. IsHarshEndingRisk builds on the family
 * lookup, so changing a family mapping also changes harsh-ending answers.
 */
using System;

namespace RalmeDor.App.Features.SceneDirector.LookAudition.Guards;

public static class SceneDirectorLookGuardHeuristics
{
    public static string GetLookFamily(string toyId)
    {
        string id = (toyId ?? string.Empty).Trim();
        switch (id)
        {
            case "PowerSurge":
                return "Energy";
            case "RevealPulse":
                return "Impact";
            case "AttentionSweep":
                return "Focus";
            case "OminousPulse":
                return "Tension";
            case "UnstableLight":
                return "Tension";
            case "DustBurst":
                return "Impact";
        }

        // The exact ids above are case-sensitive, but these substring checks ignore case. Their
        // order decides overlaps: "GlowPulse" gets Focus because Glow is tested first.
        if (id.Contains("Glow", StringComparison.OrdinalIgnoreCase))
        {
            return "Focus";
        }

        if (id.Contains("Pulse", StringComparison.OrdinalIgnoreCase))
        {
            return "Impact";
        }

        if (id.Contains("Light", StringComparison.OrdinalIgnoreCase))
        {
            return "Tension";
        }

        // Ids that match no rule become their own family, so "Sparkle" returns "Sparkle". Null or
        // blank ids return "Unknown".
        return id.Length == 0 ? "Unknown" : id;
    }

    public static double ResolveLookWeight(string toyId)
    {
        // Matching is exact and case-sensitive after trimming, so "revealpulse" falls to the
        // default of 0.50.
        switch ((toyId ?? string.Empty).Trim())
        {
            case "RevealPulse":
                return 0.85;
            case "PowerSurge":
                return 0.82;
            case "AttentionSweep":
                return 0.58;
            case "OminousPulse":
                return 0.54;
            case "UnstableLight":
                return 0.62;
            case "DustBurst":
                return 0.48;
            default:
                return 0.50;
        }
    }

    public static bool IsLowerCaptionRisk(double yNorm)
    {
        return yNorm >= 0.66;
    }

    public static bool IsHarshEndingRisk(string toyId)
    {
        string family = GetLookFamily(toyId);
        // Families such as Focus, Unknown and pass-through ids give false; for example,
        // AttentionSweep maps to Focus and is not flagged.
        return family == "Energy" || family == "Impact" || family == "Tension";
    }
}
