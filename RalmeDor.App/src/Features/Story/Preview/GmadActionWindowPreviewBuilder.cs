/*
 * Turns the session's GMAD plan snapshot into display text and a padded time window for previewing
 * the story's action moment. It first picks the preview snapshot, or else the main one. Without a
 * story, a snapshot or a resolution, it returns hook-only or setup wording. When timing is not
 * approved, it returns setup wording with the veto reason simplified. Otherwise it widens the
 * approved timing into a window, checks target confidence, and compares the preview and render
 * parity fingerprints. Together these decide whether the labels read as Ready or stay guarded.
 */
using System;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Preview;

public sealed class GmadActionWindowPreviewBuilder
{
    public GmadActionWindowPreviewSnapshot Build(
        VideoStoryCardData? story,
        StoryRevealSessionState? session,
        VideoStoryEffectPlan? previewPlan)
    {
        var snapshot = new GmadActionWindowPreviewSnapshot();
        // Takes the preview snapshot if its Extraction is set, then the session's main snapshot
        // under the same test. If there is no session, or neither snapshot has an extraction, the
        // result is null.
        var gmadSnapshot = session?.PreviewGmadPlanSnapshot?.Extraction != null
            ? session.PreviewGmadPlanSnapshot
            : session?.GmadPlanSnapshot?.Extraction != null
                ? session.GmadPlanSnapshot
                : null;

        // This early exit runs before any window values are assigned, so HasWindow and the window
        // times keep their defaults. A hook plan supplies the hook-only wording. Without one, only
        // the summary changes.
        if (story == null || gmadSnapshot == null || gmadSnapshot.Resolution == null)
        {
            var hookAction = story?.HookEngine?.AppliedPlan;
            if (hookAction != null)
            {
                snapshot.FamilyText = hookAction.HookType.ToString();
                snapshot.TargetText = "Waiting for a proven focus area";
                snapshot.ExecutorModeText = "Hook check";
                snapshot.TrustBadgeText = "Hook-only";
                snapshot.TrustAccentBrush = "#FFFFD27A";
                snapshot.SummaryText = "The hook idea exists, but the system has not approved a real story action window yet.";
                snapshot.TimeText = "Window waiting for approved timing";
                return snapshot;
            }

            snapshot.SummaryText = "Build or refresh the story plan so the preview can jump to the real story moment.";
            return snapshot;
        }

        // Any one of three signals marks the target as weak: fallback binding, no visual
        // detection, or Weak confidence. A weak target keeps the window guarded even when parity
        // matches.
        var visualConfidenceWeak = gmadSnapshot.TargetBinding.UsedFallback ||
                                   !gmadSnapshot.TargetBinding.UsedVisualDetection ||
                                   gmadSnapshot.TargetBinding.Confidence == RalmeDor.Core.Obdemex.MicroAnimation.GmadTargetConfidence.Weak;
        // Unapproved timing returns before the window is computed. The veto reason is shown
        // through Simplify, and a blank reason gets the generic sentence.
        if (!gmadSnapshot.Timing.IsApproved)
        {
            snapshot.FamilyText = "No trusted motion idea yet.";
            snapshot.TargetText = "The focus area still needs clearer proof.";
            snapshot.ExecutorModeText = "Setup needed";
            snapshot.SummaryText = string.IsNullOrWhiteSpace(gmadSnapshot.Timing.VetoReason)
                ? "The story does not have an approved action window yet."
                : Simplify(gmadSnapshot.Timing.VetoReason, "The story does not have an approved action window yet.");
            snapshot.TrustBadgeText = "Setup";
            snapshot.TrustAccentBrush = "#FFFF8A7A";
            return snapshot;
        }

        // The window opens 0.35 s early but never before zero. It closes 0.25 s late and is always
        // at least 0.85 s long. Example: timing 2.0 to 2.3 gives start 1.65 and end max(2.5, 2.55)
        // = 2.55. The suggested head is the length clamped to 1.5..8, so 0.9 becomes 1.5.
        var start = Math.Max(0d, gmadSnapshot.Timing.StartSeconds - 0.35d);
        var end = Math.Max(start + 0.85d, gmadSnapshot.Timing.EndSeconds + 0.25d);
        var head = Math.Clamp(end - start, 1.5d, 8d);
        // Preview and render fingerprints are compared; either one may be null when the session
        // lacks that plan. Ready needs both fingerprints, a match and a non-weak target.
        var parity = GmadParityVerifier.Compare(session?.PreviewPlan?.GmadParityFingerprint, session?.RenderPlan?.GmadParityFingerprint);
        var ready = parity.HasBothFingerprints &&
                    parity.IsMatch &&
                    !visualConfidenceWeak;
        // Any single failing condition makes the window guarded. Guarded hides the family and
        // target names behind cautionary text.
        var guarded = visualConfidenceWeak ||
                      !parity.HasBothFingerprints ||
                      !parity.IsMatch;

        snapshot.HasWindow = true;
        snapshot.WindowStartSeconds = start;
        snapshot.WindowEndSeconds = end;
        snapshot.SuggestedHeadSeconds = head;
        snapshot.FamilyText = guarded ? "No trusted motion idea yet." : FriendlyFamily(gmadSnapshot.Resolution.PrimaryFamily);
        snapshot.TargetText = guarded
            ? "The focus area still needs clearer proof."
            : FriendlyTarget(gmadSnapshot.TargetBinding.DisplayLabel);
        snapshot.ExecutorModeText = guarded ? "Guarded review" : "Story motion";
        // Invariant formatting keeps '.' as the decimal separator whatever the UI culture.
        // Example: start 1.65, peak 2.1, end 2.55 gives "Starts 1.65s • peaks 2.10s • clears
        // 2.55s".
        snapshot.TimeText = FormattableString.Invariant($"Starts {start:0.00}s • peaks {gmadSnapshot.Timing.PeakSeconds:0.00}s • clears {end:0.00}s");
        snapshot.SummaryText = ready
            ? "This is the strongest moment to review the current story motion."
            : "The story has a likely motion window, but it still needs a safer target or preview/render alignment before you trust it fully.";
        snapshot.TrustBadgeText = ready ? "Ready" : guarded ? "Guarded" : "Check";
        snapshot.TrustAccentBrush = ready ? "#FF7FE0B4" : "#FFFFD27A";
        return snapshot;
    }

    /// <summary>
    /// Only six families get friendly names here; any other value shows its enum name.
    /// FriendlyFamilyLabel in the readiness builder covers more, so Blink reads "Blink" here.
    /// </summary>
    private static string FriendlyFamily(RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily family)
    {
        return family switch
        {
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.WaterRipple => "Water ripple",
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.FlameBurst => "Flame burst",
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.LightPulse => "Light flicker",
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.AuraGlow => "Aura pulse",
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.SmokeDrift => "Smoke or fog drift",
            RalmeDor.Core.Obdemex.MicroAnimation.GmadActionFamily.DustParticles => "Dust drift",
            _ => family.ToString(),
        };
    }

    /// <summary>
    /// Case-insensitive substring replacements are applied in sequence, so text around a match
    /// survives. For example, "LightSource (left)" becomes "light source (left)".
    /// </summary>
    private static string FriendlyTarget(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "No clear focus area";
        }

        return value
            .Replace("WaterSurface", "water area", StringComparison.OrdinalIgnoreCase)
            .Replace("EnvironmentSurface", "scene area", StringComparison.OrdinalIgnoreCase)
            .Replace("LightSource", "light source", StringComparison.OrdinalIgnoreCase)
            .Replace("ReflectionRegion", "reflection area", StringComparison.OrdinalIgnoreCase)
            .Replace("DoorOrWindow", "door or window", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "timing" is tested before "fallback" or "heuristic", so a reason containing both gets the
    /// timing sentence. Unmatched reasons are returned unchanged.
    /// </summary>
    private static string Simplify(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        if (raw.Contains("timing", StringComparison.OrdinalIgnoreCase))
        {
            return "The timing setup still needs one more pass before this motion window is safe to trust.";
        }

        if (raw.Contains("fallback", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("heuristic", StringComparison.OrdinalIgnoreCase))
        {
            return "The system is still guessing the focus area, so the action window stays guarded.";
        }

        return raw;
    }
}
