/*
 * Produces short fingerprints of a GMAD plan snapshot plus its effect plan, and compares a preview
 * fingerprint with a render fingerprint. BuildFingerprint flattens the resolution, target binding,
 * timing and the GMAD-tagged segment parameters into a pipe-delimited contract string. It hashes
 * that string with SHA-256 and keeps a 12-character hex prefix. Compare turns two such strings
 * into a GmadParitySnapshot with pending, locked or mismatch flags and user-facing text. All
 * methods are static and share no state.
 */
namespace RalmeDor.App.Features.Story.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;

/// <summary>
/// Result of Compare. IsLocked and HasMismatch are only set when both fingerprints are present, so
/// both stay false while parity is pending.
/// </summary>
public sealed class GmadParitySnapshot
{
    public bool HasPreviewFingerprint { get; set; }

    public bool HasRenderFingerprint { get; set; }

    public bool IsLocked { get; set; }

    public bool HasMismatch { get; set; }

    public string PreviewFingerprint { get; set; } = string.Empty;

    public string RenderFingerprint { get; set; } = string.Empty;

    public string SummaryText { get; set; } = string.Empty;

    public string FixText { get; set; } = string.Empty;

    public bool HasBothFingerprints => HasPreviewFingerprint && HasRenderFingerprint;

    /// <summary>
    /// Recomputed from the current properties rather than copied from IsLocked, so a snapshot
    /// edited after Compare is judged on its new values.
    /// </summary>
    public bool IsMatch => HasBothFingerprints && !HasMismatch && string.Equals(PreviewFingerprint, RenderFingerprint, StringComparison.OrdinalIgnoreCase);
}

public static class GmadParityVerifier
{
    /// <summary>
    /// A null snapshot yields an empty string, which Compare treats as a missing side. A null plan
    /// still produces a fingerprint, with no segments.
    /// </summary>
    public static string BuildFingerprint(GmadPlanSnapshot? snapshot, VideoStoryEffectPlan? plan)
    {
        if (snapshot is null)
            return string.Empty;

        var contract = BuildContract(snapshot, plan);
        if (string.IsNullOrWhiteSpace(contract))
            return string.Empty;

        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(contract);
        var hash = sha256.ComputeHash(bytes);
        // Convert.ToHexString yields 64 uppercase characters for the 32-byte hash. Only the first
        // 12 are kept. Compare matches case-insensitively, so lowercase input still matches.
        var text = Convert.ToHexString(hash);
        return text.Substring(0, Math.Min(12, text.Length));
    }

    /// <summary>
    /// Whitespace-only fingerprints count as absent. The checks run from both-missing, to
    /// one-missing, to equality, and each branch returns its own texts.
    /// </summary>
    public static GmadParitySnapshot Compare(string previewFingerprint, string renderFingerprint)
    {
        var snapshot = new GmadParitySnapshot
        {
            PreviewFingerprint = previewFingerprint ?? string.Empty,
            RenderFingerprint = renderFingerprint ?? string.Empty,
            HasPreviewFingerprint = !string.IsNullOrWhiteSpace(previewFingerprint),
            HasRenderFingerprint = !string.IsNullOrWhiteSpace(renderFingerprint),
            SummaryText = "Parity pending.",
            FixText = "Build both preview and render once so GMAD can prove they share the same contract."
        };

        if (!snapshot.HasPreviewFingerprint && !snapshot.HasRenderFingerprint)
        {
            snapshot.SummaryText = "Preview/render parity is still pending. No GMAD fingerprint exists yet.";
            return snapshot;
        }

        if (!snapshot.HasPreviewFingerprint || !snapshot.HasRenderFingerprint)
        {
            snapshot.SummaryText = "Parity is waiting for the missing side. One GMAD fingerprint exists, the other does not.";
            return snapshot;
        }

        // Reached only when both sides are non-blank. Exactly one of IsLocked and HasMismatch ends
        // up true.
        snapshot.IsLocked = string.Equals(previewFingerprint, renderFingerprint, StringComparison.OrdinalIgnoreCase);
        snapshot.HasMismatch = !snapshot.IsLocked;

        if (snapshot.IsLocked)
        {
            snapshot.SummaryText = $"Preview/render parity locked ({previewFingerprint}).";
            snapshot.FixText = "No parity fix is needed right now.";
            return snapshot;
        }

        snapshot.SummaryText = $"Preview/render parity mismatch. Preview={previewFingerprint}, Render={renderFingerprint}.";
        snapshot.FixText = "Rebuild the preview after the latest story changes and re-run the render plan so both sides regenerate from the same GMAD contract.";
        return snapshot;
    }

    private static string BuildContract(GmadPlanSnapshot snapshot, VideoStoryEffectPlan? plan)
    {
        // Enums contribute their ToString names. Timing uses three fixed decimals in the invariant
        // culture, so 1.5 seconds always reads "1.500" whatever the machine locale.
        var primaryFamily = snapshot.Resolution.PrimaryFamily.ToString();
        var status = snapshot.Resolution.Status.ToString();
        var target = snapshot.TargetBinding.PrimaryTarget.ToString();
        var confidence = snapshot.TargetBinding.Confidence.ToString();
        var zone = snapshot.Timing.Zone.ToString();
        var start = snapshot.Timing.StartSeconds.ToString("F3", CultureInfo.InvariantCulture);
        var peak = snapshot.Timing.PeakSeconds.ToString("F3", CultureInfo.InvariantCulture);
        var end = snapshot.Timing.EndSeconds.ToString("F3", CultureInfo.InvariantCulture);

        var activeFacts = new List<string>();
        // A segment contributes only when gmadActive or gmadAmbientOnly is above zero. Facts
        // follow OrderedSegments, so reordering segments changes the hash. Values active 1, weight
        // 0.75 and ambient 0 end the fact as ":1:0.75:0".
        foreach (var segment in plan?.OrderedSegments ?? Enumerable.Empty<VideoStoryEffectSegment>())
        {
            var values = segment.EffectParams;
            var active = Get(values, "gmadActive");
            var weight = Get(values, "gmadWeight");
            var ambient = Get(values, "gmadAmbientOnly");
            if (active <= 0d && ambient <= 0d)
                continue;

            activeFacts.Add($"{segment.Role}:{segment.Phase}:{segment.EffectId}:{segment.StartSeconds:0.###}-{segment.EndSeconds:0.###}:{active:0.##}:{weight:0.##}:{ambient:0.##}");
        }

        // Segments counts every plan segment, not only active ones. Adding an inactive segment
        // therefore still changes the fingerprint.
        return string.Join('|',
            "Status=" + status,
            "Family=" + primaryFamily,
            "Target=" + target,
            "Confidence=" + confidence,
            "Zone=" + zone,
            "Start=" + start,
            "Peak=" + peak,
            "End=" + end,
            $"Segments={plan?.Segments.Count ?? 0}",
            "ActiveFacts=" + string.Join(",", activeFacts));
    }

    /// <summary>
    /// A null dictionary or an absent key reads as 0, so untagged segments count as inactive and
    /// are skipped by BuildContract.
    /// </summary>
    private static double Get(IReadOnlyDictionary<string, double>? values, string key)
    {
        if (values is null)
            return 0d;

        return values.TryGetValue(key, out var result) ? result : 0d;
    }
}
