/*
 * Builds the slide list for a video-story card in metamorphosis mode, and checks whether a
 * full-timeline preview file on disk is still current. The preview check takes one candidate file.
 * It prefers the HookEngine's recorded preview and otherwise scans the card's temp folder. It then
 * rejects the candidate if it is too old for the scene-director projection, or older than the
 * narration audio, media units, anchors or script. The slide builder turns a MetamorphosisPlan
 * into a sequence of helper calls that all append to one shared List<SlideRenderInfo>: pre-hook,
 * phase A, transition 1 with cleanup, phase B, transition 2 with cleanup, phase C. Narration is
 * attached to slides[0] only after the whole list exists.
 */
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.VideoStory;
using RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;
using RalmeDor.Core.Services.TTS;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Serilog;
    using System.Linq;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Returns a preview path, or null. Checks run in a fixed order, and the first failing
        /// check logs its reason and returns null. Each freshness check compares last-write times
        /// in UTC.
        /// </summary>
        private static string ResolveVerifiedSceneDirectorFullPreviewPath(ObdemexCardData card, VideoStoryCardData story)
        {
            string previewPath = null;
            // The HookEngine path is used only when it is flagged fresh, exists on disk and is
            // named like a full-timeline preview. Otherwise the folder scan below supplies the
            // candidate.
            if (story.HookEngine?.LastPreviewFresh == true &&
                !string.IsNullOrWhiteSpace(story.HookEngine.LastPreviewPath) &&
                File.Exists(story.HookEngine.LastPreviewPath) &&
                IsFullTimelinePreviewPath(story.HookEngine.LastPreviewPath))
            {
                previewPath = story.HookEngine.LastPreviewPath;
            }

            if (string.IsNullOrWhiteSpace(previewPath))
            {
                // The "N" format writes card.Id as 32 hex digits without hyphens, so each card has
                // its own folder under the app's Temp/VideoStoryPreview directory.
                string previewDir = Path.Combine(AppContext.BaseDirectory, "Temp", "VideoStoryPreview", card.Id.ToString("N"));
                if (Directory.Exists(previewDir))
                {
                    // Among the preview_*.mp4 files that pass the name filter, the most recently
                    // written one wins. An empty folder or no match leaves previewPath null.
                    previewPath = Directory.GetFiles(previewDir, "preview_*.mp4")
                        .Where(File.Exists)
                        .Where(IsFullTimelinePreviewPath)
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault();
                }
            }

            // Both candidate sources can come up empty, and in that case there is nothing to
            // verify.
            if (string.IsNullOrWhiteSpace(previewPath) || !File.Exists(previewPath))
            {
                return null;
            }

            DateTime previewUtc = File.GetLastWriteTimeUtc(previewPath);
            // The first non-null value wins: the story's own projection time, then the committed
            // snapshot's projection time, then its save time. If all three are null, the age check
            // is skipped entirely.
            DateTime? projectionUtc = story.SceneDirectorProjectedAtUtc
                ?? story.SceneDirectorCommittedSnapshot?.ProjectedAtUtc
                ?? story.SceneDirectorCommittedSnapshot?.SavedAtUtc;
            if (projectionUtc.HasValue)
            {
                const double graceMinutes = 10d;
                // Example: projection at 12:00 with the 10-minute grace. A preview written at
                // 11:49 is rejected because it is before 11:50. One at 11:55 passes and logs the
                // handoff below. One at 12:01 passes silently.
                if (previewUtc < projectionUtc.Value.AddMinutes(-graceMinutes))
                {
                    Log.Information(
                        "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=PreviewTooOldForAppliedSceneDirectorHandoff Preview={Preview} PreviewUtc={PreviewUtc:o} ProjectionUtc={ProjectionUtc:o} GraceMinutes=10",
                        card.Id,
                        previewPath,
                        previewUtc,
                        projectionUtc.Value);
                    return null;
                }

                if (previewUtc < projectionUtc.Value)
                {
                    Log.Information(
                        "[SD_VERIFIED_PREVIEW_HANDOFF_ACCEPTED] Card={CardId} Reason=PreviewCreatedBeforeApplyWithinGraceWindow Preview={Preview} PreviewUtc={PreviewUtc:o} ProjectionUtc={ProjectionUtc:o}",
                        card.Id,
                        previewPath,
                        previewUtc,
                        projectionUtc.Value);
                }
            }

            // Each of the following checks rejects only a file that exists and is strictly newer
            // than the preview. Equal timestamps and missing files pass.
            string narrationAudio = ResolveSceneDirectorPreviewAudioPath(story);
            if (!string.IsNullOrWhiteSpace(narrationAudio) &&
                File.Exists(narrationAudio) &&
                File.GetLastWriteTimeUtc(narrationAudio) > previewUtc)
            {
                Log.Information(
                    "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=NarrationAudioNewer Preview={Preview} Audio={Audio}",
                    card.Id,
                    previewPath,
                    narrationAudio);
                return null;
            }

            // Units are visited in OrderIndex order. The order only decides which newer file gets
            // logged, because any single newer source or anchor rejects the preview.
            foreach (var unit in story.GetPreferredAdaptiveStoryMediaUnits().OrderBy(x => x.OrderIndex))
            {
                if (!string.IsNullOrWhiteSpace(unit.SourcePath) &&
                    File.Exists(unit.SourcePath) &&
                    File.GetLastWriteTimeUtc(unit.SourcePath) > previewUtc)
                {
                    Log.Information(
                        "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=MediaUnitNewer Preview={Preview} Source={Source}",
                        card.Id,
                        previewPath,
                        unit.SourcePath);
                    return null;
                }

                // The visual anchor is checked separately from the source, so a newer anchor image
                // rejects the preview even when the unit's source file is older.
                string anchor = unit.ResolveVisualAnchorPath();
                if (!string.IsNullOrWhiteSpace(anchor) &&
                    File.Exists(anchor) &&
                    File.GetLastWriteTimeUtc(anchor) > previewUtc)
                {
                    Log.Information(
                        "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=MediaAnchorNewer Preview={Preview} Anchor={Anchor}",
                        card.Id,
                        previewPath,
                        anchor);
                    return null;
                }
            }

            // script.txt in the card's source folder is checked only when SourceFolder is set.
            if (!string.IsNullOrWhiteSpace(card.SourceFolder))
            {
                string scriptPath = Path.Combine(card.SourceFolder, "script.txt");
                if (File.Exists(scriptPath) && File.GetLastWriteTimeUtc(scriptPath) > previewUtc)
                {
                    Log.Information(
                        "[SD_VERIFIED_PREVIEW_REJECTED] Card={CardId} Reason=SourceScriptNewer Preview={Preview} Script={Script}",
                        card.Id,
                        previewPath,
                        scriptPath);
                    return null;
                }
            }

            return previewPath;
        }

        /// <summary>
        /// Classifies a preview by file name only, case-insensitively, so an empty or whitespace
        /// path is false. Example: "preview_full_1.mp4" and "preview_story_head.mp4" are true by
        /// the first rule. "preview_head_2.mp4" is false. "clip.mp4" is false.
        /// </summary>
        internal static bool IsFullTimelinePreviewPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Only the file name is inspected, so a directory whose name contains "story" or
            // "timeline" does not make a file count.
            string fileName = Path.GetFileName(path);
            if (fileName.StartsWith("preview_full_", StringComparison.OrdinalIgnoreCase) ||
                fileName.IndexOf("timeline", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fileName.IndexOf("story", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // The second rule accepts any other preview_ file unless its name contains "head" or
            // "short".
            if (fileName.StartsWith("preview_", StringComparison.OrdinalIgnoreCase) &&
                fileName.IndexOf("head", StringComparison.OrdinalIgnoreCase) < 0 &&
                fileName.IndexOf("short", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }

            return false;
        }




        // ===== PSYCH-META: Metamorphosis planning & effect builders (namespace RalmeDor.App.RenderEngineV2) =====

        // Falls back to false (caller should use the compatibility video-story slides) when:
        //   - card or story data is missing
        //   - VideoStoryCardData.MetamorphosisEnabled is false
        //   - MetamorphosisPlanner.TryBuild returns false
        private bool TryBuildVideoStoryMetamorphosisSlides(
            ObdemexCardData card,
            VideoStoryCardData vs,
            out IReadOnlyList<SlideRenderInfo> slidesOut)
        {
            // slidesOut is set first, so every false return hands back an empty, non-null list.
            slidesOut = Array.Empty<SlideRenderInfo>();
            if (card == null || vs == null) return false;
            if (!vs.MetamorphosisEnabled) return false;

            if (!MetamorphosisPlanner.TryBuild(vs, out MetamorphosisPlan plan, out string skip))
            {
                Log.Information(
                    "[METAMORPHOSIS_MODE] enabled=true eligible=false Card={CardId} Reason={Reason} Action=UseCompatibilityVideoStorySlides",
                    card.Id,
                    skip);
                return false;
            }

            // Missing director settings become defaults. The tease settings drive the pre-hook and
            // phase A, the reveal settings drive phase B and the first transition, and the payoff
            // settings drive the second transition and phase C.
            VideoStoryDirectorMotionSettings motion = vs.DirectorMotion ?? new VideoStoryDirectorMotionSettings();
            VideoStoryDirectorSectionSettings motionIntro = vs.DirectorTease ?? VideoStoryDirectorSectionSettings.CreateTeaseDefaults();
            VideoStoryDirectorSectionSettings transitionStage = vs.DirectorReveal ?? VideoStoryDirectorSectionSettings.CreateRevealDefaults();
            VideoStoryDirectorSectionSettings finalStage = vs.DirectorPayoff ?? VideoStoryDirectorSectionSettings.CreatePayoffDefaults();
            bool directorRandomness = vs.DirectorRandomnessEnabled;
            // Seed fallback chain: DirectorSeed, then TransitionSeed, then 1337. Example:
            // DirectorSeed 0 and TransitionSeed 5 give 5.
            int directorSeed = vs.DirectorSeed != 0
                ? vs.DirectorSeed
                : vs.TransitionSeed != 0
                    ? vs.TransitionSeed
                    : 1337;
            // XOR with fixed constants gives phase A, phase B and the pre-hook separate,
            // reproducible seeds from one base. Phase A uses the base seed unchanged.
            int seedPreA = directorSeed;
            int seedPreB = directorSeed ^ 47294403;
            int seedT = directorSeed ^ 1597334677;

            // The global effect id, normalized with CineAnchorFlow as default, is the one motion
            // effect used for every motion slide built below.
            string baseMotionEffectId = VideoStoryEffectPlanBuilder.NormalizeEffectId(vs.GlobalEffectId, "VS|Motion.CineAnchorFlow", false);

            // Pick effect ids for T1 / T2 (fall back to Gate since Metamorphosis is tailored for it).
            string t1Effect = NormalizeMetamorphosisTransitionEffectId(
                card, plan.Transition1.EffectId, "VS|Transition.CineThreeStageGate");
            string t2Effect = NormalizeMetamorphosisTransitionEffectId(
                card, plan.Transition2.EffectId, "VS|Transition.CineThreeStageGate");

            // Valid lines in OrderIndex order are trimmed, blanks are dropped, and the rest are
            // joined by blank lines. Example: " Hi ", "" and "Bye" give "Hi\n\nBye".
            var orderedLines = vs.EnumerateValidLines().OrderBy(l => l.OrderIndex).ToList();
            string narrationText = string.Join("\n\n", orderedLines.Select(l => (l.Text ?? string.Empty).Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));

            // Appends happen in list order: hook, phase A, T1 reveal and clean, phase B, T2 reveal
            // and clean, phase C. 48 is only the initial capacity.
            var slides = new List<SlideRenderInfo>(48);
            AddMetamorphosisPreHook(slides, card, vs, plan, motionIntro, transitionStage, seedT);
            // Phase A animates the start image and uses the mid image for its micro-tears, so the
            // mid image already flashes through before the first full transition.
            AppendDirectorPhaseSegments(
                slides, card, motion, directorRandomness, "VS-META-A",
                plan.StartImagePath, plan.MidImagePath, plan.PhaseASeconds,
                motionIntro, seedPreA, baseMotionEffectId);
            AddMetamorphosisTransitionWithCleanup(
                slides, card, motion, transitionStage, "VS-META-T1",
                plan.StartImagePath, plan.MidImagePath, plan.Transition1.DurationSec,
                t1Effect, plan.Transition1.Intensity, plan.Transition1.Seed, baseMotionEffectId);
            // Phase B repeats the pattern one step later, using the mid image as its base and the
            // end image for its tears.
            AppendDirectorPhaseSegments(
                slides, card, motion, directorRandomness, "VS-META-B",
                plan.MidImagePath, plan.EndImagePath, plan.PhaseBSeconds,
                transitionStage, seedPreB, baseMotionEffectId);
            AddMetamorphosisTransitionWithCleanup(
                slides, card, motion, finalStage, "VS-META-T2",
                plan.MidImagePath, plan.EndImagePath, plan.Transition2.DurationSec,
                t2Effect, plan.Transition2.Intensity, plan.Transition2.Seed, baseMotionEffectId);
            // Phase C is a single motion slide on the end image. AddMotionSlide adds nothing when
            // PhaseCSeconds is 0.001 or less.
            AddMotionSlide(
                slides, card, motion, $"VS-META-C-{card.Id:N}",
                plan.EndImagePath, plan.PhaseCSeconds,
                finalStage.AnchorX, finalStage.AnchorY, finalStage.FocusRadius,
                baseMotionEffectId, 0.22, 0.38, 0.78, 0.68);

            // This runs last because it writes to slides[0], whichever slide ended up first: the
            // hook when present, otherwise the first phase A slide.
            ApplyMetamorphosisNarration(card, vs, narrationText, slides, plan, t1Effect, t2Effect, directorSeed, directorRandomness);
            slidesOut = slides;
            return true;
        }

        private static string NormalizeMetamorphosisTransitionEffectId(ObdemexCardData card, string effectId, string fallback)
        {
            // Blank ids and ids outside the VS|Transition. namespace go straight to the fallback
            // without a warning. This is why a motion-effect pre-hook id is replaced.
            if (string.IsNullOrWhiteSpace(effectId) ||
                !effectId.StartsWith("VS|Transition.", StringComparison.OrdinalIgnoreCase))
            {
                return fallback;
            }

            // The promoted id is kept only if EffectRegistry can resolve it. Otherwise a warning
            // is logged and the fallback is returned without being checked itself.
            string normalized = VideoStoryEffectPlanBuilder.PromoteStandardTransitionEffect(effectId, fallback);
            if (EffectRegistry.TryResolve(normalized, out _))
            {
                return normalized;
            }

            MetaLog.Warning(
                "[METAMORPHOSIS_EFFECT_FALLBACK] Card={CardId} Requested={Requested} Promoted={Promoted} Fallback={Fallback} Fix=Register transition effect or pick another.",
                card.Id,
                effectId,
                normalized,
                fallback);
            return fallback;
        }

        private static Dictionary<string, double> BuildMetamorphosisTearParams(
            VideoStoryDirectorSectionSettings section,
            double fadeOutSec,
            double intensityMultiplier,
            int seed,
            double localProgress01)
        {
            // A null section falls back to reveal defaults, so tear parameters are always
            // produced.
            if (section == null) section = VideoStoryDirectorSectionSettings.CreateRevealDefaults();
            // RampUp is clamped to 0..1 and scales the clamped local progress. Example: RampUp 0.5
            // at progress 1 gives rampProgress 0.5.
            double ramp = Math.Max(0d, Math.Min(1d, section.RampUp));
            double rampProgress = Math.Max(0d, Math.Min(1d, localProgress01)) * ramp;
            // Impacts grow by up to 2 as progress rises and stay within 1..6. Example: Impacts 3
            // with rampProgress 0.5 gives 3 + round(1.0) = 4.
            int impacts = Math.Min(6, Math.Max(1, section.Impacts + (int)Math.Round(rampProgress * 2d)));
            // Spread is not clamped. It gains up to 0.4 at full ramp, so Spread 0.5 with
            // rampProgress 0.5 gives 0.7.
            double spread = section.Spread + rampProgress * 0.4;
            // Intensity is the section intensity times the multiplier, kept within 0..3. Example:
            // 1.2 × 2 gives 2.4.
            double intensity = Math.Max(0d, Math.Min(3d, section.Intensity * intensityMultiplier));
            return new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["fadeOutSec"] = fadeOutSec,
                ["intensity"] = intensity,
                ["seed"] = seed,
                // ParamA-F (CrackWidth/Branchiness/Power/Dust/Impacts/Spread).
                ["ParamA"] = section.CrackWidth,
                ["ParamB"] = section.Branchiness,
                ["ParamC"] = section.Power,
                ["ParamD"] = section.Dust,
                ["ParamE"] = impacts,
                ["ParamF"] = spread,
            };
        }

        private static void AddMotionSlide(
            List<SlideRenderInfo> slides,
            ObdemexCardData card,
            VideoStoryDirectorMotionSettings motion,
            string id,
            string img,
            double dur,
            double anchorX,
            double anchorY,
            double focusRadius,
            string motionEffectId,
            double baseMotionIntensity,
            double baseMotionStrengthFactor,
            double baseMotionNoiseFactor,
            double baseMotionSpeedFactor)
        {
            // Durations of 1 ms or less add nothing. The phase builders rely on this to skip empty
            // phases without checking first.
            if (dur <= 0.001) return;
            // The secondary focus reuses the same center with 78% of the radius. Base-motion
            // values are the motion settings scaled by the given factors with floors. Example:
            // Strength 0.5 × 0.52 = 0.26 is raised to 0.35.
            slides.Add(new SlideRenderInfo
            {
                Id = id,
                PrimarySource = new ImageMediaSource(id, img),
                DurationSeconds = dur,
                EffectId = motionEffectId,
                EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["strength"] = motion.Strength,
                    ["noiseScale"] = motion.NoiseScale,
                    ["speed"] = motion.Speed,
                    ["centerX"] = anchorX,
                    ["centerY"] = anchorY,
                    ["radius"] = Math.Max(0.1, focusRadius),
                    ["secondaryX"] = anchorX,
                    ["secondaryY"] = anchorY,
                    ["secondaryRadius"] = Math.Max(0.08, focusRadius * 0.78),
                    ["baseMotionIntensity"] = baseMotionIntensity,
                    ["baseMotionStrength"] = Math.Max(0.35, motion.Strength * baseMotionStrengthFactor),
                    ["baseMotionNoiseScale"] = Math.Max(0.7, motion.NoiseScale * baseMotionNoiseFactor),
                    ["baseMotionSpeed"] = Math.Max(0.04, motion.Speed * baseMotionSpeedFactor),
                    ["fadeOutSec"] = 0d,
                }
            });
        }

        private static void AddMicroTearSlide(
            List<SlideRenderInfo> slides,
            string id,
            string a,
            string b,
            double dur,
            VideoStoryDirectorSectionSettings section,
            int seed,
            double localProgress01)
        {
            // A micro-tear is always a CineThreeStageGate blend from image a to image b. Its tear
            // parameters use multiplier 1 and the phase progress passed in.
            if (dur <= 0.001) return;
            slides.Add(new SlideRenderInfo
            {
                Id = id,
                PrimarySource = new ImageMediaSource(id + "-A", a),
                SecondarySource = new ImageMediaSource(id + "-B", b),
                DurationSeconds = dur,
                EffectId = "VS|Transition.CineThreeStageGate",
                EffectParams = BuildMetamorphosisTearParams(section, 0d, 1d, seed, localProgress01),
            });
        }

        // Video-story motion must be continuous between impacts: recurring tear events sit on top of
        // persistent photo-move. At sparse settings the configured first hit is still yielded.
        private static void AppendDirectorPhaseSegments(
            List<SlideRenderInfo> slides,
            ObdemexCardData card,
            VideoStoryDirectorMotionSettings motion,
            bool randomnessEnabled,
            string idPrefix,
            string baseImagePath,
            string teaseImagePath,
            double totalSeconds,
            VideoStoryDirectorSectionSettings section,
            int phaseSeed,
            string motionEffectId)
        {
            // Alternates motion on the base image with short tear bursts toward the tease image.
            // Each gap is measured from the end of the previous burst.
            if (totalSeconds <= 0.001) return;
            // Whether the tease file exists is decided once, at build time. Without it, no bursts
            // are produced.
            bool teaseAvailable = !string.IsNullOrWhiteSpace(teaseImagePath) && File.Exists(teaseImagePath);

            // A disabled section or a non-positive rate gives an infinite interval. The first
            // motion slide then covers the whole phase, and the loop ends.
            double eventsPerSecond = section.Enabled ? Math.Max(0d, section.EventsPerSecond) : 0d;
            double interval = eventsPerSecond > 0.001 ? 1d / eventsPerSecond : double.PositiveInfinity;
            // Bursts last 0.08 to 0.28 s. The first hit is clamped into the phase, so it can be at
            // 0 or at the very end.
            double burstDuration = Math.Max(0.08, Math.Min(0.28, section.BurstDurationSec));
            double firstEventAt = Math.Max(0d, Math.Min(totalSeconds, section.FirstHitSec));
            var rng = new Random(phaseSeed ^ 506832829);

            int slideIdx = 0;
            double cursor = 0d;
            double nextEventAt = firstEventAt;
            // Example: 4 s phase, 1 event/s, first hit at 1 s, 0.2 s bursts, no randomness. The
            // slides are M0 0–1, T0 1–1.2, M1 1.2–2.2, T1 2.2–2.4, M2 2.4–3.4, T2 3.4–3.6, then M3
            // 3.6–4.0 cut short by the phase end.
            while (cursor < totalSeconds - 0.0005)
            {
                double remaining = totalSeconds - cursor;
                // If the next event is at or before the cursor, for example a first hit at 0, the
                // motion duration is 0 and a burst follows immediately.
                double motionDuration = double.IsInfinity(interval)
                    ? remaining
                    : Math.Min(remaining, Math.Max(0d, nextEventAt - cursor));
                if (motionDuration > 0.001)
                {
                    AddMotionSlide(
                        slides, card, motion,
                        $"{idPrefix}-M{slideIdx}-{card.Id:N}",
                        baseImagePath,
                        motionDuration,
                        motion.AnchorX, motion.AnchorY, motion.AnchorRadius,
                        motionEffectId,
                        0.32, 0.52, 0.82, 0.7);
                    cursor += motionDuration;
                    remaining = totalSeconds - cursor;
                }

                if (remaining <= 0.001) break;
                // When events are on but the tease image is missing, the phase becomes two motion
                // slides split at the first hit time: the one above plus this tail.
                if (!teaseAvailable || !section.Enabled || eventsPerSecond <= 0.001)
                {
                    if (remaining > 0.001)
                    {
                        AddMotionSlide(
                            slides, card, motion,
                            $"{idPrefix}-MTAIL-{card.Id:N}",
                            baseImagePath,
                            remaining,
                            motion.AnchorX, motion.AnchorY, motion.AnchorRadius,
                            motionEffectId,
                            0.32, 0.52, 0.82, 0.7);
                    }
                    break;
                }

                // The last burst is cut to whatever time remains in the phase.
                double burstLen = Math.Min(burstDuration, remaining);
                // Ramp progress is the burst's start position within this phase, from 0 to 1. It
                // is not the position in the whole story.
                double globalProgress = totalSeconds > 0.001
                    ? Math.Max(0d, Math.Min(1d, cursor / totalSeconds))
                    : 0d;
                // The burst seed changes with the burst index and stays reproducible for the same
                // phase seed.
                int burstSeed = phaseSeed ^ (slideIdx * 733) ^ unchecked((int)0x3C6EF35F);
                AddMicroTearSlide(
                    slides, $"{idPrefix}-T{slideIdx}-{card.Id:N}",
                    baseImagePath, teaseImagePath, burstLen,
                    section, burstSeed, globalProgress);
                cursor += burstLen;
                slideIdx++;
                if (!double.IsInfinity(interval))
                {
                    // Jitter is uniform within ±17.5% of the interval. Example: a 1 s interval
                    // puts the next hit 0.825 to 1.175 s after this burst ends.
                    double jitter = randomnessEnabled ? (rng.NextDouble() - 0.5) * interval * 0.35 : 0d;
                    nextEventAt = cursor + interval + jitter;
                }
            }
        }

        // Pre-hook transition between the start image (anchored at the tease anchor) and the mid image.
        // Fires BEFORE Phase A.
        private static void AddMetamorphosisPreHook(
            List<SlideRenderInfo> slides,
            ObdemexCardData card,
            VideoStoryCardData vs,
            MetamorphosisPlan plan,
            VideoStoryDirectorSectionSettings tease,
            VideoStoryDirectorSectionSettings reveal,
            int seedT)
        {
            // No hook slide is added when PreHookDurationSec is 0.001 or less. In that case
            // slides[0] becomes the first phase A slide.
            if (vs.PreHookDurationSec <= 0.001) return;
            slides.Add(new SlideRenderInfo
            {
                Id = $"VS-META-HOOK-{card.Id:N}",
                PrimarySource = new ImageMediaSource($"VS-META-HOOK-A-{card.Id:N}", plan.StartImagePath),
                SecondarySource = new ImageMediaSource($"VS-META-HOOK-B-{card.Id:N}", plan.MidImagePath),
                DurationSeconds = Math.Max(0.001, vs.PreHookDurationSec),
                EffectId = NormalizeMetamorphosisTransitionEffectId(
                    card, vs.PreHookEffectId, "VS|Motion.CineAnchorFlow"),
                EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                {
                    ["fadeOutSec"] = 0d,
                    ["intensity"] = vs.PreHookIntensity > 0.001 ? vs.PreHookIntensity : 1.0,
                    ["seed"] = seedT,
                    ["pulse"] = 1.06, ["zoom"] = 0.01, ["edgeBoost"] = 0.18,
                    ["lifeProfile"] = 0d,
                    ["lifeAmount"] = 0d,
                    ["centerX"] = tease.AnchorX, ["centerY"] = tease.AnchorY, ["radius"] = Math.Max(SceneDirectorMinimumWindowSeconds, tease.FocusRadius),
                    ["secondaryX"] = reveal.AnchorX, ["secondaryY"] = reveal.AnchorY, ["secondaryRadius"] = Math.Max(0.1, reveal.FocusRadius * 0.8),
                    ["particleAmount"] = 0d,
                    ["lightPulseAmount"] = Math.Min(1d, tease.Intensity * 0.18),
                    ["shadowAmount"] = 0.06,
                    ["sourceDrift"] = 0d, ["destDrift"] = 0d,
                }
            });
        }

        // A->B transition, then a short clean motion hold on the target image
        // (22% of the budget, at least 0.35s, capped at 1.6s).
        private static void AddMetamorphosisTransitionWithCleanup(
            List<SlideRenderInfo> slides,
            ObdemexCardData card,
            VideoStoryDirectorMotionSettings motion,
            VideoStoryDirectorSectionSettings focusSection,
            string prefix,
            string fromImage,
            string toImage,
            double totalSeconds,
            string effectId,
            double intensity,
            int seed,
            string motionEffectId)
        {
            // hold = clamp(total × 0.22, 0.35, 1.6) and reveal = the rest, at least 0.001.
            // Example: 3 s gives 0.66 hold and 2.34 reveal. 10 s gives 1.6 and 8.4. A 0.3 s budget
            // gives 0.35 + 0.001, which is longer than the budget.
            double safeTotal = Math.Max(0.001, totalSeconds);
            double holdDur = Math.Min(Math.Max(0.35, safeTotal * 0.22), 1.6);
            double revealDur = Math.Max(0.001, safeTotal - holdDur);

            // The reveal slide's tear parameters use progress 1, so the section's ramp is fully
            // applied. The plan's intensity acts as the multiplier.
            slides.Add(new SlideRenderInfo
            {
                Id = $"{prefix}-REVEAL-{card.Id:N}",
                PrimarySource = new ImageMediaSource($"{prefix}A-{card.Id:N}", fromImage),
                SecondarySource = new ImageMediaSource($"{prefix}B-{card.Id:N}", toImage),
                DurationSeconds = revealDur,
                EffectId = effectId,
                EffectParams = BuildMetamorphosisTearParams(focusSection, 0d, intensity, seed, 1d),
            });

            // The hold animates the target image around the same focus section's anchor. Its
            // duration is at least 0.35 s, so it is never skipped.
            AddMotionSlide(
                slides, card, motion,
                $"{prefix}-CLEAN-{card.Id:N}",
                toImage, holdDur,
                focusSection.AnchorX, focusSection.AnchorY, focusSection.FocusRadius,
                motionEffectId,
                0.24, 0.40, 0.80, 0.70);
        }

        // Puts the whole-story narration on the first slide so it is voiced in a single TTS pass.
        private static void ApplyMetamorphosisNarration(
            ObdemexCardData card,
            VideoStoryCardData vs,
            string narrationText,
            List<SlideRenderInfo> slides,
            MetamorphosisPlan plan,
            string t1Effect,
            string t2Effect,
            int baseSeed,
            bool randomnessEnabled)
        {
            // With no text or no slides this only warns. The caller still returns true, and the
            // slides are used without narration.
            if (string.IsNullOrWhiteSpace(narrationText) || slides.Count <= 0)
            {
                MetaLog.Warning(
                    "[METAMORPHOSIS_NO_TTS_TEXT] Card={CardId} Fix=Fill Hook/Lines so narration exists.",
                    card.Id);
                return;
            }

            // A null Audio block gives an empty preset key. The resolved override may be null and
            // is merged with the directives below.
            string presetKey = vs.Audio?.NarrationPresetKey ?? string.Empty;
            StoryVoicePresetRegistry.LogPresetSelection(card.Id.ToString(), presetKey);
            TtsVoiceSettingsOverride presetOverride = StoryVoicePresetRegistry.ResolveOverrideOrNull(presetKey);

            // Directive preprocessing splits the narration into on-screen text and spoken text,
            // and extracts voice settings. The first slide gets both texts. No other slide carries
            // text.
            StoryTtsDirectivePreprocessor.Result ds =
                StoryTtsDirectivePreprocessor.Preprocess(narrationText);
            slides[0].Text = ds.DisplayText;
            slides[0].TtsInputTextOverride = ds.TtsText;
            slides[0].TtsVoiceSettingsOverride = StoryVoicePresetRegistry.MergePresetWithDirectives(
                presetOverride, ds.VoiceSettingsOverride, ds.EmotionDirectiveSpecified);
            slides[0].TtsAudioPath = null; // single-slide TTS in metamorphosis mode

            // Logs the plan's phase and transition durations alongside the number of slides
            // actually built and the chosen effects and seed.
            MetaLog.Information(
                "[METAMORPHOSIS_PLAN] Card={CardId} End={End:F3}s TotalSlides={Slides} TotalDur={Total:F3}s A={A:F3}s T1={T1:F3}s B={B:F3}s T2={T2:F3}s C={C:F3}s E1={E1} E2={E2} Seed={Seed} Random={Random}",
                card.Id, plan.StoryEndSeconds, slides.Count, plan.TotalSeconds,
                plan.PhaseASeconds, plan.Transition1.DurationSec, plan.PhaseBSeconds,
                plan.Transition2.DurationSec, plan.PhaseCSeconds,
                t1Effect, t2Effect, baseSeed, randomnessEnabled);
        }


    }
}
