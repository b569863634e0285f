/*
 * Turns a card into a V2 render job and prepares the story data that job is built from.
 * BuildJobFromCard creates a job shell and branches on the card kind. Video stories go to
 * BuildVideoStoryJob. Beat Music cards are first projected onto the card's video story and then
 * built the same way. ApplyRenderOutputSettings runs last: it picks the output folder and path,
 * copies settings and caption options, and applies the performance policies. The other helpers
 * fill beat timings from a hook plan, resync narration with a source script.txt, pick
 * scene-director effect IDs, check that a beat plan is complete, and rescale a scene-director
 * effect plan to the master timeline. Most helpers change the card or its VideoStoryCardData in
 * place.
 */
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.Features.BeatMusic;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;
using System.Collections.Concurrent;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RalmeDor.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
  {
        /// <summary>
        /// Copies beat start times and effect IDs from the effective hook plan onto vs, but only
        /// when vs has no beat structure of its own. Each guard returns false with a short reason
        /// code, and the first one that fails wins. On success the reason is "AppliedPlan" when the
        /// hook engine has an applied plan, otherwise "SelectedSuggestion". Effect fields are
        /// filled only where vs has none, so values already on the card survive.
        /// </summary>
        private static bool TryHydrateBeatPlanFromHookSuggestion(VideoStoryCardData vs, double authoritativeDurationSeconds, out string reason)
        {
            // This default is what the caller sees when vs is null; every later exit overwrites
            // it.
            reason = "NoHookPlan";
            if (vs == null)
            {
                return false;
            }

            // A card that already has effective beats is never overwritten by a hook suggestion.
            if (HasEffectiveBeatStructure(vs))
            {
                reason = "AlreadyConfigured";
                return false;
            }

            HookPlan? hookPlan = ResolveEffectiveHookPlan(vs);
            if (hookPlan == null)
            {
                reason = ResolveHookAuthorityMissReason(vs);
                return false;
            }

            // A hook plan that carries its own execution plan is not hydrated here.
            if (hookPlan.HookExecutionPlan != null)
            {
                reason = "MasterExecutionPlanPresent";
                return false;
            }

            // The 0.05 s threshold used throughout this method means "unset". A Beat2 at or below
            // it counts as missing.
            if (hookPlan.Beat2Seconds <= 0.05)
            {
                reason = "HookPlanMissingBeat2";
                return false;
            }

            // At least two ordered still images are needed to have anything to cut between at
            // Beat2.
            int orderedImageCount = vs.GetOrderedStillImagePaths(true).Count;
            if (orderedImageCount < 2)
            {
                reason = "HookPlanNeedsOrderedStoryImages";
                return false;
            }

            // With three or more ordered images, a third beat time and a second transition are
            // also filled.
            bool requiresThirdStoryBeat = orderedImageCount >= 3;
            // Narration counts as voiced only when its duration exceeds 0.05 s and at least one
            // line has a voice audio path.
            bool hasVoice = vs.NarrationDurationSeconds > 0.05 && vs.GetNarrationLines().Any(line => !string.IsNullOrWhiteSpace(line.VoiceAudioPath));

            vs.BeatMarkersEnabled = true;
            // Fallback Beat1 is Beat2 minus 0.35 s, clamped to [0.35, 2.2]. For example, Beat2 =
            // 1.5 gives 1.15, Beat2 = 0.5 gives 0.15 which becomes 0.35, and Beat2 = 4.0 gives
            // 3.65 which becomes 2.2.
            double beat1Start = hookPlan.Beat1Seconds > 0.05
                ? hookPlan.Beat1Seconds
                : Math.Max(0.35d, Math.Min(2.2d, hookPlan.Beat2Seconds - 0.35d));

            // Beat start times are written only when there is no voice audio. With narration audio
            // the existing beat windows are kept and only a log line is written, though
            // BeatMarkersEnabled was already set above.
            if (!hasVoice)
            {
                vs.Beat1StartSeconds = beat1Start;
                vs.Beat2StartSeconds = hookPlan.Beat2Seconds;
                // Beat3 is taken only when it lands more than 0.05 s after Beat2. Otherwise
                // Beat3StartSeconds keeps whatever value it already had.
                if (requiresThirdStoryBeat && hookPlan.Beat3Seconds > hookPlan.Beat2Seconds + 0.05)
                {
                    vs.Beat3StartSeconds = hookPlan.Beat3Seconds;
                }
            }
            else
            {
                Log.Information("[VS_BUILD_TIMING_READ_ONLY_SKIP] Card={CardId} PlanHash={PlanHash} Action=PreserveExistingBeatWindowsBecauseNarrationAudioExists", hookPlan.PlanHash);
            }

            // A positive authoritative duration overrides both the narration duration and the
            // story end. A zero or negative one leaves both untouched.
            if (authoritativeDurationSeconds > 0.05)
            {
                vs.NarrationDurationSeconds = authoritativeDurationSeconds;
                vs.StoryEndSeconds = authoritativeDurationSeconds;
            }

            if (string.IsNullOrWhiteSpace(vs.GlobalEffectId) && !string.IsNullOrWhiteSpace(hookPlan.MotionEffectId))
            {
                vs.GlobalEffectId = hookPlan.MotionEffectId;
            }

            // The pre-hook duration is copied together with its effect, and only when the card had
            // no pre-hook effect.
            if (string.IsNullOrWhiteSpace(vs.PreHookEffectId) && !string.IsNullOrWhiteSpace(hookPlan.PreHookEffectId))
            {
                vs.PreHookEffectId = hookPlan.PreHookEffectId;
                vs.PreHookDurationSec = hookPlan.PreHookDurationSeconds;
            }

            // Unlike the beat effects below, this transition is filled whenever the card lacks
            // one. The hook's transition ID, which may be empty, is passed to
            // PromoteStandardTransitionEffect together with the CineThreeStageGate ID.
            if (string.IsNullOrWhiteSpace(vs.Beat1TransitionEffectId))
            {
                vs.Beat1TransitionEffectId = VideoStoryEffectPlanBuilder.PromoteStandardTransitionEffect(
                    hookPlan.Transition12EffectId,
                    "VS|Transition.CineThreeStageGate");
            }

            // The 2→3 transition is only needed when a third story beat exists.
            if (requiresThirdStoryBeat && string.IsNullOrWhiteSpace(vs.Beat2TransitionEffectId))
            {
                vs.Beat2TransitionEffectId = VideoStoryEffectPlanBuilder.PromoteStandardTransitionEffect(
                    hookPlan.Transition23EffectId,
                    "VS|Transition.CineThreeStageGate");
            }

            // The three beat effects are copied individually, each only when the card's slot is
            // blank and the hook plan has a value.
            if (string.IsNullOrWhiteSpace(vs.Beat1EffectId) && !string.IsNullOrWhiteSpace(hookPlan.Beat1EffectId))
            {
                vs.Beat1EffectId = hookPlan.Beat1EffectId;
            }

            if (string.IsNullOrWhiteSpace(vs.Beat2EffectId) && !string.IsNullOrWhiteSpace(hookPlan.Beat2EffectId))
            {
                vs.Beat2EffectId = hookPlan.Beat2EffectId;
            }

            if (string.IsNullOrWhiteSpace(vs.Beat3EffectId) && !string.IsNullOrWhiteSpace(hookPlan.Beat3EffectId))
            {
                vs.Beat3EffectId = hookPlan.Beat3EffectId;
            }

            reason = vs.HookEngine?.AppliedPlan != null ? "AppliedPlan" : "SelectedSuggestion";
            return true;
        }
    /// <summary>
    /// Builds a V2 RenderJob from a ObdemexCardData model by converting
    /// data models into RenderCommands and executing them via the new DAG pipeline.
    /// </summary>
    private RenderJob BuildJobFromCard(ObdemexCardData card)
    {
      // A null card fails immediately, before a job ID is created.
      if (card == null) throw new ArgumentNullException(nameof(card));

      // The shell carries ID, name and kind. The kind is rewritten later for Beat Music cards.
      var job = CreateRenderJobShell(card);

      // Slide cards get an empty slide array. Cards of any other kind not listed here get only the
      // shell plus output settings.
      if (card.Kind == ObdemexCardKind.Slide)
      {
        job.Slides = Array.Empty<SlideRenderInfo>();
      }
      else if (card.Kind == ObdemexCardKind.VideoStory)
      {
        BuildVideoStoryJob(card, job);
      }
      else if (card.Kind == ObdemexCardKind.BeatMusic)
      {
        // A Beat Music card is rendered through the video-story carrier;
        // when an FX overlay lock is requested the final carrier is ensured first.
        if (card.BeatMusic != null && BeatLabSelectedMixCarrierLock.IsFxOverlayLockRequested(card.BeatMusic))
        {
          // Falls back to 30 fps when the configured rate is not positive. The carrier is
          // requested at the same 1080×1920 size as the final output, and its result is discarded.
          int lockFps = RalmeDor.Core.Services.SettingsService.Current.Fps > 0
            ? RalmeDor.Core.Services.SettingsService.Current.Fps
            : 30;
          _ = BeatLabFinalCarrierHqRenderer.TryEnsureFinalCarrier(card.Id, card.BeatMusic, 1080, 1920, lockFps);
        }

        // Final render uses the current BeatLab draft state before the VideoStory carrier is built.
        card.BeatMusic?.EnsureBeatLabDraftTruthDefaults();
        // A stale preview only produces a warning; the render still proceeds from the current
        // draft.
        if (card.BeatMusic != null && card.BeatMusic.BeatLabPreviewRevision != card.BeatMusic.BeatLabDraftRevision)
        {
          Log.Warning(
            "[BEAT_LAB_FINAL_CURRENT_DRAFT_PROOF] PreviewStale=true DraftRevision={DraftRevision} PreviewRevision={PreviewRevision} FinalRenderUsesCurrentEffectChips=true",
            card.BeatMusic.BeatLabDraftRevision,
            card.BeatMusic.BeatLabPreviewRevision);
        }

        // The projection must run before BuildVideoStoryJob, because that builder reads the card's
        // video story. The job kind is switched to VideoStory so downstream stages treat it as
        // one.
        BeatMusicVideoStoryProjection.ApplyToCard(card);
        job.CardKind = ObdemexCardKind.VideoStory;
        BuildVideoStoryJob(card, job);
      }

      // Runs for every card kind, after the per-kind build, so the policies inside it receive the
      // built job.
      ApplyRenderOutputSettings(card, job);
      return job;
    }

    private static RenderJob CreateRenderJobShell(ObdemexCardData card)
        {
          // A new Guid is created on every call, so rebuilding the same card yields distinct job
          // IDs while OriginCardId stays the same.
          return new RenderJob
          {
            JobId = Guid.NewGuid(),
            OriginCardId = card.Id,
            Name = string.IsNullOrWhiteSpace(card.Title) ? "Untitled" : card.Title,
            CreatedUtc = DateTime.UtcNow,
            CardKind = card.Kind
          };
        }

        /// <summary>
        /// Resolves and creates the output folder and derives the output file path. It removes
        /// older artifacts, stores the path on the card, copies every render flag from the current
        /// settings, then layers caption settings and the two final-render performance policies on
        /// top.
        /// </summary>
        private static void ApplyRenderOutputSettings(ObdemexCardData card, RenderJob job)
        {
          var settings = SettingsService.Current;
          // An empty OutputFolder setting means an "output" folder under the application base
          // directory.
          string outputFolder = string.IsNullOrWhiteSpace(settings.OutputFolder)
            ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output")
            : settings.OutputFolder;
          Directory.CreateDirectory(outputFolder);

          // The file name comes from the title, else the first script line, else "render", and is
          // then sanitized.
          var safeTitle = string.IsNullOrWhiteSpace(card.Title) ? (card.ScriptLines.FirstOrDefault() ?? "render") : card.Title;
        var fileName = SanitizeFileName(safeTitle);
        // The "N" format has no hyphens, so this is the first 8 hex digits of the card ID. A card
        // whose ID starts 3f2a9c1b always renders to "{sanitized name}_3f2a9c1b.mp4", and two
        // cards with the same title still get different files.
        var jobShortId = card.Id.ToString("N").Substring(0, 8);
        var outputPath = Path.Combine(outputFolder, $"{fileName}_{jobShortId}.mp4");
        // Cleanup runs before the new path is recorded on the card and receives that path as well
        // as the folder.
        CleanOldCreatorOutputArtifacts(outputFolder, fileName, jobShortId, outputPath);
        card.OutputPath = outputPath;

          // Frame size is fixed at 1080×1920 portrait; only the frame rate comes from settings,
          // with 30 as the fallback.
          int fps = settings.Fps > 0 ? settings.Fps : 30;
          job.OutputSettings = new Core.RenderEngineV2.Assembler.RenderOutputSettings
          {
            Width = 1080,
            Height = 1920,
            FrameRate = fps,
            OutputPath = outputPath,
            EnableNativeGpuPipeline = settings.EnableNativeGpuPipeline,
            AllowNativeGpuPipelineFallback = settings.AllowNativeGpuPipelineFallback,
            EnableNativeGpuSurfaceFrameContract = settings.EnableNativeGpuSurfaceFrameContract,
            AllowNativeGpuSurfaceReadbackBridge = settings.AllowNativeGpuSurfaceReadbackBridge,
            LogNativeGpuSurfaceContract = settings.LogNativeGpuSurfaceContract,
            EnableNativeGpuVideoDecodeSurfaceInput = settings.EnableNativeGpuVideoDecodeSurfaceInput,
            RequireNativeGpuVideoDecodeForVideoSources = settings.RequireNativeGpuVideoDecodeForVideoSources,
            LogNativeGpuVideoDecodeContract = settings.LogNativeGpuVideoDecodeContract,
            RequireNativeGpuTrueSurfaceDecodeNoFfmpegStdout = settings.RequireNativeGpuTrueSurfaceDecodeNoFfmpegStdout,
            AllowNativeGpuFfmpegStdoutDecodeBridge = settings.AllowNativeGpuFfmpegStdoutDecodeBridge,
            EnableNativeGpuFfmpegStdoutSurfaceUploadBridge = settings.EnableNativeGpuFfmpegStdoutSurfaceUploadBridge,
            LogNativeGpuFrameTransportContract = settings.LogNativeGpuFrameTransportContract,

            // Native GPU EffectGraph V2 pilot + proof policy.
            EnableNativeGpuEffectGraphV2 = settings.EnableNativeGpuEffectGraphV2,
            RequireNativeGpuEffectGraphNoCpuRgbaMidPath = settings.RequireNativeGpuEffectGraphNoCpuRgbaMidPath,
            LogNativeGpuEffectGraphContract = settings.LogNativeGpuEffectGraphContract,

            // Native GPU encoder handoff boundary.
            EnableNativeGpuEncoderBoundary = settings.EnableNativeGpuEncoderBoundary,
            EnableNativeGpuNv12EncoderBoundary = settings.EnableNativeGpuNv12EncoderBoundary,
            RequireNativeGpuHardwareEncoderBoundary = settings.RequireNativeGpuHardwareEncoderBoundary,
            RequireNativeGpuNv12EncoderSurface = settings.RequireNativeGpuNv12EncoderSurface,
            AllowNativeGpuEncoderReadbackBridge = settings.AllowNativeGpuEncoderReadbackBridge,
            LogNativeGpuEncoderBoundaryContract = settings.LogNativeGpuEncoderBoundaryContract,

            // True-surface native GPU encode/output truth.
            RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo = settings.RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo,
            AllowNativeGpuFfmpegRawvideoEncodeBridge = settings.AllowNativeGpuFfmpegRawvideoEncodeBridge,

            // StoryVideo V2 native GPU adoption metadata.
            EnableNativeGpuStoryVideoAdoption = settings.EnableNativeGpuStoryVideoAdoption,
            RequireNativeGpuStoryVideoPreviewFinalParity = settings.RequireNativeGpuStoryVideoPreviewFinalParity,
            LogNativeGpuStoryVideoAdoptionContract = settings.LogNativeGpuStoryVideoAdoptionContract,

            // Native GPU preview-system contract fields.
            EnableNativeGpuPreviewSystem = settings.EnableNativeGpuPreviewSystem,
            RequireNativeGpuPreviewLiveSurfaceCache = settings.RequireNativeGpuPreviewLiveSurfaceCache,
            RequireNativeGpuPreviewChangedRangeRerender = settings.RequireNativeGpuPreviewChangedRangeRerender,
            RequireNativeGpuPreviewScrubFriendlyPath = settings.RequireNativeGpuPreviewScrubFriendlyPath,
            RequireNativeGpuPreviewFinalParity = settings.RequireNativeGpuPreviewFinalParity,
            NativeGpuPreviewTargetLatencyMilliseconds = settings.NativeGpuPreviewTargetLatencyMilliseconds,
            NativeGpuPreviewCacheFrameBudget = settings.NativeGpuPreviewCacheFrameBudget,
            NativeGpuPreviewChangedRangeFrameBudget = settings.NativeGpuPreviewChangedRangeFrameBudget,
            LogNativeGpuPreviewSystemContract = settings.LogNativeGpuPreviewSystemContract,
            WriteDiagnosticJsonReports = settings.EnableRenderDiagnosticJsonReports,
            WriteHeroFxForensicDebugReports = settings.EnableHeroFxForensicDebugReports,
            KeepCreatorOutputFolderClean = settings.KeepCreatorOutputFolderClean
          };
          // Order matters: caption settings first, then the Beat Music policy, then the
          // story-video policy. Each one gets the job with all the flags above already set.
          ApplyVideoStoryCaptionOutputSettings(card, job.OutputSettings);
          // Beat Music final-render GPU performance policy.
          BeatMusicGpuPerformancePolicy.ApplyFinalRenderPolicy(card, job);
          NativeGpuStoryVideoPerformancePolicy.ApplyFinalRenderPolicy(card, job, "VideoStoryFinalRender", isPreviewJob: false);
        }

        private static void ApplyVideoStoryCaptionOutputSettings(ObdemexCardData card, Core.RenderEngineV2.Assembler.RenderOutputSettings outputSettings)
        {
          // Cards without a video story, or a null settings object, leave the caption fields at
          // their defaults.
          if (card?.VideoStory == null || outputSettings == null)
          {
            return;
          }

          var captions = card.VideoStory.EnsureCaptions();
          // A caption style from the creator recipe metadata only fills an empty style key; it
          // never replaces one set on the captions.
          if (card.Metadata != null &&
              card.Metadata.TryGetValue("creatorRecipeCaptionStyleKey", out string? recipeCaptionStyle) &&
              string.IsNullOrWhiteSpace(captions.StyleKey))
          {
            captions.StyleKey = recipeCaptionStyle;
          }
          // Normalization runs before copying, so the output settings receive the normalized
          // values.
          captions.NormalizeInPlace();

          // Burn-in implies sidecar export: sidecars are produced when either flag is on.
          outputSettings.ExportSubtitleSidecars = captions.ExportSidecars || captions.BurnInEnabled;
          outputSettings.BurnInSubtitleSidecarCaptions = captions.BurnInEnabled;
          outputSettings.CaptionStyleKey = captions.StyleKey;
          outputSettings.CaptionTimingOffsetMilliseconds = captions.TimingOffsetMilliseconds;
          outputSettings.CaptionMaxLines = captions.MaxLines;
          outputSettings.CaptionWrapCharacters = captions.WrapCharacters;
          outputSettings.CaptionMaxChunkCharacters = captions.MaxChunkCharacters;
          outputSettings.CaptionSafeZoneGuardEnabled = captions.SafeZoneGuardEnabled;
          outputSettings.CaptionKeepWordsCsv = captions.KeepWordsCsv;
        }

        /// <summary>
        /// Overwrites any existing value for the key. A null map or blank key is silently ignored.
        /// </summary>
        private static void AddOrUpdateFilmicParam(Dictionary<string, double> map, string key, double value)
        {
          if (map == null || string.IsNullOrWhiteSpace(key))
          {
            return;
          }
          map[key] = value;
        }

        // Resolve narration truth from explicit file/project truth first.
        // This prevents a stale VideoStory.StoryLines UI snapshot from overriding
        // a correct script.txt for the render job that is about to be materialized.
        private static IReadOnlyList<VideoStoryLineData> GetEffectiveRenderNarrationLines(ObdemexCardData card, VideoStoryCardData renderVs)
        {
          // When there is no usable script.txt, the story's own valid lines, sorted by OrderIndex,
          // are the narration.
          var scriptLines = TryLoadNarrationLinesFromSourceScript(card);
          if (scriptLines.Count == 0)
          {
            return renderVs
              .EnumerateValidLines()
              .OrderBy(l => l.OrderIndex)
              .ToList();
          }

          // Both fingerprints use only trimmed, non-blank text, so roles, order indexes and
          // surrounding whitespace do not count. Script lines "A","B" and story lines "A ","B"
          // therefore match, and no resync happens.
          string scriptFingerprint = BuildNarrationFingerprint(scriptLines.Select(x => x.Text ?? string.Empty));
          string existingFingerprint = BuildNarrationFingerprint(
            renderVs
              .EnumerateValidLines()
              .OrderBy(l => l.OrderIndex)
              .Select(x => x.Text ?? string.Empty));

          if (!string.Equals(scriptFingerprint, existingFingerprint, StringComparison.Ordinal))
          {
            // On any text difference, StoryLines is replaced wholesale by the script-derived
            // lines. Those lines carry only role, order index and text.
            renderVs.StoryLines = new System.Collections.ObjectModel.ObservableCollection<VideoStoryLineData>(scriptLines);
            Log.Information("[VS_SCRIPT_SYNC_RENDER] Card={CardId} SourceFolder={SourceFolder} Lines={Count}", card.Id, card.SourceFolder ?? string.Empty, scriptLines.Count);
          }

          // The result is re-read through EnumerateValidLines, so script-derived lines pass the
          // same validity filter as existing ones.
          return renderVs
            .EnumerateValidLines()
            .OrderBy(l => l.OrderIndex)
            .ToList();
        }

        /// <summary>
        /// Reads script.txt from the card's source folder and makes one line per non-blank trimmed
        /// row. The first row becomes the Hook, the rest are Support, and OrderIndex runs 0..n-1. A
        /// missing folder, missing file or blank file returns an empty list. Any exception is
        /// logged and also yields an empty list, which callers treat as "no script".
        /// </summary>
        private static IReadOnlyList<VideoStoryLineData> TryLoadNarrationLinesFromSourceScript(ObdemexCardData card)
        {
          try
          {
            if (card == null || string.IsNullOrWhiteSpace(card.SourceFolder))
            {
              return Array.Empty<VideoStoryLineData>();
            }
            string scriptPath = Path.Combine(card.SourceFolder, "script.txt");
            if (!File.Exists(scriptPath))
            {
              return Array.Empty<VideoStoryLineData>();
            }
            string[] rawLines = File.ReadAllLines(scriptPath)
              .Select(x => (x ?? string.Empty).Trim())
              .Where(x => !string.IsNullOrWhiteSpace(x))
              .ToArray();
            if (rawLines.Length == 0)
            {
              return Array.Empty<VideoStoryLineData>();
            }
            var output = new List<VideoStoryLineData>(rawLines.Length);
            for (int i = 0; i < rawLines.Length; i++)
            {
              output.Add(new VideoStoryLineData
              {
                Role = i == 0 ? VideoStoryLineRole.Hook : VideoStoryLineRole.Support,
                OrderIndex = i,
                Text = rawLines[i]
              });
            }
            return output;
          }
          catch (Exception ex)
          {
            Log.Warning(ex, "[VS_SCRIPT_SYNC_RENDER_FAIL] Card={CardId} SourceFolder={SourceFolder}", card?.Id, card?.SourceFolder ?? string.Empty);
            return Array.Empty<VideoStoryLineData>();
          }
        }

        /// <summary>
        /// Joins trimmed non-blank lines with a blank line between them. A null sequence or
        /// all-blank input gives an empty string.
        /// </summary>
        private static string BuildNarrationFingerprint(IEnumerable<string> lines)
        {
          return string.Join("\n\n", (lines ?? Array.Empty<string>())
            .Select(x => (x ?? string.Empty).Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        private static bool IsSceneDirectorHookMotionOnlyPreview(VideoStoryCardData vs)
        {
          return vs?.SceneDirectorBasePreviewUseHookMotionOnly == true;
        }

        /// <summary>
        /// Pass-through and transition IDs are excluded first. Of the rest, only IDs beginning
        /// "VS|Motion." (case-insensitive) count as motion.
        /// </summary>
        private static bool IsMotionLikeEffect(string effectId)
        {
          if (string.IsNullOrWhiteSpace(effectId))
          {
            return false;
          }

          if (VideoStoryEffectCatalog.IsPassThrough(effectId))
          {
            return false;
          }

          if (VideoStoryEffectCatalog.IsTransition(effectId))
          {
            return false;
          }

          return string.Equals(effectId, "VS|Motion.CineAnchorFlow", StringComparison.OrdinalIgnoreCase)
              || effectId.StartsWith("VS|Motion.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the base motion effect by priority. Without image sources it returns pass-through.
        /// Otherwise it tries the active segment's own motion effect, then its first motion layer
        /// in OrderedLayers, then the plan's default motion, and finally CineAnchorFlow.
        /// </summary>
        private static string ResolveSceneDirectorCleanBaseEffectId(
          VideoStoryEffectPlan? effectPlan,
          VideoStoryEffectSegment? activeSegment,
          bool useImageSources)
        {
          if (!useImageSources)
          {
            return "VS|PassThrough";
          }

          if (activeSegment != null)
          {
            if (IsMotionLikeEffect(activeSegment.EffectId))
            {
              return activeSegment.EffectId;
            }

            if (activeSegment.EffectLayers != null)
            {
              foreach (var layer in activeSegment.OrderedLayers)
              {
                if (layer != null && IsMotionLikeEffect(layer.EffectId))
                {
                  return layer.EffectId;
                }
              }
            }
          }

          string? defaultMotion = effectPlan?.DefaultMotionEffectId;
          // A blank default, or one that is actually a transition, falls through to the fixed
          // CineAnchorFlow motion.
          if (string.IsNullOrWhiteSpace(defaultMotion) || VideoStoryEffectCatalog.IsTransition(defaultMotion))
          {
            return "VS|Motion.CineAnchorFlow";
          }

          return defaultMotion;
        }

        /// <summary>
        /// Allows the carrier-stack payload only for a structure-only carrier with at least one
        /// layer. Either the segment effect must be motion-like, or at least one non-null layer
        /// must be motion-like or a renderable scene-director layer.
        /// </summary>
        private static bool CanUseSceneDirectorCarrierStackPayload(VideoStoryEffectSegment? activeSegment)
        {
          if (activeSegment == null)
          {
            return false;
          }

          if (!VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(activeSegment))
          {
            return false;
          }

          if (activeSegment.EffectLayers == null || activeSegment.EffectLayers.Count == 0)
          {
            return false;
          }

          if (IsMotionLikeEffect(activeSegment.EffectId))
          {
            return true;
          }

          foreach (var layer in activeSegment.OrderedLayers)
          {
            if (layer == null)
            {
              continue;
            }

            if (IsMotionLikeEffect(layer.EffectId) || IsSceneDirectorRenderableStackLayer(layer))
            {
              return true;
            }
          }

          return false;
        }

        /// <summary>
        /// A layer counts as renderable when its ID is non-blank and not pass-through, and it
        /// either uses the "VS|SD." prefix or has the bridge or visual-owner param at 1.0 or more.
        /// A param value of 0.5 does not qualify.
        /// </summary>
        private static bool IsSceneDirectorRenderableStackLayer(VideoStoryEffectLayer? layer)
        {
          if (layer == null || string.IsNullOrWhiteSpace(layer.EffectId))
          {
            return false;
          }

          if (VideoStoryEffectCatalog.IsPassThrough(layer.EffectId))
          {
            return false;
          }

          if (layer.EffectId.StartsWith("VS|SD.", StringComparison.OrdinalIgnoreCase))
          {
            return true;
          }

          if (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorLayerCarrierBridge", out double bridge) && bridge >= 1.0)
          {
            return true;
          }

          if (layer.EffectParams != null && layer.EffectParams.TryGetValue("sceneDirectorVisualOwner", out double owner) && owner >= 1.0)
          {
            return true;
          }

          return false;
        }

        /// <summary>
        /// Chooses the render effect in priority order: first the structure-only carrier's first
        /// renderable scene-director layer, then the normalized segment ID, the current ID, and the
        /// fallback ID. Blank and pass-through candidates are skipped, and CineAnchorFlow is the
        /// last resort. Unlike CanUseSceneDirectorCarrierStackPayload, the first step ignores plain
        /// motion layers.
        /// </summary>
        private static string ResolveSceneDirectorCarrierStackRenderEffectId(
          VideoStoryEffectSegment? activeSegment,
          string? normalizedSegmentEffectId,
          string? currentEffectId,
          string? fallbackEffectId)
        {
          if (activeSegment != null && VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(activeSegment))
          {
            var visualLayer = activeSegment.OrderedLayers.FirstOrDefault(IsSceneDirectorRenderableStackLayer);
            if (!string.IsNullOrWhiteSpace(visualLayer?.EffectId))
            {
              return visualLayer.EffectId;
            }
          }

          if (!string.IsNullOrWhiteSpace(normalizedSegmentEffectId) && !VideoStoryEffectCatalog.IsPassThrough(normalizedSegmentEffectId))
          {
            return normalizedSegmentEffectId;
          }

          if (!string.IsNullOrWhiteSpace(currentEffectId) && !VideoStoryEffectCatalog.IsPassThrough(currentEffectId))
          {
            return currentEffectId;
          }

          if (!string.IsNullOrWhiteSpace(fallbackEffectId) && !VideoStoryEffectCatalog.IsPassThrough(fallbackEffectId))
          {
            return fallbackEffectId;
          }

          return "VS|Motion.CineAnchorFlow";
        }

        /// <summary>
        /// Throws InvalidOperationException when an active beat timeline is incomplete; otherwise
        /// returns without changing anything.
        /// </summary>
        private static void EnsureVideoStoryBeatPlanReady(VideoStoryCardData? vs, bool treatAsBeatMode = false)
        {
          // Speech-timed narration may intentionally have no effective Beat structure yet; that case
          // is not rejected here. Explicit Beat mode still fails fast when Beat2/Beat3 are missing.
          if (vs == null || (!treatAsBeatMode && !HasEffectiveBeatStructure(vs)))
          {
            return;
          }

          // Beat2 must be set and above 0.05 s whenever the beat check applies.
          if (!vs.Beat2StartSeconds.HasValue || vs.Beat2StartSeconds.Value <= 0.05)
          {
            throw new InvalidOperationException(
              "[VS_BEAT_PLAN_INCOMPLETE] Beat timeline is active but Beat2 is missing. Fix=Open Beat Editor or apply a Hook plan before rendering.");
          }

          // When a third beat is required, Beat3 must come more than 0.05 s after Beat2. With
          // Beat2 = 3.0, Beat3 = 3.04 throws and 3.06 passes.
          if (vs.RequiresThirdStoryBeat(allowMusicTimelineOverride: true))
          {
            if (!vs.Beat3StartSeconds.HasValue || vs.Beat3StartSeconds.Value <= vs.Beat2StartSeconds.Value + 0.05)
            {
              throw new InvalidOperationException(
                "[VS_BEAT_PLAN_INCOMPLETE] The ordered story sequence requires Beat3 but Beat3 is missing or invalid. Fix=Set Beat3 and ensure the payoff node exists inside the ordered story image list.");
            }
          }
        }

        /// <summary>
        /// Stretches or shrinks a scene-director effect plan so its duration matches the final
        /// timeline. It acts only in scene-director timeline builds with image sources and a
        /// visual-override plan. It changes the plan and the context's master timeline in place.
        /// </summary>
        private static void AlignSceneDirectorRenderPlanToMasterTimeline(VideoStoryBuildContext? context)
        {
          if (context == null || context.EffectPlan == null || context.RenderVs == null)
          {
            return;
          }

          if (!context.TimelineBuildMode || !context.SceneDirectorTimelineBuild || !context.UseImageSources)
          {
            return;
          }

          if (!IsSceneDirectorVisualOverridePlan(context.RenderVs, context.EffectPlan, context.TimelineBuildMode))
          {
            return;
          }

          double sourceDurationSeconds = ResolveSceneDirectorPlanDurationSeconds(context.EffectPlan, context.ProjectedSceneDirectorDurationSeconds);
          // The target is the longer of the master timeline and the authoritative duration.
          double targetDurationSeconds = Math.Max(context.MasterTimelineSeconds, context.AuthoritativeDurationSeconds);
          if (sourceDurationSeconds <= 0.05 || targetDurationSeconds <= 0.05)
          {
            return;
          }

          // Differences of 50 ms or less are left alone, so nearly aligned plans are not rescaled.
          if (Math.Abs(targetDurationSeconds - sourceDurationSeconds) <= 0.050)
          {
            return;
          }

          // For example, a 12 s plan against a 15 s target gives scale 1.25. That scale and the 15
          // s target are handed to both scaling helpers.
          double scale = targetDurationSeconds / sourceDurationSeconds;
          if (scale <= 0.001 || double.IsNaN(scale) || double.IsInfinity(scale))
          {
            return;
          }

          int scaledSegments = 0;
          // Null segments are skipped and not counted.
          foreach (var segment in context.EffectPlan.Segments.Where(static x => x != null))
          {
            ScaleSegmentTimeline(segment!, scale, targetDurationSeconds);
            scaledSegments++;
          }

          ScalePlanScalarTimes(context.EffectPlan, scale, targetDurationSeconds);
          // Both the plan total and the context's master timeline take the target value, so later
          // steps read the aligned duration. The fingerprint is stamped after scaling, with the
          // source, target and scale.
          context.EffectPlan.TotalDurationSeconds = targetDurationSeconds;
          context.MasterTimelineSeconds = targetDurationSeconds;
          StampScaledPlanFingerprint(context.EffectPlan, sourceDurationSeconds, targetDurationSeconds, scale);

          Log.Warning(
            "[SD_RENDER_TIMELINE_TRUTH_ALIGNED] Card={CardId} SourceDuration={Source:F3}s TargetDuration={Target:F3}s Scale={Scale:F6} Segments={Segments} Reason=SceneDirectorBasePreviewDurationDifferedFromFinalTimeline Action=ScaleExecutionPlanOnly Owner=HookStructureTiming Render=Executor SD=UserVisualOwner",
            context.Card?.Id,
            sourceDurationSeconds,
            targetDurationSeconds,
            scale,
            scaledSegments);
        }
    }
}
