using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static partial class SceneDirectorPlanOverlayService
{
    /// <summary>
    /// Stamps the user-authority proof on an injected segment and, for a local visual, hands its
    /// layers to the structure carrier under its window, so the carrier renders them too.
    /// </summary>
    private static void PrepareInjectedSegment(
        VideoStoryEffectPlan plan,
        SceneDirectorEventBase sourceEvent,
        VideoStoryEffectSegment injected,
        bool renderPlan)
    {
        // Any null argument makes this a no-op.
        if (plan == null || sourceEvent is null || injected == null)
        {
            return;
        }

        // Missing maps are created case-insensitive before stamping, so the authority stamp is
        // always written.
        injected.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        injected.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        StampSceneDirectorUserAuthorityStringMetadata(injected.StringMetadata, sourceEvent);
        StampSceneDirectorUserAuthorityNumericParams(injected.EffectParams, sourceEvent, SceneDirectorOwnershipRules.GetTarget(sourceEvent));

        // Transitions and segments that are not local visuals get only the authority stamp and no
        // carrier hand-off.
        if (IsTransitionSegment(injected) || !IsSceneDirectorLocalVisual(injected))
        {
            return;
        }

        VideoStoryEffectSegment? carrier = FindCarrierSegment(
            plan,
            injected.StartSeconds,
            injected.EndSeconds,
            renderPlan,
            injected.PrimaryPhaseKey,
            injected.SecondaryPhaseKey,
            allowStableNodeCarrierMatch: true);
        // The carrier must be a different segment from the injected one, and structure-only.
        if (carrier != null && !ReferenceEquals(carrier, injected) && IsStructureOnlyCarrier(carrier))
        {
            AttachSceneDirectorVisualLayersToCarrier(sourceEvent, injected, carrier);
        }
    }

    /// <summary>
    /// Copies the injected segment's visual layers onto the carrier, re-timed from the injected
    /// window to the carrier's window; layers that fall outside the carrier are left out.
    /// </summary>
    private static void AttachSceneDirectorVisualLayersToCarrier(
        SceneDirectorEventBase sourceEvent,
        VideoStoryEffectSegment injected,
        VideoStoryEffectSegment carrier)
    {
        if (sourceEvent is null || injected == null || carrier == null)
        {
            return;
        }

        carrier.EffectLayers ??= new List<VideoStoryEffectLayer>();
        // A zero-length carrier is floored at 0.0001 s so the offsets below never divide by zero.
        double carrierDuration = Math.Max(0.0001d, carrier.EndSeconds - carrier.StartSeconds);
        double injectedDuration = Math.Max(0d, injected.EndSeconds - injected.StartSeconds);
        // New layers run after every existing one. Null layers count as order 0.
        int nextOrder = carrier.EffectLayers.Count == 0 ? 0 : carrier.EffectLayers.Max(x => x?.ExecutionOrder ?? 0) + 1;
        int attached = 0;

        foreach (VideoStoryEffectLayer clone in StripToSceneDirectorVisualLayers(injected))
        {
            // Example: an injected window of 4 s to 6 s with a layer at 0.5 to 1.0 spans 5 s to 6
            // s. On a carrier from 2 s to 8 s that becomes 0.5 to 0.667.
            double start = injected.StartSeconds + injectedDuration * Clamp01(clone.StartOffsetNormalized);
            double end = injected.StartSeconds + injectedDuration * Clamp01(clone.EndOffsetNormalized);
            double startOffset = Clamp01((start - carrier.StartSeconds) / carrierDuration);
            double endOffset = Clamp01((end - carrier.StartSeconds) / carrierDuration);
            // Layers clamped to zero or negative length, for example ones lying fully outside the
            // carrier, are skipped.
            if (endOffset <= startOffset)
            {
                continue;
            }

            CopySceneDirectorLayerStringMetadata(clone, injected, sourceEvent);
            clone.StartOffsetNormalized = startOffset;
            clone.EndOffsetNormalized = endOffset;
            clone.ExecutionOrder = nextOrder++;
            clone.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            clone.EffectParams["sceneDirectorVisualOwner"] = 1d;
            carrier.EffectLayers.Add(clone);
            attached++;
        }

        // The carrier flags are written only when at least one layer was attached.
        if (attached == 0)
        {
            return;
        }

        carrier.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        carrier.EffectParams["sceneDirectorStructureCarrierHasVisualLayers"] = 1d;
        // The count includes layers the carrier already had.
        carrier.EffectParams["sceneDirectorStructureCarrierLayerCount"] = carrier.EffectLayers.Count;
    }

    private static void StampSceneDirectorRenderStringMetadata(VideoStoryEffectSegment segment, SceneDirectorEventBase sceneEvent, string kind)
    {
        if (segment == null || sceneEvent is null)
        {
            return;
        }

        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Put(segment.StringMetadata, "SceneDirectorEventId", sceneEvent.EventId.ToString("D"));
        Put(segment.StringMetadata, "SceneDirectorRenderKind", kind);
        Put(segment.StringMetadata, "SceneDirectorEventSource", sceneEvent.Source.ToString());
        StampSceneDirectorUserAuthorityStringMetadata(segment.StringMetadata, sceneEvent);
    }

    /// <summary>
    /// Geometry keys the local shaders read. Without a target the effect covers the full frame.
    /// </summary>
    private static void ApplySceneDirectorLocalGeometryParams(Dictionary<string, double> values, SceneDirectorTargetBinding? target)
    {
        if (values == null)
        {
            return;
        }

        // Without a target, every geometry key describes the whole frame centred at (0.5, 0.5).
        if (target == null)
        {
            values["sceneDirectorFullFrame"] = 1d;
            values["centerX"] = 0.5d;
            values["centerY"] = 0.5d;
            values["radius"] = 1d;
            values["visibleRadius"] = 1d;
            values["searchRadius"] = 1d;
            values["targetWidth"] = 1d;
            values["targetHeight"] = 1d;
            values["sceneDirectorTargetCenterX"] = 0.5d;
            values["sceneDirectorTargetCenterY"] = 0.5d;
            values["sceneDirectorVisibleWidth"] = 1d;
            values["sceneDirectorVisibleHeight"] = 1d;
            values["sceneDirectorVisibleRadius"] = 1d;
            return;
        }

        double centerX = ClampNormalized(target.XNorm, 0.5d);
        double centerY = ClampNormalized(target.YNorm, 0.5d);
        // A radius target reads RadiusNorm. Other targets take half the larger side, so 0.4 by 0.2
        // gives 0.2.
        double radius = target.Kind == SceneDirectorTargetKind.Radius
            ? ClampNormalized(target.RadiusNorm, 0.18d)
            : Math.Max(ClampNormalized(target.WidthNorm, 0d), ClampNormalized(target.HeightNorm, 0d)) * 0.5d;
        // A width or height of zero or less falls back to the diameter of the radius.
        double width = target.WidthNorm > 0 ? ClampNormalized(target.WidthNorm, 0d) : radius * 2d;
        double height = target.HeightNorm > 0 ? ClampNormalized(target.HeightNorm, 0d) : radius * 2d;

        values["centerX"] = centerX;
        values["centerY"] = centerY;
        values["radius"] = radius;
        values["visibleRadius"] = radius;
        // The search radius defaults to the visible radius.
        values["searchRadius"] = target.SearchRadiusNorm > 0 ? ClampNormalized(target.SearchRadiusNorm, radius) : radius;
        values["targetWidth"] = width;
        values["targetHeight"] = height;
        values["sceneDirectorTargetCenterX"] = centerX;
        values["sceneDirectorTargetCenterY"] = centerY;
        values["sceneDirectorVisibleWidth"] = width;
        values["sceneDirectorVisibleHeight"] = height;
        values["sceneDirectorVisibleRadius"] = radius;
    }

    /// <summary>
    /// The drawn gesture as a direction: unit vector from its start to its end point, or from
    /// its angle when both points are the same.
    /// </summary>
    private static void ApplySceneDirectorTransitionGestureParams(Dictionary<string, double> values, SceneDirectorTransitionEvent transition)
    {
        var gesture = transition?.Gesture;
        if (values == null || gesture == null)
        {
            return;
        }

        double dx = gesture.EndXNorm - gesture.StartXNorm;
        double dy = gesture.EndYNorm - gesture.StartYNorm;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A gesture whose two points coincide falls back to its angle, so 90° gives about (0, 1).
        if (length < 0.0001d)
        {
            double radians = gesture.AngleDegrees * Math.PI / 180d;
            dx = Math.Cos(radians);
            dy = Math.Sin(radians);
            length = 1d;
        }

        // The direction is normalised but not clamped. A stroke of (0.3, 0.4) has length 0.5 and
        // gives (0.6, 0.8). Only the endpoints are clamped to 0 to 1.
        values["transitionDirectionX"] = dx / length;
        values["transitionDirectionY"] = dy / length;
        values["transitionGestureStartX"] = Clamp01(gesture.StartXNorm);
        values["transitionGestureStartY"] = Clamp01(gesture.StartYNorm);
        values["transitionGestureEndX"] = Clamp01(gesture.EndXNorm);
        values["transitionGestureEndY"] = Clamp01(gesture.EndYNorm);
    }

    /// <summary>
    /// A missing key or a null map reads as 0.
    /// </summary>
    private static double Read(Dictionary<string, double>? values, string key)
        => values != null && values.TryGetValue(key, out double value) ? value : 0d;

    private static void Put(Dictionary<string, string>? values, string key, string? value)
    {
        if (values == null)
        {
            return;
        }

        // A null value is stored as an empty string rather than removing the key.
        values[key] = value ?? string.Empty;
    }

    /// <summary>
    /// NaN maps to 0, and everything else is clamped to the range 0 to 1.
    /// </summary>
    private static double Clamp01(double value)
        => double.IsNaN(value) ? 0d : Math.Clamp(value, 0d, 1d);
}
