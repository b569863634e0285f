/*
 * Mutable record of one segment's transition clean-up result: its ids, the instance time span,
 * zone and layer counts, and the first zone's bounds. Its only logic is the Changed property.
 */
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal sealed class SceneDirectorTransitionCleanCorridorReport
{
    public string SegmentId { get; set; } = string.Empty;
    public string EffectId { get; set; } = string.Empty;
    public double InstanceStartSeconds { get; set; }
    public double InstanceEndSeconds { get; set; }
    public int Zones { get; set; }
    public int OriginalLayers { get; set; }
    public int OutputLayers { get; set; }
    public int RemovedLayers { get; set; }
    public int TrimmedLayers { get; set; }
    public int ViolationsAfterTrim { get; set; }
    public double FirstZoneStartSeconds { get; set; }
    public double FirstZoneEndSeconds { get; set; }
    /// <summary>
    /// True when any removed, trimmed or post-trim violation count is positive; zero or negative
    /// counts leave it false.
    /// </summary>
    public bool Changed => RemovedLayers > 0 || TrimmedLayers > 0 || ViolationsAfterTrim > 0;
}
