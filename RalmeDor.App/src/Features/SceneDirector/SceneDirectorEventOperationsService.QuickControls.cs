/*
 * Applies quick-control and timeline-menu edits to the selected SceneDirector event, and to
 * batches of matching events. Each operation resolves the selected visible event and changes a
 * clone of it: gain, effect parameters, time range, recipe metadata, target placement or
 * transition direction. It marks the clone user-edited, stamps it with Touch and submits it to the
 * command coordinator as an upsert. The clone's event id is reselected only after that upsert
 * succeeds. The "apply to similar" and "apply to all" paths collect clones of unlocked matching
 * events and submit them together with UpsertEvents, while bulk conversion to manual upserts each
 * event separately.
 */
using System;
using System.Linq;

namespace RalmeDor.App.Features.SceneDirector
{
    /// <summary>
    /// SceneDirector event operations. This service mutates only the isolated
    /// SceneDirector session/timeline and never touches MainWindow lifecycle services.
    /// </summary>
    public sealed partial class SceneDirectorEventOperationsService
    {
        // ==== Public operations ====
        public bool SetSelectedAudioGainDb(double gainDb)
        {
            // Returns false when the selection is not an audio event or the coordinator rejects
            // the upsert. The requested gain is clamped to -48..12 dB before NormalizeAudio runs,
            // so 20 is stored as 12 and -60 as -48.
            return ExecuteGuardedOperation(nameof(SetSelectedAudioGainDb), () =>
            {
            if (ResolveSelectedVisibleEvent() is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent selected)
                return false;

            // All edits go to the clone, and the timeline sees them only through the upsert below,
            // so a rejected upsert leaves nothing half-applied by this method.
            var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(selected);
            clone.GainDb = Math.Clamp(gainDb, -48.0, 12.0);
            clone.NormalizeAudio();
            MarkEventAsUserEdited(clone, preserveTimelineWork: true);
            // The ??= keeps any media unit id the event already has and fills in the session's
            // active one only when it is null.
            clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            clone.Touch();

            // Selection is refreshed only after a successful upsert; on failure the method returns
            // false and the selection is left alone.
            if (!_commandCoordinator.UpsertEvent(clone, "QuickControl", $"Set audio volume {selected.EventId:D}"))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
            Log.Information("[SD_QUICK_AUDIO_VOLUME_SET] CardId={CardId} EventId={EventId} GainDb={GainDb:F1}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                clone.EventId,
                clone.GainDb);
            return true;
            });
        }

        public bool SetSelectedLocalEffectParam(string parameterName, double value, double minimum, double maximum)
        {
            // This check runs before the guarded wrapper, so a null or blank name returns false
            // without entering ExecuteGuardedOperation.
            if (string.IsNullOrWhiteSpace(parameterName))
                return false;

            return ExecuteGuardedOperation(nameof(SetSelectedLocalEffectParam), () =>
            {
            if (ResolveSelectedVisibleEvent() is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent selected)
                return false;

            var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(selected);
            // The trimmed name is used as the dictionary key with its casing unchanged, so "
            // intensity " is stored under "intensity".
            var key = parameterName.Trim();
            // Math.Clamp throws when minimum is greater than maximum. Otherwise, for example, 0.9
            // with range 0..0.5 is stored as 0.5.
            var clampedValue = Math.Clamp(value, minimum, maximum);
            clone.NumericParams[key] = clampedValue;

            // The alias names are matched case-insensitively and the canonical partner is written
            // as well: Intensity also writes Amount, radius writes Radius, Spread writes Reach,
            // and Softness writes ambientSoftness. For example, "Spread" set to 0.4 stores 0.4
            // under both "Spread" and "Reach".
            if (string.Equals(key, "Intensity", StringComparison.OrdinalIgnoreCase))
            {
                clone.NumericParams["Amount"] = clampedValue;
                clone.StringParams["UserEditedIntensity"] = "true";
            }
            if (string.Equals(key, "radius", StringComparison.OrdinalIgnoreCase))
                clone.NumericParams["Radius"] = clampedValue;
            if (string.Equals(key, "Spread", StringComparison.OrdinalIgnoreCase))
                clone.NumericParams["Reach"] = clampedValue;
            if (string.Equals(key, "Softness", StringComparison.OrdinalIgnoreCase))
                clone.NumericParams["ambientSoftness"] = clampedValue;

            // These flags mark the parameters as user-owned with a creator-control override and
            // turn off recipe overwriting. The string entries record that creator controls were
            // edited and which key changed last.
            clone.NumericParams["sceneDirectorUserOwned"] = 1.0;
            clone.NumericParams["sdCreatorControlUserOverride"] = 1.0;
            clone.NumericParams["sdRecipeCanOverwriteCreatorControls"] = 0.0;
            clone.StringParams["CreatorControlsUserEdited"] = "true";
            clone.StringParams["CreatorControlsLastChanged"] = key;
            // Ambient normalization runs after every parameter write, so it works on the final
            // clamped and aliased values.
            if (SceneDirectorAmbientLayerRules.IsAmbientEvent(clone))
                SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(clone);

            MarkEventAsUserEdited(clone, preserveTimelineWork: true);
            clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            clone.Touch();

            if (!_commandCoordinator.UpsertEvent(clone, "QuickControl", $"Set local effect parameter {selected.EventId:D} {key}"))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
            // The Atmosphere field evaluates IsAmbientEvent again on the clone after
            // normalization.
            Log.Information("[SD_QUICK_EFFECT_PARAM_SET] CardId={CardId} EventId={EventId} EffectId={EffectId} Param={Param} Value={Value:F3} Atmosphere={Atmosphere}",
                _sessionController.SessionState.ActiveCardId ?? "<none>",
                clone.EventId,
                clone.EffectId ?? "<none>",
                key,
                clampedValue,
                SceneDirectorAmbientLayerRules.IsAmbientEvent(clone));
            return true;
            });
        }

        /// <summary>
        /// Restores per-type defaults for the selected event: -3 dB gain for audio, fixed parameter
        /// values for local effects, and intensity 1.0 for transitions. Any other event type, or no
        /// selection, returns false. None of the reset paths write a log entry.
        /// </summary>
        public bool ResetSelectedQuickControls()
        {
            return ExecuteGuardedOperation(nameof(ResetSelectedQuickControls), () =>
            {
            var selected = ResolveSelectedVisibleEvent();
            if (selected is null)
                return false;

            if (selected is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent audio)
            {
                var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(audio);
                clone.GainDb = -3.0;
                clone.NormalizeAudio();
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                clone.Touch();
                if (!_commandCoordinator.UpsertEvent(clone, "QuickControl", $"Reset audio quick controls {audio.EventId:D}"))
                    return false;

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
                return true;
            }

            if (selected is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent local)
            {
                var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(local);
                // Both names of each alias pair receive the same default so they agree after a
                // reset: 0.65 intensity, 0.18 radius, 0.35 spread or reach, and 0.5 softness.
                clone.NumericParams["Intensity"] = 0.65;
                clone.NumericParams["Amount"] = 0.65;
                clone.NumericParams["radius"] = 0.18;
                clone.NumericParams["Radius"] = 0.18;
                clone.NumericParams["Spread"] = 0.35;
                clone.NumericParams["Reach"] = 0.35;
                clone.NumericParams["Softness"] = 0.5;
                clone.NumericParams["ambientSoftness"] = 0.5;
                // Among the numeric ownership flags, only sceneDirectorUserOwned is written here;
                // the override and overwrite flags keep whatever the clone already carried.
                clone.NumericParams["sceneDirectorUserOwned"] = 1.0;
                clone.StringParams["CreatorControlsUserEdited"] = "true";
                clone.StringParams["CreatorControlsLastChanged"] = "Reset";
                if (SceneDirectorAmbientLayerRules.IsAmbientEvent(clone))
                    SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(clone);
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                clone.Touch();
                if (!_commandCoordinator.UpsertEvent(clone, "QuickControl", $"Reset effect quick controls {local.EventId:D}"))
                    return false;

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
                return true;
            }

            if (selected is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent transition)
            {
                var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(transition);
                // Intensity is the only transition property that a reset changes.
                clone.Intensity = 1.0;
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                clone.Touch();
                if (!_commandCoordinator.UpsertEvent(clone, "QuickControl", $"Reset transition quick controls {transition.EventId:D}"))
                    return false;

                _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
                return true;
            }

            // Event types without quick controls reach this branch and report false.
            return false;
            });
        }

        /// <summary>
        /// For an audio selection, this delegates to ApplyAudioVolumeToAll with the selected gain
        /// and succeeds when at least one event changed; that path runs outside this method's
        /// guarded wrapper. Local effects copy their managed parameters to peers, and any other
        /// selection type returns false.
        /// </summary>
        public bool ApplySelectedQuickControlsToSimilar()
        {
            var selected = ResolveSelectedVisibleEvent();
            if (selected is null || _sessionController.ActiveTimeline is null)
                return false;

            if (selected is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent audio)
                return ApplyAudioVolumeToAll(audio.GainDb) > 0;

            if (selected is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent selectedLocal)
                return false;

            return ExecuteGuardedOperation(nameof(ApplySelectedQuickControlsToSimilar), () =>
            {
            // Only these eight keys are copied, and only those present on the selected event; a
            // key missing from the source leaves the target's value untouched.
            string[] managedParams = ["Intensity", "Amount", "radius", "Radius", "Spread", "Reach", "Softness", "ambientSoftness"];
            var changed = new System.Collections.Generic.List<RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase>();
            foreach (var source in _sessionController.ActiveTimeline!.Events.OfType<RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent>())
            {
                // Skips the source event itself, effects whose EffectId differs (compared
                // case-insensitively, with two nulls counting as equal), and events that are
                // Locked or DesignLocked.
                if (source.EventId == selectedLocal.EventId)
                    continue;
                if (!string.Equals(source.EffectId, selectedLocal.EffectId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (source.LockState is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventLockState.Locked or RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventLockState.DesignLocked)
                    continue;

                var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(source);
                foreach (var key in managedParams)
                {
                    if (selectedLocal.NumericParams.TryGetValue(key, out var value))
                        clone.NumericParams[key] = value;
                }
                // Peers are marked user-owned and tagged "ApplyToSimilar" as the last change, then
                // go through the same ambient normalization as a single edit.
                clone.NumericParams["sceneDirectorUserOwned"] = 1.0;
                clone.StringParams["CreatorControlsUserEdited"] = "true";
                clone.StringParams["CreatorControlsLastChanged"] = "ApplyToSimilar";
                if (SceneDirectorAmbientLayerRules.IsAmbientEvent(clone))
                    SceneDirectorAmbientLayerRules.NormalizeAmbientLocalEvent(clone);
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                clone.Touch();
                changed.Add(clone);
            }

            // When no peer qualifies, the method returns false without calling the coordinator.
            if (changed.Count == 0)
                return false;

            // All peer clones go in one batched upsert along with the source event's id. The log
            // line is written only on success, and its count is the number of clones submitted.
            var result = _commandCoordinator.UpsertEvents(changed, selectedLocal.EventId, "QuickControl", $"Apply quick controls to similar {selectedLocal.EffectId}");
            if (result)
                Log.Information("[SD_QUICK_APPLY_SIMILAR] CardId={CardId} SourceEventId={EventId} EffectId={EffectId} Count={Count}",
                    _sessionController.SessionState.ActiveCardId ?? "<none>", selectedLocal.EventId, selectedLocal.EffectId ?? "<none>", changed.Count);
            return result;
            });
        }

        /// <summary>
        /// Sets every unlocked audio event on the active timeline, including the selected one, to
        /// the same clamped gain. It returns the number of events submitted when the batch
        /// succeeds, and 0 when there is no timeline, nothing qualifies or the upsert fails. For
        /// example, five audio events with one Locked give four clones and a return of 4.
        /// </summary>
        private int ApplyAudioVolumeToAll(double gainDb)
        {
            if (_sessionController.ActiveTimeline is null)
                return 0;

            var changed = new System.Collections.Generic.List<RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase>();
            foreach (var source in _sessionController.ActiveTimeline.Events.OfType<RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent>())
            {
                if (source.LockState is RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventLockState.Locked or RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventLockState.DesignLocked)
                    continue;

                var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(source);
                clone.GainDb = Math.Clamp(gainDb, -48.0, 12.0);
                clone.NormalizeAudio();
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                clone.Touch();
                changed.Add(clone);
            }

            if (changed.Count == 0)
                return 0;

            // The first clone's event id is passed as the batch's event id.
            return _commandCoordinator.UpsertEvents(changed, changed[0].EventId, "QuickControl", "Apply audio volume to all sounds")
                ? changed.Count
                : 0;
        }

        /// <summary>
        /// True only for an audio event whose projection metadata has a "RawVideoOriginalAudio"
        /// value equal to "true", ignoring case; every other event type returns false.
        /// </summary>
        private static bool IsRawVideoOriginalAudioMonitorTrack(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorAudioEvent audio)
                return false;
            return audio.ProjectionStringMetadata.TryGetValue("RawVideoOriginalAudio", out var original)
                && string.Equals(original, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a video event, the primary-raw-source flag returns true straight away; otherwise the
        /// "RawVideoSource" metadata must equal "true", ignoring case.
        /// </summary>
        private static bool IsRawVideoSourceVideoSegment(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase sceneEvent)
        {
            if (sceneEvent is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorVideoEvent video)
                return false;
            if (video.IsPrimaryRawVideoSource)
                return true;
            return video.ProjectionStringMetadata.TryGetValue("RawVideoSource", out var source)
                && string.Equals(source, "true", StringComparison.OrdinalIgnoreCase);
        }

        public bool MoveSelectedEventToPlayhead()
        {
            return ExecuteGuardedOperation(nameof(MoveSelectedEventToPlayhead), () =>
            {
            if (ResolveSelectedVisibleEvent() is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase selected)
                return false;

            // Keeps the event's duration, but never less than MinimumDirectEventDurationSeconds,
            // and starts it at the playhead clamped to zero or later. For example, a playhead at
            // -1.2 with a 3-second event yields the range 0..3. The move itself is handled by
            // SetSelectedEventTimeRangeSeconds.
            var duration = Math.Max(MinimumDirectEventDurationSeconds, selected.DurationSeconds);
            var start = Math.Max(0.0, _sessionController.SessionState.PlayheadSeconds);
            return SetSelectedEventTimeRangeSeconds(start, start + duration);
            });
        }

        /// <summary>
        /// Works on any event type: it clears recipe metadata, normalizes the label and fills a
        /// missing media unit id, so the event is treated as a manual edit.
        /// </summary>
        public bool ConvertSelectedEventToManual()
        {
            return ExecuteGuardedOperation(nameof(ConvertSelectedEventToManual), () =>
            {
            if (ResolveSelectedVisibleEvent() is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorEventBase selected)
                return false;

            var clone = RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(selected);
            MarkEventAsUserEdited(clone, preserveTimelineWork: true);
            ClearRecipeMetadata(clone);
            clone.Label = NormalizeManualLabel(clone.Label);
            clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            clone.Touch();

            if (!_commandCoordinator.UpsertEvent(clone, "TimelineMenu", $"Convert recipe event to manual {selected.EventId:D}"))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
            return true;
            });
        }

        /// <summary>
        /// Returns how many recipe-look events were converted. The counter is captured by the
        /// closure, so the count survives even though the guarded operation's result is discarded.
        /// Each event is upserted on its own, so a rejected upsert skips only that event and the
        /// others still convert.
        /// </summary>
        public int ConvertAllRecipeEventsToManual()
        {
            var converted = 0;
            ExecuteGuardedOperation(nameof(ConvertAllRecipeEventsToManual), () =>
            {
            if (_sessionController.ActiveTimeline is not { } timeline)
                return false;

            // The matching events are snapshotted with ToList first, so upserts made inside the
            // loop do not change the sequence being enumerated.
            foreach (var source in timeline.Events
                         .Where(x => RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook.SceneDirectorRecipeLookComposer.IsRecipeLookEvent(x, null))
                         .ToList())
            {
                var clone = RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(source);
                MarkEventAsUserEdited(clone, preserveTimelineWork: true);
                ClearRecipeMetadata(clone);
                clone.Label = NormalizeManualLabel(clone.Label);
                clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
                clone.Touch();

                if (_commandCoordinator.UpsertEvent(clone, "TimelineMenu", $"Convert recipe event to manual {source.EventId:D}"))
                    converted++;
            }

            return converted > 0;
            });
            return converted;
        }

        public bool PullSelectedEventIntoReadableVideoArea()
        {
            return ExecuteGuardedOperation(nameof(PullSelectedEventIntoReadableVideoArea), () =>
            {
            var selected = ResolveSelectedVisibleEvent();
            // Only a local effect that has a target binding can be pulled; anything else returns
            // false.
            if (selected is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent local || local.TargetBinding is null)
                return false;

            var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorLocalEffectEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(local);
            // The binding on the clone is changed in place before the clone is submitted.
            PullTargetIntoComfortZone(clone.TargetBinding);
            MarkEventAsUserEdited(clone, preserveTimelineWork: true);
            clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            clone.Touch();

            if (!_commandCoordinator.UpsertEvent(clone, "TimelineMenu", $"Pull local event into video {selected.EventId:D}"))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
            return true;
            });
        }

        public bool SetSelectedTransitionDirection(string direction)
        {
            return ExecuteGuardedOperation(nameof(SetSelectedTransitionDirection), () =>
            {
            if (ResolveSelectedVisibleEvent() is not RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent selected)
                return false;

            // The normalized direction is both applied to the clone and written into the command
            // description.
            var normalized = NormalizeTransitionDirection(direction);
            var clone = (RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTransitionEvent)RalmeDor.Core.Obdemex.SceneDirector.SceneDirectorEventCloneUtility.Clone(selected);
            ApplyTransitionDirection(clone, normalized);
            MarkEventAsUserEdited(clone, preserveTimelineWork: true);
            clone.MediaUnitId ??= _sessionController.SessionState.ActiveMediaUnitId;
            clone.Touch();

            if (!_commandCoordinator.UpsertEvent(clone, "TimelineMenu", $"Set transition direction {selected.EventId:D} -> {normalized}"))
                return false;

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, clone.EventId);
            return true;
            });
        }

        private static void PullTargetIntoComfortZone(RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTargetBinding target)
        {
            // Passes the normalized centre X and Y through ClampRange with bounds 0.12 and 0.88.
            // Rect and Circle targets also have their size adjusted, and other kinds keep their
            // size.
            target.XNorm = ClampRange(target.XNorm, 0.12, 0.88);
            target.YNorm = ClampRange(target.YNorm, 0.12, 0.88);
            if (target.Kind == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTargetKind.Rect)
            {
                // A non-positive width or height is replaced by 0.28 before ClampRange with bounds
                // 0.08 and 0.72, so a rect with width 0 starts from 0.28.
                target.WidthNorm = ClampRange(target.WidthNorm <= 0.0 ? 0.28 : target.WidthNorm, 0.08, 0.72);
                target.HeightNorm = ClampRange(target.HeightNorm <= 0.0 ? 0.28 : target.HeightNorm, 0.08, 0.72);
            }
            else if (target.Kind == RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTargetKind.Circle)
            {
                // A non-positive radius is replaced by 0.22 before ClampRange with bounds 0.05 and
                // 0.42.
                target.RadiusNorm = ClampRange(target.RadiusNorm <= 0.0 ? 0.22 : target.RadiusNorm, 0.05, 0.42);
            }
            // Normalize runs last, after every clamp, so it sees the final centre and size.
            target.Normalize();
        }
    }
}
