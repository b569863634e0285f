using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.Core.Media.Evidence;

/// <summary>
/// Everything the shared analysis found in one media file: visual, semantic, video and audio
/// evidence, the derived scores and the shared targets. It is cached as JSON, so every section is
/// a plain settable object.
/// </summary>
public sealed partial class MediaEvidenceMap
{
    public int SchemaVersion { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public MediaEvidenceSourceKind SourceKind { get; set; }
    public string SourceFingerprint { get; set; } = string.Empty;
    public MediaEvidenceQuality Quality { get; set; }
    public VisualEvidenceMap? Visual { get; set; }
    public VideoEvidenceProfile? Video { get; set; }
    public AudioEvidenceProfile? Audio { get; set; }
    public MediaEvidenceScores Scores { get; set; } = new();
    public MediaEvidenceProbe Probe { get; set; } = new();
    public MediaEvidenceDiagnostics Diagnostics { get; set; } = new();
    public MediaTargetEvidenceProfile TargetEvidence { get; set; } = new();
}

public sealed class MediaEvidenceProbe
{
    public long FileSizeBytes { get; set; }
    public double DurationSeconds { get; set; }
    public double Fps { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool HasAudio { get; set; }
}

public sealed class MediaEvidenceDiagnostics
{
    public DateTime CreatedUtc { get; set; }
    public bool CacheHit { get; set; }
    public bool FallbackUsed { get; set; }
    public string FallbackReason { get; set; } = string.Empty;
    public List<string> AnalyzerVersions { get; set; } = new();
    public List<string> Notes { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// Scores from 0 to 1 that the features read to pick roles and moments; the anchor is a
/// normalised position, 0.5/0.5 being the centre.
/// </summary>
public sealed class MediaEvidenceScores
{
    public double VisualStrengthScore { get; set; }
    public double HookSuitabilityScore { get; set; }
    public double DropSuitabilityScore { get; set; }
    public double EndHitSuitabilityScore { get; set; }
    public double MotionPotentialScore { get; set; }
    public double TextSafeScore { get; set; }
    public double FlashRiskScore { get; set; }
    public double SubjectFocusScore { get; set; }
    public double ActionEnergyScore { get; set; }
    public double CleanPromoScore { get; set; }
    public double DetailRiskScore { get; set; }
    public double RecommendedAnchorX { get; set; } = 0.5;
    public double RecommendedAnchorY { get; set; } = 0.5;

    /// <summary>
    /// Brings every score into 0..1 (NaN and infinity become 0, or the centre for the anchor) and
    /// returns this instance.
    /// </summary>
    public MediaEvidenceScores Clamp()
    {
        VisualStrengthScore = Clamp01(VisualStrengthScore, 0);
        HookSuitabilityScore = Clamp01(HookSuitabilityScore, 0);
        DropSuitabilityScore = Clamp01(DropSuitabilityScore, 0);
        EndHitSuitabilityScore = Clamp01(EndHitSuitabilityScore, 0);
        MotionPotentialScore = Clamp01(MotionPotentialScore, 0);
        TextSafeScore = Clamp01(TextSafeScore, 0);
        FlashRiskScore = Clamp01(FlashRiskScore, 0);
        SubjectFocusScore = Clamp01(SubjectFocusScore, 0);
        ActionEnergyScore = Clamp01(ActionEnergyScore, 0);
        CleanPromoScore = Clamp01(CleanPromoScore, 0);
        DetailRiskScore = Clamp01(DetailRiskScore, 0);
        RecommendedAnchorX = Clamp01(RecommendedAnchorX, 0.5);
        RecommendedAnchorY = Clamp01(RecommendedAnchorY, 0.5);
        return this;
    }

    internal static double Clamp01(double value, double fallback)
        => double.IsNaN(value) || double.IsInfinity(value) ? fallback : Math.Clamp(value, 0.0, 1.0);
}

/// <summary>
/// Identifies one analysis of one file: the full path, size, last write time and analyzer version
/// are hashed into CacheKey, so editing the file or changing the analyzer gives a new key.
/// </summary>
public sealed class MediaEvidenceFingerprint
{
    public string SourcePath { get; init; } = string.Empty;
    public long FileSizeBytes { get; init; }
    public DateTime LastWriteUtc { get; init; }
    public string AnalyzerVersion { get; init; } = string.Empty;
    public string CacheKey { get; init; } = string.Empty;

    public static MediaEvidenceFingerprint FromFile(string path, string analyzerVersion)
    {
        var fullPath = string.IsNullOrWhiteSpace(path) ? string.Empty : Path.GetFullPath(path);
        var info = fullPath.Length > 0 ? new FileInfo(fullPath) : null;
        var size = info is { Exists: true } ? info.Length : 0;
        var written = info is { Exists: true } ? info.LastWriteTimeUtc : DateTime.MinValue;
        var version = analyzerVersion ?? string.Empty;
        var key = $"{fullPath.ToLowerInvariant()}|{size}|{written.Ticks}|{version}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return new MediaEvidenceFingerprint
        {
            SourcePath = fullPath,
            FileSizeBytes = size,
            LastWriteUtc = written,
            AnalyzerVersion = version,
            CacheKey = hash
        };
    }
}
