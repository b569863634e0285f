/*
 * Turns a segment built from an ambient Scene Director local event into a full-frame atmosphere
 * segment. Apply sets the role and override flags, then writes full-frame target and timing
 * parameters and text metadata. It then replaces any existing layers with one Build layer that
 * copies those values, and finally passes the event and segment to the ambient direct-stack
 * composer. Null inputs, and segments whose event is not ambient, are left untouched.
 */
using System.Globalization;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static class SceneDirectorAtmosphereRenderContract
{
    public static void Apply(VideoStoryEffectSegment segment, SceneDirectorLocalEffectEvent localEvent)
    {
        if (segment == null || localEvent == null || !SceneDirectorAmbientLayerRules.IsAmbientEvent(localEvent)) return;
        segment.Role = VideoStoryEffectRole.Reveal;
        segment.AllowClipOverride = false;
        segment.ProtectTransitionWindow = false;
        segment.ExecutorSummary = "SceneDirectorAtmosphereLayer";
        segment.TransitionPurposeSummary = localEvent.Label ?? "Scene atmosphere";
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        StampFullFrameParams(segment.EffectParams, segment.StartSeconds, segment.EndSeconds, localEvent.StackOrder);
        StampMetadata(segment.StringMetadata, localEvent, segment);
        // Earlier layers are discarded. The single layer is built after stamping, so it carries
        // the stamped params, the metadata and the current EffectId. Its dictionaries are copies,
        // so later edits to the segment's dictionaries do not reach it. A negative StackOrder
        // becomes execution order 0.
        segment.EffectLayers = new List<VideoStoryEffectLayer>
        {
            new VideoStoryEffectLayer
            {
                Role = StoryEffectFamilyRole.Build,
                EffectId = segment.EffectId,
                EffectParams = new Dictionary<string, double>(segment.EffectParams, StringComparer.OrdinalIgnoreCase),
                StringMetadata = new Dictionary<string, string>(segment.StringMetadata, StringComparer.OrdinalIgnoreCase),
                StartOffsetNormalized = 0,
                EndOffsetNormalized = 1,
                IntensityWeight = 1,
                ExecutionOrder = Math.Max(0, localEvent.StackOrder),
                AllowSuppression = false,
                IsSafetyLayer = false,
                Notes = "Scene Director full-frame atmosphere layer"
            }
        };
        // Runs last so that it sees the finished segment and its layer.
        SceneDirectorAmbientDirectStackComposer.TryApply(localEvent, segment);
    }

    /// <summary>
    /// The target rectangle is centred at 0.5, 0.5 with width, height and radius 1, and is written
    /// under both the generic and the scene-director keys. Start is clamped to zero and end to no
    /// less than start, so start 5 and end 4 store 5 for both.
    /// </summary>
    private static void StampFullFrameParams(Dictionary<string, double> p, double start, double end, int stackOrder)
    {
        p["sceneDirectorAmbientLayer"] = 1d;
        p["sceneDirectorFullFrame"] = 1d;
        p["sceneDirectorAvoidTargetChrome"] = 1d;
        p["sceneDirectorBakedAtmospherePreview"] = 1d;
        p["sceneDirectorStackCompositingRequired"] = 1d;
        p["shaderBlendMode"] = 6d;
        p["shaderLayerIntensityWeight"] = 1.04d;
        p["sceneDirectorSourceOffsetSeconds"] = Math.Max(0, start);
        p["sceneDirectorAtmosphereSegmentStartSec"] = Math.Max(0, start);
        p["sceneDirectorAtmosphereSegmentEndSec"] = Math.Max(start, end);
        p["sceneDirectorAtmosphereStackOrder"] = stackOrder;
        p["sceneDirectorVisualOwner"] = 1d;
        p["sceneDirectorApplied"] = 1d;
        p["sceneDirectorFinalStackRequired"] = 1d;
        p["sceneDirectorPreviewFinalSharedPlan"] = 1d;
        p["targetKind"] = 2d;
        p["sceneDirectorTargetKind"] = 2d;
        p["sceneDirectorTargetX"] = 0.5d;
        p["sceneDirectorTargetY"] = 0.5d;
        p["sceneDirectorTargetWidth"] = 1d;
        p["sceneDirectorTargetHeight"] = 1d;
        p["sceneDirectorTargetRadius"] = 1d;
        p["targetX"] = 0.5d;
        p["targetY"] = 0.5d;
        p["targetWidth"] = 1d;
        p["targetHeight"] = 1d;
        p["targetRadius"] = 1d;

    }

    /// <summary>
    /// The source offset text uses the raw segment start with three decimals in invariant culture,
    /// whereas the numeric parameter is clamped at zero.
    /// </summary>
    private static void StampMetadata(Dictionary<string, string> m, SceneDirectorLocalEffectEvent localEvent, VideoStoryEffectSegment segment)
    {
        m["SceneDirectorLayerMode"] = "Atmosphere";
        m["TimelineLane"] = "Atmosphere";
        m["StagePresentation"] = "FullField";
        m["SceneDirectorRenderRole"] = "FullFrameAtmosphere";
        m["SceneDirectorSegmentCacheRole"] = "AtmosphereSegment";
        m["SceneDirectorSourceOffsetSeconds"] = segment.StartSeconds.ToString("0.000", CultureInfo.InvariantCulture);
        m["SceneDirectorAtmosphereSegmentKey"] = BuildSegmentKey(localEvent, segment);
        m["SceneDirectorPreviewFinalSharedPlan"] = "true";
        m["SceneDirectorFinalStackRequired"] = "true";

    }

    /// <summary>
    /// Joins a version tag, the event id in 32-digit hex, the effect id (or "none"), the start and
    /// end with three decimals and the event's UpdatedAtUtc ticks with "|", giving for example
    /// "atmo-v1|&lt;id&gt;|&lt;effect&gt;|1.500|4.000|&lt;ticks&gt;". Editing the event or moving
    /// the segment therefore produces a new key.
    /// </summary>
    private static string BuildSegmentKey(SceneDirectorLocalEffectEvent localEvent, VideoStoryEffectSegment segment)
    {
        var parts = new[]
        {
            "atmo-v1",
            localEvent.EventId.ToString("N"),
            segment.EffectId ?? "none",
            segment.StartSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            segment.EndSeconds.ToString("0.000", CultureInfo.InvariantCulture),
            localEvent.UpdatedAtUtc.Ticks.ToString(CultureInfo.InvariantCulture)
        };
        return string.Join("|", parts);
    }

}
