/*
 * Derives a story node's reveal rules from its scene role: how visible the frame may be, how deep
 * hints and confirmations may go, who owns the reveal, and which regions stay protected or locked
 * until later. When the node already carries a RevealGovernanceProfile, Plan updates that same
 * instance in place. Lists are cleaned before anything is appended, and each append checks for an
 * existing match. Because of that, running Plan again on one node adds no duplicate text or
 * regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

public sealed class RevealGovernancePlanner
{
    /// <summary>
    /// A null node gets an empty profile. Otherwise the level, both depths, ownership and summary
    /// are overwritten on every call. Existing hints, rules and regions are kept and only added to.
    /// </summary>
    public RevealGovernanceProfile Plan(VisualStoryNode node, int totalNodeCount)
    {
        if (node == null)
        {
            return new RevealGovernanceProfile();
        }

        var profile = node.RevealGovernance ?? new RevealGovernanceProfile();
        // Opening roles get HintOnly and payoff roles get Unrestricted. Aftershock steps back to
        // Confirmable, and any role not listed gets Localizable.
        profile.DefaultVisibilityLevel = node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => RevealVisibilityLevel.HintOnly,
            FilmicSceneRoleKind.EnvironmentalOmen => RevealVisibilityLevel.HintOnly,
            FilmicSceneRoleKind.HiddenThreatSetup => RevealVisibilityLevel.HintOnly,
            FilmicSceneRoleKind.SuspicionBuild => RevealVisibilityLevel.Localizable,
            FilmicSceneRoleKind.ThreatApproach => RevealVisibilityLevel.Localizable,
            FilmicSceneRoleKind.Escalation => RevealVisibilityLevel.Localizable,
            FilmicSceneRoleKind.PartialReveal => RevealVisibilityLevel.Confirmable,
            FilmicSceneRoleKind.Confirmation => RevealVisibilityLevel.Confirmable,
            FilmicSceneRoleKind.PayoffReveal => RevealVisibilityLevel.Unrestricted,
            FilmicSceneRoleKind.TruthLock => RevealVisibilityLevel.Unrestricted,
            FilmicSceneRoleKind.Aftershock => RevealVisibilityLevel.Confirmable,
            _ => RevealVisibilityLevel.Localizable
        };

        // Confirmation and Aftershock have no entry here, so they take the 0.40 default, which is
        // below PartialReveal's 0.64.
        profile.AllowedHintDepth = node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => 0.24,
            FilmicSceneRoleKind.EnvironmentalOmen => 0.28,
            FilmicSceneRoleKind.HiddenThreatSetup => 0.30,
            FilmicSceneRoleKind.SuspicionBuild => 0.36,
            FilmicSceneRoleKind.ThreatApproach => 0.46,
            FilmicSceneRoleKind.Escalation => 0.52,
            FilmicSceneRoleKind.PartialReveal => 0.64,
            FilmicSceneRoleKind.PayoffReveal => 0.92,
            FilmicSceneRoleKind.TruthLock => 1.0,
            _ => 0.40
        };

        // Unlike the hint table, every role is listed here. PayoffReveal and TruthLock both reach
        // 1.0, and unlisted roles get 0.36.
        profile.AllowedConfirmationDepth = node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => 0.16,
            FilmicSceneRoleKind.EnvironmentalOmen => 0.22,
            FilmicSceneRoleKind.HiddenThreatSetup => 0.24,
            FilmicSceneRoleKind.SuspicionBuild => 0.32,
            FilmicSceneRoleKind.ThreatApproach => 0.42,
            FilmicSceneRoleKind.Escalation => 0.52,
            FilmicSceneRoleKind.PartialReveal => 0.70,
            FilmicSceneRoleKind.Confirmation => 0.82,
            FilmicSceneRoleKind.PayoffReveal => 1.0,
            FilmicSceneRoleKind.TruthLock => 1.0,
            FilmicSceneRoleKind.Aftershock => 0.92,
            _ => 0.36
        };

        // Other nodes are labelled by one-based position, so SequenceIndex 2 of 5 nodes gives
        // "Node3Of5". Both numbers are floored at 1, so SequenceIndex -1 with totalNodeCount 0
        // gives "Node1Of1".
        profile.RevealOwnership = node.SceneRole.Kind is FilmicSceneRoleKind.PayoffReveal or FilmicSceneRoleKind.TruthLock
            ? "PayoffNode"
            : $"Node{Math.Max(1, node.SequenceIndex + 1)}Of{Math.Max(1, totalNodeCount)}";

        // A null list becomes empty and blank strings are dropped. Case-insensitive duplicates
        // collapse to their first occurrence, and the order is kept.
        profile.RevealDirectionHints = (profile.RevealDirectionHints ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        profile.RevealEscalationRules = (profile.RevealEscalationRules ?? new List<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Only five roles get a specific direction; every other role gets the generic
        // carry-forward line.
        AddIfMissing(profile.RevealDirectionHints, node.SceneRole.Kind switch
        {
            FilmicSceneRoleKind.FalseCalm => "Protect late reveal regions and let the promise breathe.",
            FilmicSceneRoleKind.EnvironmentalOmen => "Guide the eye into atmosphere before naming the threat.",
            FilmicSceneRoleKind.PartialReveal => "Localize the truth but do not surrender the full payoff yet.",
            FilmicSceneRoleKind.PayoffReveal => "The frame may now confirm previously protected information.",
            FilmicSceneRoleKind.TruthLock => "Hold focus long enough that the viewer cannot miss the payoff.",
            _ => "Carry forward only the readable promise."
        });

        AddIfMissing(profile.RevealEscalationRules, node.SceneRole.Kind is FilmicSceneRoleKind.PayoffReveal or FilmicSceneRoleKind.TruthLock
            ? "Final node may confirm previously protected information."
            : "Do not fully expose payoff-owned zones yet.");

        // Null lists and entries must be removed first, because ContainsRegion below reads every
        // entry's Kind and geometry.
        profile.ProtectedVisualRegions = Sanitize(profile.ProtectedVisualRegions);
        profile.ForbiddenEarlyRevealRegions = Sanitize(profile.ForbiddenEarlyRevealRegions);

        // The late-reveal region is locked in every role, payoff roles included.
        if (node.VisualTargets.ProtectedLateRevealRegion != null && !ContainsRegion(profile.ForbiddenEarlyRevealRegions, node.VisualTargets.ProtectedLateRevealRegion))
        {
            profile.ForbiddenEarlyRevealRegions.Add(Clone(node.VisualTargets.ProtectedLateRevealRegion, isProtected: true));
        }

        // The payoff region is protected everywhere except the two payoff roles, where it is meant
        // to be shown.
        if (node.VisualTargets.PayoffRegion != null && node.SceneRole.Kind is not (FilmicSceneRoleKind.PayoffReveal or FilmicSceneRoleKind.TruthLock) && !ContainsRegion(profile.ProtectedVisualRegions, node.VisualTargets.PayoffRegion))
        {
            profile.ProtectedVisualRegions.Add(Clone(node.VisualTargets.PayoffRegion, isProtected: true));
        }

        // The `or` pattern binds tighter than `&&`, so the threat region is protected only in
        // FalseCalm and EnvironmentalOmen.
        if (node.VisualTargets.ThreatRegion != null && node.SceneRole.Kind is FilmicSceneRoleKind.FalseCalm or FilmicSceneRoleKind.EnvironmentalOmen && !ContainsRegion(profile.ProtectedVisualRegions, node.VisualTargets.ThreatRegion))
        {
            profile.ProtectedVisualRegions.Add(Clone(node.VisualTargets.ThreatRegion, isProtected: true));
        }

        // The summary is built last so the counts include regions just added. Example: "FalseCalm
        // • HintOnly • Hint 0.24 • Confirm 0.16 • Protected=1 • LateLocks=0".
        profile.Summary = $"{node.SceneRole.Kind} • {profile.DefaultVisibilityLevel} • Hint {profile.AllowedHintDepth:0.00} • Confirm {profile.AllowedConfirmationDepth:0.00} • Protected={profile.ProtectedVisualRegions.Count} • LateLocks={profile.ForbiddenEarlyRevealRegions.Count}";
        return profile;
    }

    /// <summary>
    /// Blank values are skipped. The case-insensitive match agrees with the Distinct comparer used
    /// in Plan.
    /// </summary>
    private static void AddIfMissing(List<string> items, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (!items.Any(x => string.Equals(x, value, StringComparison.OrdinalIgnoreCase)))
        {
            items.Add(value);
        }
    }

    private static List<NormalizedRegion> Sanitize(List<NormalizedRegion> regions)
    {
        return (regions ?? new List<NormalizedRegion>()).Where(x => x != null).ToList();
    }

    /// <summary>
    /// Rebuilds the region from its kind, centre, size, confidence and label, with the protected
    /// flag forced to true.
    /// </summary>
    private static NormalizedRegion Clone(NormalizedRegion region, bool isProtected)
    {
        return NormalizedRegion.Create(region.Kind, region.CenterX, region.CenterY, region.Width, region.Height, region.Confidence, region.Label, isProtected);
    }

    /// <summary>
    /// Regions match when Kind is equal and X, Y, Width and Height each differ by less than 0.0001.
    /// Label, Confidence and the protected flag are ignored, so a relabelled copy of the same box
    /// still counts as present.
    /// </summary>
    private static bool ContainsRegion(List<NormalizedRegion> regions, NormalizedRegion candidate)
    {
        foreach (var region in regions)
        {
            if (region.Kind == candidate.Kind &&
                Math.Abs(region.X - candidate.X) < 0.0001 &&
                Math.Abs(region.Y - candidate.Y) < 0.0001 &&
                Math.Abs(region.Width - candidate.Width) < 0.0001 &&
                Math.Abs(region.Height - candidate.Height) < 0.0001)
            {
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// The list setters accept null even though the lists start empty, which is why Plan normalizes
/// them before use.
/// </summary>
public sealed class RevealGovernanceProfile
{
    public RevealVisibilityLevel DefaultVisibilityLevel { get; set; }
    public double AllowedHintDepth { get; set; }
    public double AllowedConfirmationDepth { get; set; }
    public List<NormalizedRegion> ProtectedVisualRegions { get; set; } = new();
    public List<NormalizedRegion> ForbiddenEarlyRevealRegions { get; set; } = new();
    public string RevealOwnership { get; set; } = string.Empty;
    public List<string> RevealDirectionHints { get; set; } = new();
    public List<string> RevealEscalationRules { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
}
