/*
 * Records one cached base-motion preview: its mode, preview and timing-map paths, an input
 * fingerprint, UTC creation time and a summary.
 */
using System;
using System.Text.Json;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public sealed class SceneDirectorBaseMotionPreviewCacheEntry
{
    public SceneDirectorBaseMotionMode Mode { get; set; } = SceneDirectorBaseMotionMode.Smooth;
    public string PreviewPath { get; set; } = string.Empty;
    public string TimingMapPath { get; set; } = string.Empty;
    public string InputFingerprint { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public string Summary { get; set; } = string.Empty;
}
