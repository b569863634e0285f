using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// When the final render does not route ambient segments to their baked output, an atmosphere
/// segment is composed live in the effect stack: its baked-preview mark is cleared on the segment
/// and on each layer, and the segment says it is stacked directly.
/// </summary>
internal static class SceneDirectorAmbientDirectStackComposer
{
    public static bool TryApply(SceneDirectorLocalEffectEvent localEvent, VideoStoryEffectSegment segment)
    {
        if (localEvent == null || segment == null || SceneDirectorAmbientRuntimeFlags.EnableAmbientFinalBakedSourceRouting)
            return false;

        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        segment.EffectParams["sceneDirectorBakedAtmospherePreview"] = 0d;
        segment.StringMetadata["SceneDirectorAmbientStackMode"] = "Direct";
        foreach (var layer in segment.EffectLayers ?? new List<VideoStoryEffectLayer>())
        {
            if (layer.EffectParams != null)
                layer.EffectParams["sceneDirectorBakedAtmospherePreview"] = 0d;
            if (layer.StringMetadata != null)
                layer.StringMetadata["SceneDirectorAmbientStackMode"] = "Direct";
        }

        return true;
    }
}
