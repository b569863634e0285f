/*
 * Holds the helper types and static helpers used by the connector when it builds video-story
 * render jobs and manages preview and render tools. AddVideoUnitIfValid turns a card's video path
 * into a pass-through media unit. It writes into a caller-owned set of seen paths and a list of
 * units that it receives by reference. The build classes are mutable bags. VideoStoryBuildContext
 * holds fixed inputs and derived plan flags, VideoStoryBuildState holds running cursor values, and
 * the remaining classes carry per-slide sources and effect choices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
namespace RalmeDor.App.RenderEngineV2
{
    /// <summary>
    /// Bridges the WPF App layer to the RenderEngine V2 orchestrator.
    /// </summary>
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Returns silently for blank, unresolvable, missing, non-video, duplicate or zero-length
        /// inputs, so callers can pass any candidate path without checking it first. Both tuple
        /// members are reference collections, so additions are visible to the caller.
        /// </summary>
        private static void AddVideoUnitIfValid(
            string rawPath,
            string label,
            ref (HashSet<string> seen, List<RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaUnit> result) a)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return;
            }

            string path;
            try
            {
                // Normalising to a full path lets relative and absolute spellings of one file
                // produce the same key in the seen set. If GetFullPath throws, for example on
                // invalid characters, the trimmed raw text is used instead.
                path = Path.GetFullPath(rawPath.Trim());
            }
            catch
            {
                path = rawPath.Trim();
            }

            // IsRenderVideoPath decides which extensions or locations count as renderable video. A
            // path that is rejected here is not added to the seen set.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !IsRenderVideoPath(path))
            {
                return;
            }

            // The path is marked as seen before the duration probe. A file whose probe fails
            // therefore stays in the set and is not probed again by later calls that share the
            // set.
            if (!a.seen.Add(path))
            {
                return;
            }

            var duration = ProbeVideoDurationSecondsForRender(path);
            // A probe result at or below one millisecond, including zero or a negative failure
            // value, is treated as unusable. The path is logged and skipped.
            if (duration <= 0.001)
            {
                Log.Warning("[VS_BUILD_CARD_VIDEO_SOURCE_SKIP] Path={Path} Reason=DurationProbeFailed", path);
                return;
            }

            // OrderIndex is the list count before the add. With two units already present, the new
            // unit gets index 2, so indices stay consecutive from 0 as long as units are only
            // appended. The segment spans the whole clip, from 0 to the probed duration, at normal
            // speed with its own audio. An empty label falls back to the file name.
            a.result.Add(new RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaUnit
            {
                OrderIndex = a.result.Count,
                SourceType = RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaSourceType.PassThroughVideo,
                SourcePath = path,
                RepresentativeFramePath = null,
                ThumbnailPath = null,
                Label = string.IsNullOrWhiteSpace(label) ? Path.GetFileName(path) : label,
                OriginSummary = "CardVideoSlide",
                SourceDurationSeconds = duration,
                SegmentStartSeconds = 0,
                SegmentEndSeconds = duration,
                PlaybackSpeed = 1.0,
                UseOriginalAudio = true,
                LoopMode = RalmeDor.Core.Obdemex.Enums.VideoStoryLoopMode.Safe,
                CanLoop = false,
                CanApplyMotion = false,
                CanApplyOverlayEffects = true,
                CanTransition = true,
                IsRenderable = true,
                ClipIndex = null,
                StillIndex = -1
            });
        }

        /// <summary>
        /// Shows a blocking Yes/No warning dialog. It returns true only for Yes, and any other
        /// result counts as refusal.
        /// </summary>
        internal static bool ConfirmInstallRenderTools()
        {
            var result = MessageBox.Show(
                "Obvovo needs FFmpeg + FFprobe to render this video.\n\nDownload the required render tools now?\n\nThey will be stored in Obvovo's Tools folder. Nothing is installed into Windows system folders.",
                "Render tools required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Adapts a single config instance to the provider interface. A null config throws at
        /// construction, so Configuration is never null afterwards.
        /// </summary>
        private sealed class InlineConfigProvider : RalmeDor.Core.RenderEngineV2.IRenderEngineConfigProvider
        {
            public InlineConfigProvider(RalmeDor.Core.RenderEngineV2.RenderEngineConfig configuration)
            {
                Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            }

            public RalmeDor.Core.RenderEngineV2.RenderEngineConfig Configuration { get; }
        }
        /// <summary>
        /// Ties the end of interactive preview playback to a using scope. Disposing calls
        /// EndInteractivePreviewPlayback with the reason supplied at creation.
        /// </summary>
        private sealed class InteractivePreviewHold : IDisposable
        {
            private readonly AppRenderEngineConnector _owner;
            private readonly string _reason;
            /// <summary>
            /// Makes Dispose idempotent, so a second Dispose does not end playback twice.
            /// </summary>
            private bool _disposed;

            public InteractivePreviewHold(AppRenderEngineConnector owner, string reason)
            {
                _owner = owner;
                _reason = reason;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                _owner.EndInteractivePreviewPlayback(_reason);
            }
        }
        /// <summary>
        /// Every required member must be set in the object initializer. RenderVs has a setter while
        /// SourceVs is init-only, so the render copy can be replaced while the source data stays
        /// fixed. Collection members default to empty instances rather than null.
        /// </summary>
        private sealed class VideoStoryBuildContext
        {
            public required RalmeDor.Core.RenderEngineV2.Jobs.RenderJob Job { get; init; }
            public required RalmeDor.Core.Obdemex.Models.ObdemexCardData Card { get; init; }
            public required RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData SourceVs { get; init; }
            public required RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData RenderVs { get; set; }
            public required List<RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo> Slides { get; init; }
            public bool UseImageSources { get; set; }
            public bool VideoSourceMode { get; set; }
            public double AuthoritativeDurationSeconds { get; set; }
            public RalmeDor.Core.Obdemex.HookEngine.HookPlan? AuthorityPlan { get; set; }
            public bool HookExecutionAuthority { get; set; }
            public bool DerivedBeatPlanFromHook { get; set; }
            public (bool Eligible, string Reason) NlrsEligibility { get; set; }
            public bool EffectiveBeatEnabled { get; set; }
            public bool BeatMode { get; set; }
            public bool SceneDirectorTimelineBuild { get; set; }
            public bool TimelineBuildMode { get; set; }
            public double ProjectedSceneDirectorDurationSeconds { get; set; }
            public bool SceneDirectorHookMotionOnly { get; set; }
            public double MasterTimelineSeconds { get; set; }
            public RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectPlan? EffectPlan { get; set; }
            public bool AuthorityLockedPlan { get; set; }
            public List<double>? BeatImageBoundaries { get; set; }
            public bool SceneDirectorVisualOverrideActiveForBuild { get; set; }
            public IReadOnlyList<RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryLineData> OrderedLines { get; set; } = Array.Empty<RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryLineData>();
            public string NarrationText { get; set; } = string.Empty;
            public List<RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryClipData> ValidClips { get; set; } = new();
            public List<RalmeDor.Core.Obdemex.Models.ObdemexSlide> ValidImageSlides { get; set; } = new();
            public List<RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaUnit> AdaptiveMediaUnits { get; set; } = new();
            public List<RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaUnit> AdaptiveVideoUnits { get; set; } = new();
            public string HookPlanDerivationReason { get; set; } = string.Empty;
        }

        /// <summary>
        /// Running values are kept here, apart from the context, so that one object carries the
        /// position, narration flag and the last merged image slide with its effect and paths from
        /// one step to the next.
        /// </summary>
        private sealed class VideoStoryBuildState
        {
            public int ClipIndex { get; set; }
            public double CursorSec { get; set; }
            public bool NarrationAssigned { get; set; }
            public int BeatImageBoundaryIndex { get; set; }
            public RalmeDor.Core.RenderEngineV2.Jobs.SlideRenderInfo? LastMergedImageSlide { get; set; }
            public string? LastMergedEffectId { get; set; }
            public string? LastMergedPrimaryPath { get; set; }
            public string? LastMergedSecondaryPath { get; set; }
            public string? LastMergedEffectStackPayload { get; set; }
            public int Safety { get; set; }
        }

        /// <summary>
        /// Only SlideId and DurationSeconds are required. The media unit, clip and image slide are
        /// each optional, so one instance can describe any of these source kinds.
        /// </summary>
        private sealed class VideoStoryIterationSources
        {
            public RalmeDor.Core.Obdemex.Models.VideoStory.StoryMediaUnit? ActiveMediaUnit { get; init; }
            public RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryClipData? Clip { get; init; }
            public RalmeDor.Core.Obdemex.Models.ObdemexSlide? ImageSlide { get; init; }
            public required string SlideId { get; init; }
            public required double DurationSeconds { get; init; }
        }

        /// <summary>
        /// PrimaryImagePath defaults to an empty string rather than null, while the transition
        /// paths and effect data stay null until they are set.
        /// </summary>
        private sealed class VideoStoryEffectPayload
        {
            public string? EffectId { get; set; }
            public Dictionary<string, double>? EffectParams { get; set; }
            public RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectSegment? ActiveSegment { get; set; }
            public string? EffectStackPayloadJson { get; set; }
            public string PrimaryImagePath { get; set; } = "";
            public string? TransitionPrimaryPath { get; set; }
            public string? TransitionSecondaryPath { get; set; }
            public bool TransitionUsesAnchorImages { get; set; }
            public bool SceneDirectorVisualOverrideActive { get; set; }
        }

        /// <summary>
        /// The defaults give an unfilled instance a concrete motion effect id and owner class. The
        /// two flags record whether a structure-carrier fallback or an unexpected default was used
        /// to reach the result.
        /// </summary>
        private sealed class ResolvedVideoStoryEffect
        {
            public string EffectId { get; set; } = "VS|Motion.CineAnchorFlow";
            public string SelectedOwnerClass { get; set; } = "Legacy";
            public Dictionary<string, double>? EffectParams { get; set; }
            public string? EffectStackPayloadJson { get; set; }
            public RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectSegment? ResolvedSegment { get; set; }
            public RalmeDor.App.RenderEngineV2.VideoStory.VideoStoryEffectSegment? StructureCarrier { get; set; }
            public bool UsedStructureFallback { get; set; }
            public bool UsedUnexpectedDefaultFallback { get; set; }
        }
    }
}
