/*
 * Turns UI requests on the active timeline into Scene Director event upserts: placing a toy,
 * expanding a behavior, adding echoes or a cause chain, and writing Inspector creator controls,
 * style, variant or a look reset onto the selected local effect event. Each public operation runs
 * its body through ExecuteGuardedOperation and returns false at the first failed check or refused
 * upsert. Edits to an existing event work on a clone of the selected event and send that clone to
 * the command coordinator as the replacement. All operations read the shared SessionState for the
 * active media unit, card id, playhead and selection, and after a successful upsert they select
 * the saved event and write a tagged log line.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Serilog;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// Timeline editor for Scene Director events.
///
/// The UI can ask for simple operations such as "place Confetti" or
/// "soften Halftone". This service turns those requests into
/// MediaUnit-local effect/NLA edits while leaving the source story and the
/// creator's truth untouched until export or explicit Final Look bake.
/// </summary>
public sealed partial class SceneDirectorEventOperationsService
{
    /// <summary>
    /// Every collaborator is required and a null argument throws ArgumentNullException, so the
    /// operations below use these fields without their own null checks.
    /// </summary>
    public SceneDirectorEventOperationsService(
        SceneDirectorSessionController sessionController,
        SceneDirectorSelectionService selectionService,
        SceneDirectorCommandCoordinator commandCoordinator,
        SceneToyCatalog toyCatalog,
        StoryBehaviorCatalog behaviorCatalog,
        StoryBehaviorExpander behaviorExpander,
        SceneDirectorCauseChainService causeChainService,
        SceneDirectorEchoPlanner echoPlanner,
        SceneDirectorMutationService mutationService,
        SceneDirectorClipboardService clipboardService)
    {
        _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
        _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        _commandCoordinator = commandCoordinator ?? throw new ArgumentNullException(nameof(commandCoordinator));
        _toyCatalog = toyCatalog ?? throw new ArgumentNullException(nameof(toyCatalog));
        _behaviorCatalog = behaviorCatalog ?? throw new ArgumentNullException(nameof(behaviorCatalog));
        _behaviorExpander = behaviorExpander ?? throw new ArgumentNullException(nameof(behaviorExpander));
        _causeChainService = causeChainService ?? throw new ArgumentNullException(nameof(causeChainService));
        _echoPlanner = echoPlanner ?? throw new ArgumentNullException(nameof(echoPlanner));
        _mutationService = mutationService ?? throw new ArgumentNullException(nameof(mutationService));
        _clipboardService = clipboardService ?? throw new ArgumentNullException(nameof(clipboardService));
    }

    /// <summary>
    /// Returns false at the first failed step: no active timeline, unknown toy id, no resolvable
    /// target, no local event, or a refused upsert. Beat toys leave early for the whole-scene path,
    /// so everything after that branch handles selection-bound toys only.
    /// </summary>
    public bool ApplyToyToSelection(string toyId)
    {
        return ExecuteGuardedOperation(nameof(ApplyToyToSelection), () =>
        {
            if (_sessionController.ActiveTimeline == null)
            {
                return false;
            }

            SceneToyDefinition? toy = _toyCatalog.Find(toyId);
            if (toy == null)
            {
                return false;
            }

            if (SceneDirectorEffectIds.IsSceneDirectorBeat(toy.EffectId))
            {
                // FX/Beats are not selection-bound on purpose. They are sparse
                // scene-moment accents applied to the whole scene of the active
                // MediaUnit rather than to the selected target.
                return ApplyBeatEffectToScene(toyId);
            }

            SceneDirectorTargetBinding? target = ResolveTarget();
            if (target == null)
            {
                return false;
            }

            // An ambient toy is widened to a full-field binding that keeps the selected target's
            // label and id; any other toy binds to the selected target as resolved.
            SceneDirectorTargetBinding targetBinding = SceneDirectorAmbientLayerRules.IsAmbientToy(toy)
                ? SceneDirectorAmbientLayerRules.CreateFullFieldTarget(target.Label, target.TargetId)
                : target;

            // The lookup uses the possibly widened binding, so an ambient toy finds or creates its
            // event under the full-field binding rather than under the selected target.
            SceneDirectorLocalEffectEvent? local = ResolveOrCreateLocalEvent(targetBinding);
            if (local == null)
            {
                return false;
            }

            _toyCatalog.Apply(local, toy);
            // Applying a Scene Toy is an explicit creator choice, so the
            // event is marked as user-controlled.
            EnsureUserControlled(local, true);
            local.IsEnabled = true;
            // The event is tied to the currently active media unit, whatever media unit it carried
            // before the toy was applied.
            local.MediaUnitId = _sessionController.SessionState.ActiveMediaUnitId;
            // The stored binding is the result of Clone(), not the targetBinding instance itself.
            local.TargetBinding = targetBinding.Clone();
            SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(local);
            // The default duration needs the active timeline, the session's total duration and the
            // base preview timing map path; when there is no active story data the path argument
            // is null.
            SceneDirectorAmbientLayerRules.ApplyDefaultDuration(
                local,
                _sessionController.ActiveTimeline,
                _sessionController.SessionState.TotalDurationSeconds,
                _sessionController.ActiveStoryData?.SceneDirectorBasePreviewTimingMapPath);
            // Runs after the toy, ambient and duration steps, and acts only when the event's
            // EffectId is a beat id at this point.
            NormalizeBeatLocalEventIfNeeded(local);
            // Stack order is resolved after timing and normalization, against the binding's target
            // id, so it sees the event's final shape.
            local.StackOrder = ResolveStackOrder(local, targetBinding.TargetId);
            // Touch comes after every mutation above, before the event is saved.
            local.Touch();

            // Selection below uses savedEventId reported by this upsert, not local.EventId, which
            // is what the log line records.
            if (!UpsertLocalEventAbsorbingDuplicate(local, "Inspector", "Apply toy " + toyId, out Guid savedEventId))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, savedEventId);
            Log.Information(
                "[SCENE_DIRECTOR_TOY_APPLY] CardId={CardId} EventId={EventId} TargetId={TargetId} ToyId={ToyId} StackOrder={StackOrder}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                local.EventId,
                targetBinding.TargetId,
                toyId,
                local.StackOrder);
            return true;
        });
    }

    /// <summary>
    /// Null events and non-beat events pass through unchanged. For a beat, the event's own ToyId is
    /// handed to StampBeatFullFrameSceneEvent, and the resulting start, end and duration are logged
    /// with Scope=FullFrame and no target.
    /// </summary>
    private void NormalizeBeatLocalEventIfNeeded(SceneDirectorLocalEffectEvent local)
    {
        if (local == null || !SceneDirectorEffectIds.IsSceneDirectorBeat(local.EffectId))
        {
            return;
        }

        // A beat event must be pushed into the full-frame scene role
        // before SDBasePreview is compiled.
        StampBeatFullFrameSceneEvent(local, local.ToyId);

        Log.Information(
            "[SD_BEAT_SCENE_EFFECT_NORMALIZED] CardId={CardId} EventId={EventId} ToyId={ToyId} Effect={Effect} Scope=FullFrame TargetId=<none> Start={Start:F3} End={End:F3} Duration={Duration:F3}",
            _sessionController.SessionState.ActiveCardId ?? "<none>",
            local.EventId,
            local.ToyId ?? "<none>",
            local.EffectId ?? "<none>",
            local.StartTimeSeconds,
            local.EndTimeSeconds,
            local.DurationSeconds);
    }

    /// <summary>
    /// Reads the "Duration" entry, rejects NaN and infinities, and clamps the rest into 0.16 to
    /// 0.36 seconds. For example 0.5 gives 0.36, 0.1 gives 0.16, and a missing key or null
    /// dictionary gives 0.24.
    /// </summary>
    private static double ResolveBeatDurationSeconds(IReadOnlyDictionary<string, double> values)
    {
        if (values != null &&
            values.TryGetValue("Duration", out double value) &&
            !double.IsNaN(value) &&
            !double.IsInfinity(value))
        {
            return Math.Clamp(value, 0.16d, 0.36d);
        }

        return 0.24d;
    }

    /// <summary>
    /// The behavior id is checked against the catalog before expansion, and a miss logs a warning.
    /// The expander receives the timeline, target, playhead, total duration and active media unit.
    /// Generated events are prepared and upserted in list order, and a refused upsert returns false
    /// at once, leaving the earlier events in this loop as they were upserted.
    /// </summary>
    public bool ApplyBehaviorToSelection(string behaviorId)
    {
        return ExecuteGuardedOperation(nameof(ApplyBehaviorToSelection), () =>
        {
            if (_sessionController.ActiveTimeline == null)
            {
                return false;
            }

            SceneDirectorTargetBinding? target = ResolveTarget();
            if (target == null)
            {
                return false;
            }

            if (_behaviorCatalog.Find(behaviorId) == null)
            {
                Log.Warning(
                    "[SCENE_DIRECTOR_BEHAVIOR_MISSING] CardId={CardId} BehaviorId={BehaviorId}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>",
                    behaviorId);
                return false;
            }

            IReadOnlyList<SceneDirectorEventBase> expanded = _behaviorExpander.Expand(
                _sessionController.ActiveTimeline,
                target,
                behaviorId,
                _sessionController.SessionState.PlayheadSeconds,
                _sessionController.SessionState.TotalDurationSeconds,
                _sessionController.SessionState.ActiveMediaUnitId);

            if (expanded == null || expanded.Count == 0)
            {
                return false;
            }

            // The last SceneDirectorBehaviorEvent wins selection, or else the first generated
            // event. For example [local A, behavior B, local C] selects B, [A, C] selects A, and
            // [B1, B2] selects B2.
            Guid preferredSelectedEventId = Guid.Empty;
            foreach (SceneDirectorEventBase generated in expanded)
            {
                PrepareAppendedEvent(generated);
                if (!_commandCoordinator.UpsertEvent(generated, "Inspector", "Apply behavior " + behaviorId))
                {
                    return false;
                }

                if (generated is SceneDirectorBehaviorEvent)
                {
                    preferredSelectedEventId = generated.EventId;
                }
                else if (preferredSelectedEventId == Guid.Empty)
                {
                    preferredSelectedEventId = generated.EventId;
                }
            }

            if (preferredSelectedEventId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, preferredSelectedEventId);
            }

            Log.Information(
                "[SCENE_DIRECTOR_BEHAVIOR_APPLY] CardId={CardId} BehaviorId={BehaviorId} TargetId={TargetId} ExpandedEvents={ExpandedEvents}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                behaviorId,
                target.TargetId,
                expanded.Count);
            return true;
        });
    }

    /// <summary>
    /// Needs both a resolved target and a visible selected event. ResolveEchoSeed derives the
    /// effect, toy and beat type that seed the planner, and the last argument passed to BuildEchoes
    /// is the literal 2.
    /// </summary>
    public bool AddEchoToSelection()
    {
        return ExecuteGuardedOperation(nameof(AddEchoToSelection), () =>
        {
            if (_sessionController.ActiveTimeline == null)
            {
                return false;
            }

            SceneDirectorTargetBinding? target = ResolveTarget();
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (target == null || selected == null)
            {
                return false;
            }

            (string effectId, string toyId, string beatType) = ResolveEchoSeed(selected);
            IReadOnlyList<SceneDirectorLocalEffectEvent> generated = _echoPlanner.BuildEchoes(
                _sessionController.ActiveTimeline,
                target,
                selected,
                toyId,
                effectId,
                beatType,
                2);

            if (generated == null || generated.Count == 0)
            {
                return false;
            }

            // Each successful upsert overwrites this id, so the last echo in the planner's order
            // ends up selected.
            Guid preferredSelectedEventId = Guid.Empty;
            foreach (SceneDirectorLocalEffectEvent echo in generated)
            {
                PrepareAppendedEvent(echo);
                // The reason string carries the source event id in "D" format (hyphenated GUID) so
                // the command names the event being echoed.
                if (!_commandCoordinator.UpsertEvent(echo, "Inspector", "Add echo " + selected.EventId.ToString("D")))
                {
                    return false;
                }

                preferredSelectedEventId = echo.EventId;
            }

            if (preferredSelectedEventId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, preferredSelectedEventId);
            }

            Log.Information(
                "[SCENE_DIRECTOR_ECHO_ADD] CardId={CardId} SourceEventId={SourceEventId} EchoCount={EchoCount}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                selected.EventId,
                generated.Count);
            return true;
        });
    }

    /// <summary>
    /// Gated only by a resolved target and a visible selected event; the chain is built from those
    /// with the literal "Chain" label and count 1.
    /// </summary>
    public bool AddCauseChainToSelection()
    {
        return ExecuteGuardedOperation(nameof(AddCauseChainToSelection), () =>
        {
            SceneDirectorTargetBinding? target = ResolveTarget();
            SceneDirectorEventBase? selected = ResolveSelectedVisibleEvent();
            if (target == null || selected == null)
            {
                return false;
            }

            // A selected local effect event passes its own ToyId; a null ToyId or any other event
            // type falls back to "RevealPulse".
            string toyId = selected is SceneDirectorLocalEffectEvent selectedLocal
                ? selectedLocal.ToyId ?? "RevealPulse"
                : "RevealPulse";

            IReadOnlyList<SceneDirectorLocalEffectEvent> generated = _causeChainService.BuildFollowUpChain(
                target,
                selected,
                toyId,
                "Chain",
                1);

            if (generated == null || generated.Count == 0)
            {
                return false;
            }

            // As with echoes, the last generated chain item in list order becomes the selection.
            Guid preferredSelectedEventId = Guid.Empty;
            foreach (SceneDirectorLocalEffectEvent item in generated)
            {
                PrepareAppendedEvent(item);
                if (!_commandCoordinator.UpsertEvent(item, "Inspector", "Add cause chain " + selected.EventId.ToString("D")))
                {
                    return false;
                }

                preferredSelectedEventId = item.EventId;
            }

            if (preferredSelectedEventId != Guid.Empty)
            {
                _selectionService.SelectEvent(_sessionController.SessionState.Selection, preferredSelectedEventId);
            }

            Log.Information(
                "[SCENE_DIRECTOR_CAUSE_CHAIN_ADD] CardId={CardId} SourceEventId={SourceEventId} ChainCount={ChainCount}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                selected.EventId,
                generated.Count);
            return true;
        });
    }

    /// <summary>
    /// Direct creator controls for selected Scene Director events.
    ///
    /// These controls are the single place where Inspector sliders write generic
    /// SceneDirector parameters. They intentionally stamp both specialized aliases
    /// and generic aliases so the creator's value resolves consistently.
    /// </summary>
    public bool SetSelectedCreatorControl(SceneDirectorCreatorControlKind kind, double value)
    {
        // Works on a clone of the selected local event. The value goes through Clamp01, is written
        // under every alias for the control kind, and then ownership is stamped. The ambient
        // payload is rebuilt only after those writes so it is built from the new values.
        // MediaUnitId is filled from the session only when the event has none.
        return ExecuteGuardedOperation(nameof(SetSelectedCreatorControl), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorLocalEffectEvent original)
            {
                return false;
            }

            // Only the clone is changed here, and it reaches the timeline solely through the
            // coordinator upsert below.
            var local = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(original);
            double normalized = Clamp01(value);
            WriteCreatorControl(local, kind, normalized);
            StampCreatorControlOwnership(local, kind);
            RefreshAmbientPayloadIfNeeded(local);

            MarkEventAsUserEdited(local, true);
            local.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            local.Touch();

            if (!_commandCoordinator.UpsertEvent(local, "CreatorControl", $"Set creator control {kind} {original.EventId:D}"))
            {
                return false;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, local.EventId);
            Log.Information(
                "[SD_CREATOR_CONTROL_SET] CardId={CardId} EventId={EventId} EffectId={EffectId} Control={Control} Value={Value:F3} Atmosphere={Atmosphere}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                local.EventId,
                local.EffectId ?? "<none>",
                kind,
                normalized,
                SceneDirectorAmbientLayerRules.IsAmbientEvent(local));
            return true;
        });
    }

    /// <summary>
    /// Each kind writes one value under several numeric aliases so that any reader resolves the
    /// same creator value. The two safety kinds also set a string flag with a 0.5 threshold: 0.5
    /// gives "true" and 0.49 gives "false". Any kind not listed falls to the default branch, which
    /// writes Amount and Intensity.
    /// </summary>
    private static void WriteCreatorControl(SceneDirectorLocalEffectEvent local, SceneDirectorCreatorControlKind kind, double value)
    {
        switch (kind)
        {
            case SceneDirectorCreatorControlKind.Texture:
                WriteTexture(local.NumericParams, value, local.EffectId);
                break;
            case SceneDirectorCreatorControlKind.Depth:
                WriteMany(local.NumericParams, value,
                    "Depth", "DepthLayering", "sdDepthAmount", "ambientDepthAmount");
                break;
            case SceneDirectorCreatorControlKind.Lens:
                WriteMany(local.NumericParams, value,
                    "Lens", "LensAmount", "LensDust", "LensDebris", "sdLensAmount", "ambientLensDensity");
                break;
            case SceneDirectorCreatorControlKind.Direction:
                WriteMany(local.NumericParams, value,
                    "Direction", "Angle", "direction", "sdDirection01");
                break;
            case SceneDirectorCreatorControlKind.KeepCaptionsClear:
                WriteMany(local.NumericParams, value,
                    "CaptionSafety", "CaptionSafe", "sdCaptionSuppression", "ambientCaptionSuppression");
                local.StringParams["KeepCaptionsClear"] = value >= 0.5 ? "true" : "false";
                break;
            case SceneDirectorCreatorControlKind.ProtectSubject:
                WriteMany(local.NumericParams, value,
                    "SubjectProtection", "ProtectSubject", "FaceProtection", "sdFaceProtection", "ambientSubjectProtection");
                local.StringParams["ProtectSubject"] = value >= 0.5 ? "true" : "false";
                break;
            default:
                WriteMany(local.NumericParams, value, "Amount", "Intensity");
                local.StringParams["UserEditedIntensity"] = "true";
                break;
        }
    }

    /// <summary>
    /// All effects get the three texture aliases. Ambient effect ids also receive the same value as
    /// Density, Particles, Crystals and Shimmer.
    /// </summary>
    private static void WriteTexture(IDictionary<string, double> values, double value, string? effectId)
    {
        WriteMany(values, value,
            "TextureAmount", "sdTextureAmount", "ambientTextureAmount");
        if (SceneDirectorEffectIds.IsSceneDirectorAmbient(effectId))
        {
            // Texture also carries into the ambient density/particle controls.
            WriteMany(values, value,
                "Density", "Particles", "Crystals", "Shimmer");
        }
    }

    /// <summary>
    /// Marks the event as user-owned, sets the creator override to 1 and the recipe-overwrite
    /// permission to 0, and records the changed kind by its enum name. UserEditedIntensity is set
    /// to "true" for every kind, not only the intensity branch.
    /// </summary>
    private static void StampCreatorControlOwnership(SceneDirectorLocalEffectEvent local, SceneDirectorCreatorControlKind kind)
    {
        local.NumericParams["sceneDirectorUserOwned"] = 1.0d;
        local.NumericParams["sdCreatorControlUserOverride"] = 1.0d;
        local.NumericParams["sdRecipeCanOverwriteCreatorControls"] = 0.0d;
        local.StringParams["CreatorControlsUserEdited"] = "true";
        local.StringParams["CreatorControlsLastChanged"] = kind.ToString();
        local.StringParams["UserEditedIntensity"] = "true";
    }

    /// <summary>
    /// Non-ambient events return untouched. For ambient events, the event is normalized first, then
    /// the payload is rebuilt from current params and stamped back into both dictionaries.
    /// </summary>
    private static void RefreshAmbientPayloadIfNeeded(SceneDirectorLocalEffectEvent local)
    {
        if (!SceneDirectorAmbientLayerRules.IsAmbientEvent(local))
        {
            return;
        }

        SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(local);
        // Each text input tries the sd-prefixed key, then the plain key, then an empty string.
        // Intensity reads Intensity, then Amount, then 0.65. Seed reads Seed, then sdMaterialSeed,
        // then 0.37.
        var payload = SceneDirectorAmbientLayerPayloadBuilder.Build(
            local.EffectId,
            local.NumericParams,
            ReadText(local.StringParams, "sdMaterialProfileId", ReadText(local.StringParams, "MaterialProfileId", string.Empty)),
            ReadText(local.StringParams, "sdStylePresetId", ReadText(local.StringParams, "StylePresetId", string.Empty)),
            ReadText(local.StringParams, "sdVariantId", ReadText(local.StringParams, "VariantId", string.Empty)),
            Read01(local.NumericParams, 0.65d, "Intensity", "Amount"),
            Read01(local.NumericParams, 0.37d, "Seed", "sdMaterialSeed"));
        SceneDirectorAmbientLayerPayloadBuilder.StampNumericParams(local.NumericParams, payload);
        SceneDirectorAmbientLayerPayloadBuilder.StampStringParams(local.StringParams, payload);
    }

    /// <summary>
    /// Blank keys are skipped, and every stored value goes through Clamp01 again, so callers may
    /// pass values they have not clamped.
    /// </summary>
    private static void WriteMany(IDictionary<string, double> values, double value, params string[] keys)
    {
        foreach (string key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                values[key] = Clamp01(value);
            }
        }
    }

    /// <summary>
    /// Keys are tried in the order given and the first present one wins; for keys
    /// "Intensity","Amount" over {"Amount":0.4} the result is 0.4. A null dictionary or no matching
    /// key yields the fallback passed through Clamp01.
    /// </summary>
    private static double Read01(
        IReadOnlyDictionary<string, double>? values,
        double fallback,
        params string[] keys)
    {
        if (values == null)
        {
            return Clamp01(fallback);
        }

        foreach (string key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) &&
                values.TryGetValue(key, out double value))
            {
                return Clamp01(value);
            }
        }

        return Clamp01(fallback);
    }

    /// <summary>
    /// A missing key, a null dictionary, or a blank or whitespace value all yield the fallback; a
    /// found value is returned trimmed.
    /// </summary>
    private static string ReadText(
        IReadOnlyDictionary<string, string>? values,
        string key,
        string fallback)
    {
        return values != null &&
               values.TryGetValue(key, out string? value) &&
               !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : fallback;
    }

    /// <summary>
    /// The preset resolved for styleId is written onto a clone, which is saved through the shared
    /// manual-look path with a reason naming the event and preset id.
    /// </summary>
    public bool SetSelectedLocalEffectStyle(string styleId)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedLocalEffectStyle), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorLocalEffectEvent original)
            {
                return false;
            }

            SceneDirectorProEffectStylePreset preset = SceneDirectorProEffectStyleCatalog.ResolveById(styleId);
            var local = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(original);
            WriteManualStyle(local, preset);

            return SaveManualLook(local, $"Set event color {original.EventId:D} -> {preset.Id}");
        });
    }

    /// <summary>
    /// Variants are resolved per effect, so the original event's EffectId is passed along with the
    /// requested variantId.
    /// </summary>
    public bool SetSelectedLocalEffectVariant(string variantId)
    {
        return ExecuteGuardedOperation(nameof(SetSelectedLocalEffectVariant), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorLocalEffectEvent original)
            {
                return false;
            }

            SceneDirectorProEffectVariantDefinition variant = SceneDirectorProEffectVariantCatalog.ResolveById(original.EffectId, variantId);
            var local = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(original);
            WriteManualVariant(local, variant);

            return SaveManualLook(local, $"Set event motion {original.EventId:D} -> {variant.Id}");
        });
    }

    /// <summary>
    /// Strips the manual style and variant from a clone. The save still goes through
    /// SaveManualLook, so the reset event is also marked as user-edited.
    /// </summary>
    public bool ResetSelectedLocalEffectStoryLook()
    {
        return ExecuteGuardedOperation(nameof(ResetSelectedLocalEffectStoryLook), () =>
        {
            if (ResolveSelectedVisibleEvent() is not SceneDirectorLocalEffectEvent original)
            {
                return false;
            }

            var local = (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(original);
            ClearManualLook(local);
            return SaveManualLook(local, $"Restore story look {original.EventId:D}");
        });
    }

    /// <summary>
    /// Shared tail for style, variant and reset. It marks the event user-edited, fills MediaUnitId
    /// only when null, touches the event and upserts with source "DirectControl". On success it
    /// selects the event and logs its labels, with "story" shown for a missing label, as after a
    /// reset.
    /// </summary>
    private bool SaveManualLook(SceneDirectorLocalEffectEvent replacement, string reason)
    {
        MarkEventAsUserEdited(replacement, true);
        replacement.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
        replacement.Touch();
        if (!_commandCoordinator.UpsertEvent(replacement, "DirectControl", reason))
        {
            return false;
        }

        _selectionService.SelectEvent(_sessionController.SessionState.Selection, replacement.EventId);
        Log.Information(
            "[SCENE_DIRECTOR_CREATOR_LOOK_SET] Card={CardId} Event={EventId} Effect={EffectId} Style={Style} Variant={Variant}",
            _sessionController.SessionState.ActiveCardId ?? "<none>",
            replacement.EventId,
            replacement.EffectId,
            replacement.StringParams.TryGetValue("StylePresetLabel", out string? style) ? style : "story",
            replacement.StringParams.TryGetValue("VariantLabel", out string? variant) ? variant : "story");
        return true;
    }

    /// <summary>
    /// Both the preset and final keys get the same code and strength. A default preset gets
    /// strength 0 and any other gets 0.88. The override flag is set to 1 and the recipe overwrite
    /// permission to 0, so the manual style takes precedence.
    /// </summary>
    private static void WriteManualStyle(
        SceneDirectorLocalEffectEvent sceneEvent,
        SceneDirectorProEffectStylePreset preset)
    {
        sceneEvent.NumericParams["sdStyleContractVersion"] = 1d;
        sceneEvent.NumericParams["sdStylePresetCode"] = preset.Code;
        sceneEvent.NumericParams["sdStyleFinalPresetCode"] = preset.Code;
        sceneEvent.NumericParams["sdStyleStrength"] = preset.IsDefault ? 0.0d : 0.88d;
        sceneEvent.NumericParams["sdStyleFinalStrength"] = preset.IsDefault ? 0.0d : 0.88d;
        sceneEvent.NumericParams["sdStyleUserOverride"] = 1.0d;
        sceneEvent.NumericParams["sdStyleRecipeCanOverwrite"] = 0.0d;
        sceneEvent.NumericParams["sceneDirectorUserOwned"] = 1.0d;
        sceneEvent.StringParams["StylePresetId"] = preset.Id;
        sceneEvent.StringParams["StylePresetLabel"] = preset.Label;
        sceneEvent.StringParams["PrimaryColor"] = preset.PrimaryHex;
        sceneEvent.StringParams["SecondaryColor"] = preset.SecondaryHex;
        sceneEvent.StringParams["GlowColor"] = preset.GlowHex;
    }

    /// <summary>
    /// Stamps contract version 2 with matching code and final code. The override is set to 1 and
    /// the recipe overwrite permission to 0, as for styles.
    /// </summary>
    private static void WriteManualVariant(
        SceneDirectorLocalEffectEvent sceneEvent,
        SceneDirectorProEffectVariantDefinition variant)
    {
        sceneEvent.NumericParams["sdVariantContractVersion"] = 2d;
        sceneEvent.NumericParams["sdVariantCode"] = variant.Code;
        sceneEvent.NumericParams["sdVariantFinalCode"] = variant.Code;
        sceneEvent.NumericParams["sdVariantUserOverride"] = 1.0d;
        sceneEvent.NumericParams["sdVariantRecipeCanOverwrite"] = 0.0d;
        sceneEvent.NumericParams["sceneDirectorUserOwned"] = 1.0d;
        sceneEvent.StringParams["VariantId"] = variant.Id;
        sceneEvent.StringParams["VariantLabel"] = variant.Label;
    }

    /// <summary>
    /// Removes the style and variant codes, strengths and manual string entries. The override flags
    /// are written as 0 and recipe-overwrite as 1 rather than removed. The contract version keys
    /// stay.
    /// </summary>
    private static void ClearManualLook(SceneDirectorLocalEffectEvent sceneEvent)
    {
        // sceneDirectorUserOwned is removed here even though StampCreatorControlOwnership also
        // sets it. A reset therefore clears that flag for creator-control edits too, while
        // sdCreatorControlUserOverride stays as it was.
        foreach (string key in new[]
        {
            "sdStylePresetCode",
            "sdStyleFinalPresetCode",
            "sdStyleStrength",
            "sdStyleFinalStrength",
            "sdVariantCode",
            "sdVariantFinalCode",
            "sceneDirectorUserOwned"
        })
        {
            sceneEvent.NumericParams.Remove(key);
        }

        // Writing explicit values, rather than removing these keys, leaves an unambiguous state
        // that lets the recipe write style and variant again.
        sceneEvent.NumericParams["sdStyleUserOverride"] = 0.0d;
        sceneEvent.NumericParams["sdVariantUserOverride"] = 0.0d;
        sceneEvent.NumericParams["sdStyleRecipeCanOverwrite"] = 1.0d;
        sceneEvent.NumericParams["sdVariantRecipeCanOverwrite"] = 1.0d;

        foreach (string key in new[]
        {
            "StylePresetId",
            "StylePresetLabel",
            "PrimaryColor",
            "SecondaryColor",
            "GlowColor",
            "VariantId",
            "VariantLabel"
        })
        {
            sceneEvent.StringParams.Remove(key);
        }
    }
}
