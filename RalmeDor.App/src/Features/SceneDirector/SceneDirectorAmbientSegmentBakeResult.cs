/*
 * Holds the outcome of a bake run: one item per segment with paths, frame facts and proof scores,
 * plus run-level counts, a before/after manifest hash pair, the ffmpeg location, warnings and
 * failures.
 */
namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// One segment's outcome. State and Reason are free-form strings, not an enum.
/// </summary>
public sealed class SceneDirectorAmbientSegmentBakeResultItem
{
    public Guid EventId { get; init; }
    public string RequestId { get; init; } = string.Empty;
    public string EffectId { get; init; } = string.Empty;
    public string SegmentHash { get; init; } = string.Empty;
    public double StartSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public double SourceOffsetSeconds { get; init; }
    public string InputPath { get; init; } = string.Empty;
    public string OutputPath { get; init; } = string.Empty;
    public string ProofFolder { get; init; } = string.Empty;
    public string State { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
    public int FrameCount { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double FrameRate { get; init; }
    public long OutputBytes { get; init; }
    /// <summary>
    /// Scores stored as doubles; no range is enforced here.
    /// </summary>
    public double PixelDeltaScore { get; init; }
    public double TextureProofScore { get; init; }
}

public sealed class SceneDirectorAmbientSegmentBakeResult
{
    public string SchemaVersion { get; init; } = "sd-ambient-truth-v1";
    public string ResultHash { get; init; } = string.Empty;
    public string ManifestHashBefore { get; init; } = string.Empty;
    /// <summary>
    /// The only settable member, so it can be filled in after the result object is built.
    /// </summary>
    public string ManifestHashAfter { get; set; } = string.Empty;
    public bool FfmpegAvailable { get; init; }
    public string FfmpegPath { get; init; } = string.Empty;
    public int RequestCount { get; init; }
    public int AttemptedCount { get; init; }
    public int CreatedCount { get; init; }
    /// <summary>
    /// Created, reused and failed counts are stored separately from AttemptedCount, and nothing
    /// here enforces how they add up.
    /// </summary>
    public int ReusedCount { get; init; }
    public int FailedCount { get; init; }
    public bool AllBakedOutputsReady { get; init; }
    public IReadOnlyList<SceneDirectorAmbientSegmentBakeResultItem> Items { get; init; } =
        Array.Empty<SceneDirectorAmbientSegmentBakeResultItem>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Failures { get; init; } = Array.Empty<string>();
}
