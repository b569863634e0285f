/*
 * Chooses one of nine scene families for a three-part story hook and turns it into an atmosphere
 * profile holding micro-life profiles, amounts, anchors and continuity settings. Build first
 * splits the story's ordered image paths into beginning, destination and climax clusters, analyzes
 * each path with one shared heuristics analyzer and averages each cluster. It then scores every
 * family from keyword hits in the lowercased story and hook text plus weighted image heuristics,
 * takes the highest score, and falls back to Unknown below 0.32. A per-family block fills the
 * profile, and ApplyContinuityDefaults then adds carry-over values keyed on the chosen family, so
 * it has to run after SceneFamily is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Holds no per-call state of its own; each Build call recomputes clusters, scores and the profile
/// from its arguments and returns a new profile object.
/// </summary>
public sealed class HookSequenceAtmosphereProfiler
{
    /// <summary>
    /// One analyzer instance is reused for every path in every cluster this profiler analyzes.
    /// </summary>
    private readonly HookSceneHeuristicsAnalyzer _heuristics = new();

    /// <summary>
    /// Primary anchor values are copied from primaryAnchor in every branch; the secondary anchor
    /// comes from secondaryAnchor, a cluster hotspot or fixed coordinates, depending on the winning
    /// family.
    /// </summary>
    public HookSequenceAtmosphereProfile Build(
        HookEngineContext context,
        HookNarrativeDescriptor narrative,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookVisualAnchor primaryAnchor,
        HookVisualAnchor secondaryAnchor)
    {
        // image1Heuristics describes the opening cluster and image3Heuristics the closing one; an
        // empty cluster yields a default heuristic set, so every score term below still evaluates.
        var (image1Heuristics, image2Heuristics, image3Heuristics) = ResolveClusterHeuristics(context);

        // Story text and hook line are joined with a space and lowercased once; a null part
        // concatenates as an empty string.
        var text =
            (context.FullStoryText + " " + context.HookLineText).ToLowerInvariant();

        // Each entry is a keyword term (0.78 to 0.92 when any keyword appears, else 0) plus
        // weighted heuristic terms, clamped to [0, 1] by Score. A keyword hit alone clears the
        // 0.32 threshold, so text usually decides the family. Without keywords only heuristics can
        // pass: ForbiddenChamber with enclosure 0.6 and edge darkness 0.5 scores 0.228 + 0.11 =
        // 0.338 and still qualifies.
        var scores = new List<(HookSceneFamily Family, double Score)>
        {
            (HookSceneFamily.OceanPortal, Score(text, 0.0, Has(text, "ocean", "underwater", "sea", "diver", "deep") ? 0.85 : 0.0, image1Heuristics.LowerDriftScore * 0.35, image1Heuristics.BrightHotspotScore * 0.10)),
            (HookSceneFamily.ForbiddenChamber, Score(text, 0.0, Has(text, "wall", "chamber", "room", "hidden", "inside", "door") ? 0.78 : 0.0, image1Heuristics.EnclosureScore * 0.38, image1Heuristics.EdgeDarknessScore * 0.22)),
            (HookSceneFamily.CorridorLeak, Score(text, 0.0, Has(text, "hall", "corridor", "hallway", "passage") ? 0.78 : 0.0, image1Heuristics.CenterVerticalPortalScore * 0.30, image1Heuristics.EdgeDarknessScore * 0.25)),
            (HookSceneFamily.StatueThreat, Score(text, 0.0, Has(text, "statue", "figure", "stone", "moved", "blinked") ? 0.88 : 0.0, image1.FacePresenceProxy * 0.20, image1.EyeFocusProxy * 0.20)),
            (HookSceneFamily.ElevatorControl, Score(text, 0.0, Has(text, "button", "buttons", "panel", "elevator", "screen") ? 0.92 : 0.0, image1Heuristics.ControlPanelScore * 0.35, image1Heuristics.SmallHighlightCountScore * 0.18)),
            (HookSceneFamily.LivingPoster, Score(text, 0.0, Has(text, "poster", "painting", "portrait", "picture", "frame") ? 0.90 : 0.0, image1.ReflectionOpportunity * 0.15, image1Heuristics.EnclosureScore * 0.12)),
            (HookSceneFamily.RelicGlow, Score(text, 0.0, Has(text, "artifact", "relic", "capsule", "machine", "runes", "rune") ? 0.86 : 0.0, image1Heuristics.SmallHighlightCountScore * 0.18, image1Heuristics.BrightHotspotScore * 0.16)),
            (HookSceneFamily.EyeThreat, Score(text, 0.0, Has(text, "eye", "eyes", "stare", "looked", "watched") ? 0.92 : 0.0, image1.EyeFocusProxy * 0.30, image2.EyeFocusProxy * 0.20)),
            (HookSceneFamily.WarmPortal, Score(text, 0.0, Has(text, "light inside", "warm light", "golden light", "door opened") ? 0.90 : 0.0, image2Heuristics.BrightHotspotScore * 0.22, image3Heuristics.BrightHotspotScore * 0.25, image1Heuristics.CenterVerticalPortalScore * 0.16))
        };

        // OrderByDescending is a stable sort, so equal scores keep list order and the earlier
        // family wins ties: with both at 1.0, OceanPortal beats ForbiddenChamber, and
        // ForbiddenChamber beats WarmPortal (text with "door opened" also matches
        // ForbiddenChamber's "door"). The list always has nine entries, so FirstOrDefault returns
        // a real one.
        var winner = scores.OrderByDescending(x => x.Score).FirstOrDefault();
        // Below the threshold the tuple becomes Unknown at 0.0, which sends the switch to its
        // default branch.
        if (winner.Score < 0.32)
            winner = (HookSceneFamily.Unknown, 0.0);

        HookSequenceAtmosphereProfile profile;

        // Each case picks micro-life profiles for the persistent, reveal and payoff phases plus
        // fixed tuning amounts; none of these values depend on the score, which only decides which
        // block runs.
        switch (winner.Family)
        {
            // Secondary anchor here is the brightness-weighted hotspot of the beginning cluster
            // with a fixed 0.18 radius, not the passed secondaryAnchor; ElevatorControl (radius
            // 0.10) and RelicGlow (radius 0.14) do the same.
            case HookSceneFamily.OceanPortal:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.OceanDoor,
                    RevealProfile = HookMicroLifeProfile.OceanDoor,
                    PayoffProfile = HookMicroLifeProfile.WarmPortal,
                    PersistentAmount = 0.58,
                    RevealAmount = 0.74,
                    PayoffAmount = 0.68,
                    PersistentParticleAmount = 0.42,
                    PersistentLightPulseAmount = 0.22,
                    PersistentShadowBreathAmount = 0.08,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = image1Heuristics.BrightHotspotX,
                    SecondaryAnchorY = image1Heuristics.BrightHotspotY,
                    SecondaryRadius = 0.18,
                    TransitionSoftness = 0.72,
                    TargetPresenceBias = 0.26,
                    SourceDriftAmount = 0.07,
                    DestinationDriftAmount = 0.13,
                    Why = "Ocean/door keywords plus lower-frame drift and strong hotspot imply underwater portal behavior."
                };
                break;

            case HookSceneFamily.ForbiddenChamber:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.ChamberLeak,
                    RevealProfile = HookMicroLifeProfile.ChamberLeak,
                    PayoffProfile = HookMicroLifeProfile.WarmPortal,
                    PersistentAmount = 0.50,
                    RevealAmount = 0.78,
                    PayoffAmount = 0.72,
                    PersistentParticleAmount = 0.14,
                    PersistentLightPulseAmount = 0.10,
                    PersistentShadowBreathAmount = 0.26,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = secondaryAnchor.X,
                    SecondaryAnchorY = secondaryAnchor.Y,
                    SecondaryRadius = secondaryAnchor.Radius,
                    TransitionSoftness = 0.74,
                    TargetPresenceBias = 0.30,
                    SourceDriftAmount = 0.05,
                    DestinationDriftAmount = 0.10,
                    Why = "Hidden-room / chamber family wants enclosure, edge darkness, and growing inner presence."
                };
                break;

            // Secondary anchor is the fixed point (0.50, 0.58) with radius 0.20, ignoring both
            // image data and secondaryAnchor.
            case HookSceneFamily.CorridorLeak:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.CorridorShadow,
                    RevealProfile = HookMicroLifeProfile.CorridorShadow,
                    PayoffProfile = HookMicroLifeProfile.CorridorShadow,
                    PersistentAmount = 0.54,
                    RevealAmount = 0.66,
                    PayoffAmount = 0.60,
                    PersistentParticleAmount = 0.10,
                    PersistentLightPulseAmount = 0.06,
                    PersistentShadowBreathAmount = 0.22,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = 0.50,
                    SecondaryAnchorY = 0.58,
                    SecondaryRadius = 0.20,
                    TransitionSoftness = 0.76,
                    TargetPresenceBias = 0.20,
                    SourceDriftAmount = 0.04,
                    DestinationDriftAmount = 0.09,
                    Why = "Corridor-like scenes benefit from breathing shadow and a very soft depth handoff."
                };
                break;

            // Amounts rise from persistent 0.46 to payoff 0.72, and the payoff phase switches to
            // EyePresence, as LivingPoster's does.
            case HookSceneFamily.StatueThreat:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.StatuePressure,
                    RevealProfile = HookMicroLifeProfile.StatuePressure,
                    PayoffProfile = HookMicroLifeProfile.EyePresence,
                    PersistentAmount = 0.46,
                    RevealAmount = 0.56,
                    PayoffAmount = 0.72,
                    PersistentParticleAmount = 0.04,
                    PersistentLightPulseAmount = 0.04,
                    PersistentShadowBreathAmount = 0.18,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = secondaryAnchor.X,
                    SecondaryAnchorY = secondaryAnchor.Y,
                    SecondaryRadius = secondaryAnchor.Radius,
                    TransitionSoftness = 0.70,
                    TargetPresenceBias = 0.18,
                    SourceDriftAmount = 0.03,
                    DestinationDriftAmount = 0.08,
                    Why = "Statue threat needs pressure, stillness, and tiny wrongness instead of loud drift."
                };
                break;

            case HookSceneFamily.ElevatorControl:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.ControlPanel,
                    RevealProfile = HookMicroLifeProfile.ControlPanel,
                    PayoffProfile = HookMicroLifeProfile.ControlPanel,
                    PersistentAmount = 0.52,
                    RevealAmount = 0.60,
                    PayoffAmount = 0.62,
                    PersistentParticleAmount = 0.04,
                    PersistentLightPulseAmount = 0.24,
                    PersistentShadowBreathAmount = 0.06,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = image1Heuristics.BrightHotspotX,
                    SecondaryAnchorY = image1Heuristics.BrightHotspotY,
                    SecondaryRadius = 0.10,
                    TransitionSoftness = 0.64,
                    TargetPresenceBias = 0.16,
                    SourceDriftAmount = 0.03,
                    DestinationDriftAmount = 0.06,
                    Why = "Control panels should feel electrically alive without turning into a disco."
                };
                break;

            case HookSceneFamily.LivingPoster:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.LivingPoster,
                    RevealProfile = HookMicroLifeProfile.LivingPoster,
                    PayoffProfile = HookMicroLifeProfile.EyePresence,
                    PersistentAmount = 0.50,
                    RevealAmount = 0.58,
                    PayoffAmount = 0.62,
                    PersistentParticleAmount = 0.02,
                    PersistentLightPulseAmount = 0.08,
                    PersistentShadowBreathAmount = 0.16,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = secondaryAnchor.X,
                    SecondaryAnchorY = secondaryAnchor.Y,
                    SecondaryRadius = secondaryAnchor.Radius,
                    TransitionSoftness = 0.66,
                    TargetPresenceBias = 0.14,
                    SourceDriftAmount = 0.02,
                    DestinationDriftAmount = 0.05,
                    Why = "Poster / portrait scenes want uncanny local breathing, not large movement."
                };
                break;

            case HookSceneFamily.RelicGlow:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.RelicDust,
                    RevealProfile = HookMicroLifeProfile.RelicDust,
                    PayoffProfile = HookMicroLifeProfile.WarmPortal,
                    PersistentAmount = 0.46,
                    RevealAmount = 0.58,
                    PayoffAmount = 0.70,
                    PersistentParticleAmount = 0.20,
                    PersistentLightPulseAmount = 0.14,
                    PersistentShadowBreathAmount = 0.10,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = image1Heuristics.BrightHotspotX,
                    SecondaryAnchorY = image1Heuristics.BrightHotspotY,
                    SecondaryRadius = 0.14,
                    TransitionSoftness = 0.68,
                    TargetPresenceBias = 0.18,
                    SourceDriftAmount = 0.04,
                    DestinationDriftAmount = 0.08,
                    Why = "Relics want tiny dust, glow breathing, and slow activation."
                };
                break;

            case HookSceneFamily.EyeThreat:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.EyePresence,
                    RevealProfile = HookMicroLifeProfile.EyePresence,
                    PayoffProfile = HookMicroLifeProfile.EyePresence,
                    PersistentAmount = 0.52,
                    RevealAmount = 0.66,
                    PayoffAmount = 0.78,
                    PersistentParticleAmount = 0.02,
                    PersistentLightPulseAmount = 0.10,
                    PersistentShadowBreathAmount = 0.14,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = secondaryAnchor.X,
                    SecondaryAnchorY = secondaryAnchor.Y,
                    SecondaryRadius = secondaryAnchor.Radius,
                    TransitionSoftness = 0.72,
                    TargetPresenceBias = 0.16,
                    SourceDriftAmount = 0.02,
                    DestinationDriftAmount = 0.05,
                    Why = "Eye-led scenes work best with tiny attention tension, not giant motion."
                };
                break;

            // The only family that anchors on the climax cluster's hotspot; it also has the
            // highest payoff amount (0.84) and target presence bias (0.32) of all families.
            case HookSceneFamily.WarmPortal:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = winner.Family,
                    PersistentProfile = HookMicroLifeProfile.WarmPortal,
                    RevealProfile = HookMicroLifeProfile.WarmPortal,
                    PayoffProfile = HookMicroLifeProfile.WarmPortal,
                    PersistentAmount = 0.56,
                    RevealAmount = 0.70,
                    PayoffAmount = 0.84,
                    PersistentParticleAmount = 0.18,
                    PersistentLightPulseAmount = 0.24,
                    PersistentShadowBreathAmount = 0.08,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = image3Heuristics.BrightHotspotX,
                    SecondaryAnchorY = image3Heuristics.BrightHotspotY,
                    SecondaryRadius = 0.16,
                    TransitionSoftness = 0.78,
                    TargetPresenceBias = 0.32,
                    SourceDriftAmount = 0.04,
                    DestinationDriftAmount = 0.10,
                    Why = "Warm inner light scenes should leak destination presence before the reveal fully resolves."
                };
                break;

            // Reached only when the winner was reset to Unknown; every amount is zero and every
            // micro-life profile is None, so only the anchors carry data. TransitionSoftness,
            // TargetPresenceBias and the drift amounts are not set here and keep whatever the
            // profile type gives them by default.
            default:
                profile = new HookSequenceAtmosphereProfile
                {
                    SceneFamily = HookSceneFamily.Unknown,
                    PersistentProfile = HookMicroLifeProfile.None,
                    RevealProfile = HookMicroLifeProfile.None,
                    PayoffProfile = HookMicroLifeProfile.None,
                    PersistentAmount = 0,
                    RevealAmount = 0,
                    PayoffAmount = 0,
                    PersistentParticleAmount = 0,
                    PersistentLightPulseAmount = 0,
                    PersistentShadowBreathAmount = 0,
                    PrimaryAnchorX = primaryAnchor.X,
                    PrimaryAnchorY = primaryAnchor.Y,
                    PrimaryRadius = primaryAnchor.Radius,
                    SecondaryAnchorX = secondaryAnchor.X,
                    SecondaryAnchorY = secondaryAnchor.Y,
                    SecondaryRadius = secondaryAnchor.Radius,
                    Why = "Fallback profile. No family confidently won."
                };
                break;
        }

        // Must follow the switch because its values are keyed on profile.SceneFamily; Unknown
        // receives the default-branch values.
        ApplyContinuityDefaults(profile);
        return profile;
    }

    /// <summary>
    /// Reduces each of the three clusters to one averaged heuristic set, in the order beginning,
    /// destination, climax.
    /// </summary>
    private (HookSceneHeuristicSet Image1, HookSceneHeuristicSet Image2, HookSceneHeuristicSet Image3) ResolveClusterHeuristics(HookEngineContext context)
    {
        var (beginning, destination, climax) = ResolveSequenceClusterPaths(context);

        return (
            AnalyzeCluster(beginning),
            AnalyzeCluster(destination),
            AnalyzeCluster(climax));
    }

    /// <summary>
    /// Returns three non-null path lists for the beginning, destination and climax clusters; with
    /// few images the clusters may share paths.
    /// </summary>
    private (IReadOnlyList<string> Beginning, IReadOnlyList<string> Destination, IReadOnlyList<string> Climax) ResolveSequenceClusterPaths(HookEngineContext context)
    {
        var orderedPaths = ResolveOrderedClusterSourcePaths(context);

        // With no ordered paths, clusters are built from the context's three representative media
        // units and its three image path properties.
        if (orderedPaths.Count == 0)
        {
            // A null context yields three null units, so every candidate below is null and all
            // three clusters come back empty.
            var (image1Unit, image2Unit, image3Unit) = context?.GetRepresentativeStoryMediaUnits()
                ?? (null, null, null);
            // Each later cluster lists its own candidates first and then earlier ones, so a
            // missing destination or climax image is replaced by an earlier one; when several are
            // present, AnalyzeCluster averages all of them. Example: with only Image1Path set, all
            // three clusters hold that single path.
            return (
                FilterCluster(image1Unit?.ResolveVisualAnchorPath(), context?.Image1Path),
                FilterCluster(image2Unit?.ResolveVisualAnchorPath(), image1Unit?.ResolveVisualAnchorPath(), context?.Image2Path, context?.Image1Path),
                FilterCluster(image3Unit?.ResolveVisualAnchorPath(), image2Unit?.ResolveVisualAnchorPath(), image1Unit?.ResolveVisualAnchorPath(), context?.Image3Path, context?.Image2Path, context?.Image1Path));
        }

        // One to three paths: each cluster gets one path, the first for beginning, the last for
        // climax and the rounded midpoint for destination. With 2 paths the midpoint index is 1,
        // so destination equals the climax path; with 1 path all three are the same.
        if (orderedPaths.Count <= 3)
        {
            return (
                new List<string> { orderedPaths[0] },
                new List<string> { orderedPaths[Math.Min(orderedPaths.Count - 1, ResolveRepresentativeNodeIndex(orderedPaths.Count, 0.5))] },
                new List<string> { orderedPaths[orderedPaths.Count - 1] });
        }

        // Above three paths, cluster size is ceil(n/3). Example n = 10: size 4, climaxStart 6,
        // destinationCount 2, giving clusters [0..3], [4, 5] and [6..9].
        var clusterSize = Math.Max(1, (int)Math.Ceiling(orderedPaths.Count / 3.0));
        // climaxStart is never below clusterSize, so the climax cannot begin inside the beginning
        // cluster; otherwise it holds the last clusterSize paths.
        var climaxStart = Math.Max(clusterSize, orderedPaths.Count - clusterSize);
        // destinationCount is at least 1, so for n = 4 (size 2, climaxStart 2) destination is path
        // 2, which is also the first path of the climax cluster [2, 3].
        var destinationCount = Math.Max(1, climaxStart - clusterSize);

        // Destination starts right after the beginning cluster; climax runs from climaxStart to
        // the end.
        return (
            orderedPaths.Take(clusterSize).ToList(),
            orderedPaths.Skip(clusterSize).Take(destinationCount).ToList(),
            orderedPaths.Skip(climaxStart).ToList());
    }

    /// <summary>
    /// Returns an empty list for a null context, which makes the caller use the representative-unit
    /// fallback.
    /// </summary>
    private static List<string> ResolveOrderedClusterSourcePaths(HookEngineContext context)
    {
        if (context == null)
            return new List<string>();

        // Each story unit contributes its visual anchor path; blank paths are dropped and
        // case-insensitive duplicates removed, keeping the first occurrence and the unit order.
        var storyUnitPaths = context.GetOrderedStoryMediaUnits()
            .Select(x => x?.ResolveVisualAnchorPath())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (storyUnitPaths.Count > 0)
            return storyUnitPaths;

        // Used only when no unit yields a path; these image paths are returned as the context
        // gives them, and AnalyzeCluster later skips blank ones.
        return context.GetOrderedStoryImagePaths().ToList();
    }

    /// <summary>
    /// Hotspot position is a weighted average over the analyzed paths; every other score is a plain
    /// mean.
    /// </summary>
    private HookSceneHeuristicSet AnalyzeCluster(IReadOnlyList<string> paths)
    {
        // A null or empty cluster returns a default set, so Build's formulas see that type's
        // default values.
        if (paths == null || paths.Count == 0)
            return new HookSceneHeuristicSet();

        // Blank paths are skipped and null analyzer results dropped, so a cluster where no path
        // yields a result also falls back to a default set.
        var samples = paths
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => _heuristics.Analyze(x))
            .Where(x => x != null)
            .ToList();

        if (samples.Count == 0)
            return new HookSceneHeuristicSet();

        // This is a total weight, not an average: each sample weighs its hotspot score floored at
        // 0.05, so dim images still count a little and the sum is positive for any non-empty
        // sample list. Example: X 0.2 at score 0.9 and X 0.8 at score 0 give (0.18 + 0.04) / 0.95
        // ≈ 0.23.
        var averageWeight = samples.Sum(x => Math.Max(0.05, x.BrightHotspotScore));
        if (averageWeight <= 0)
            averageWeight = samples.Count;

        // All scores, Confidence included, are unweighted means, so one strong image among weak
        // ones is diluted in proportion to the cluster size.
        return new HookSceneHeuristicSet
        {
            BrightHotspotX = samples.Sum(x => x.BrightHotspotX * Math.Max(0.05, x.BrightHotspotScore)) / averageWeight,
            BrightHotspotY = samples.Sum(x => x.BrightHotspotY * Math.Max(0.05, x.BrightHotspotScore)) / averageWeight,
            BrightHotspotScore = samples.Average(x => x.BrightHotspotScore),
            SmallHighlightCountScore = samples.Average(x => x.SmallHighlightCountScore),
            CenterVerticalPortalScore = samples.Average(x => x.CenterVerticalPortalScore),
            LowerDriftScore = samples.Average(x => x.LowerDriftScore),
            EdgeDarknessScore = samples.Average(x => x.EdgeDarknessScore),
            EnclosureScore = samples.Average(x => x.EnclosureScore),
            ControlPanelScore = samples.Average(x => x.ControlPanelScore),
            DominantLightSourceScore = samples.Average(x => x.DominantLightSourceScore),
            DoorFrameScore = samples.Average(x => x.DoorFrameScore),
            ContactEdgeScore = samples.Average(x => x.ContactEdgeScore),
            ReflectionBandScore = samples.Average(x => x.ReflectionBandScore),
            FaceLikeFocusScore = samples.Average(x => x.FaceLikeFocusScore),
            OffCenterInterestScore = samples.Average(x => x.OffCenterInterestScore),
            Confidence = samples.Average(x => x.Confidence)
        };
    }

    /// <summary>
    /// Keeps non-blank candidates in argument order and drops case-insensitive duplicates, so the
    /// first listed path of a cluster is the first one analyzed.
    /// </summary>
    private static List<string> FilterCluster(params string?[] candidates)
    {
        return candidates
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
    }

    /// <summary>
    /// Maps a position in [0, 1] to an index into a list of count items by rounding; a count of
    /// zero or one gives 0.
    /// </summary>
    private static int ResolveRepresentativeNodeIndex(int count, double normalized)
    {
        if (count <= 1)
            return 0;

        // Out-of-range positions are clamped first, so -0.3 reads as 0 and 1.7 as 1.
        var safeNormalized = normalized < 0 ? 0 : normalized > 1 ? 1 : normalized;
        // Midpoints round away from zero: count 2 at 0.5 gives 0.5, rounded to 1, where
        // Math.Round's default round-to-even rule would give 0.
        var index = (int)Math.Round((count - 1) * safeNormalized, MidpointRounding.AwayFromZero);
        if (index < 0)
            return 0;
        if (index >= count)
            return count - 1;
        return index;
    }

    /// <summary>
    /// Sets carry-over, anchor inheritance and motion boost by family group on the finished
    /// profile, overwriting whatever those four properties held.
    /// </summary>
    private static void ApplyContinuityDefaults(HookSequenceAtmosphereProfile profile)
    {
        // A null profile is ignored instead of raising.
        if (profile == null)
            return;

        // The portal families get the strongest motion boost (0.22); StatueThreat, LivingPoster
        // and EyeThreat get the highest carry-over and inheritance with the smallest boost (0.12).
        switch (profile.SceneFamily)
        {
            case HookSceneFamily.OceanPortal:
            case HookSceneFamily.WarmPortal:
                profile.RevealCarryOverAmount = 0.82;
                profile.PayoffCarryOverAmount = 0.74;
                profile.AnchorInheritance = 0.84;
                profile.TransitionMotionBoost = 0.22;
                break;

            case HookSceneFamily.ForbiddenChamber:
            case HookSceneFamily.CorridorLeak:
                profile.RevealCarryOverAmount = 0.78;
                profile.PayoffCarryOverAmount = 0.68;
                profile.AnchorInheritance = 0.80;
                profile.TransitionMotionBoost = 0.18;
                break;

            case HookSceneFamily.StatueThreat:
            case HookSceneFamily.LivingPoster:
            case HookSceneFamily.EyeThreat:
                profile.RevealCarryOverAmount = 0.86;
                profile.PayoffCarryOverAmount = 0.78;
                profile.AnchorInheritance = 0.90;
                profile.TransitionMotionBoost = 0.12;
                break;

            case HookSceneFamily.ElevatorControl:
            case HookSceneFamily.RelicGlow:
                profile.RevealCarryOverAmount = 0.72;
                profile.PayoffCarryOverAmount = 0.64;
                profile.AnchorInheritance = 0.76;
                profile.TransitionMotionBoost = 0.16;
                break;

            // Unknown lands here and receives the lowest carry-over and inheritance values of all
            // groups.
            default:
                profile.RevealCarryOverAmount = 0.70;
                profile.PayoffCarryOverAmount = 0.60;
                profile.AnchorInheritance = 0.74;
                profile.TransitionMotionBoost = 0.14;
                break;
        }
    }

    /// <summary>
    /// Adds every contribution to baseScore and clamps the sum to [0, 1]. Example: 0.92 + 0.35 +
    /// 0.18 = 1.45 clamps to 1.0, which is how two keyword-matched families can tie.
    /// </summary>
    private static double Score(string text, double baseScore, params double[] contributions)
    {
        var score = baseScore;
        foreach (var item in contributions)
            score += item;
        return Math.Max(0.0, Math.Min(1.0, score));
    }

    /// <summary>
    /// True when any word occurs as a substring, compared ordinally and case-insensitively; matches
    /// are not limited to whole words, and multi-word keys such as "warm light" need that exact
    /// spacing in the text.
    /// </summary>
    private static bool Has(string text, params string[] words)
    {
        return words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
    }
}
