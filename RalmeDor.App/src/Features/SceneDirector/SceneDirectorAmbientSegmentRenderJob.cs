/*
 * Bundles one ambient bake request with the input and output video paths, proof folder, frame
 * size, frame rate and effect parameters that the renderer and proof exporter read. Frame settings
 * default to 1080 by 1920 at 30 fps, and both dictionaries match keys ignoring case.
 */
using System;
using System.Collections.Generic;
namespace RalmeDor.App.Features.SceneDirector;
internal sealed class SceneDirectorAmbientSegmentRenderJob
{
    public SceneDirectorAmbientSegmentBakeRequest Request { get; init; } = new();
    public string InputVideoPath { get; init; } = string.Empty;
    public string OutputVideoPath { get; init; } = string.Empty;
    public string ProofFolder { get; init; } = string.Empty;
    public int Width { get; init; } = 1080;
    public int Height { get; init; } = 1920;
    public double FrameRate { get; init; } = 30.0;
    public Dictionary<string, double> EffectParams { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> StringMetadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
