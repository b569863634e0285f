using System;

namespace RalmeDor.Core.Obdemex.HookEngine.Filmic;

/// <summary>
/// Places the target regions of one frame (subject, reveal, threshold, reflection, water, threat,
/// contrast hotspot, negative space, payoff) from its image measures and scene heuristics. A
/// region is added only when its evidence passes a floor.
/// </summary>
public sealed class VisualTargetExtractionService
{
    public VisualTargetMap Build(HookImageDescriptor descriptor, HookSceneHeuristicSet heuristics)
    {
        var map = new VisualTargetMap();
        if (descriptor is null || !descriptor.Exists)
            return map;

        heuristics ??= new HookSceneHeuristicSet();
        var subjectX = descriptor.SubjectX;
        var subjectY = descriptor.SubjectY;

        // The subject is always placed for a readable frame; its size grows with center energy.
        var subjectConfidence = Clamp01(Math.Max(descriptor.CenterEnergy, Math.Max(descriptor.FacePresenceProxy, heuristics.FaceLikeFocusScore)));
        var subjectSize = 0.22 + Clamp01(descriptor.CenterEnergy) * 0.16;
        map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.PrimarySubjectRegion, subjectX, subjectY, subjectSize, subjectSize * 1.2, Math.Max(0.2, subjectConfidence)));

        if (heuristics.BrightHotspotScore >= 0.25)
        {
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.ContrastHotspotRegion, heuristics.BrightHotspotX, heuristics.BrightHotspotY, 0.16, 0.16, heuristics.BrightHotspotScore));
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.RevealRegion, heuristics.BrightHotspotX, heuristics.BrightHotspotY, 0.24, 0.24, heuristics.BrightHotspotScore * 0.9));
        }
        else if (descriptor.LeakSurface >= 0.30)
        {
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.RevealRegion, subjectX, subjectY, 0.26, 0.26, descriptor.LeakSurface * 0.8));
        }

        var threshold = Math.Max(heuristics.DoorFrameScore, heuristics.CenterVerticalPortalScore);
        if (threshold >= 0.30)
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.DoorwayThresholdRegion, 0.5, 0.48, 0.24, 0.52, threshold));

        var reflection = Math.Max(descriptor.ReflectionOpportunity, heuristics.ReflectionBandScore);
        if (reflection >= 0.30)
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.ReflectionRegion, 1 - subjectX, subjectY, 0.26, 0.34, reflection));

        var water = Math.Max(heuristics.LowerDriftScore, heuristics.ReflectionBandScore * 0.8);
        if (water >= 0.35)
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.WaterSurfaceRegion, 0.5, 0.78, 0.9, 0.3, water));

        // Dark edges beside the subject are where a threat can hide; the threat goes on the side
        // with less energy.
        var darkness = Math.Max(descriptor.DarkEdgeCoverage, heuristics.EdgeDarknessScore);
        if (darkness >= 0.35)
        {
            var threatX = descriptor.LeftEnergy <= descriptor.RightEnergy ? 0.18 : 0.82;
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.ThreatRegion, threatX, 0.45, 0.24, 0.4, darkness * 0.85));
        }

        if (descriptor.LowDetailRegionRatio >= 0.25)
        {
            var spaceX = subjectX >= 0.5 ? 0.2 : 0.8;
            map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.SafeNegativeSpace, spaceX, 0.3, 0.3, 0.3, descriptor.LowDetailRegionRatio));
        }

        // The payoff lands on the strongest point of interest: the hotspot, else the subject.
        var payoffX = heuristics.BrightHotspotScore >= 0.25 ? heuristics.BrightHotspotX : subjectX;
        var payoffY = heuristics.BrightHotspotScore >= 0.25 ? heuristics.BrightHotspotY : subjectY;
        map.AddOrReplace(NormalizedRegion.Create(FilmicTargetRegionKind.PayoffRegion, payoffX, payoffY, 0.3, 0.3, Math.Max(subjectConfidence, heuristics.BrightHotspotScore) * 0.8));
        return map;
    }

    private static double Clamp01(double value) => double.IsFinite(value) ? Math.Max(0, Math.Min(1, value)) : 0;
}
