/*
 * Copies Scene Director timeline events by dispatching on the runtime event type to a per-type
 * method that builds a new instance with an object initializer. Each copy keeps the source's
 * EventId and timestamps, so it stands for the same event rather than a new one. Scalar and string
 * fields are assigned directly. Dictionaries, the constituent-id collection and nested objects
 * that expose Clone are rebuilt, so edits to those containers on the copy do not reach the source.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector
{
    /// <summary>
    /// Every per-type method repeats the same block of base-event fields before the type-specific
    /// ones. A field added to the base type must therefore be added to all six methods, or copies
    /// get that field's default value.
    /// </summary>
    public static class SceneDirectorEventCloneUtility
    {
        /// <summary>
        /// Returns a new event of the same concrete type as source and does not modify source.
        /// Throws NotSupportedException for any subtype without a case below.
        /// </summary>
        public static SceneDirectorEventBase Clone(SceneDirectorEventBase source)
        {
            // Checked before the switch because a null would fall through to the default branch,
            // where source.GetType() would throw NullReferenceException instead.
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Type patterns are tried top to bottom. If one of these event types ever derives from
            // another, the more derived case must stay above its base, or the base clone would run
            // and lose the derived fields.
            switch (source)
            {
                case SceneDirectorLocalEffectEvent local:
                    return CloneLocal(local);
                case SceneDirectorTransitionEvent transition:
                    return CloneTransition(transition);
                case SceneDirectorBehaviorEvent behavior:
                    return CloneBehavior(behavior);
                case SceneDirectorAudioEvent audio:
                    return CloneAudio(audio);
                case SceneDirectorVideoEvent video:
                    return CloneVideo(video);
                case SceneDirectorModifierAttachmentEvent modifier:
                    return CloneModifier(modifier);
                // A new event subtype needs both a case here and its own clone method. Until it
                // has them, cloning it throws instead of returning a partial copy.
                default:
                    throw new NotSupportedException($"Unsupported Scene Director event type '{source.GetType().FullName}'.");
            }
        }

        /// <summary>
        /// Both projection metadata dictionaries are rebuilt with a case-insensitive ordinal
        /// comparer, whatever comparer the source used. If the source holds keys such as "Gain" and
        /// "gain", the constructor throws ArgumentException for the duplicate. NumericParams and
        /// StringParams are rebuilt with the default case-sensitive comparer instead. A null
        /// dictionary on the source makes its constructor throw ArgumentNullException.
        /// TargetBinding stays null when null, but AdjustmentStack is cloned without a null check
        /// and must be set. ParentEventId is copied as is, so the copy points at the same parent.
        /// </summary>
        private static SceneDirectorLocalEffectEvent CloneLocal(SceneDirectorLocalEffectEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                EffectId = source.EffectId,
                ToyId = source.ToyId,
                BehaviorId = source.BehaviorId,
                TargetBinding = source.TargetBinding?.Clone(),
                NumericParams = new Dictionary<string, double>(source.NumericParams),
                StringParams = new Dictionary<string, string>(source.StringParams),
                PreviewMode = source.PreviewMode,
                UsesSimplifiedLivePreview = source.UsesSimplifiedLivePreview,
                AdjustmentStack = source.AdjustmentStack.Clone(),
                ParentEventId = source.ParentEventId
            };

        /// <summary>
        /// Copies the base fields with the same dictionary rules as CloneLocal, then the transition
        /// fields. Gesture is cloned through its own Clone and stays null when null. The two
        /// boundary media unit ids are copied unchanged, so the copy sits on the same boundary as
        /// the source.
        /// </summary>
        private static SceneDirectorTransitionEvent CloneTransition(SceneDirectorTransitionEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                TransitionEffectId = source.TransitionEffectId,
                Placement = source.Placement,
                Gesture = source.Gesture?.Clone(),
                Intensity = source.Intensity,
                DurationSecondsOverride = source.DurationSecondsOverride,
                FadeOutSeconds = source.FadeOutSeconds,
                DirectionalHint = source.DirectionalHint,
                BoundaryStartMediaUnitId = source.BoundaryStartMediaUnitId,
                BoundaryEndMediaUnitId = source.BoundaryEndMediaUnitId
            };

        /// <summary>
        /// ConstituentEventIds goes into a new ObservableCollection. Adding or removing ids on the
        /// copy therefore neither changes the source list nor raises change notifications to anyone
        /// subscribed to it. The ids themselves are not remapped, so the copy still refers to the
        /// same constituent events. TargetBinding is cloned or left null as in CloneLocal.
        /// </summary>
        private static SceneDirectorBehaviorEvent CloneBehavior(SceneDirectorBehaviorEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                BehaviorId = source.BehaviorId,
                Category = source.Category,
                TargetBinding = source.TargetBinding?.Clone(),
                ConstituentEventIds = new ObservableCollection<string>(source.ConstituentEventIds),
                IsExpanded = source.IsExpanded,
                UsesSimplifiedLivePreview = source.UsesSimplifiedLivePreview
            };

        /// <summary>
        /// Only the base-field dictionaries are rebuilt here. The video fields, including source
        /// path, proxy path, trim points, track index and the primary raw-source flag, are assigned
        /// directly, so a copy of the primary raw video source is also flagged primary.
        /// </summary>
        private static SceneDirectorVideoEvent CloneVideo(SceneDirectorVideoEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                SourcePath = source.SourcePath,
                ProxyVideoPath = source.ProxyVideoPath,
                SourceInSeconds = source.SourceInSeconds,
                SourceOutSeconds = source.SourceOutSeconds,
                SourceDurationSeconds = source.SourceDurationSeconds,
                TrackIndex = source.TrackIndex,
                IsPrimaryRawVideoSource = source.IsPrimaryRawVideoSource
            };

        /// <summary>
        /// Same base-field rules as CloneLocal. FilterLayer goes through its own Clone and stays
        /// null when null.
        /// </summary>
        private static SceneDirectorModifierAttachmentEvent CloneModifier(SceneDirectorModifierAttachmentEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                ParentEventId = source.ParentEventId,
                HostVideoEventId = source.HostVideoEventId,
                ToyId = source.ToyId,
                FilterLayer = source.FilterLayer?.Clone(),
                UsageRole = source.UsageRole,
                StickToVideo = source.StickToVideo,
                SeedSource = source.SeedSource,
                OrderPolicy = source.OrderPolicy,
                ManualOrderLocked = source.ManualOrderLocked
            };

        /// <summary>
        /// As in CloneVideo, only the base-field dictionaries are rebuilt. Role, trim points, gain,
        /// fades, loop, mute and track index are assigned directly, so the copy carries the same
        /// mix settings as the source.
        /// </summary>
        private static SceneDirectorAudioEvent CloneAudio(SceneDirectorAudioEvent source)
            => new()
            {
                EventId = source.EventId,
                Kind = source.Kind,
                Source = source.Source,
                LockState = source.LockState,
                OwnershipState = source.OwnershipState,
                IsEnabled = source.IsEnabled,
                StartTimeSeconds = source.StartTimeSeconds,
                EndTimeSeconds = source.EndTimeSeconds,
                StackOrder = source.StackOrder,
                Label = source.Label,
                Notes = source.Notes,
                MediaUnitId = source.MediaUnitId,
                GroupId = source.GroupId,
                ProjectionNumericMetadata = new Dictionary<string, double>(source.ProjectionNumericMetadata, StringComparer.OrdinalIgnoreCase),
                ProjectionStringMetadata = new Dictionary<string, string>(source.ProjectionStringMetadata, StringComparer.OrdinalIgnoreCase),
                CreatedAtUtc = source.CreatedAtUtc,
                UpdatedAtUtc = source.UpdatedAtUtc,
                SourcePath = source.SourcePath,
                ProxyWavePath = source.ProxyWavePath,
                Role = source.Role,
                SourceInSeconds = source.SourceInSeconds,
                SourceOutSeconds = source.SourceOutSeconds,
                SourceDurationSeconds = source.SourceDurationSeconds,
                GainDb = source.GainDb,
                FadeInSeconds = source.FadeInSeconds,
                FadeOutSeconds = source.FadeOutSeconds,
                LoopEnabled = source.LoopEnabled,
                Mute = source.Mute,
                TrackIndex = source.TrackIndex
            };
    }
}
