/*
 * Describes one hero effect render job as a set of init-only properties and derives a short
 * deterministic hash from it. BuildStableHash joins the schema version with a fixed subset of the
 * properties, using Format to write doubles in invariant culture. It then hashes the joined text
 * with SHA-256 and keeps the leading bytes as hex through ToHex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

internal sealed class HeroFxEffectJob
{
    /// <summary>
    /// Part of every hash input, so changing it changes the hash of every job.
    /// </summary>
    public const string SchemaVersion = "HeroFxEffectJob.V1";

    public string JobId { get; init; } = string.Empty;
    public string RecipeKey { get; init; } = string.Empty;
    public Guid EventId { get; init; }
    public string EffectId { get; init; } = string.Empty;
    public string EffectFamilyId { get; init; } = string.Empty;
    public string EffectRole { get; init; } = string.Empty;
    public string BeatRole { get; init; } = string.Empty;
    public double BeatIntensity { get; init; }
    public string SourceKind { get; init; } = "ImageOrVideo";
    public string TargetHash { get; init; } = string.Empty;
    public double StartSeconds { get; init; }
    public double EndSeconds { get; init; }
    public double DurationSeconds { get; init; }
    public string StylePresetId { get; init; } = string.Empty;
    public string VariantId { get; init; } = string.Empty;
    public string MaterialProfileId { get; init; } = string.Empty;
    public IReadOnlyList<string> RequiredMaps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredAtlases { get; init; } = Array.Empty<string>();
    public string QualityTier { get; init; } = "RecipeBalanced";
    public string PreviewQualityTier { get; init; } = "FastPreview";
    public string FinalQualityTier { get; init; } = "Final";
    public string CaptionSafetyMode { get; init; } = "Protect";
    public string FaceProtectionMode { get; init; } = "Protect";
    public bool UserStyleOverride { get; init; }
    public bool UserTargetOverride { get; init; }
    public bool UserTimingOverride { get; init; }
    public double ExpectedVisibleFloor { get; init; }
    public double ExpectedAffectedPercent { get; init; }
    public double ExpectedTexturePresence { get; init; }
    public double ExpectedDepthSeparation { get; init; }
    public double VisualDensityBudget { get; init; }
    public string RenderMode { get; init; } = "SceneDirectorStack";
    public string PlanHash { get; init; } = string.Empty;

    public static string BuildStableHash(HeroFxEffectJob job)
    {
        if (job == null) return "job-null";
        // Only these fields feed the hash, so JobId, SourceKind, DurationSeconds, the preview and
        // final tiers, the caption and face modes, the user overrides, ExpectedAffectedPercent,
        // RenderMode and PlanHash can change without changing it. Null map or atlas lists hash the
        // same as empty ones.
        var seed = string.Join("|",
            SchemaVersion,
            job.RecipeKey,
            job.EventId.ToString("N"),
            job.EffectId,
            job.EffectFamilyId,
            job.EffectRole,
            job.BeatRole,
            Format(job.BeatIntensity),
            job.TargetHash,
            Format(job.StartSeconds),
            Format(job.EndSeconds),
            job.StylePresetId,
            job.VariantId,
            job.MaterialProfileId,
            string.Join(",", job.RequiredMaps ?? Array.Empty<string>()),
            string.Join(",", job.RequiredAtlases ?? Array.Empty<string>()),
            job.QualityTier,
            Format(job.ExpectedVisibleFloor),
            Format(job.ExpectedTexturePresence),
            Format(job.ExpectedDepthSeparation),
            Format(job.VisualDensityBudget));
        using var sha = SHA256.Create();
        // Keeping 12 of the 32 digest bytes yields 24 lowercase hex characters.
        return ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(seed)), 12);
    }

    private static string Format(double value)
    {
        // NaN and infinities are written as "0", so they hash the same as a zero value.
        if (double.IsNaN(value) || double.IsInfinity(value)) return "0";
        // Invariant culture with up to five decimals: 1.234567 gives "1.23457" and 2.0 gives "2".
        return value.ToString("0.#####", CultureInfo.InvariantCulture);
    }

    private static string ToHex(byte[] bytes, int take)
    {
        var sb = new StringBuilder(Math.Min(bytes.Length, take) * 2);
        // Stops at whichever ends first, the array or take, so a short array yields fewer
        // characters.
        for (var i = 0; i < bytes.Length && i < take; i++) sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}
