/*
 * Produces the creator-facing readiness summary for a story: a headline, badge, score, trust
 * wording, next step, selected action, target, executor text and override summary. It picks the
 * preview GMAD snapshot or the main one, then runs the availability service. Its result feeds the
 * truth score builder, and together they drive every label. A hook plan with locked authority
 * supplies wording when the GMAD path is missing or capped. Branches are checked in a fixed order:
 * no extraction, ready, hard capped, then the plain check state. Diagnostic lines from the truth
 * score are appended last.
 */
using System;
using System.Collections.Generic;
using RalmeDor.App.Features.Story.Animation;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Preview;

/// <summary>
/// The defaults describe the unbound state; Build returns them untouched when the story is null.
/// Accent values are colour strings in #AARRGGBB form.
/// </summary>
public sealed class StoryCreatorReadinessSnapshot
{
    public string Headline { get; set; } = "Story status unavailable";
    public string Detail { get; set; } = "No VideoStory card is currently bound.";
    public string BadgeText { get; set; } = "Waiting";
    public string AccentBrush { get; set; } = "#FFFFD27A";
    public string ScoreText { get; set; } = "Story confidence unavailable";
    public string TrustText { get; set; } = "Trust unavailable";
    public string NextActionText { get; set; } = "Load a valid story and images.";
    public string SelectedActionText { get; set; } = "No trusted motion idea yet.";
    public string TargetText { get; set; } = "The focus area still needs clearer proof.";
    public string ExecutorText { get; set; } = "No visible motion is safe yet.";
    public string OverrideSummaryText { get; set; } = "Auto mode.";
    /// <summary>
    /// Starts empty for each snapshot, so the diagnostic lines added by one Build call never mix
    /// with another's.
    /// </summary>
    public List<string> Lines { get; set; } = new();
}

public sealed class StoryCreatorReadinessBuilder
{
    /// <summary>
    /// Both services are created once per builder and reused by every Build call.
    /// </summary>
    private readonly GmadFamilyAvailabilityService _availability = new();
    private readonly GmadTruthScoreBuilder _truthBuilder = new();

    public StoryCreatorReadinessSnapshot Build(
        VideoStoryCardData? story,
        StoryRevealSessionState? session)
    {
        var snapshot = new StoryCreatorReadinessSnapshot();
        if (story == null)
        {
            return snapshot;
        }

        // Same preference as the action window builder: the preview snapshot, then the main one,
        // each only when its Extraction is set, else null.
        var gmadSnapshot = session?.PreviewGmadPlanSnapshot?.Extraction != null
            ? session.PreviewGmadPlanSnapshot
            : session?.GmadPlanSnapshot?.Extraction != null
                ? session.GmadPlanSnapshot
                : null;
        var plan = session?.PreviewPlan;
        // Availability must be evaluated first because the truth score builder takes its result as
        // input.
        var availability = _availability.Evaluate(story, session, plan, gmadSnapshot, false);
        var truth = _truthBuilder.Build(story, session, plan, gmadSnapshot, availability, false);

        var hasExtraction = gmadSnapshot?.Extraction != null;
        var hookAction = story.HookEngine?.AppliedPlan;
        var sceneUnderstanding = hookAction?.SceneUnderstandingPlan;
        var hookAuthorityLocked = hookAction?.HookAuthorityLocked == true;
        // Short-circuiting keeps gmadSnapshot! safe: it is dereferenced only after hasExtraction
        // proves it non-null. Target certainty counts as degraded for every state ordered at or
        // below HeuristicDerived.
        var degradedBecauseNoBridge = !hasExtraction ||
                                      gmadSnapshot!.Resolution.PrimaryFamily == GmadActionFamily.None ||
                                      !gmadSnapshot.Timing.IsApproved ||
                                      availability.TargetCertainty <= GmadVisualTargetCertaintyState.HeuristicDerived ||
                                      availability.RenderTrust is GmadRenderTrustState.Blocked or GmadRenderTrustState.Degraded;
        // Hard capping is either this local degradation or the truth builder's own cap. When
        // neither applies, hasExtraction is true, so the gmadSnapshot! uses below are non-null.
        var hardCapped = degradedBecauseNoBridge || truth.IsHardCapped;

        // A positive truth score wins. Otherwise locked hook authority shows the hook's confidence
        // scaled by 100, so 0.82 reads "Hook confidence 82 / 100".
        snapshot.ScoreText = truth.FinalScore > 0d
            ? $"Story confidence {truth.FinalScore:0} / 100"
            : hookAuthorityLocked
                ? $"Hook confidence {(hookAction!.ConfidenceScore * 100d):0} / 100"
                : "Story confidence unavailable";
        // The priority is ready, then hook authority, then hard cap, then still checking. This
        // uses the truth builder's cap alone, not the local degradation.
        snapshot.TrustText = truth.CanClaimReady
            ? "Ready to trust"
            : hookAuthorityLocked
                ? "Hook authority is committed"
                : truth.IsHardCapped
                    ? "Not safe to trust yet"
                    : "Still being checked";
        // When capped with locked hook authority, the first available of three is shown: the
        // hook's non-blank MotionEffectId, then scene A's owner tag, then "Hook authority ready".
        snapshot.SelectedActionText = hardCapped
            ? hookAuthorityLocked
                ? string.IsNullOrWhiteSpace(hookAction!.MotionEffectId)
                    ? sceneUnderstanding?.SceneA?.PrimaryOwnerTag ?? "Hook authority ready"
                    : hookAction.MotionEffectId!
                : "No trusted motion idea yet."
            : FriendlyFamilyLabel(gmadSnapshot!.Resolution.PrimaryFamily);
        snapshot.TargetText = hardCapped
            ? hookAuthorityLocked
                ? "Role plan: " + (sceneUnderstanding?.RolePlanSummary ?? "Hook authority ready")
                : "The focus area still needs clearer proof."
            : FriendlyTargetLabel(gmadSnapshot!.TargetBinding.DisplayLabel);
        // Executor wording follows availability alone and ignores the hard cap. Unlisted states
        // fall to the generic checking sentence.
        snapshot.ExecutorText = availability.ExecutorAvailability switch
        {
            GmadExecutorAvailabilityState.StrongestSafeMotion => "Visible motion is available.",
            GmadExecutorAvailabilityState.BasicMotionOnly => "A basic visible motion is available.",
            GmadExecutorAvailabilityState.GentleFallbackOnly => "Only a very gentle fallback is safe right now.",
            GmadExecutorAvailabilityState.AnchorFallback => "No visible motion is safe yet.",
            _ => "The motion path is still being checked.",
        };
        // Overrides are summarised from the card's GMAD settings regardless of readiness.
        snapshot.OverrideSummaryText = BuildOverrideSummary(story.Gmad);

        // The branches are tested in this order, and the first match sets headline, detail, badge,
        // accent and next action together.
        if (!hasExtraction)
        {
            if (hookAuthorityLocked)
            {
                snapshot.Headline = "The hook authority is already applied.";
                // If both the theme summary and the explanation are null, concatenation leaves
                // only the leading sentence.
                snapshot.Detail =
                    "Scene understanding is committed. " +
                    (sceneUnderstanding?.ThemeSummary ?? hookAction?.Explanation);
                snapshot.BadgeText = "Authoritative";
                snapshot.AccentBrush = "#FF7FD7FF";
                snapshot.NextActionText = "Build or refresh the full story plan so preview and render can share one motion contract.";
            }
            else
            {
                snapshot.Headline = "The story still needs its first motion read.";
                snapshot.Detail = "There is no trustworthy motion snapshot yet, so this area stays honest and cautious.";
                snapshot.BadgeText = "Waiting";
                snapshot.AccentBrush = "#FFFFD27A";
                snapshot.NextActionText = "Refresh the story plan once so the system can read the images and propose a real motion idea.";
            }
        }
        else if (truth.CanClaimReady)
        {
            snapshot.Headline = "This story path is ready to trust.";
            snapshot.Detail = "Timing, focus, and motion are aligned strongly enough for a creator-facing green light.";
            snapshot.BadgeText = "Trusted";
            snapshot.AccentBrush = "#FF7FE0B4";
            snapshot.NextActionText = "Preview the full story once, then render and compare the result.";
        }
        else if (truth.IsHardCapped)
        {
            snapshot.Headline = "The current motion idea is still guarded.";
            // Raw cap reasons are mapped to plain sentences by keyword, and a blank reason falls
            // back to the given text.
            snapshot.Detail = SimplifyReason(truth.HardCapReason, "The system is still guessing too much to mark this as trustworthy.");
            snapshot.BadgeText = "Guarded";
            snapshot.AccentBrush = "#FFFF8A7A";
            snapshot.NextActionText = ResolveNextAction(availability, gmadSnapshot);
        }
        else
        {
            snapshot.Headline = "The story is readable, but not fully proven yet.";
            snapshot.Detail = "The motion idea is plausible, but the system still wants cleaner proof before it calls this safe.";
            snapshot.BadgeText = "Check";
            snapshot.AccentBrush = "#FFFFD27A";
            snapshot.NextActionText = ResolveNextAction(availability, gmadSnapshot);
        }

        // Diagnostics come from the truth score as-is and follow whatever headline branch ran.
        snapshot.Lines.AddRange(truth.DiagnosticLines);
        return snapshot;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. Example: an AnchorFallback executor
    /// with a HeuristicDerived target returns the gentler-motion advice, not the guessing advice.
    /// </summary>
    private static string ResolveNextAction(GmadFamilyAvailabilitySnapshot availability, GmadPlanSnapshot? snapshot)
    {
        if (availability.ExecutorAvailability == GmadExecutorAvailabilityState.AnchorFallback)
        {
            return "Pick a gentler motion or keep Auto until the story has a visible motion path.";
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.AnchorDerived)
        {
            return "Use a clearer image or lock the focus area so the system stops guessing.";
        }

        if (availability.TargetCertainty == GmadVisualTargetCertaintyState.HeuristicDerived)
        {
            return "The current focus area is still only a guess. Clearer framing or a target lock will help.";
        }

        // If the snapshot or its timing is null, the veto reason reads as null and the first
        // sentence is used. The ! operators are reached only when a non-blank reason exists, so
        // they are non-null there.
        if (snapshot?.Timing?.IsApproved != true)
        {
            return string.IsNullOrWhiteSpace(snapshot?.Timing?.VetoReason)
                ? "Fix the timing setup before trusting this motion."
                : SimplifyReason(snapshot!.Timing!.VetoReason, "Fix the timing setup before trusting this motion.");
        }

        if (availability.RenderTrust is GmadRenderTrustState.Blocked or GmadRenderTrustState.Degraded)
        {
            return "Preview and render are not fully aligned yet. Rebuild the preview after the story timing is settled.";
        }

        if (availability.PreviewVisibility == GmadPreviewVisibilityState.HookOnly)
        {
            return "Build the full story preview so you can inspect the real action window instead of the hook-only clip.";
        }

        // Reached when no earlier problem applies: the executor is not anchor-only, the target is
        // not guessed, timing is approved, render trust is neither blocked nor degraded, and the
        // preview is not hook-only.
        return "Run the full story preview, then check whether the same motion still makes sense in the final render.";
    }

    /// <summary>
    /// Tags are collected in a fixed order and joined with " • ". For example, ForceAmbientOnly
    /// with ManualIntensityScale 1.5 gives "gentle mode forced • intensity x1.50". A null settings
    /// object or no tags reads "Auto mode.".
    /// </summary>
    private static string BuildOverrideSummary(GmadCardSettings? settings)
    {
        if (settings == null)
        {
            return "Auto mode.";
        }

        var tags = new List<string>();
        if (settings.ForceAmbientOnly)
        {
            tags.Add("gentle mode forced");
        }

        if (settings.ForcedFamily != GmadActionFamily.None)
        {
            tags.Add($"motion locked to {FriendlyFamilyLabel(settings.ForcedFamily)}");
        }

        if (settings.LockedTarget != GmadTargetKind.None)
        {
            // The locked target's enum name goes through the same substring replacements used for
            // display labels.
            tags.Add($"focus locked to {FriendlyTargetLabel(settings.LockedTarget.ToString())}");
        }

        // A 0.001 tolerance treats values like 1.0004 as the default scale, so near-one floating
        // values add no tag.
        if (Math.Abs(settings.ManualIntensityScale - 1d) > 0.001d)
        {
            tags.Add($"intensity x{settings.ManualIntensityScale:0.00}");
        }

        if (settings.PreferWeakerFallback)
        {
            tags.Add("prefer safer fallback");
        }

        // A null family set makes the lifted comparison false, so no tag is added.
        if (settings.SuppressedFamilies?.Count > 0)
        {
            tags.Add("some motions are blocked");
        }

        return tags.Count == 0
            ? "Auto mode."
            : string.Join(" • ", tags);
    }

    /// <summary>
    /// Sixteen families get friendly names; None and any other value fall back to the enum name.
    /// </summary>
    private static string FriendlyFamilyLabel(GmadActionFamily family)
    {
        return family switch
        {
            GmadActionFamily.WaterRipple => "Water ripple",
            GmadActionFamily.FlameBurst => "Flame burst",
            GmadActionFamily.LightPulse => "Light flicker",
            GmadActionFamily.AuraGlow => "Aura pulse",
            GmadActionFamily.SmokeDrift => "Smoke or fog drift",
            GmadActionFamily.DustParticles => "Dust drift",
            GmadActionFamily.Blink => "Eye blink",
            GmadActionFamily.GazeShift => "Gaze shift",
            GmadActionFamily.MouthDialogue => "Mouth movement",
            GmadActionFamily.SmilePulse => "Smile change",
            GmadActionFamily.HeadMicroTurn => "Head turn",
            GmadActionFamily.CrackPropagation => "Crack spread",
            GmadActionFamily.EmotionalGlow => "Inner glow",
            GmadActionFamily.CreatureMotion => "Creature motion",
            GmadActionFamily.ClothMotion => "Cloth flutter",
            GmadActionFamily.HairMotion => "Hair sway",
            _ => family.ToString(),
        };
    }

    /// <summary>
    /// Each replacement is applied in turn and ignores case, so surrounding text and unrecognised
    /// labels pass through unchanged.
    /// </summary>
    private static string FriendlyTargetLabel(string? displayLabel)
    {
        if (string.IsNullOrWhiteSpace(displayLabel))
        {
            return "No clear focus area";
        }

        return displayLabel
            .Replace("WaterSurface", "water area", StringComparison.OrdinalIgnoreCase)
            .Replace("EnvironmentSurface", "scene area", StringComparison.OrdinalIgnoreCase)
            .Replace("LightSource", "light source", StringComparison.OrdinalIgnoreCase)
            .Replace("ReflectionRegion", "reflection area", StringComparison.OrdinalIgnoreCase)
            .Replace("DoorOrWindow", "door or window", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keyword checks run in order: heuristic/fallback, parity, executor, target, then promise.
    /// "target parity mismatch" therefore yields the preview/render sentence. Text matching no
    /// keyword is returned unchanged.
    /// </summary>
    private static string SimplifyReason(string? raw, string defaultText)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultText;
        }

        if (raw.Contains("heuristic", StringComparison.OrdinalIgnoreCase) ||
            raw.Contains("fallback", StringComparison.OrdinalIgnoreCase))
        {
            return "The system is still guessing the focus area, so this motion stays guarded.";
        }

        if (raw.Contains("parity", StringComparison.OrdinalIgnoreCase))
        {
            return "Preview and render are not fully aligned yet.";
        }

        if (raw.Contains("executor", StringComparison.OrdinalIgnoreCase))
        {
            return "The current motion cannot be shown clearly enough yet.";
        }

        if (raw.Contains("target", StringComparison.OrdinalIgnoreCase))
        {
            return "The focus area is still too weak or unclear.";
        }

        if (raw.Contains("promise", StringComparison.OrdinalIgnoreCase))
        {
            return "The chosen motion does not match the story promise strongly enough yet.";
        }

        return raw;
    }
}
