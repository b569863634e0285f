/*
 * Builds deep copies field by field: scalar values are assigned, and each collection is rebuilt as
 * a new ObservableCollection of per-item clones, with null items dropped. Clone and
 * CloneProjectedPlan are the building blocks. CreateSnapshot packs a timeline, and optionally a
 * story's Scene Director state, into a SceneDirectorSnapshot, and ApplySnapshotToStory writes such
 * a snapshot back. Copies are taken both when the story's state is saved and when it is restored,
 * so a stored snapshot is not changed by later edits to the story and can be applied more than
 * once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.SceneDirector
{
    /// <summary>
    /// Deep copies of whole timelines and projected plans, and the snapshots built from them. A
    /// copy shares no event, target, field or collection instance with its source.
    /// </summary>
    public static class SceneDirectorTimelineCloneUtility
    {
        public static SceneDirectorTimeline Clone(SceneDirectorTimeline source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Events go through SceneDirectorEventCloneUtility.Clone, while targets, mood fields
            // and attention fields use their own Clone methods. A null entry in any of these lists
            // is left out, so the copy can hold fewer items than the source. Tombstones get a new
            // dictionary with case-insensitive keys, whatever comparer the source used, and a null
            // source dictionary becomes an empty one.
            return new SceneDirectorTimeline
            {
                ModelVersion = source.ModelVersion,
                Revision = source.Revision,
                HasUnsavedChanges = source.HasUnsavedChanges,
                SuggestionsVisible = source.SuggestionsVisible,
                LastEditedAtSeconds = source.LastEditedAtSeconds,
                LastEditedMediaUnitId = source.LastEditedMediaUnitId,
                Events = new ObservableCollection<SceneDirectorEventBase>(source.Events.Where(x => x != null).Select(SceneDirectorEventCloneUtility.Clone)),
                Targets = new ObservableCollection<SceneDirectorTargetBinding>(source.Targets.Where(x => x != null).Select(x => x.Clone())),
                MoodFields = new ObservableCollection<SceneDirectorMoodField>(source.MoodFields.Where(x => x != null).Select(x => x.Clone())),
                AttentionFields = new ObservableCollection<SceneDirectorAttentionField>(source.AttentionFields.Where(x => x != null).Select(x => x.Clone())),
                DeletedUserEventTombstones = new Dictionary<string, string>(
                    source.DeletedUserEventTombstones ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// A null plan gives null, so callers can fall back to an empty plan themselves.
        /// </summary>
        public static SceneDirectorProjectedPlan? CloneProjectedPlan(SceneDirectorProjectedPlan? source)
        {
            if (source == null)
            {
                return null;
            }

            // The revision, model version and generation time are copied as they are; only the
            // render events are rebuilt, each through the event clone utility, skipping nulls.
            return new SceneDirectorProjectedPlan
            {
                TimelineRevision = source.TimelineRevision,
                ModelVersion = source.ModelVersion,
                GeneratedAtUtc = source.GeneratedAtUtc,
                RenderEvents = new ObservableCollection<SceneDirectorEventBase>(source.RenderEvents.Where(x => x != null).Select(SceneDirectorEventCloneUtility.Clone))
            };
        }

        /// <summary>
        /// A snapshot of the timeline alone, with no story flags and no saved time. The timeline
        /// is stored as given; callers pass a clone.
        /// </summary>
        public static SceneDirectorSnapshot CreateSnapshot(SceneDirectorTimeline timeline)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException(nameof(timeline));
            }

            // The version is passed through SceneDirectorModelVersions.Normalize rather than
            // copied, and the revision comes from the timeline, so the snapshot and the timeline
            // agree on both at creation.
            return new SceneDirectorSnapshot
            {
                Version = SceneDirectorModelVersions.Normalize(timeline.ModelVersion),
                TimelineRevision = timeline.Revision,
                Timeline = timeline
            };
        }

        /// <summary>
        /// Adds the story's Scene Director flags, a copy of its projected plan and of its committed
        /// structure segments. The timeline is stored as given.
        /// </summary>
        public static SceneDirectorSnapshot CreateSnapshot(VideoStoryCardData story, SceneDirectorTimeline timeline, DateTime? savedAtUtc)
        {
            // Delegating to the first overload gives the null-timeline check and the version and
            // revision fields. The saved time is set before the story check, so it is kept even
            // when the story is null.
            var snapshot = CreateSnapshot(timeline);
            snapshot.SavedAtUtc = savedAtUtc;
            // With no story, the snapshot carries only the timeline and the saved time, and its
            // three flags stay false.
            if (story == null)
            {
                return snapshot;
            }

            snapshot.SceneDirectorEnabled = story.SceneDirectorEnabled;
            snapshot.RenderOverrideEnabled = story.SceneDirectorRenderOverrideEnabled;
            snapshot.BasePreviewFresh = story.SceneDirectorBasePreviewFresh;
            snapshot.ProjectedAtUtc = story.SceneDirectorProjectedAtUtc;
            snapshot.ProjectionSummary = story.SceneDirectorProjectionSummary;
            // The plan and the segments are copied, unlike the timeline, so later edits to the
            // story do not reach the snapshot; a null segment list stays null instead of becoming
            // empty.
            snapshot.CommittedProjectedPlan = CloneProjectedPlan(story.SceneDirectorProjectedPlan);
#pragma warning disable CS0618
            snapshot.CommittedStructureSegments = story.SceneDirectorCommittedStructureSegments?.Select(CloneSegment).ToList();
#pragma warning restore CS0618
            return snapshot;
        }

        /// <summary>
        /// Puts the snapshot back on the story: a copy of its timeline (an empty one when it has
        /// none), its flags, plan and structure segments.
        /// </summary>
        public static void ApplySnapshotToStory(VideoStoryCardData story, SceneDirectorSnapshot snapshot)
        {
            if (story == null)
            {
                throw new ArgumentNullException(nameof(story));
            }

            if (snapshot == null)
            {
                throw new ArgumentNullException(nameof(snapshot));
            }

            // A snapshot with no timeline resets the story to a fresh empty timeline; otherwise
            // the story gets its own copy, so edits after the restore do not change the snapshot.
            story.SceneDirector = snapshot.Timeline == null ? new SceneDirectorTimeline() : Clone(snapshot.Timeline);
            story.SceneDirectorEnabled = snapshot.SceneDirectorEnabled;
            story.SceneDirectorRenderOverrideEnabled = snapshot.RenderOverrideEnabled;
            story.SceneDirectorProjectedPlan = CloneProjectedPlan(snapshot.CommittedProjectedPlan);
            story.SceneDirectorProjectedAtUtc = snapshot.ProjectedAtUtc;
            story.SceneDirectorProjectionSummary = snapshot.ProjectionSummary;
#pragma warning disable CS0618
            story.SceneDirectorCommittedStructureSegments = snapshot.CommittedStructureSegments?.Select(CloneSegment).ToList();
#pragma warning restore CS0618
        }

#pragma warning disable CS0618
        /// <summary>
        /// Copies the segment's properties one by one into a new instance; a property added to the
        /// segment type is not copied unless it is listed here.
        /// </summary>
        private static SceneDirectorCommittedStructureSegment CloneSegment(SceneDirectorCommittedStructureSegment source)
        {
            return new SceneDirectorCommittedStructureSegment
            {
                Id = source.Id,
                EffectId = source.EffectId,
                PhaseName = source.PhaseName,
                PrimaryPhaseKey = source.PrimaryPhaseKey,
                SecondaryPhaseKey = source.SecondaryPhaseKey,
                StartSeconds = source.StartSeconds,
                EndSeconds = source.EndSeconds,
                IsBoundaryCarrier = source.IsBoundaryCarrier,
                ProtectTransitionWindow = source.ProtectTransitionWindow,
                AllowClipOverride = source.AllowClipOverride,
                BoundaryStartOrder = source.BoundaryStartOrder,
                BoundaryEndOrder = source.BoundaryEndOrder
            };
        }
#pragma warning restore CS0618
    }
}
