using RalmeDor.Core.Obdemex.Models.SceneDirector;
using System;
using System.Linq;
using System.Text.Json;
using System.Windows.Threading;

namespace RalmeDor.App.RenderEngineV2.VideoStory
{
    internal static partial class SceneDirectorPlanOverlayService
    {
        /// <summary>
        /// Counts layers whose "BeatLabFxOverlayOnly" param is at least 1.0; a null segment, null
        /// layer list, null layer or missing params all count as zero.
        /// </summary>
        public static int CountBeatLabOverlayOnlyLayers(VideoStoryEffectSegment segment) => segment?.EffectLayers?.Count(layer =>
            layer?.EffectParams != null &&
            layer.EffectParams.TryGetValue("BeatLabFxOverlayOnly", out var overlayOnly) &&
            overlayOnly >= 1.0) ?? 0;

        /// <summary>
        /// Uses the same 1.0 threshold as CountBeatLabOverlayOnlyLayers, so values like 0.5 mean not overlay-only; keep
        /// both checks in step.
        /// </summary>
        public static bool IsBeatLabOverlayOnly(VideoStoryEffectLayer layer) => layer?.EffectParams != null
            && layer.EffectParams.TryGetValue("BeatLabFxOverlayOnly", out var overlayOnly)
            && overlayOnly >= 1.0;
    }
}
