/*
 * Turns a SceneDirectorPreviewState into one line of ghost preview text. Busy states and states
 * with no visible preview yield their status text or a fixed fallback. Otherwise BuildGhostText
 * joins a trimmed label, a scope word taken from the target kind, a timing part and any direction,
 * spread and support hints, separated by middle dots.
 */
using System;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Converts the typed preview state into compact, surface-friendly ghost preview text.
/// </summary>
public sealed class SceneDirectorGhostPreviewService
{
    /// <summary>
    /// Labels longer than this are cut to 27 characters plus an ellipsis, so a shortened label is
    /// exactly 28 characters long.
    /// </summary>
    private const int MaxLabelLength = 28;

    public string BuildGhostText(SceneDirectorPreviewState preview)
    {
        if (preview is null)
            throw new ArgumentNullException(nameof(preview));

        // Busy is checked before visibility, so a busy preview reports its rendering status even
        // when a visible preview exists.
        if (preview.IsBusy)
        {
            return string.IsNullOrWhiteSpace(preview.StatusText)
                ? "Ghost preview rendering."
                : preview.StatusText;
        }

        if (!preview.HasVisiblePreview)
        {
            return string.IsNullOrWhiteSpace(preview.StatusText)
                ? "Ghost preview waiting."
                : preview.StatusText;
        }

        var label = ResolveLabel(preview);
        var scope = ResolveScope(preview.PreviewTargetBinding);
        var startSeconds = NormalizeSeconds(preview.PreviewStartTimeSeconds);
        // End is raised to at least start so the range never reads backwards; for example, start
        // 2.5 and end 1.0 print as 2.50-2.50s. A non-blank timing hint replaces the numeric range
        // entirely.
        var endSeconds = Math.Max(startSeconds, NormalizeSeconds(preview.PreviewEndTimeSeconds));

        var text = $"Ghost · {label} · {scope}";
        text += string.IsNullOrWhiteSpace(preview.PreviewTimingHint)
            ? $" · {startSeconds:0.00}-{endSeconds:0.00}s"
            : $" · {preview.PreviewTimingHint}";

        if (!string.IsNullOrWhiteSpace(preview.PreviewDirectionHint))
            text += $" · {preview.PreviewDirectionHint}";

        if (!string.IsNullOrWhiteSpace(preview.PreviewSpreadHint))
            text += $" · {preview.PreviewSpreadHint}";

        if (!string.IsNullOrWhiteSpace(preview.PreviewSupportHint))
            text += $" · {preview.PreviewSupportHint}";

        return text;
    }

    private static string ResolveLabel(SceneDirectorPreviewState preview)
    {
        // Falls back from PreviewLabel to PreviewToyId and then to the word idea; whitespace-only
        // values count as missing.
        var raw = string.IsNullOrWhiteSpace(preview.PreviewLabel)
            ? (string.IsNullOrWhiteSpace(preview.PreviewToyId) ? "idea" : preview.PreviewToyId)
            : preview.PreviewLabel;

        raw = raw.Trim();
        return raw.Length <= MaxLabelLength
            ? raw
            : raw[..(MaxLabelLength - 1)] + "…";
    }

    private static string ResolveScope(SceneDirectorTargetBinding? targetBinding)
    {
        if (targetBinding is null)
            return "global";

        // A null binding means global scope, and any kind other than point, circle or rect prints
        // as target.
        return targetBinding.Kind switch
        {
            SceneDirectorTargetKind.Point => "point",
            SceneDirectorTargetKind.Circle => "circle",
            SceneDirectorTargetKind.Rect => "rect",
            _ => "target"
        };
    }

    /// <summary>
    /// NaN, infinities, zero and negative values all become 0.
    /// </summary>
    private static double NormalizeSeconds(double value)
        => double.IsFinite(value) && value > 0d ? value : 0d;
}
