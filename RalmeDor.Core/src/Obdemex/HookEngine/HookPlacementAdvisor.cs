/*
 * Builds a HookPlacementContract that places a motion anchor, two reveal anchors and an accent
 * anchor across a three-image hook sequence. Build picks the hook, escalation and payoff segments
 * and resolves one representative image path per slot. It then runs the scene heuristics and focus
 * classifier and maps the focus mode to a base anchor. Each anchor is resolved through the visual
 * anchor advisor, blended from a source image toward a target image, constrained for threshold,
 * light or face focus, and finally biased by hook type. That order matters, because each later
 * step overwrites positions and radii set earlier. The suggested timings depend only on the hook
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookPlacementAdvisor
{
    /// <summary>
    /// These helpers are created once per advisor and reused by every Build call.
    /// </summary>
    private readonly HookVisualAnchorAdvisor _anchorAdvisor = new();
    private readonly HookSceneHeuristicsAnalyzer _heuristics = new();
    private readonly HookSceneFocusClassifier _focusClassifier = new();

    public HookPlacementContract Build(
        HookEngineContext context,
        HookImageDescriptor image1,
        HookImageDescriptor image2,
        HookImageDescriptor image3,
        IReadOnlyList<HookNarrativeSegment> segments,
        HookType hookType)
    {
        // The hook is the first Hook-role segment, or else the first segment. Escalation falls
        // back to the hook. Payoff is the last Payoff-role segment, then escalation, then the
        // hook. With an empty list all three are null, and the anchors below default to Crack and
        // Light.
        var hook = segments.FirstOrDefault(x => x.ShotRole == HookShotRole.Hook) ?? segments.FirstOrDefault();
        var escalation = segments.FirstOrDefault(x => x.ShotRole == HookShotRole.Escalation) ?? hook;
        var payoff = segments.LastOrDefault(x => x.ShotRole == HookShotRole.Payoff) ?? escalation ?? hook;

        var (path1, path2, path3) = ResolveRepresentativePaths(context);
        var heuristics1 = _heuristics.Analyze(path1);
        var heuristics2 = _heuristics.Analyze(path2);
        var heuristics3 = _heuristics.Analyze(path3);
        // Null context strings become empty, so the classifier always receives non-null text.
        var narrative = new HookNarrativeDescriptor
        {
            HookLineText = context.HookLineText ?? string.Empty,
            FullStoryText = context.FullStoryText ?? string.Empty
        };
        var focus = _focusClassifier.Classify(narrative, image1, image2, image3, heuristics1, heuristics2, heuristics3);
        // Modes without a mapping fall back to the hook segment's preferred anchor, or to Subject
        // when there is no hook.
        var baseAnchor = focus.FocusMode switch
        {
            HookSceneFocusMode.LightDriven => HookAnchorSemantic.Light,
            HookSceneFocusMode.ThresholdDriven => HookAnchorSemantic.Door,
            HookSceneFocusMode.FaceDriven => HookAnchorSemantic.Face,
            HookSceneFocusMode.ContactDriven => HookAnchorSemantic.Crack,
            HookSceneFocusMode.ReflectionDriven => HookAnchorSemantic.Reflection,
            HookSceneFocusMode.DepthDriven => HookAnchorSemantic.Portal,
            _ => hook?.PreferredAnchor ?? HookAnchorSemantic.Subject
        };

        var motion = ResolveSmartAnchor(path1, image1, baseAnchor);
        var reveal12Source = ResolveSmartAnchor(path1, image1, escalation?.PreferredAnchor ?? HookAnchorSemantic.Crack);
        // Exists is read directly, so image2 and image3 must be non-null. A missing image falls
        // back to the previous image and path.
        var reveal12Target = ResolveSmartAnchor(path2 ?? path1, image2.Exists ? image2 : image1, escalation?.PreferredAnchor ?? HookAnchorSemantic.Crack);
        var reveal23Source = ResolveSmartAnchor(path2 ?? path1, image2.Exists ? image2 : image1, payoff?.PreferredAnchor ?? HookAnchorSemantic.Light);
        var reveal23Target = ResolveSmartAnchor(path3 ?? path2 ?? path1, image3.Exists ? image3 : (image2.Exists ? image2 : image1), payoff?.PreferredAnchor ?? HookAnchorSemantic.Light);
        // Each reveal starts on the anchor in the earlier image and leans toward its counterpart
        // in the next image, by a weight that depends on the hook type.
        var reveal12 = BlendSourceTargetRevealAnchor(hookType, reveal12Source, reveal12Target);
        var reveal23 = BlendSourceTargetRevealAnchor(hookType, reveal23Source, reveal23Target);
        // The accent sits 22% of the way from the 2-to-3 target toward the 1-to-2 target and keeps
        // the 2-to-3 semantic.
        var accent = BlendAnchors(reveal23Target, reveal12Target, 0.22, reveal23Target.Semantic);
        // Threshold and light scenes pull each anchor toward the anchor before it and shrink its
        // radius. Face scenes only confine position and size.
        if (focus.FocusMode is HookSceneFocusMode.ThresholdDriven or HookSceneFocusMode.LightDriven)
        {
            reveal12 = EnforceThresholdDiscipline(reveal12, motion);
            reveal23 = EnforceThresholdDiscipline(reveal23, reveal12Target);
            accent = EnforceThresholdDiscipline(accent, reveal23Target);
        }
        else if (focus.FocusMode == HookSceneFocusMode.FaceDriven)
        {
            reveal12 = EnforceFaceDiscipline(reveal12);
            reveal23 = EnforceFaceDiscipline(reveal23);
        }

        // BiasRevealAnchor runs after the discipline step. For DepthSlip, an anchor whose semantic
        // is not door, portal, light or crack therefore gets radius 0.22, above the 0.14
        // discipline cap.
        var contract = new HookPlacementContract
        {
            MotionAnchor = motion,
            RevealAnchor12 = BiasRevealAnchor(hookType, reveal12, motion),
            RevealAnchor23 = BiasRevealAnchor(hookType, reveal23, reveal12Source),
            AccentAnchor = accent,
            SuggestedTransition12DurationSeconds = hookType == HookType.HiddenReveal ? 1.68 : 1.48,
            SuggestedTransition23DurationSeconds = hookType == HookType.DepthSlip ? 1.82 : 1.6,
            SuggestedRevealFadeSeconds = hookType == HookType.UncannyFocus ? 0.50 : 0.58,
            SuggestedTransitionFadeSeconds = 0.36
        };

        // The summary is human-readable, with each anchor formatted to two decimals.
        contract.PlacementSummary = $"Focus={focus.FocusMode} | SequenceMotion {Format(contract.MotionAnchor)} | SequenceRevealAB {Format(contract.RevealAnchor12)} | SequenceRevealBC {Format(contract.RevealAnchor23)}";
        return contract;
    }

    /// <summary>
    /// Paths come from three sources in order: the representative story media units, then the
    /// ordered story image list, then the context's fixed image paths.
    /// </summary>
    private static (string? Path1, string? Path2, string? Path3) ResolveRepresentativePaths(HookEngineContext context)
    {
        if (context is null)
        {
            return (null, null, null);
        }

        var (first, middle, last) = context.GetRepresentativeStoryMediaUnits();
        var storyPath1 = first?.ResolveVisualAnchorPath();
        var storyPath2 = middle?.ResolveVisualAnchorPath();
        var storyPath3 = last?.ResolveVisualAnchorPath();
        if (!string.IsNullOrWhiteSpace(storyPath1) || !string.IsNullOrWhiteSpace(storyPath2) || !string.IsNullOrWhiteSpace(storyPath3))
        {
            // The fallback applies only when a path is null. A whitespace path is kept, and slot 1
            // stays null when only later units resolve.
            return (
                storyPath1,
                storyPath2 ?? storyPath1,
                storyPath3 ?? storyPath2 ?? storyPath1);
        }

        var orderedPaths = context.GetOrderedStoryImagePaths();
        if (orderedPaths.Count == 0)
        {
            return (context.Image1Path, context.Image2Path, context.Image3Path);
        }

        var firstPath = orderedPaths[0];
        var lastPath = orderedPaths[^1];
        // With 4 paths, 3 * 0.5 = 1.5 rounds away from zero to index 2. With 2 paths the index
        // rounds to 1, so the middle equals the last.
        var middleIndex = orderedPaths.Count <= 1
            ? 0
            : (int)Math.Round((orderedPaths.Count - 1) * 0.5, MidpointRounding.AwayFromZero);
        var middlePath = orderedPaths[middleIndex];
        return (firstPath, middlePath, lastPath);
    }

    /// <summary>
    /// Starts from the advisor's anchor for the requested semantic. It then pulls toward a
    /// confident light, door or crack anchor in the same image.
    /// </summary>
    private HookVisualAnchor ResolveSmartAnchor(string? path, HookImageDescriptor descriptor, HookAnchorSemantic requested)
    {
        var anchor = _anchorAdvisor.ResolvePrimaryAnchor(path, descriptor, requested);
        if (requested is HookAnchorSemantic.Door or HookAnchorSemantic.Portal or HookAnchorSemantic.Crack)
        {
            var light = _anchorAdvisor.ResolvePrimaryAnchor(path, descriptor, HookAnchorSemantic.Light);
            if (light.Confidence > 0.50)
            {
                // Crack moves 34% toward light and door or portal move 52%. The requested semantic
                // replaces Unknown.
                anchor = BlendAnchors(anchor, light, requested == HookAnchorSemantic.Crack ? 0.34 : 0.52, anchor.Semantic == HookAnchorSemantic.Unknown ? requested : anchor.Semantic);
                // The radius grows to at least 82% of the light radius but is capped at 0.16. For
                // example, 0.10 with light 0.18 gives 0.1476. The cap also trims a radius that was
                // already larger.
                anchor.Radius = Math.Min(Math.Max(anchor.Radius, light.Radius * 0.82), 0.16);
            }
        }

        // Door is blended first and crack second. Crack's 18% pull therefore starts from the
        // already shifted point.
        if (requested == HookAnchorSemantic.Light)
        {
            var door = _anchorAdvisor.ResolvePrimaryAnchor(path, descriptor, HookAnchorSemantic.Door);
            if (door.Confidence > 0.45)
            {
                anchor = BlendAnchors(anchor, door, 0.42, HookAnchorSemantic.Light);
                anchor.Radius = Math.Min(Math.Max(anchor.Radius, door.Radius * 0.80), 0.16);
            }

            var crack = _anchorAdvisor.ResolvePrimaryAnchor(path, descriptor, HookAnchorSemantic.Crack);
            if (crack.Confidence > 0.42)
            {
                anchor = BlendAnchors(anchor, crack, 0.18, HookAnchorSemantic.Light);
                anchor.Radius = Math.Min(Math.Max(anchor.Radius, crack.Radius * 0.84), 0.16);
            }
        }

        // Water only moves 16% toward a very confident door. The radius follows BlendAnchors and
        // is not capped here.
        if (requested == HookAnchorSemantic.Water)
        {
            var door = _anchorAdvisor.ResolvePrimaryAnchor(path, descriptor, HookAnchorSemantic.Door);
            if (door.Confidence > 0.58)
            {
                anchor = BlendAnchors(anchor, door, 0.16, HookAnchorSemantic.Water);
            }
        }

        return anchor;
    }

    private static HookVisualAnchor BiasRevealAnchor(HookType type, HookVisualAnchor primary, HookVisualAnchor fallback)
    {
        // These semantics keep their type and are only kept away from the frame edges, with a
        // radius between 0.10 and 0.14, or 0.16 for HiddenReveal.
        if (primary.Semantic is HookAnchorSemantic.Door or HookAnchorSemantic.Portal or HookAnchorSemantic.Light or HookAnchorSemantic.Crack)
        {
            primary.X = Math.Max(0.10, Math.Min(0.90, primary.X));
            primary.Y = Math.Max(0.12, Math.Min(0.84, primary.Y));
            primary.Radius = Math.Max(0.10, Math.Min(type == HookType.HiddenReveal ? 0.16 : 0.14, primary.Radius));
            return primary;
        }

        if (type == HookType.DepthSlip)
        {
            primary.Radius = Math.Max(primary.Radius, 0.22);
            // Moves Y by 0.02 but caps it at 0.72. A Y above 0.70 therefore ends at 0.72, which
            // moves an anchor above 0.72 upward.
            primary.Y = Math.Min(0.72, primary.Y + 0.02);
            return primary;
        }

        if (type == HookType.UncannyFocus)
        {
            primary.Radius = Math.Max(0.15, Math.Min(0.19, primary.Radius));
            return primary;
        }

        // A Subject anchor becomes a Crack placed 30% toward the fallback. For example, X 0.50
        // with fallback 0.80 gives 0.59.
        if (type == HookType.HiddenReveal && primary.Semantic == HookAnchorSemantic.Subject)
        {
            primary.Semantic = HookAnchorSemantic.Crack;
            primary.X = (primary.X * 0.7) + (fallback.X * 0.3);
            primary.Y = (primary.Y * 0.7) + (fallback.Y * 0.3);
            primary.Radius = 0.16;
        }

        return primary;
    }

    /// <summary>
    /// The weight is the share taken from the target. For DepthSlip, source X 0.2 and target X 0.8
    /// give 0.2 * 0.66 + 0.8 * 0.34 = 0.404.
    /// </summary>
    private static HookVisualAnchor BlendSourceTargetRevealAnchor(HookType type, HookVisualAnchor source, HookVisualAnchor target)
    {
        var weight = type switch
        {
            HookType.HiddenReveal => 0.24,
            HookType.UncannyFocus => 0.18,
            HookType.DepthSlip => 0.34,
            HookType.ReflectionLeak => 0.28,
            _ => 0.26
        };

        var semantic = source.Semantic;
        // The source semantic wins unless it is Subject or Unknown and the target names something
        // specific.
        if (semantic == HookAnchorSemantic.Subject || semantic == HookAnchorSemantic.Unknown)
        {
            if (target.Semantic is not (HookAnchorSemantic.Unknown or HookAnchorSemantic.Subject))
            {
                semantic = target.Semantic;
            }
        }

        // Radius and confidence keep the larger of the source and the discounted target, so
        // blending never shrinks the source's values.
        return new HookVisualAnchor
        {
            Semantic = semantic,
            X = (source.X * (1 - weight)) + (target.X * weight),
            Y = (source.Y * (1 - weight)) + (target.Y * weight),
            Radius = Math.Max(source.Radius, target.Radius * 0.78),
            Confidence = Math.Max(source.Confidence, target.Confidence * 0.94)
        };
    }

    /// <summary>
    /// The weight is clamped to 0..1. The result's confidence is the larger of the two inputs, and
    /// its radius is at least 88% of b's.
    /// </summary>
    private static HookVisualAnchor BlendAnchors(HookVisualAnchor a, HookVisualAnchor b, double weightToB, HookAnchorSemantic semantic)
    {
        weightToB = Math.Max(0, Math.Min(1, weightToB));
        return new HookVisualAnchor
        {
            Semantic = semantic,
            X = (a.X * (1 - weightToB)) + (b.X * weightToB),
            Y = (a.Y * (1 - weightToB)) + (b.Y * weightToB),
            Radius = Math.Max(a.Radius, b.Radius * 0.88),
            Confidence = Math.Max(a.Confidence, b.Confidence)
        };
    }

    /// <summary>
    /// Generic semantics take the fallback's semantic. X moves 28% and Y 22% toward the fallback,
    /// within edge margins, and the radius is held between 0.08 and 0.14.
    /// </summary>
    private static HookVisualAnchor EnforceThresholdDiscipline(HookVisualAnchor anchor, HookVisualAnchor fallback)
    {
        anchor.Semantic = anchor.Semantic == HookAnchorSemantic.Subject || anchor.Semantic == HookAnchorSemantic.Unknown
            ? fallback.Semantic
            : anchor.Semantic;
        anchor.X = Clamp(Lerp(anchor.X, fallback.X, 0.28), 0.12, 0.88);
        anchor.Y = Clamp(Lerp(anchor.Y, fallback.Y, 0.22), 0.14, 0.82);
        anchor.Radius = Clamp(Math.Min(anchor.Radius, 0.14), 0.08, 0.14);
        return anchor;
    }

    /// <summary>
    /// Confines the anchor to a central band, X 0.24 to 0.76 and Y 0.14 to 0.56, with a radius
    /// between 0.10 and 0.18.
    /// </summary>
    private static HookVisualAnchor EnforceFaceDiscipline(HookVisualAnchor anchor)
    {
        anchor.X = Clamp(anchor.X, 0.24, 0.76);
        anchor.Y = Clamp(anchor.Y, 0.14, 0.56);
        anchor.Radius = Clamp(anchor.Radius, 0.10, 0.18);
        return anchor;
    }

    /// <summary>
    /// t is clamped, so the result always lies between a and b.
    /// </summary>
    private static double Lerp(double a, double b, double t)
    {
        return a + ((b - a) * Clamp(t, 0, 1));
    }

    private static double Clamp(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(max, value));
    }

    /// <summary>
    /// The output looks like "Light@(0.42,0.31) r=0.14", used in PlacementSummary.
    /// </summary>
    private static string Format(HookVisualAnchor anchor)
    {
        return $"{anchor.Semantic}@({anchor.X:0.00},{anchor.Y:0.00}) r={anchor.Radius:0.00}";
    }
}
