/*
 * Commits the live Scene Director timeline into a story card and builds or restores timeline
 * snapshots. Save validates the session timeline and clears up stale preview and motion fields on
 * the story. It then stores a normalized clone on the story, rebuilds the projected render plan
 * and stamps the commit state. Finally it resyncs the session controller's state so the session
 * reads as clean. The story object and the session controller's SessionState are shared between
 * these steps, and later steps read fields written by earlier ones, so their order matters.
 * Nothing here writes the project to disk, which is why the success messages tell the user to save
 * the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Serilog;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector
{
    public sealed class SceneDirectorSaveService
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorSaveService));
        /// <summary>
        /// The validator is held per service instance and is only used by Save.
        /// </summary>
        private readonly SceneDirectorTimelineValidationService _validationService = new();

        /// <summary>
        /// Throws on a null story or controller. With no open timeline it returns a failure with
        /// zero error and warning counts. Validation errors return a failure before any story field
        /// is written.
        /// </summary>
        public SceneDirectorSaveResult Save(VideoStoryCardData story, SceneDirectorSessionController sessionController)
        {
            if (story == null)
                throw new ArgumentNullException(nameof(story));
            if (sessionController == null)
                throw new ArgumentNullException(nameof(sessionController));
            SceneDirectorTimeline timeline = sessionController.ActiveTimeline;
            if (timeline == null)
                return SceneDirectorSaveResult.CreateFailure("Scene Director is not open, so nothing could be applied.", 0, 0);

            // This one timestamp is shared by the projection time, the captured snapshot, the
            // session snapshot and the commit state, so they all agree.
            DateTime committedAtUtc = DateTime.UtcNow;
            // Validation runs on the timeline as NormalizeTimeline leaves it.
            SceneDirectorMigrationService.NormalizeTimeline(timeline);
            SceneDirectorValidationResult validation = _validationService.Validate(timeline);
            int errorCount = validation.ErrorCount;
            int warningCount = validation.WarningCount;
            if (!validation.IsValid)
            {
                string message = BuildValidationFailureMessage(validation);
                Log.Warning(
                    "[SCENE_DIRECTOR_SAVE_BLOCKED] Errors={ErrorCount} Warnings={WarningCount} Details={Details}",
                    errorCount,
                    warningCount,
                    message);
                return SceneDirectorSaveResult.CreateFailure(message, errorCount, warningCount);
            }

            // The returned flag only feeds the success log line and does not change the flow.
            bool previewStateNormalized = NormalizeCommittedBasePreviewState(story);
            NormalizeSceneDirectorBaseMotionChoice(story);
            // The story gets the object returned by Clone rather than the session's timeline
            // instance, and that clone is normalized and marked saved on its own.
            SceneDirectorTimeline committedTimeline = SceneDirectorTimelineCloneUtility.Clone(timeline);
            SceneDirectorMigrationService.NormalizeTimeline(committedTimeline);
            committedTimeline.MarkSaved();

            // Save and RestoreSnapshot both write model version 14.
            story.SceneDirectorModelVersion = 14;
            story.SceneDirector = committedTimeline;
            // The story is enabled only if the committed clone has at least one event, target,
            // mood field or attention field.
            story.SceneDirectorEnabled = HasAuthoringData(committedTimeline);
            // This has to run before ApplyCommittedProjection because BuildProjectionSummary reads
            // the structure segment count. After this list is emptied that count is 0, so the
            // summary reports LegacyStructureSegmentsIgnored=0.
            DisableCommittedStructureShadowOwner(story, "SceneDirectorSaveService.Save");
            // The projected plan is set here first, so the proof log, the snapshot capture and
            // StampCommittedOwnerState below all see the new plan.
            ApplyCommittedProjection(story, committedTimeline, committedAtUtc);
            VideoStoryActivePathProofLogger.LogSceneDirectorEventsCommitted(
                story.SceneDirectorProjectedPlan,
                committedTimeline,
                "SceneDirectorSaveService.Save");
            story.CaptureCommittedSceneDirectorSnapshot(committedAtUtc);
            story.RefreshSceneDirectorPersistenceState();

            // This runs after CaptureCommittedSceneDirectorSnapshot, so its check for a committed
            // snapshot sees the one just captured.
            StampCommittedOwnerState(
                story,
                committedTimeline.Revision,
                committedAtUtc,
                "SceneDirectorSaveService.Save",
                story.SceneDirectorProjectedPlan);

            // The live session timeline is marked saved as well. The session receives its own
            // clone of the story's plan, or an empty plan if that clone comes back null.
            timeline.MarkSaved();
            sessionController.SessionState.IsDirty = false;
            sessionController.SessionState.ProjectedPlan = SceneDirectorTimelineCloneUtility.CloneProjectedPlan(story.SceneDirectorProjectedPlan)
                ?? new SceneDirectorProjectedPlan();
            sessionController.SessionState.CommittedSnapshot = SceneDirectorTimelineCloneUtility.CreateSnapshot(story, committedTimeline, committedAtUtc);
            sessionController.TouchSession(isDirty: false);

            // For example, with warningCount 2 the message begins "Changes applied with 2
            // warning(s)."
            string successMessage = warningCount > 0
                ? $"Changes applied with {warningCount} warning(s). Save the project when you want to keep them on disk."
                : "Changes applied to the story. Save the project when you want to keep them on disk.";
            Log.Information(
                "[SCENE_DIRECTOR_SAVE_OK] Revision={Revision} Warnings={WarningCount} ProjectionEvents={ProjectionEvents} OverrideEnabled={OverrideEnabled} PreviewStateNormalized={PreviewStateNormalized}",
                timeline.Revision,
                warningCount,
                story.SceneDirectorProjectedPlan?.RenderEventCount ?? 0,
                story.SceneDirectorRenderOverrideEnabled,
                previewStateNormalized ? "true" : "false");
            return SceneDirectorSaveResult.CreateSuccess(successMessage, errorCount, warningCount);
        }

        /// <summary>
        /// Lists at most four Error-severity issues, one "Code: Message" per line. With ErrorCount
        /// 6 and four listed, it appends "...and 2 more issue(s)." A null result, or one with no
        /// Error-severity issues, gives the generic message.
        /// </summary>
        private static string BuildValidationFailureMessage(SceneDirectorValidationResult validation)
        {
            if (validation == null)
                return "Save blocked. Scene Director found an unknown validation issue.";

            var issues = validation.Issues
                .Where(x => x.Severity == SceneDirectorValidationSeverity.Error)
                .Take(4)
                .Select(x => x.Code + ": " + x.Message)
                .ToList();
            if (issues.Count == 0)
                return "Save blocked. Scene Director found an unknown validation issue.";

            string suffix = validation.ErrorCount > issues.Count
                ? $"{Environment.NewLine}...and {validation.ErrorCount - issues.Count} more issue(s)."
                : string.Empty;
            return "Save blocked. Fix this first:" + Environment.NewLine + string.Join(Environment.NewLine, issues) + suffix;
        }

        /// <summary>
        /// Throws when no timeline is open. Cloning before NormalizeTimeline and MarkSaved leaves
        /// the session's own timeline untouched. Without active story data, the overload that takes
        /// only the timeline is used. Otherwise the story-aware overload gets a null saved time.
        /// </summary>
        public SceneDirectorSnapshot BuildSnapshot(SceneDirectorSessionController sessionController)
        {
            if (sessionController == null)
                throw new ArgumentNullException(nameof(sessionController));
            if (sessionController.ActiveTimeline == null)
                throw new InvalidOperationException("Scene Director is not open, so a snapshot cannot be created.");

            SceneDirectorTimeline clone = SceneDirectorTimelineCloneUtility.Clone(sessionController.ActiveTimeline);
            SceneDirectorMigrationService.NormalizeTimeline(clone);
            clone.MarkSaved();
            return sessionController.ActiveStoryData == null
                ? SceneDirectorTimelineCloneUtility.CreateSnapshot(clone)
                : SceneDirectorTimelineCloneUtility.CreateSnapshot(sessionController.ActiveStoryData, clone, null);
        }

        /// <summary>
        /// Writes the snapshot into the story and stamps the commit state with the snapshot's
        /// SavedAtUtc. The revision is 0 when the story ends up with no timeline. Null arguments
        /// throw, and otherwise the method always returns true.
        /// </summary>
        public bool RestoreSnapshot(VideoStoryCardData story, SceneDirectorSnapshot snapshot, SceneDirectorSessionController sessionController)
        {
            if (story == null)
                throw new ArgumentNullException(nameof(story));
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));
            if (sessionController == null)
                throw new ArgumentNullException(nameof(sessionController));

            SceneDirectorTimelineCloneUtility.ApplySnapshotToStory(story, snapshot);
            story.SceneDirectorModelVersion = 14;
            story.RefreshSceneDirectorPersistenceState();
            // When the story has no projected plan, the plan stored in its committed snapshot is
            // used for the commit summary instead.
            StampCommittedOwnerState(
                story,
                story.SceneDirector?.Revision ?? 0,
                snapshot.SavedAtUtc,
                "SceneDirectorSaveService.RestoreSnapshot",
                story.SceneDirectorProjectedPlan ?? story.SceneDirectorCommittedSnapshot?.CommittedProjectedPlan);

            // The active timeline is only replaced when a session is open, falling back to an
            // empty timeline if the story has none. The committed snapshot and clean flag below
            // are set either way.
            if (sessionController.ActiveTimeline != null)
                sessionController.ReplaceActiveTimeline(story.SceneDirector ?? new SceneDirectorTimeline());
            sessionController.SessionState.CommittedSnapshot = SceneDirectorTimelineCloneUtility.CreateSnapshot(
                story,
                story.SceneDirector ?? new SceneDirectorTimeline(),
                snapshot.SavedAtUtc);
            sessionController.SessionState.IsDirty = false;
            sessionController.TouchSession(isDirty: false);
            return true;
        }

        /// <summary>
        /// Returns false for a null timeline.
        /// </summary>
        private static bool HasAuthoringData(SceneDirectorTimeline timeline)
        {
            return timeline != null && (
                timeline.HasAnyEvents() ||
                timeline.HasAnyTargets() ||
                timeline.HasAnyMoodFields() ||
                timeline.HasAnyAttentionFields());
        }

        /// <summary>
        /// The video-source final-render flag is always derived from the normalized mode, so the
        /// two fields stay consistent.
        /// </summary>
        private static void NormalizeSceneDirectorBaseMotionChoice(VideoStoryCardData story)
        {
            if (story == null)
                return;

            SceneDirectorBaseMotionMode normalizedMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode);
            story.SceneDirectorBaseMotionMode = normalizedMode;
            story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled =
                SceneDirectorBaseMotionModeHelper.ShouldEnableVideoSourceFinalRender(normalizedMode);
        }

        /// <summary>
        /// Returns true only when it changed a field. With no path, it only clears a set Fresh
        /// flag. If the file exists, it marks the preview stale only when it is fresh and either
        /// fingerprint is blank, and writes a timing note only if none exists. If the file is
        /// missing, it clears the path and fingerprints and records why.
        /// </summary>
        private static bool NormalizeCommittedBasePreviewState(VideoStoryCardData story)
        {
            if (story == null)
                return false;

            string previewPath = story.SceneDirectorBasePreviewPath;
            if (string.IsNullOrWhiteSpace(previewPath))
            {
                if (!story.SceneDirectorBasePreviewFresh)
                    return false;

                story.SceneDirectorBasePreviewFresh = false;
                return true;
            }

            if (File.Exists(previewPath))
            {
                bool missingMetadata =
                    string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewFingerprint) ||
                    string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewInputFingerprint);
                if (missingMetadata && story.SceneDirectorBasePreviewFresh)
                {
                    story.SceneDirectorBasePreviewFresh = false;
                    if (string.IsNullOrWhiteSpace(story.SceneDirectorBasePreviewTimingSummary))
                        story.SceneDirectorBasePreviewTimingSummary = "Base preview metadata was incomplete and was marked stale during apply.";
                    return true;
                }

                return false;
            }

            story.SceneDirectorBasePreviewPath = null;
            story.SceneDirectorBasePreviewFresh = false;
            story.SceneDirectorBasePreviewFingerprint = string.Empty;
            story.SceneDirectorBasePreviewInputFingerprint = string.Empty;
            story.SceneDirectorBasePreviewTimingSummary = "Base preview invalidated during apply because the preview file is missing.";
            return true;
        }

        /// <summary>
        /// A plan with at least one render event becomes the active render override. Otherwise the
        /// override state is cleared and the normalized base motion mode, read before the clear, is
        /// written back afterwards along with its derived final-render flag.
        /// </summary>
        private static void ApplyCommittedProjection(
            VideoStoryCardData story,
            SceneDirectorTimeline timeline,
            DateTime? committedAtUtc)
        {
            SceneDirectorProjectedPlan projection = SceneDirectorRenderProjectionService.BuildCommitted(timeline);
            if (projection.RenderEventCount > 0)
            {
                story.SceneDirectorProjectedPlan = projection;
                story.SceneDirectorRenderOverrideEnabled = true;
                // A null commit time falls back to the current UTC time.
                story.SceneDirectorProjectedAtUtc = committedAtUtc ?? DateTime.UtcNow;
                story.SceneDirectorProjectionSummary = BuildProjectionSummary(projection, story.SceneDirectorCommittedStructureSegments?.Count ?? 0);
                return;
            }

            SceneDirectorBaseMotionMode committedMode = SceneDirectorBaseMotionModeHelper.Normalize(story.SceneDirectorBaseMotionMode);
            story.ClearSceneDirectorProjectedOverrideState("Scene Director projection disabled.");
            story.SceneDirectorBaseMotionMode = committedMode;
            story.SceneDirectorVideoSourceBaseMotionFinalRenderEnabled =
                SceneDirectorBaseMotionModeHelper.ShouldEnableVideoSourceFinalRender(committedMode);
        }

        /// <summary>
        /// The story gets a new empty list, while the snapshot's list, if present, is cleared in
        /// place. The count logged is the number of segments held before clearing.
        /// </summary>
        private static void DisableCommittedStructureShadowOwner(VideoStoryCardData story, string source)
        {
            if (story == null)
                throw new ArgumentNullException(nameof(story));

            int legacySegmentsIgnored = story.SceneDirectorCommittedStructureSegments?.Count ?? 0;

            story.SceneDirectorCommittedStructureSegments = new List<SceneDirectorCommittedStructureSegment>();
            if (story.SceneDirectorCommittedSnapshot?.CommittedStructureSegments != null)
                story.SceneDirectorCommittedSnapshot.CommittedStructureSegments.Clear();

            Log.Information(
                "[SCENE_DIRECTOR_COMMITTED_STRUCTURE_DISABLED] Source={Source} LegacySegmentsIgnored={LegacySegmentsIgnored} Reason=HookStructureIsSoleOwner",
                source ?? string.Empty,
                legacySegmentsIgnored);
        }

        private static string BuildProjectionSummary(SceneDirectorProjectedPlan projection, int committedStructureSegmentCount)
        {
            return $"Revision={projection.TimelineRevision}; RenderEvents={projection.RenderEventCount}; UserEvents={projection.UserEventCount}; HookEvents={projection.HookEventCount}; LockedEvents={projection.LockedEventCount}; StructureSegmentsDisabled=HookStructureOwner; LegacyStructureSegmentsIgnored={committedStructureSegmentCount}";
        }

        /// <summary>
        /// The story counts as having committed state if it has authoring data, a projection with
        /// render events, or a committed snapshot. ContractLocked mirrors that result and
        /// TruthOwner is always Timeline. A negative revision is clamped, so -1 is stored as 0. A
        /// null time falls back to now.
        /// </summary>
        private static void StampCommittedOwnerState(
            VideoStoryCardData story,
            int committedRevision,
            DateTime? committedAtUtc,
            string commitSource,
            SceneDirectorProjectedPlan projection)
        {
            if (story == null)
                throw new ArgumentNullException(nameof(story));

            story.SceneDirectorCommitState ??= new SceneCommitState();
            story.SceneDirectorCommitState.HasCommittedSceneDirectorState =
                HasAuthoringData(story.SceneDirector ?? new SceneDirectorTimeline()) ||
                HasProjection(projection) ||
                story.SceneDirectorCommittedSnapshot != null;
            story.SceneDirectorCommitState.ContractLocked = story.SceneDirectorCommitState.HasCommittedSceneDirectorState;
            story.SceneDirectorCommitState.TruthOwner = SceneTruthOwner.Timeline;
            story.SceneDirectorCommitState.LastCommittedAtUtc = committedAtUtc ?? DateTime.UtcNow;
            story.SceneDirectorCommitState.CommittedTimelineRevision = Math.Max(0, committedRevision);
            story.SceneDirectorCommitState.CommitSource = commitSource ?? string.Empty;
            int committedStructureSegmentCount = story.SceneDirectorCommittedStructureSegments?.Count ?? 0;
            story.SceneDirectorCommitState.CommitSummary = HasProjection(projection)
                ? BuildProjectionSummary(projection, committedStructureSegmentCount)
                : "Committed without projected render override.";
        }

        /// <summary>
        /// A plan with zero render events counts as no projection, the same rule
        /// ApplyCommittedProjection uses.
        /// </summary>
        private static bool HasProjection(SceneDirectorProjectedPlan projection)
        {
            return projection != null && projection.RenderEventCount > 0;
        }
    }
}
