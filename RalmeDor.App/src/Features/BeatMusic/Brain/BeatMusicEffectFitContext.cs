/*
 * Folds a beat-to-media match, its optional media slot, the card's selected style and
 * caller-supplied impact, flash and effect counts into one immutable snapshot, built through From.
 * Role text becomes boolean role flags, the style name becomes style flags, and every derived
 * score is clamped to 0..1 with NaN or infinity read as 0. ImpactSignal blends the semantic,
 * motion and confidence readings into a single strength that boredom lowers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic.Brain;

internal sealed class BeatMusicEffectFitContext
{
    public BeatMusicEffectFitContext() { }

    public string Role { get; init; } = string.Empty;
    public bool IsDrop { get; init; }
    public bool IsPrimaryDrop { get; init; }
    public bool IsHook { get; init; }
    public bool IsBuild { get; init; }
    public bool IsRecovery { get; init; }
    public bool IsEndHit { get; init; }
    public bool IsHardStyle { get; init; }
    public bool IsCleanStyle { get; init; }
    public bool IsSmoothStyle { get; init; }
    public bool IsDarkStyle { get; init; }
    public double Impact { get; init; }
    public double FlashRequest { get; init; }
    public double MatchConfidence { get; init; }
    public double Motion { get; init; }
    public double FlashRisk { get; init; }
    public double Subject { get; init; }
    public double SemanticImpact { get; init; }
    public double SemanticAction { get; init; }
    public double Boring { get; init; }
    public double LoopRisk { get; init; }
    public double ImpactSignal { get; init; }
    public int CurrentTotal { get; init; }
    public IReadOnlyDictionary<string, int> CurrentCounts { get; init; } = new Dictionary<string, int>();

    public static BeatMusicEffectFitContext From(
        BeatMusicCardData data,
        BeatMusicBeatMediaMatch match,
        BeatMusicMediaSlot? slot,
        double impact,
        double flash,
        bool isPrimaryDrop,
        IReadOnlyDictionary<string, int> counts,
        int currentTotal)
    {
        // A slot role that is not blank wins; otherwise the match's own role is used.
        var role = string.IsNullOrWhiteSpace(slot?.Role) ? match.Role : slot.Role;
        var style = data.SelectedStyle ?? string.Empty;
        // Motion takes the stronger of the match and slot readings, and a missing slot contributes
        // 0.
        var motion = Clamp01(Math.Max(match.ClipMotionIntensity, slot?.ClipMotionIntensity ?? 0d));
        var semanticImpact = Clamp01(slot?.SemanticImpactScore ?? 0d);
        var semanticAction = Clamp01(slot?.SemanticActionScore ?? 0d);
        var subject = Clamp01(slot?.SemanticSubjectScore ?? 0d);
        var boring = Clamp01(slot?.SemanticBoringScore ?? 0d);
        // Loop risk is the inverse of the slot's loop safety, so safety 0.8 gives risk 0.2; with
        // no slot the risk is taken as 0.
        var loopRisk = Clamp01(slot is null ? 0d : (1d - slot.ClipLoopSafetyScore));
        // The strongest weighted cue minus a boredom penalty: impact 0.4, action 0.5 (0.46),
        // motion 0.6 (0.468) and confidence 0.9 (0.684) give 0.684, then boring 0.5 subtracts
        // 0.11, leaving 0.574.
        var impactSignal = Clamp01(Math.Max(Math.Max(semanticImpact, semanticAction * 0.92d), Math.Max(motion * 0.78d, match.Confidence * 0.76d)) - boring * 0.22d);

        return new BeatMusicEffectFitContext
        {
            Role = role,
            IsDrop = match.IsDrop || IsRole(role, "Drop"),
            IsPrimaryDrop = isPrimaryDrop,
            IsHook = IsRole(role, "Hook"),
            IsBuild = IsRole(role, "Build"),
            IsRecovery = IsRole(role, "Recovery"),
            IsEndHit = role.Contains("End", StringComparison.OrdinalIgnoreCase),
            IsHardStyle = style.Equals("Hard", StringComparison.OrdinalIgnoreCase) || style.Equals("Hype", StringComparison.OrdinalIgnoreCase),
            IsCleanStyle = style.Equals("Clean", StringComparison.OrdinalIgnoreCase),
            IsSmoothStyle = style.Equals("Smooth", StringComparison.OrdinalIgnoreCase),
            IsDarkStyle = style.Equals("Dark", StringComparison.OrdinalIgnoreCase),
            Impact = impact,
            FlashRequest = Clamp01(flash),
            MatchConfidence = Clamp01(match.Confidence),
            Motion = motion,
            FlashRisk = Clamp01(Math.Max(match.FlashRisk, slot?.FlashRisk ?? 0d)),
            Subject = subject,
            SemanticImpact = semanticImpact,
            SemanticAction = semanticAction,
            Boring = boring,
            LoopRisk = loopRisk,
            ImpactSignal = impactSignal,
            CurrentCounts = counts,
            CurrentTotal = currentTotal
        };
    }

    /// <summary>
    /// Case-insensitive substring test, so a role such as "PreDrop" also counts as a drop; a blank
    /// role never matches.
    /// </summary>
    private static bool IsRole(string role, string value)
        => !string.IsNullOrWhiteSpace(role)
           && role.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps NaN and ±infinity to 0 and pins every other value to the range, so 1.3 becomes 1 and
    /// -0.2 becomes 0.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) || double.IsInfinity(value) ? 0d : Math.Clamp(value, 0d, 1d);
}
