/*
 * Decides which target a selected micro-animation action should attach to, and where that target
 * sits. Bind goes through its sources in a fixed order. A locked hook authority comes first, then
 * the primary cue's target hint, then the action family's default target, then a detected visual
 * candidate, and last a fixed anchor table. TryBindDetectedCandidate turns a target kind into the
 * visual kinds it accepts. MapBack converts a detected kind back into a target kind, and
 * ResolveAnchor supplies fixed anchor and radius values whenever no detection is used. The class
 * keeps no state, so every call depends only on its arguments.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation.CueExtraction;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;

namespace RalmeDor.Core.Obdemex.MicroAnimation.Targeting;

public sealed class GmadTargetBinder
{
    public GmadTargetBinding Bind(
        VideoStoryCardData story,
        GmadExtractionResult extraction,
        GmadResolvedAction resolution,
        VisualTargetDetectionSnapshot? detection = null,
        GmadAuthorityDirective? authority = null)
    {
        // Only resolution is checked here. Detection and authority may be null, and every read of
        // them goes through null-conditional access.
        if (resolution is null)
            throw new ArgumentNullException(nameof(resolution));

        // Without a selected action, the result sets PrimaryTarget to Unknown and Confidence to
        // None, and passes on only the authority lock flag.
        if (!resolution.HasSelectedAction)
            return new GmadTargetBinding
            {
                PrimaryTarget = GmadTargetKind.Unknown,
                Confidence = GmadTargetConfidence.None,
                Reason = "No selected GMAD action exists, so no binding is produced.",
                HookAuthorityLocked = authority?.HookAuthorityLocked == true
            };

        var primary = resolution.PrimaryCue;
        // A missing primary cue gives Unknown; otherwise the cue's first hint is used.
        var preferredTarget = primary?.TargetHints.FirstOrDefault() ?? GmadTargetKind.Unknown;
        var usedFallback = false;

        // The authority path runs only when the lock is set and the authority names a primary
        // target. That target replaces the cue hint. Detection may still place the anchor, but the
        // reported target kind stays the authority's.
        if (authority?.HookAuthorityLocked == true && authority.HasPrimaryTarget)
        {
            preferredTarget = authority.PreferredPrimaryTarget;
            if (TryBindDetectedCandidate(preferredTarget, detection, out var lockedCandidate))
            {
                // Confidence is bucketed from the detector score. For example, 0.70 gives High,
                // 0.50 gives Medium and 0.30 gives Low. A heuristic candidate counts as a fallback
                // even when it was detected.
                return new GmadTargetBinding
                {
                    PrimaryTarget = preferredTarget,
                    SecondaryTarget = GmadTargetKind.Unknown,
                    AnchorX = lockedCandidate.CenterX,
                    AnchorY = lockedCandidate.CenterY,
                    Radius = lockedCandidate.Radius,
                    Confidence = lockedCandidate.Confidence >= 0.70 ? GmadTargetConfidence.High : lockedCandidate.Confidence >= 0.45 ? GmadTargetConfidence.Medium : GmadTargetConfidence.Low,
                    UsedFallback = lockedCandidate.IsHeuristic,
                    UsedVisualDetection = true,
                    DetectionSource = lockedCandidate.SourceProvider,
                    DetectionConfidence = lockedCandidate.Confidence,
                    Reason = $"Hook authority bound detected preferred target '{preferredTarget}' via {lockedCandidate.SourceProvider}.",
                    HookAuthorityLocked = true,
                    BoundByAuthority = true
                };
            }

            // If no matching candidate is found, the locked target keeps its table anchor at
            // Medium confidence and is marked as a fallback.
            var (lockedAnchorX, lockedAnchorY, lockedRadius) = ResolveAnchor(preferredTarget);
            return new GmadTargetBinding
            {
                PrimaryTarget = preferredTarget,
                SecondaryTarget = GmadTargetKind.Unknown,
                AnchorX = lockedAnchorX,
                AnchorY = lockedAnchorY,
                Radius = lockedRadius,
                Confidence = GmadTargetConfidence.Medium,
                UsedFallback = true,
                UsedVisualDetection = false,
                DetectionSource = detection?.BuildSummary() ?? string.Empty,
                DetectionConfidence = 0d,
                Reason = $"Hook authority preserved preferred target '{preferredTarget}' without allowing target reinterpretation.",
                HookAuthorityLocked = true,
                BoundByAuthority = true
            };
        }

        // When the cue gives no hint, the family's first default target is used, and the binding
        // is marked as a fallback.
        if (preferredTarget == GmadTargetKind.Unknown)
        {
            preferredTarget = GmadCueLexicon.GetDefaultTargets(resolution.PrimaryFamily).FirstOrDefault();
            usedFallback = true;
        }

        // Unlike the locked path, the reported primary target here is the detected candidate's
        // kind. That kind can differ from the one requested: a request for Eyes with only a Face
        // detected gives PrimaryTarget Face.
        if (TryBindDetectedCandidate(preferredTarget, detection, out var candidate))
        {
            var support = resolution.SupportCue;
            // On the detection path, the secondary target comes only from the support cue's hint.
            // No family default is applied here, unlike the final path below.
            var secondaryTarget = support?.TargetHints.FirstOrDefault() ?? GmadTargetKind.Unknown;
            return new GmadTargetBinding
            {
                PrimaryTarget = MapBack(candidate.Kind),
                SecondaryTarget = secondaryTarget,
                AnchorX = candidate.CenterX,
                AnchorY = candidate.CenterY,
                Radius = candidate.Radius,
                Confidence = candidate.Confidence >= 0.70
                    ? GmadTargetConfidence.High
                    : candidate.Confidence >= 0.45 ? GmadTargetConfidence.Medium : GmadTargetConfidence.Low,
                UsedFallback = candidate.IsHeuristic,
                UsedVisualDetection = true,
                DetectionSource = candidate.SourceProvider,
                DetectionConfidence = candidate.Confidence,
                Reason = $"Binding used detected candidate '{candidate.Kind}' via {candidate.SourceProvider}.",
                HookAuthorityLocked = authority?.HookAuthorityLocked == true
            };
        }

        // Still Unknown means neither the cue nor the family default supplied a target and nothing
        // was detected, so the binding falls back to EnvironmentSurface.
        if (preferredTarget == GmadTargetKind.Unknown)
        {
            preferredTarget = GmadTargetKind.EnvironmentSurface;
            usedFallback = true;
        }

        var (anchorX, anchorY, radius) = ResolveAnchor(preferredTarget);
        // A fallback always gives Low. Otherwise a primary cue with any hints gives High, and the
        // remaining case gives Medium.
        var confidence = usedFallback
            ? GmadTargetConfidence.Low
            : primary?.TargetHints.Count > 0 ? GmadTargetConfidence.High : GmadTargetConfidence.Medium;
        var victimClaim = resolution.SupportCue;
        var secondaryTargetValue = victimClaim?.TargetHints.FirstOrDefault() ?? GmadTargetKind.Unknown;
        // Only when the support cue gives no hint and a support family exists does the family's
        // first default target fill the secondary slot; None leaves it Unknown.
        if (secondaryTargetValue == GmadTargetKind.Unknown && resolution.SupportFamily != GmadActionFamily.None)
            secondaryTargetValue = GmadCueLexicon.GetDefaultTargets(resolution.SupportFamily).FirstOrDefault();

        // The detection summary appears both as DetectionSource and inside Reason, so BuildSummary
        // may run twice for one binding.
        return new GmadTargetBinding
        {
            PrimaryTarget = preferredTarget,
            SecondaryTarget = secondaryTargetValue,
            AnchorX = anchorX,
            AnchorY = anchorY,
            Radius = radius,
            Confidence = confidence,
            UsedFallback = usedFallback,
            UsedVisualDetection = false,
            DetectionSource = detection?.BuildSummary() ?? string.Empty,
            DetectionConfidence = 0d,
            Reason = usedFallback
                ? $"Binding used a family fallback target for '{resolution.PrimaryFamily}'. Detection summary: {detection?.BuildSummary() ?? "none"}"
                : $"Binding used explicit truth target hints for '{resolution.PrimaryFamily}'. Detection summary: {detection?.BuildSummary() ?? "none"}",
            HookAuthorityLocked = authority?.HookAuthorityLocked == true
        };
    }

    /// <summary>
    /// Looks for a detected candidate that fits the requested target, trying the accepted visual
    /// kinds in a fixed list order. It returns false when there is no snapshot or the snapshot
    /// holds no candidates. In that case candidate is left as null!, so callers may read it only
    /// after a true result.
    /// </summary>
    private static bool TryBindDetectedCandidate(GmadTargetKind preferredTarget, VisualTargetDetectionSnapshot? detection, out VisualTargetCandidate candidate)
    {
        candidate = null!;
        if (detection is null || detection.Candidates.Count == 0)
            return false;

        // Specific kinds also accept Face or EnvironmentSurface as a second choice. Head accepts
        // only Face. Every other kind, including Body, Hand and Unknown, searches only for
        // EnvironmentSurface.
        var lookup = preferredTarget switch
        {
            GmadTargetKind.Face or GmadTargetKind.Head => new[] { VisualTargetKind.Face },
            GmadTargetKind.Eyes => new[] { VisualTargetKind.Eyes, VisualTargetKind.Face },
            GmadTargetKind.Mouth => new[] { VisualTargetKind.Mouth, VisualTargetKind.Face },
            GmadTargetKind.Reflection => new[] { VisualTargetKind.Reflection, VisualTargetKind.EnvironmentSurface },
            GmadTargetKind.LightSource or GmadTargetKind.Fire or GmadTargetKind.ElectricOrMagic or GmadTargetKind.ScreenOrSymbol => new[] { VisualTargetKind.LightSource, VisualTargetKind.EnvironmentSurface },
            GmadTargetKind.DoorOrWindow => new[] { VisualTargetKind.DoorOrWindow, VisualTargetKind.EnvironmentSurface },
            GmadTargetKind.WaterSurface => new[] { VisualTargetKind.WaterSurface, VisualTargetKind.EnvironmentSurface },
            GmadTargetKind.CrackSurface or GmadTargetKind.HornsOrSpikes or GmadTargetKind.VeinsOrRoots => new[] { VisualTargetKind.CrackSurface, VisualTargetKind.EnvironmentSurface },
            _ => new[] { VisualTargetKind.EnvironmentSurface }
        };

        // Which candidate wins among the accepted kinds is decided by TryGetBest. A null result
        // means nothing matched.
        candidate = detection.TryGetBest(lookup);
        return candidate is not null;
    }

    /// <summary>
    /// Only nine visual kinds map to a named target, and any other kind becomes Unknown. Head, Hand
    /// and the other target kinds that have no visual counterpart are never produced here.
    /// </summary>
    private static GmadTargetKind MapBack(VisualTargetKind target) => target switch
    {
        VisualTargetKind.Face => GmadTargetKind.Face,
        VisualTargetKind.Eyes => GmadTargetKind.Eyes,
        VisualTargetKind.Mouth => GmadTargetKind.Mouth,
        VisualTargetKind.Reflection => GmadTargetKind.Reflection,
        VisualTargetKind.LightSource => GmadTargetKind.LightSource,
        VisualTargetKind.DoorOrWindow => GmadTargetKind.DoorOrWindow,
        VisualTargetKind.WaterSurface => GmadTargetKind.WaterSurface,
        VisualTargetKind.CrackSurface => GmadTargetKind.CrackSurface,
        VisualTargetKind.EnvironmentSurface => GmadTargetKind.EnvironmentSurface,
        _ => GmadTargetKind.Unknown
    };

    /// <summary>
    /// Gives each target kind a fixed anchor and radius, with every value between 0 and 1. X is
    /// 0.50 for most kinds; Hand sits at 0.63, Appendage at 0.62 and Creature at 0.52. Any kind not
    /// listed, including Unknown, gets (0.50, 0.50, 0.22). Hair, for example, resolves to (0.50,
    /// 0.22, 0.22).
    /// </summary>
    private static (double anchorX, double anchorY, double radius) ResolveAnchor(GmadTargetKind target)
    {
        return target switch
        {
            GmadTargetKind.Eyes => (0.50, 0.37, 0.14),
            GmadTargetKind.Mouth => (0.50, 0.57, 0.14),
            GmadTargetKind.Face => (0.50, 0.46, 0.19),
            GmadTargetKind.Head => (0.50, 0.34, 0.20),
            GmadTargetKind.Body => (0.50, 0.56, 0.30),
            GmadTargetKind.Hand => (0.63, 0.60, 0.18),
            GmadTargetKind.Hair => (0.50, 0.22, 0.22),
            GmadTargetKind.Cloth => (0.50, 0.70, 0.28),
            GmadTargetKind.Reflection => (0.50, 0.48, 0.30),
            GmadTargetKind.Creature => (0.52, 0.52, 0.28),
            GmadTargetKind.Appendage => (0.62, 0.52, 0.22),
            GmadTargetKind.Aura => (0.50, 0.50, 0.34),
            GmadTargetKind.LightSource => (0.50, 0.38, 0.24),
            GmadTargetKind.Fire => (0.50, 0.35, 0.30),
            GmadTargetKind.SmokeOrFog => (0.50, 0.58, 0.38),
            GmadTargetKind.ElectricOrMagic => (0.50, 0.44, 0.30),
            GmadTargetKind.DoorOrWindow => (0.50, 0.48, 0.36),
            GmadTargetKind.ScreenOrSymbol => (0.50, 0.46, 0.28),
            GmadTargetKind.WaterSurface => (0.50, 0.72, 0.38),
            GmadTargetKind.DustOrDebris => (0.50, 0.56, 0.40),
            GmadTargetKind.CrackSurface => (0.50, 0.50, 0.26),
            GmadTargetKind.HornsOrSpikes => (0.50, 0.18, 0.18),
            GmadTargetKind.VeinsOrRoots => (0.50, 0.52, 0.30),
            GmadTargetKind.EnvironmentSurface => (0.50, 0.50, 0.42),
            _ => (0.50, 0.50, 0.22)
        };
    }
}
