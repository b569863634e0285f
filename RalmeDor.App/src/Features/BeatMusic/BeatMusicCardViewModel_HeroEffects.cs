/*
 * Keeps the Beat Lab hero-effect state on the card's Data: a built-in catalogue of effect and
 * target options, the chosen effect, target, manual point, length mode and FX density, plus the
 * summary strings the panel shows. Each select or set method writes to Data and then raises
 * property changes, so the computed text properties read the new values again.
 * ApplySelectedBeatLabHeroEffect turns the current choice into a BeatMusicEffectChip at a preview
 * time. It passes the target through the intent guard, derives the point, length, cooldown and
 * trigger mode, and appends the chip to Data.EffectChips next to the variant's auto-FX chips.
 * InitializeBeatLabHeroEffects fills the catalogues; the effect-selection and apply paths call it
 * before they look anything up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.App.Features.BeatMusic.BeatFxPro;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

public partial class BeatMusicCardViewModel
{
    /// <summary>
    /// A blank or whitespace-only name shows the placeholder instead of a bare "Hero:" prefix.
    /// </summary>
    public string SelectedBeatLabHeroEffectText => !string.IsNullOrWhiteSpace(Data.SelectedBeatLabHeroEffectName)
        ? $"Hero: {Data.SelectedBeatLabHeroEffectName}"
        : "No Hero Effect selected";

    /// <summary>
    /// Known ids show their long label through ResolveTargetLabel, unknown ids show as stored, and
    /// a blank target reads as Auto.
    /// </summary>
    public string SelectedBeatLabHeroTargetText => !string.IsNullOrWhiteSpace(Data.SelectedBeatLabHeroTarget)
        ? $"Target: {ResolveTargetLabel(Data.SelectedBeatLabHeroTarget)}"
        : "Target: Auto";

    /// <summary>
    /// After normalization only "FullClip", "Clip" and "WholeClip" count as full clip; null or any
    /// other value shows the auto-trail text.
    /// </summary>
    public string SelectedBeatLabHeroDurationText =>
        NormalizeDurationMode(Data.BeatLabHeroEffectDurationMode) == "FullClip"
            ? "Length: Full clip"
            : "Length: Auto trail";

    public string BeatLabHeroEffectStatusText
    {
        get
        {
            // The defaults routine runs on every read of this getter, including reads triggered by
            // NotifyHeroEffectStateChanged, before the stored summary is returned.
            Data.EnsureBeatLabHeroEffectDefaults();
            return Data.LastBeatLabHeroEffectSummary;
        }
    }


    public string BeatLabEditPreviewQualityText =>
        UseFullHdBeatLabPreview
            ? "Full HD edit preview · slower"
            : "HD edit preview · faster";

    /// <summary>
    /// Mode names match exactly, so "Hype" also reads as Hyper, while null, "hyper" in lower case
    /// or any other value reads as Balanced.
    /// </summary>
    public string BeatLabFxDensityText =>
        NormalizeBeatLabFxDensityMode(Data.BeatLabFxDensityMode) switch
        {
            "Calm" => "Calm density",
            "Hyper" => "Hyper density",
            _ => "Balanced density"
        };

    public void SelectBeatLabFxDensityMode(string mode)
    {
        Data.EnsureBeatLabHeroEffectDefaults();
        // The normalized value is stored, not the raw argument: "Hype" is saved as "Hyper" and an
        // unknown mode as "Balanced".
        Data.BeatLabFxDensityMode = NormalizeBeatLabFxDensityMode(mode);
        Data.LastBeatLabHeroEffectSummary = Data.BeatLabFxDensityMode switch
        {
            "Calm" => "FX density set to Calm. Fewer repeats, cleaner preview.",
            "Hyper" => "FX density set to Hyper. More beat + motion accents for dance clips.",
            _ => "FX density set to Balanced."
        };
        MarkBeatLabDraftChanged("Beat Lab density changed. Press Show Mix to preview.");
        // The density message is copied into LastQuickFix only after the draft has been marked
        // changed with its own preview prompt.
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        // The general, hero and fix-deck notifications are raised one after another so every bound
        // panel reads the new density.
        NotifyAll();
        NotifyHeroEffectStateChanged();
        NotifyFixDeckChanged();
    }

    public void InitializeBeatLabHeroEffects()
    {
        Data.EnsureBeatLabHeroEffectDefaults();

        // Both catalogues are filled only while empty, so repeated calls never add duplicate
        // options.
        if (BeatLabHeroEffects.Count == 0)
        {
            // The order of these entries matters, because lookups that fail fall back to the first
            // one. Each entry's fifth string matches a key in ResolveEffectId and
            // ResolveEffectFamily.
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("shockwave", "Shockwave", "Shockwave", "💥", "Body Bounce Slam", "Auto", "#FF7A37", 0.48, 1.42, "Experimental impact burst. You choose where it lands."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("step_sparks", "Sparks", "Sparks", "✨", "Foot Step Spark", "Auto", "#FFE17A", 0.38, 1.2, "Experimental spark burst. Best for quick accents and testing."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("beat_flash", "Flash", "Flash", "☀", "Impact Flash", "WholeBody", "#FFE17A", 0.4, 1.22, "Readable pulse flash for beat hits and dance cuts."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("body_glow", "Glow Pulse", "Glow", "🫧", "Clean Pose Glow", "Auto", "#B6F7FF", 0.46, 1.02, "Simple overlay glow pulse for poses, transitions, and clean moments."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("beat_zoom", "Beat Zoom", "Zoom", "🔍", "Beat Zoom", "Auto", "#8CF6FF", 0.44, 1.08, "Simple punch-in overlay for drops and TikTok-style dance hits."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("color_pulse", "Color Pulse", "Color", "🌈", "Color Pulse", "Auto", "#FF76E8", 0.38, 1.05, "Simple color pulse overlay for rhythm and style changes."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("vignette_pulse", "Vignette Pulse", "Vignette", "◉", "Vignette Slam", "Auto", "#7DF2FF", 0.44, 1.04, "Simple edge pulse overlay for drops, cuts, and bass hits."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("core_orbit", "Core Orbit", "Orbit", "🌀", "Core Orbit Glow", "Core", "#8CF6FF", 0.52, 1.18, "Auto-FX visible in the library now: editable core rhythm glow."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("camera_snap", "Camera Snap", "Snap", "📸", "Camera Snap", "WholeBody", "#FFE17A", 0.30, 1.16, "Auto-FX visible in the library now: camera punch for direction changes."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("bass_warp", "Bass Warp", "Warp", "〰", "Bass Warp", "WholeBody", "#FF76E8", 0.42, 1.16, "Auto-FX visible in the library now: bass blur/warp accent."));
            BeatLabHeroEffects.Add(new BeatLabHeroEffectOption("pullback", "Pullback", "Pull", "↙", "Pullback", "WholeBody", "#B6F7FF", 0.46, 1.08, "Auto-FX visible in the library now: pull and release accent."));
        }

        if (BeatLabHeroTargets.Count == 0)
        {
            // Every target ends with two values between 0 and 1; Auto, Tap and DrawArea share 0.50
            // and 0.56.
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Auto", "Auto", "Auto", "Let Obvovo pick the best current anchor.", 0.50, 0.56));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Core", "Core / Belly", "Core", "Center body / belly area.", 0.50, 0.60));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Head", "Head / Face", "Head", "Face/head area.", 0.50, 0.30));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("LeftHand", "Left hand", "L hand", "Left-hand side of the frame.", 0.30, 0.42));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("RightHand", "Right hand", "R hand", "Right-hand side of the frame.", 0.70, 0.42));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Feet", "Feet / Steps", "Feet", "Footwork and floor hits.", 0.50, 0.82));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("WholeBody", "Whole body", "Body", "Whole performer/body.", 0.50, 0.52));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Background", "Background", "BG", "Background energy behind the subject.", 0.84, 0.34));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("Tap", "Tap position", "Tap", "Click the preview to place the effect.", 0.50, 0.56));
            BeatLabHeroTargets.Add(new BeatLabHeroTargetOption("DrawArea", "Draw area", "Area", "V1 stores the clicked center; area drawing is a later upgrade.", 0.50, 0.56));
        }

        // An id that is blank, or no longer in the catalogue, is replaced with the first effect's
        // id and label, so later lookups by id find a match. The target is left as it was.
        if (string.IsNullOrWhiteSpace(Data.SelectedBeatLabHeroEffectId) ||
            BeatLabHeroEffects.All(x => x.EffectId != Data.SelectedBeatLabHeroEffectId))
        {
            var first = BeatLabHeroEffects.First();
            Data.SelectedBeatLabHeroEffectId = first.EffectId;
            Data.SelectedBeatLabHeroEffectName = first.Label;
        }

        // The control layer is refreshed before the notifications are raised, as the other
        // selection methods also do.
        RefreshBeatLabControlLayer();
        NotifyHeroEffectStateChanged();
    }

    public void SelectBeatLabHeroEffect(string effectId)
    {
        InitializeBeatLabHeroEffects();

        // An unknown effectId does not fail; it selects the first catalogue entry, the same
        // fallback used during initialization.
        var effect = BeatLabHeroEffects.FirstOrDefault(x => x.EffectId == effectId)
                     ?? BeatLabHeroEffects.First();
        Data.SelectedBeatLabHeroEffectId = effect.EffectId;
        Data.SelectedBeatLabHeroEffectName = effect.Label;

        // Do not force Core just because a Hero Effect was selected. The effect card itself has a
        // DefaultTarget, but Beat Lab must preserve the user's chosen target independently.
        // This prevents "Feet / Steps" or any other currently selected target from silently becoming Core.
        if (string.IsNullOrWhiteSpace(Data.SelectedBeatLabHeroTarget) ||
            Data.SelectedBeatLabHeroTarget == "Auto")
        {
            // Notification is held back here because NotifyHeroEffectStateChanged runs once at the
            // end of this method.
            SetBeatLabHeroTarget(effect.DefaultTarget, notify: false);
        }

        Data.LastBeatLabHeroEffectSummary = $"{effect.Label} selected. Choose a target and apply it to this moment.";
        RefreshBeatLabControlLayer();
        NotifyHeroEffectStateChanged();
    }

    public void SelectBeatLabHeroTarget(string targetId)
    {
        SetBeatLabHeroTarget(targetId, notify: false);
        // Tap and DrawArea get the placement prompt because SetBeatLabHeroTarget leaves the stored
        // X/Y unchanged for them; their point comes later from SetBeatLabManualTarget.
        Data.LastBeatLabHeroEffectSummary = targetId is "Tap" or "DrawArea"
            ? "Tap the preview to place it, then add it to the mix."
            : $"Target set to {ResolveTargetLabel(targetId)}. Add it to the mix when ready.";
        RefreshBeatLabControlLayer();
        NotifyHeroEffectStateChanged();
    }



    public void SelectBeatLabHeroDurationMode(string mode)
    {
        Data.EnsureBeatLabHeroEffectDefaults();
        Data.BeatLabHeroEffectDurationMode = NormalizeDurationMode(mode);
        // The length mode is turned into a render scope, and that scope is pushed onto the draft
        // FX already in the mix. The returned count decides which message is shown.
        var scope = BeatLabEffectIntentContractResolver.ScopeFromBeatLabDurationMode(Data.BeatLabHeroEffectDurationMode);
        var changed = ApplyBeatLabHeroScopeToExistingEffects(scope);
        Data.LastBeatLabHeroEffectSummary = scope == "FullScene"
            ? (changed > 0 ? $"Full Scene scope applied to {changed} draft FX. It still fires only on beat + dancer motion." : "Full Scene scope ready. It still fires only on beat + dancer motion.")
            : (changed > 0 ? $"Smart scope applied to {changed} draft FX. Obvovo gates it by motion and beat." : "Smart scope ready. Obvovo gates it by motion and beat.");
        // The draft is marked changed, and the handoff and quick-fix texts are rewritten, only
        // when at least one existing FX actually changed. Otherwise only the summary and the
        // notifications change.
        if (changed > 0)
        {
            MarkBeatLabDraftChanged("Beat Lab mix changed after scope edit. Rebuild preview before judging it.");
            Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect scope changed. Render package will be rebuilt.";
            Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
            RefreshBeatLabControlLayer();
            NotifyFixDeckChanged();
        }
        NotifyAll();
        NotifyHeroEffectStateChanged();
    }

    public void SetBeatLabManualTarget(double normalizedX, double normalizedY)
    {
        Data.EnsureBeatLabHeroEffectDefaults();
        // Inputs are clamped into 0 to 1 before binding, and NaN or infinity becomes 0.5. For
        // example, a click at (1.3, -0.2) is stored as (1, 0).
        Data.BeatLabHeroTargetX = Clamp01(normalizedX);
        Data.BeatLabHeroTargetY = Clamp01(normalizedY);
        // The old bound part is cleared first, so a previous body binding does not survive a click
        // that fails to bind.
        Data.BeatLabHeroTargetBoundPart = string.Empty;

        // Tap is only a placement mode. If the clicked point lands near the dancer,
        // convert it to a stable body anchor so the FX temporarily follows body movement
        // instead of being pinned to one coordinate on screen.
        if (Data.SelectedBeatLabHeroTarget != "DrawArea")
        {
            // On success both the selected target and the bound part become the body part, and the
            // stored point moves to the attached point, clamped again. On failure the target falls
            // back to plain "Tap".
            if (TryBindManualTapToNearestBodyPart(Data.BeatLabHeroTargetX, Data.BeatLabHeroTargetY, out var boundTarget, out var attachedPoint))
            {
                Data.SelectedBeatLabHeroTarget = boundTarget;
                Data.BeatLabHeroTargetBoundPart = boundTarget;
                Data.LastBeatLabHeroEffectSummary = string.Format(CultureInfo.InvariantCulture, "Anchor attached to {0}. The effect follows that movement.", ResolveTargetLabel(boundTarget));
                Data.BeatLabHeroTargetX = Clamp01(attachedPoint.X);
                Data.BeatLabHeroTargetY = Clamp01(attachedPoint.Y);
            }
            else
            {
                Data.SelectedBeatLabHeroTarget = "Tap";
                Data.LastBeatLabHeroEffectSummary = string.Format(CultureInfo.InvariantCulture, "Manual target set at X {0:0.00}, Y {1:0.00}. Add it to the mix.", Data.BeatLabHeroTargetX, Data.BeatLabHeroTargetY);
            }
        }
        else
        {
            // In DrawArea mode the clicked point is stored as the centre without binding, and the
            // target stays DrawArea.
            Data.LastBeatLabHeroEffectSummary = string.Format(CultureInfo.InvariantCulture, "Manual target set at X {0:0.00}, Y {1:0.00}. Add it to the mix.", Data.BeatLabHeroTargetX, Data.BeatLabHeroTargetY);
        }

        RefreshBeatLabControlLayer();
        NotifyHeroEffectStateChanged();
    }

    public BeatMusicEffectChip? ApplySelectedBeatLabHeroEffect(double previewTimeSeconds)
    {
        InitializeBeatLabHeroEffects();
        var effect = BeatLabHeroEffects.FirstOrDefault(x => x.EffectId == Data.SelectedBeatLabHeroEffectId)
                     ?? BeatLabHeroEffects.FirstOrDefault();
        // Null is returned only when the catalogue is still empty after initialization.
        if (effect is null)
            return null;

        // The clip length is at least 0.5 s, and the start stays 0.08 s inside each end. A 12 s
        // clip with preview time 10 keeps 10, while preview time -1 becomes 0.08. A 0.3 s clip is
        // treated as 0.5, which gives a start range of 0.08 to 0.42.
        var duration = Math.Max(0.5, Data.EffectiveShortDurationSeconds());
        var startSeconds = Math.Clamp(previewTimeSeconds, 0.08, Math.Max(0.10, duration - 0.08));
        // A blank selected target falls back to the effect's own default target before
        // normalization.
        var requestedTarget = NormalizeTargetId(string.IsNullOrWhiteSpace(Data.SelectedBeatLabHeroTarget) ? effect.DefaultTarget : Data.SelectedBeatLabHeroTarget);
        var effectId = ResolveEffectId(effect.EffectChipName);

        // Target intent guard:
        // UI targets are semantic body parts. Effect names must respect the target geometry.
        if (!BeatLabTargetIntentGuard.TryAcceptExplicitTarget(effect.EffectChipName, effectId, requestedTarget, out var target, out var redirectReason))
        {
            Log.Information("[BEAT_LAB_ADD_TARGET_REDIRECTED] Effect={Effect} RequestedTarget={RequestedTarget} AppliedTarget={AppliedTarget} Reason={Reason}",
                effectId, requestedTarget, target, redirectReason);
            // When the guard redirects, its target replaces both the selected target and the bound
            // part in Data, so the panel shows where the effect actually landed.
            requestedTarget = NormalizeTargetId(target);
            Data.SelectedBeatLabHeroTarget = requestedTarget;
            Data.BeatLabHeroTargetBoundPart = requestedTarget;
        }
        else
        {
            // The accepted path still uses the guard's output target, normalized, and not the
            // requested value.
            requestedTarget = NormalizeTargetId(target);
        }
        // The chip list is created if it is null, so that hydration, the auto-FX counts and the
        // append below all have a list to work on.
        Data.EffectChips ??= new List<BeatMusicEffectChip>();
        // The manifest preview path is resolved before hydration. It is later passed to
        // MarkUserOwned, and its file name is logged; a null path is logged as an empty name.
        var draftVariantManifestForHydration = BeatMusicVariantAutoFxBeatLabHandoff.ResolveSelectedVariantAutoFxManifestPreviewPath(
            Data,
            Data.BeatLabSelectedVariantPreviewPath,
            Data.SelectedVariant);
        // The hydration result is used here only for the log line after the append.
        var hydratedBeforeAppend = BeatMusicVariantAutoFxBeatLabHandoff.EnsureSelectedVariantAutoFxForBeatLabDraft(
            Data,
            Data.SelectedVariant,
            "BeforeAddBeatLabHeroEffect");

        // The point is resolved at the chip's start time, not at the live preview time, so the X/Y
        // written into Reason and DanceDirection match the moment the effect begins.
        var point = ResolveTargetPointAt(requestedTarget, startSeconds);
        var strengthLabel = ResolveBeatLabStrengthLabel(effect.Intensity);
        // The 32-character "N" form of a new GUID is cut to its first 12 characters. This id later
        // selects the new chip in the applied list.
        var placementId = Guid.NewGuid().ToString("N")[..12];
        var effectTarget = BeatLabEffectIntentContractResolver.NormalizeAnchor(requestedTarget);
        var renderScope = BeatLabEffectIntentContractResolver.ScopeFromBeatLabDurationMode(Data.BeatLabHeroEffectDurationMode);
        var motionRequired = BeatLabTargetIntentGuard.RequiresTrueMoveAccent(effect.EffectChipName, effectId);
        // Effects that the guard says need a real move accent fire on beat plus motion; all others
        // fire on peaks alone.
        var triggerMode = motionRequired ? "BeatAndMotion" : "PeakOnly";
        var cooldown = ResolveBeatLabHeroCooldownSeconds(effect.EffectChipName);

        // The start is rounded to three decimals, but the length is computed from the unrounded
        // start. When no bound part is stored, the Reason text reports the effect target as
        // BoundPart. Confidence and fit scores are fixed values for user-placed chips.
        var chip = new BeatMusicEffectChip(
            effect.EffectChipName,
            effectId,
            Math.Round(startSeconds, 3),
            ResolveBeatLabHeroDurationSeconds(effect, startSeconds, duration),
            effect.Intensity,
            effect.AccentHex)
        {
            MatchedBeatKind = "Beat Lab Hero",
            MatchedRole = effectTarget,
            MatchConfidence = 0.92,
            Reason = BeatLabEffectIntentContractResolver.ApplyToReason(
                string.Format(CultureInfo.InvariantCulture,
                    "Beat Lab Hero Effect; Target={0}; BoundPart={1}; X={2:0.000}; Y={3:0.000}; UserPlaced=true; UserDurationMode={4};",
                    effectTarget,
                    string.IsNullOrWhiteSpace(Data.BeatLabHeroTargetBoundPart) ? effectTarget : BeatLabEffectIntentContractResolver.NormalizeAnchor(Data.BeatLabHeroTargetBoundPart!),
                    point.X,
                    point.Y,
                    NormalizeDurationMode(Data.BeatLabHeroEffectDurationMode)),
                effectTarget,
                renderScope,
                triggerMode,
                motionRequired,
                cooldown,
                strengthLabel),
            BeatLabAnchorTarget = effectTarget,
            BeatLabRenderScope = renderScope,
            BeatLabTriggerMode = triggerMode,
            BeatLabMotionRequired = motionRequired,
            BeatLabCooldownSeconds = cooldown,
            EffectFitScore = 1.0,
            EffectSceneSupportScore = 1.0,
            EffectFitFamily = ResolveEffectFamily(effect.EffectChipName),
            EffectFitReason = $"User-selected Beat Lab Hero Effect · {strengthLabel}",
            DanceTargetRegion = effectTarget,
            DanceDirectionX = point.X,
            DanceDirectionY = point.Y,
            UserPlacementId = placementId
        };

        // Auto-FX chips must remain in the draft stack; the user's effect is appended next to them.
        chip = BeatMusicUserHeroEffectGuard.MarkUserOwned(chip, Data.SelectedVariant, draftVariantManifestForHydration);
        // The draft stack is protected both before and after the append, and the auto-FX count is
        // taken on each side. The log line then shows whether adding the user chip changed the
        // auto-FX count.
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, "BeforeAddBeatLabHeroEffect");
        var autoBefore = Data.EffectChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        // The list receives the chip returned by Normalize, while the local chip that is logged,
        // used for selection and returned is the result of MarkUserOwned.
        Data.EffectChips.Add(BeatMusicUserHeroEffectGuard.Normalize(chip));
        BeatMusicUserHeroEffectGuard.ProtectBeatLabDraftStack(Data, "AfterAddBeatLabHeroEffect");
        var autoAfter = Data.EffectChips.Count(BeatMusicUserHeroEffectGuard.IsVariantAutoFx);
        Log.Information("[BEAT_LAB_FX_STACK_APPEND_PRESERVED] Added={Added} HydratedAutoFx={HydratedAutoFx} AutoFxBefore={AutoFxBefore} AutoFxAfter={AutoFxAfter} TotalFx={TotalFx} Variant={Variant} ManifestPreview={ManifestPreview}",
            chip.EffectId,
            hydratedBeforeAppend,
            autoBefore,
            autoAfter,
            Data.EffectChips.Count,
            Data.SelectedVariant,
            Path.GetFileName(draftVariantManifestForHydration ?? string.Empty));

        MarkBeatLabDraftChanged("Beat Lab mix changed after adding an FX. Rebuild preview before judging it.");
        Data.LastPreparedHandoffSummary = "Beat Lab Hero Effect added to draft mix.";
        // The summary names the gating kind that was chosen above: beat plus motion when motion is
        // required, otherwise the music pulse.
        Data.LastBeatLabHeroEffectSummary = motionRequired
            ? $"Added {effect.Label} to {ResolveTargetLabel(effectTarget)} · {renderScope} · beat + motion gated. Press Show Mix to preview."
            : $"Added {effect.Label} to {ResolveTargetLabel(effectTarget)} · {renderScope} · music pulse gated. Press Show Mix to preview.";
        Data.LastQuickFix = Data.LastBeatLabHeroEffectSummary;
        NotifyAll();
        RefreshBeatLabControlLayer();
        // The new chip is selected by the placement id generated above, after the control layer
        // has been refreshed.
        SelectBeatLabAppliedHeroEffect(chip.UserPlacementId);
        NotifyHeroEffectStateChanged();
        NotifyFixDeckChanged();
        return chip;
    }

    private void SetBeatLabHeroTarget(string targetId, bool notify)
    {
        Data.EnsureBeatLabHeroEffectDefaults();
        var normalized = NormalizeTargetId(targetId);
        Data.SelectedBeatLabHeroTarget = normalized;
        // Tap and DrawArea keep the previous bound part and X/Y, so a manually placed point
        // survives reselecting those modes. Every other target overwrites both with its point at
        // the live preview time.
        if (normalized != "Tap" && normalized != "DrawArea")
        {
            Data.BeatLabHeroTargetBoundPart = normalized;
        }

        var point = ResolveTargetPointAt(normalized, BeatLabLivePreviewTimeSeconds);
        if (normalized != "Tap" && normalized != "DrawArea")
        {
            Data.BeatLabHeroTargetX = point.X;
            Data.BeatLabHeroTargetY = point.Y;
        }
        if (notify)
            NotifyHeroEffectStateChanged();
    }

    private double ResolveBeatLabHeroDurationSeconds(BeatLabHeroEffectOption effect, double startSeconds, double totalDurationSeconds)
    {
        // Only the Color Trail Pro trail follows the length mode; every other effect stays a short burst.
        var mode = NormalizeDurationMode(Data.BeatLabHeroEffectDurationMode);
        // The end room leaves a 0.05 s tail and is never below 0.35 s. A 12 s clip starting at 10
        // gives 1.95.
        var maxUntilEnd = Math.Max(0.35, totalDurationSeconds - startSeconds - 0.05);
        var isTrailFamily = string.Equals(effect.EffectChipName, "Color Trail Pro", StringComparison.OrdinalIgnoreCase);

        // Non-trail effects ignore the length mode and are clamped to 0.18 to 2.50 s, so a
        // catalogue length of 1.42 is kept as it is.
        if (!isTrailFamily)
            return Math.Clamp(effect.DurationSeconds, 0.18, 2.50);

        // In full-clip mode the trail lasts at least 2 s even near the end: a 12 s clip starting
        // at 10 gives 1.95, which is raised to 2.0.
        if (mode == "FullClip")
            return Math.Clamp(maxUntilEnd, 2.0, Math.Max(2.0, totalDurationSeconds));

        // In auto mode the trail takes the larger of its own length and 22% of the clip, clamped
        // to 3.2 to 7.2 s. A 20 s clip gives 4.4; a 60 s clip gives 13.2, which is capped at 7.2.
        return Math.Clamp(Math.Max(effect.DurationSeconds, totalDurationSeconds * 0.22), 3.2, 7.2);
    }

    private static string NormalizeDurationMode(string? mode)
    {
        // Null and any unrecognized mode become "Auto", so callers only ever compare against
        // "FullClip".
        return mode is "FullClip" or "Clip" or "WholeClip"
            ? "FullClip"
            : "Auto";
    }

    private string ResolveTargetLabel(string target)
    {
        // A catalogue label wins. The switch below covers ids that are not in the catalogue, such
        // as LeftFoot, Step, Clap and Swipe, and also serves while the catalogue is empty. An
        // unknown id is returned unchanged.
        var label = BeatLabHeroTargets.FirstOrDefault(x => x.TargetId == target)?.Label;
        if (!string.IsNullOrWhiteSpace(label))
            return label;

        return target switch
        {
            "Auto" => "Auto",
            "Core" => "Core / Belly",
            "Head" => "Head / Face",
            "LeftHand" => "Left hand",
            "RightHand" => "Right hand",
            "LeftFoot" => "Left foot",
            "RightFoot" => "Right foot",
            "Feet" => "Feet / Steps",
            "Step" => "Step impact",
            "Clap" => "Clap point",
            "Swipe" => "Swipe movement",
            "WholeBody" => "Whole body",
            "Background" => "Background",
            "Tap" => "Tap position",
            "DrawArea" => "Draw area",
            _ => target
        };
    }

    private static string ResolveEffectId(string effectName)
    {
        // Names match exactly and case-sensitively. This switch and ResolveEffectFamily cover the
        // same nineteen names, so a name added to one and not the other falls to that switch's
        // default: Punch here, BeatPunchPro there.
        return effectName switch
        {
            "Color Trail Pro" => "VS|SD.Beat.ColorTrailPro",
            "Hip Color Trail" => "VS|SD.Beat.HipColorTrail",
            "Core Orbit Glow" => "VS|SD.Beat.CoreOrbitGlow",
            "Foot Step Spark" => "VS|SD.Beat.FootStepSpark",
            "Arm Swipe Trail" => "VS|SD.Beat.ArmSwipeTrail",
            "Body Bounce Slam" => "VS|SD.Beat.BodyBounceSlam",
            "Clean Pose Glow" => "VS|SD.Beat.CleanPoseGlow",
            "Impact Flash" => "VS|SD.Beat.ImpactFlash",
            "Beat Zoom" => "VS|SD.Beat.BeatZoom",
            "Color Pulse" => "VS|SD.Beat.ColorPulse",
            "Vignette Slam" => "VS|SD.Beat.VignetteSlam",
            "Camera Snap" => "VS|SD.Beat.CameraSnap",
            "Bass Warp" => "VS|SD.Beat.BassWarp",
            "Bass Blur" => "VS|SD.Beat.BassBlur",
            "Pullback" => "VS|SD.Beat.Pullback",
            "Neon Trace" => "VS|SD.Beat.NeonTrace",
            "Drop Slam" => "VS|SD.Beat.DropSlam",
            "Echo Trail" => "VS|SD.Beat.EchoTrail",
            "Directional Smear" => "VS|SD.Beat.DirectionalSmear",
            _ => "VS|SD.Beat.Punch"
        };
    }

    private static string ResolveEffectFamily(string effectName)
    {
        // Some families do not repeat the effect name: "Vignette Slam" maps to VignettePulse and
        // "Pullback" maps to BuildPullback.
        return effectName switch
        {
            "Color Trail Pro" => "DanceColorTrailPro",
            "Hip Color Trail" => "DanceHipTrail",
            "Core Orbit Glow" => "DanceCoreOrbit",
            "Foot Step Spark" => "DanceStepSpark",
            "Arm Swipe Trail" => "DanceArmSwipe",
            "Body Bounce Slam" => "DanceBodyBounce",
            "Clean Pose Glow" => "DancePoseGlow",
            "Beat Zoom" => "BeatZoom",
            "Color Pulse" => "ColorPulse",
            "Vignette Slam" => "VignettePulse",
            "Camera Snap" => "CameraSnap",
            "Bass Warp" => "BassWarp",
            "Bass Blur" => "BassBlur",
            "Pullback" => "BuildPullback",
            "Neon Trace" => "NeonTrace",
            "Echo Trail" => "EchoTrail",
            "Directional Smear" => "DirectionalSmear",
            "Impact Flash" => "ImpactFlash",
            "Drop Slam" => "DropSlam",
            _ => "BeatPunchPro"
        };
    }

    private static double ResolveBeatLabHeroCooldownSeconds(string effectName)
    {
        // The first matching keyword wins, so the order of checks matters. "Drop Slam" matches
        // Slam and gets 0.62. "Color Trail Pro" matches Color before Trail and gets 0.44, not
        // 0.48. "Camera Snap" matches nothing and gets the default 0.52, the same value a blank
        // name gets.
        if (string.IsNullOrWhiteSpace(effectName))
            return 0.52;

        if (effectName.Contains("Body Bounce", StringComparison.OrdinalIgnoreCase) ||
            effectName.Contains("Slam", StringComparison.OrdinalIgnoreCase))
            return 0.62;

        if (effectName.Contains("Step", StringComparison.OrdinalIgnoreCase) ||
            effectName.Contains("Spark", StringComparison.OrdinalIgnoreCase))
            return 0.38;

        if (effectName.Contains("Flash", StringComparison.OrdinalIgnoreCase))
            return 0.24;

        if (effectName.Contains("Zoom", StringComparison.OrdinalIgnoreCase))
            return 0.42;

        if (effectName.Contains("Color", StringComparison.OrdinalIgnoreCase) ||
            effectName.Contains("Vignette", StringComparison.OrdinalIgnoreCase))
            return 0.44;

        if (effectName.Contains("Trail", StringComparison.OrdinalIgnoreCase) ||
            effectName.Contains("Orbit", StringComparison.OrdinalIgnoreCase) ||
            effectName.Contains("Glow", StringComparison.OrdinalIgnoreCase))
            return 0.48;

        return 0.52;
    }


    private void NotifyHeroEffectStateChanged()
    {
        // Every hero-related property is raised, including both catalogues and the preview-quality
        // values, so one call after any change refreshes all bound text. This also re-runs the
        // status getter's defaults call.
        OnPropertyChanged(nameof(BeatLabHeroEffects));
        OnPropertyChanged(nameof(BeatLabHeroTargets));
        OnPropertyChanged(nameof(SelectedBeatLabHeroEffectText));
        OnPropertyChanged(nameof(SelectedBeatLabHeroTargetText));
        OnPropertyChanged(nameof(SelectedBeatLabHeroDurationText));
        OnPropertyChanged(nameof(BeatLabHeroEffectStatusText));
        OnPropertyChanged(nameof(BeatLabEditPreviewQualityText));
        OnPropertyChanged(nameof(BeatLabFxDensityText));
        OnPropertyChanged(nameof(BeatLabPreviewQualityBadge));
        OnPropertyChanged(nameof(BeatLabPreviewQualityHint));
        OnPropertyChanged(nameof(UseFullHdBeatLabPreview));
    }

    private static string NormalizeBeatLabFxDensityMode(string? value)
    {
        // Matching is exact, so "calm" in lower case becomes Balanced; "Hype" is accepted as a
        // spelling of Hyper.
        return value switch
        {
            "Calm" => "Calm",
            "Hyper" or "Hype" => "Hyper",
            _ => "Balanced"
        };
    }

    private static double Clamp01(double value)
    {
        // NaN and infinity go to the centre value 0.5 rather than to an edge. Other values are
        // clamped, so -0.2 becomes 0 and 1.3 becomes 1.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.5;
        return Math.Max(0, Math.Min(1, value));
    }
}
