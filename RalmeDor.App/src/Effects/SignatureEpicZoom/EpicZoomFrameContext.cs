namespace RalmeDor.App.Effects.SignatureEpicZoom;

/// <summary>
/// One frame of an epic zoom render: its place in the sequence (NormalizedTime runs 0..1), the
/// source image, the PNG it is written to and the zoom settings.
/// </summary>
public sealed class EpicZoomFrameContext
{
    public int FrameIndex { get; init; }
    public int TotalFrames { get; init; }
    public double NormalizedTime { get; init; }
    public string InputImagePath { get; init; } = string.Empty;
    public string OutputFramePath { get; init; } = string.Empty;
    public EpicZoomEffectConfig Config { get; init; } = new();
}
